/*
 * Partial FTP client class that copies, downloads, uploads and moves files and directories between
 * this remote connection and another FileSystem. The part here declares connection, channel,
 * security and notification fields, plus a large family of convenience overloads. Each overload
 * fills in defaults and hands off to TransferFiles. This Ftp object is the source for downloads,
 * the destination for uploads, and both sides for moves. Where no other file system is named,
 * DiskFileSystem.Default is the other side, and where no options are given a fresh TransferOptions
 * is built. Directory overloads split the path so that the directory becomes the single item
 * listed under its parent.
 */
namespace Quatezo.Net
{
	using System;
	using System.IO;
	using System.ComponentModel;
	using System.Security.Cryptography.X509Certificates;
	using Quatezo;
	using Quatezo.Net;
	using Quatezo.IO;
	using Quatezo.Security;


	/// <summary>
	/// Ftp component that allows you to transfer files and directories directly from your application using FTP/SSL.
	/// </summary>
	[ToolboxItem(true)]
	[Description("Ftp allows you to transfer files and directories directly from your application using FTP/SSL.")]
	public partial class Ftp : FileSystem, IRemoteFileSystem, IDisposable
	{
		// 64 KB buffers will result in most efficient transfers by default
		//http://stackoverflow.com/questions/7335162/most-efficient-send-and-receive-buffer-sizes-for-web-socket-connection-using-adv
		private const int DefaultReceiveBufferSize = 65536;
		/// <summary>
		/// Same 64 KB value as the receive buffer (65536 = 64 × 1024); the two are separate
		/// constants, so changing one leaves the other as it is.
		/// </summary>
		private const int DefaultSendBufferSize = 65536;
		/// <summary>
		/// Stream is the FTP transfer mode that sends file data as a plain byte sequence with no
		/// block or compression framing.
		/// </summary>
		private const FtpTransferMode DefaultTransferMode = FtpTransferMode.Stream;

		/// <summary>
		/// 21 is the standard FTP control-connection port; being public, callers can use it when
		/// they have no other port to give.
		/// </summary>
		public const int DefaultPort = 21;

		/// <summary>
		/// Delegate fields of this kind start as null until a handler is combined in; each takes
		/// AsyncMethodCompletedEventArgs.
		/// </summary>
		private EventHandler<AsyncMethodCompletedEventArgs> _getFileCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _putFileCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _appendFileCompletedEventHandler;

		private bool ftpServerIsWindows;
		/// <summary>
		/// Public field rather than a property, so callers assign the proxy object directly and no
		/// setter logic runs when it changes.
		/// </summary>
		public FtpProxy Proxy;
		private FtpTransferMode activeTransferMode;
		private int activeTransferModePort;
		private string activePortRangeMin;
		private string activePortRangeMax;
		/// <summary>
		/// The control channel object is declared next to a SocketBase field, and the data channel
		/// below follows the same pairing of a channel object and a socket.
		/// </summary>
		private UltimateFtpInternal.ControlConnection networkControlChannel;
		private SocketBase controlSocketClient;
		private UltimateFtpInternal.TransferStream networkDataChannel;
		private SocketBase dataSocketClient;
		private bool disposed;
		private FtpTransferType transferType;
		private string systemType;
		private bool useNlstWithoutParameters;
		private int bufferSize;
		internal bool tlsControlNegotiated;
		private long responseTime;
		private bool supportsPassiveDataChannelSettings;
		private int passiveDataChannelExtendedAttemptsLimit;
		private int passiveDataChannelExtendedAttemptsMade;
		/// <summary>
		/// Static, so a single counter is shared by every Ftp object in the process, unlike the
		/// per-object instanceId on the next line.
		/// </summary>
		private static int instances;
		private int instanceId;
		private int connectionAttemptsMade;
		/// <summary>
		/// A System.Threading.Timer runs its callback on a thread-pool thread, not on the thread
		/// that created this object.
		/// </summary>
		private System.Threading.Timer keepConnectionAliveTimer;
		private bool tlsDataNegotiated;
		private SocketBase passiveDataChannel;
		private SecurityMode securityMode;
		private string remoteFileSystemIdentifier;
		private ServerType serverType;
		/// <summary>
		/// Internal rather than private, so other types in the same assembly can read or set this
		/// timeout directly; the same holds for TlsNegotiationTimeout.
		/// </summary>
		internal int CommandTimeout;
		private string homeDirectory;
		private RemoteFileSystemState remoteFileSystemState;
		private int initialServerRequestDelay;
		private TransferState transferState;
		private bool requestSecureChannel;
		private bool transferInProgress;
		private string startRemoteFileName;
		internal int TlsNegotiationTimeout;

		/// <summary>
		/// More completion delegates of the same AsyncMethodCompletedEventArgs type, one field per
		/// asynchronous operation; all are null until a handler is attached.
		/// </summary>
		private EventHandler<AsyncMethodCompletedEventArgs> _openCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _closeCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _getDirectoryListingCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _changeDirectoryCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _changeCurrentDirectoryToParentCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _renameFileCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _createDirectoryCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _removeDirectoryCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _removeFilesCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _uploadFilesCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _downloadFilesCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _moveFilesCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _uploadDirectoryCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _downloadDirectoryCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _existsCompletedEventHandler;


		/// <summary>
		/// Plain private delegate fields, null until a handler is assigned, so any code that
		/// invokes one has to allow for the null case.
		/// </summary>
		private CommandResponseEventHandler CommandResponseEvent;
		private FtpListingEventHandler FtpListingEvent;
		private RemoteFileSystemStateChangedEventHandler RemoteFileSystemStateChangedEvent;
		private CertificateReceivedEventHandler CertificateReceivedEvent;
		private CertificateRequiredEventHandler CertificateRequiredEvent;

		private object[] commandArguments;
		private object[] responseArguments;
		private bool abortRequested;
		private bool reconnecting;
		private int reconnectAttempts;
		private string lastCommand;
		private EventHandler<AsyncMethodCompletedEventArgs> _getFileLengthCompletedEventHandler;
		private EventHandler<AsyncMethodCompletedEventArgs> _getFileDateTimeCompletedEventHandler;

		/// <summary>
		/// Download with an explicit destination: this Ftp object is passed as the source, and the
		/// caller's file system and path are the destination, with the IFileInfo[] list forwarded
		/// unchanged.
		/// </summary>
		public void DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
		{
			TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options);
		}

		/// <summary>
		/// Same as above, but the items are given as names in a string[], so overload resolution
		/// picks the string[] form of TransferFiles.
		/// </summary>
		public void DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
		{
			TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options);
		}

		/// <summary>
		/// Threaded form: the thread count and wait flag pass straight through, and the
		/// source/destination pairs TransferFiles produces are returned to the caller.
		/// </summary>
		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}

		public void DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options)
		{
			// Local-disk forms substitute DiskFileSystem.Default as the destination, so the path
			// is read as a directory on the local disk.
			TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public void DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options)
		{
			TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, int threads, bool waitForThreads)
		{
			// A new TransferOptions is built on every call, so no settings carry over from an
			// earlier transfer.
			var options = new TransferOptions();
			// No item list is given, so null is passed; the (IFileInfo[]) cast is required because
			// a bare null would match both the IFileInfo[] and string[] TransferFiles overloads
			// and would not compile.
			return TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, IFileInfo[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string[] remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(this, remoteDirectoryPath, remoteFilesToTransfer, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options)
		{
			// The caller's options are passed as they are, with null in place of an item list.
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, string searchPattern)
		{
			// The search pattern is wrapped in a new TransferOptions, and every other option keeps
			// that constructor's defaults.
			var options = new TransferOptions(searchPattern);
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, bool recursive, FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction)
		{
			// Six-argument constructor: the caller supplies the recursion flag and both resolve
			// actions, while the first and third arguments are fixed at true and the fourth at
			// null for every call.
			var options = new TransferOptions(true, recursive, true, null, fileExistsResolveAction, symlinksResolveAction);
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath)
		{
			var options = new TransferOptions();
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] DownloadFiles(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public void DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath)
		{
			// With no recursion flag given, true is forwarded, and the local disk is the
			// destination.
			DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, true);
		}

		public void DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, bool recursive)
		{
			DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, recursive);
		}

		public void DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options)
		{
			DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, options);
		}

		public void DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath)
		{
			DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, true);
		}

		public void DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, bool recursive)
		{
			// The two-argument constructor carries the caller's recursive flag, with true fixed in
			// the first position; the threaded form below builds its options the same way.
			var options = new TransferOptions(true, recursive);
			DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, options);
		}

		public void DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
		{
			// The non-threaded form routes through the threaded overload with threads 0 and
			// waitForThreads false, and discards the returned pairs array.
			DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, bool recursive, int threads, bool waitForThreads)
		{
			// Forwards to the file-system overload with DiskFileSystem.Default as the destination
			// and returns its pairs.
			return DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, recursive, threads, waitForThreads);		
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return DownloadDirectory(remoteDirectoryPath, DiskFileSystem.Default, localDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, bool recursive, int threads, bool waitForThreads)
		{
			var options = new TransferOptions(true, recursive);
			return DownloadDirectory(remoteDirectoryPath, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] DownloadDirectory(string remoteDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			string parentPath, directoryName;
			// Splits the path into its parent and its final name, so TransferFiles works from the
			// parent with the directory name as its single listed item.
			FileSystemPath.SplitPath(remoteDirectoryPath, out parentPath, out directoryName);
			// Unlike the upload counterpart, the name is not checked for being empty here; a
			// one-element array is passed whatever the split produced.
			return TransferFiles(this, parentPath, new string[] { directoryName }, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads);
		}



		public void UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransfer, string remoteDirectoryPath, TransferOptions options)
		{
			// Uploads reverse the roles: the caller's file system is the source and this Ftp
			// object is the destination.
			TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options);
		}

		public void UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, string[] sourceFilesToTransfer, string remoteDirectoryPath, TransferOptions options)
		{
			TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, IFileInfo[] sourceFilesToTransfer, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(FileSystem sourceFileSystem, string sourceDirectoryPath, string[] sourceFilesToTransfer, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(sourceFileSystem, sourceDirectoryPath, sourceFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public void UploadFiles(string localDirectoryPath, IFileInfo[] localFilesToTransfer, string remoteDirectoryPath, TransferOptions options)
		{
			// Local forms use DiskFileSystem.Default as the source, so the path is read as a
			// directory on the local disk.
			TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options);
		}

		public void UploadFiles(string localDirectoryPath, string[] localFilesToTransfer, string remoteDirectoryPath, TransferOptions options)
		{
			TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, IFileInfo[] localFilesToTransfer, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, string[] localFilesToTransfer, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(DiskFileSystem.Default, localDirectoryPath, localFilesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			// A null item list with the (IFileInfo[]) cast, for the same overload-resolution
			// reason as in the download forms.
			TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath, string searchPattern)
		{
			// Only the search pattern is set; the remaining options keep the single-argument
			// constructor's defaults.
			var options = new TransferOptions(searchPattern);
			TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options);
		}

		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath, bool recursive, FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction)
		{
			// Same fixed true, true and null positions as the matching download overload, with the
			// caller's recursion flag and resolve actions.
			var options = new TransferOptions(true, recursive, true, null, fileExistsResolveAction, symlinksResolveAction);
			TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options);
		}

		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath)
		{
			var options = new TransferOptions();
			TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] UploadFiles(string localDirectoryPath, string remoteDirectoryPath, int threads, bool waitForThreads)
		{
			// Fresh default options, with the thread count and wait flag forwarded and the pairs
			// returned.
			var options = new TransferOptions();
			return TransferFiles(DiskFileSystem.Default, localDirectoryPath, (IFileInfo[])null, this, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public void UploadDirectory(string localDirectoryPath)
		{
			// The remote target is whatever GetCurrentDirectory returns at the moment of the call,
			// so the remote working directory must already be where the upload should land; the
			// recursion flag defaults to true.
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, GetCurrentDirectory(), true);
		}

		public void UploadDirectory(string localDirectoryPath, bool recursive)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, GetCurrentDirectory(), recursive);
		}

		public void UploadDirectory(string localDirectoryPath, string remoteDirectoryPath)
		{
			// An explicit remote path avoids relying on the current remote directory; the
			// recursion flag still defaults to true.
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, true);
		}

		public void UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, bool recursive)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, recursive);
		}

		public void UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, options);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath)
		{
			// Same current-directory target as the local form, but reading from the caller's file
			// system instead of the disk.
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, GetCurrentDirectory(), true);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, bool recursive)
		{
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, GetCurrentDirectory(), recursive);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath)
		{
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, true);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, bool recursive)
		{
			// Builds options from the recursion flag the same way as the download side, then uses
			// the options-based overload.
			var options = new TransferOptions(true, recursive);
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, options);
		}

		public void UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, TransferOptions options)
		{
			// Threads 0 and waitForThreads false, with the returned pairs discarded, mirroring the
			// non-threaded download directory path.
			UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, options, 0, false);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath, bool recursive, int threads, bool waitForThreads)
		{
			// GetCurrentDirectory is evaluated before the transfer starts, so a later change of
			// remote directory does not move the target.
			return UploadDirectory(DiskFileSystem.Default, localDirectoryPath, GetCurrentDirectory(), recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, bool recursive, int threads, bool waitForThreads)
		{
			return UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return UploadDirectory(DiskFileSystem.Default, localDirectoryPath, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, bool recursive, int threads, bool waitForThreads)
		{
			return UploadDirectory(sourceFileSystem, sourceDirectoryPath, GetCurrentDirectory(), recursive, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, bool recursive, int threads, bool waitForThreads)
		{
			var options = new TransferOptions(true, recursive);
			return UploadDirectory(sourceFileSystem, sourceDirectoryPath, remoteDirectoryPath, options, threads, waitForThreads);
		}

		public SourceDestinationFileSystemsPair[] UploadDirectory(FileSystem sourceFileSystem, string sourceDirectoryPath, string remoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			string parentPath, directoryName;
			// The source path, not the remote one, is split here, because the local directory's
			// own name is what gets listed for transfer.
			FileSystemPath.SplitPath(sourceDirectoryPath, out parentPath, out directoryName);
			// If SplitPath yields parent P and name N, TransferFiles gets P and { N }; if N is
			// null or empty, it gets P and a null list instead of an array that holds an empty
			// name.
			var filesToTransfer = string.IsNullOrEmpty(directoryName) ? null : new string[] { directoryName };
			// this is the destination, and remoteDirectoryPath is used as given, without being
			// split.
			return TransferFiles(sourceFileSystem, parentPath, filesToTransfer, this, remoteDirectoryPath, options, threads, waitForThreads);
		}





		// MOVE Files

		public SourceDestinationFileSystemsPair[] MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, int threads, bool waitForThreads)
		{
			// Moves stay on this server: this same Ftp object is both the source and the
			// destination of the transfer.
			var options = new TransferOptions();
			// The MoveFiles flag is the only thing that turns this shared transfer path into a
			// move instead of a copy.
			options.MoveFiles = true;
			return TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, threads, waitForThreads);
		}

		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options)
		{
			// The flag is set on the options passed in, overriding whatever value the caller had
			// there before the transfer runs.
			options.MoveFiles = true;
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options);
		}

		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, string searchPattern)
		{
			// The search pattern limits which items in the source directory are moved; MoveFiles
			// is set after construction.
			var options = new TransferOptions(searchPattern);
			options.MoveFiles = true;
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options);
		}

		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, bool recursive, FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction)
		{
			// Same fixed constructor positions as the matching download and upload overloads, then
			// the move flag is turned on.
			var options = new TransferOptions(true, recursive, true, null, fileExistsResolveAction, symlinksResolveAction);
			options.MoveFiles = true;
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options);
		}

		public void MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath)
		{
			// Default options plus the move flag, with null in place of an item list.
			var options = new TransferOptions();
			options.MoveFiles = true;
			TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options);
		}

		public SourceDestinationFileSystemsPair[] MoveFiles(string remoteDirectoryPath, string destinationRemoteDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			// The caller's options receive the move flag, and the thread count, wait flag and
			// returned pairs are handled as in the other threaded forms.
			options.MoveFiles = true;
			return TransferFiles(this, remoteDirectoryPath, (IFileInfo[])null, this, destinationRemoteDirectoryPath, options, threads, waitForThreads);
		}
	}
}
