#region Using Directives

using System;
using System.ComponentModel;
using Quatezo;
using Quatezo.IO;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// Provides secure file system access over an SSH channel.
	/// </summary>
	[ToolboxItem (true)]
	[Description("Sftp provides secure file system access over an SSH channel.")]
	public partial class Sftp : FileSystem, IRemoteFileSystem, IDisposable
	{
		#region Members

		private const string	_hostFingerprintCacheStoreType = "Sftp";
		/// <summary>
		/// Specifies the SSH File System default port.
		/// </summary>
		public const int DefaultPort = 22;

		private const int	_defaultVirtualFileSystemPermissions = 4;

		private const int _maxPacketSize = 28672;

		private EventHandler<AsyncMethodCompletedEventArgs> _funcDownloadFilesCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcUploadFilesCompleted;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcMoveFilesCompleted;

		private SshTransport _sshTransport;
		private bool _connectionEstablished;
		private bool _isClosed;
		private string _remoteProtocolVersion;
		private SshSessionHandler _sshSessionHandler;
		private SftpPacketHandler _sftpPacketHandler;
		/// <summary>
		/// Because this field is static, one counter is shared by every Sftp instance in the
		/// AppDomain, not one per connection. Instances used from different threads read and write
		/// the same value.
		/// </summary>
		private static int _packetId;
		private AuthenticationHandler _authenticationHandler;
		private RemoteServerOs _remoteServerOs;
		private UserAccountHandler _userAccountHandler;
		private SftpRequestQueue _requestQueue;
		private RemoteFileSystemState	_state;
		private SftpTransferMode _transferMode;

		private EventHandler<AsyncMethodCompletedEventArgs> _funcDownloadFilesCompleted2;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcUploadFilesCompleted2;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcMoveFilesCompleted2;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted1;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted2;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted3;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted4;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted5;

		private BannerEventHandler _bannerHandler;
		private HostKeyVerifyingEventHandler _hostKeyVerifyingHandler;
		private CommandResponseEventHandler _commandResponseHandler;
		private SftpListingEventHandler _listCompletedHandler;
		private RemoteFileSystemStateChangedEventHandler _stateChangedHandler;
		private PasswordChangeRequestEventHandler _passwordChangeRequestHandler;

		private object[] _funcParams1;
		private object[] _funcParams2;
		/// <summary>
		/// A separate lock object is created per instance. Locking on it serializes work only
		/// within the same Sftp object, never across different connections.
		/// </summary>
		private object _moveFilesLock = new object();
		private string _currentDirectory;
		private int	_transfersCount;

		private string _moveDestinationFrom;
		private bool _isMoveOperation;

		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted6;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted7;
		private EventHandler<AsyncMethodCompletedEventArgs> _funcCompleted8;

		#endregion

		#region Download Files

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="destinationFileSystem">Specifies the destination local file system.</param>
		/// <param name="destinationDirectoryPath">Specifies the destination path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			IFileInfo[] remoteFilesToTransfer,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			TransferOptions options)
		{
			// Every download overload ends in FileSystem.TransferFiles with this instance as the
			// source. The overloads differ only in the defaults they fill in. This form takes the
			// files as IFileInfo objects, and null means all entries of remoteDirectoryPath.
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				destinationFileSystem,
				destinationDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="destinationFileSystem">Specifies the destination local file system.</param>
		/// <param name="destinationDirectoryPath">Specifies the destination path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			string[] remoteFilesToTransfer,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			TransferOptions options)
		{
			// This is the same as the IFileInfo[] form, except the files are named by string. null
			// still selects all entries, which are resolved relative to remoteDirectoryPath.
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				destinationFileSystem,
				destinationDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>, <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="destinationFileSystem">Specifies the destination local file system.</param>
		/// <param name="destinationDirectoryPath">Specifies the destination path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadFiles(
			string remoteDirectoryPath,
			IFileInfo[] remoteFilesToTransfer,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// The threaded form hands back the source/destination pairs built by TransferFiles.
			// With waitForThreads false, the array is returned while the transfer may still be
			// running.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				destinationFileSystem,
				destinationDirectoryPath,
				options,
				threads,
				waitForThreads);
		}
		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>, <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="destinationFileSystem">Specifies the destination local file system.</param>
		/// <param name="destinationDirectoryPath">Specifies the destination path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadFiles(
			string remoteDirectoryPath,
			string[] remoteFilesToTransfer,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the string-name variant of the threaded download. Its threads and
			// waitForThreads rules are the same as for the IFileInfo[] form.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				destinationFileSystem,
				destinationDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			IFileInfo[] remoteFilesToTransfer,
			string localDirectoryPath,
			TransferOptions options)
		{
			// The destination is fixed to DiskFileSystem.Default, so localDirectoryPath is read as
			// a path on the local disk.
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			string[] remoteFilesToTransfer,
			string localDirectoryPath,
			TransferOptions options)
		{
			// The destination is the local disk, as in the IFileInfo[] overload. Only the way the
			// files are named differs.
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads the all files from the specified <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="localDirectoryPath">Specifies the destination path.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadFiles(
			string remoteDirectoryPath,
			string localDirectoryPath,
			int threads,
			bool waitForThreads)
		{
			// The cast picks the SearchCondition constructor over the one taking a string pattern,
			// because a bare null fits both. A null condition applies no filter, and Skip leaves
			// existing local files as they are.
			TransferOptions transferOptions = new TransferOptions(
				(SearchCondition)null, FileExistsResolveAction.Skip, false);

			// The cast selects the IFileInfo[] overload of TransferFiles. A bare null would match
			// the string[] overload too, and the call would not compile. Null means every entry in
			// remoteDirectoryPath.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				DiskFileSystem.Default,
				localDirectoryPath,
				transferOptions,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>, <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadFiles(
			string remoteDirectoryPath,
			IFileInfo[] remoteFilesToTransfer,
			string localDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded download to the local disk. The caller supplies options, so the
			// existing-file and symlink handling come from the caller.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				DiskFileSystem.Default,
				localDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Downloads the specified <i>remoteFilesToTransfer</i> from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>, <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="remoteFilesToTransfer">The array of files to download. 
		/// When this parameter is set to null all files in the specified <i>remoteDirectoryPath</i> are transferred.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadFiles(
			string remoteDirectoryPath,
			string[] remoteFilesToTransfer,
			string localDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded local download with files named by string. null selects
			// everything in remoteDirectoryPath.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				DiskFileSystem.Default,
				localDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Downloads all files from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			string localDirectoryPath,
			TransferOptions options)
		{
			// The cast to IFileInfo[] resolves the TransferFiles overload. Null transfers every
			// entry that the caller's options let through.
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads the files matching the specified search pattern from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="searchPattern">Specifies the search pattern.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			string localDirectoryPath,
			string searchPattern)
		{
			// A plain string pattern goes through the string overload of the TransferOptions
			// constructor. Existing local files are skipped with this overload, never overwritten.
			TransferOptions options = new TransferOptions(
				searchPattern,
				FileExistsResolveAction.Skip,
				false);

			// Null selects every entry of remoteDirectoryPath, and the search pattern in options
			// then narrows that set.
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads all files from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="localDirectoryPath">Specifies the destination directory.</param>
		/// <param name="recursive">When <b>true</b> subdirectories will be downloaded recursively.</param>
		/// <param name="fileExistsResolveAction">Specifies what should the method do if destination
		/// file already exists.</param>
		/// <param name="symlinksResolveAction">Specifies symlinks resolve action.</param>
		public void DownloadFiles(
			string remoteDirectoryPath,
			string localDirectoryPath,
			bool recursive,
			FileExistsResolveAction fileExistsResolveAction,
			SymlinksResolveAction symlinksResolveAction)
		{
			// recursive and both resolve actions come from the caller. The other constructor flags
			// are fixed, so a caller who needs them changed must build TransferOptions and use
			// another overload.
			TransferOptions options = new TransferOptions(
				true, recursive, true,
				(SearchCondition)null,
				fileExistsResolveAction,
				symlinksResolveAction,
				false);

			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads all files from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="localDirectoryPath">Specifies the destination path.</param>
		public void DownloadFiles(string remoteDirectoryPath, string localDirectoryPath)
		{
			// These are the defaults for the shortest download form: no filter, and existing local
			// files are skipped.
			TransferOptions options = new TransferOptions(
				(SearchCondition)null, FileExistsResolveAction.Skip, false);
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Downloads all files from the specified 
		/// <i>remoteDirectoryPath</i> to the specified <i>localDirectoryPath</i>.<i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="remoteDirectoryPath">Specifies the directory to download.</param>
		/// <param name="localDirectoryPath">Specifies the destination path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadFiles(
			string remoteDirectoryPath,
			string localDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded download of a whole directory's contents to the local disk,
			// with options supplied by the caller.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				DiskFileSystem.Default,
				localDirectoryPath,
				options,
				threads,
				waitForThreads);
		}
		#endregion

		#region Download directory

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="localDirectoryPath">Specifies <b>local</b> destination directory <b>path</b>.</param>
		public void DownloadDirectory(
			string remoteDirectoryPath,
			string localDirectoryPath)
		{
			// recursive defaults to true, so subdirectories are included unless the recursive
			// overload is used.
			DownloadDirectory(
				remoteDirectoryPath,
				DiskFileSystem.Default,
				localDirectoryPath,
				true);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="localDirectoryPath">Specifies <b>local</b> destination directory <b>path</b>.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		public void DownloadDirectory(
			string remoteDirectoryPath,
			string localDirectoryPath,
			bool recursive)
		{
			// The destination is the local disk, and recursion is left to the caller.
			DownloadDirectory(
				remoteDirectoryPath,
				DiskFileSystem.Default,
				localDirectoryPath,
				recursive);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="localDirectoryPath">Specifies <b>local</b> destination directory <b>path</b>.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadDirectory(
			string remoteDirectoryPath,
			string localDirectoryPath,
			TransferOptions options)
		{
			// The caller's options are passed through unchanged, and the rest of the chain ends in
			// the threaded overload with its no-wait defaults.
			DownloadDirectory(
				remoteDirectoryPath,
				DiskFileSystem.Default,
				localDirectoryPath,
				options);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="destinationFileSystem">Specifies destination file system.</param>
		/// <param name="destinationDirectoryPath">Specifies destination directory path.</param>
		public void DownloadDirectory(
			string remoteDirectoryPath,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath)
		{
			// recursive defaults to true here as well. Only the destination file system differs
			// from the local-disk overload.
			DownloadDirectory(
				remoteDirectoryPath,
				destinationFileSystem,
				destinationDirectoryPath,
				true);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="destinationFileSystem">Specifies destination file system.</param>
		/// <param name="destinationDirectoryPath">Specifies destination directory path.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		public void DownloadDirectory(
			string remoteDirectoryPath,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			bool recursive)
		{
			// These are the directory defaults: existing destination files are skipped, and
			// symlinks use ResolveLocalCopy. Only recursion comes from the caller.
			TransferOptions options = new TransferOptions(
				true, recursive, true, (SearchCondition)null,
				FileExistsResolveAction.Skip,
				SymlinksResolveAction.ResolveLocalCopy, false);

			// This runs through the options overload, so it inherits the 0-thread, no-wait
			// behavior described there.
			DownloadDirectory(
				remoteDirectoryPath,
				destinationFileSystem,
				destinationDirectoryPath,
				options);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="destinationFileSystem">Specifies destination file system.</param>
		/// <param name="destinationDirectoryPath">Specifies destination directory path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void DownloadDirectory(
			string remoteDirectoryPath,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			TransferOptions options)
		{
			// This hands off to the threaded overload with 0 threads and waitForThreads false. By
			// that overload's parameter docs, 0 lets the engine pick the thread count, and false
			// means it returns once the threads have started. This void method can therefore
			// return before the directory has finished transferring, and the returned pairs are
			// discarded.
			DownloadDirectory(
				remoteDirectoryPath,
				destinationFileSystem,
				destinationDirectoryPath,
				options,
				0,
				false);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="localDirectoryPath">Specifies <b>local</b> destination directory <b>path</b>.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadDirectory(
			string remoteDirectoryPath,
			string localDirectoryPath,
			bool recursive,
			int threads,
			bool waitForThreads)
		{
			// The destination is the local disk. Recursion, thread count and waiting come from the
			// caller.
			return DownloadDirectory(
				remoteDirectoryPath,
				DiskFileSystem.Default,
				localDirectoryPath,
				recursive,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="localDirectoryPath">Specifies <b>local</b> destination directory <b>path</b>.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadDirectory(
			string remoteDirectoryPath,
			string localDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// The destination is the local disk, with options supplied by the caller.
			return DownloadDirectory(
				remoteDirectoryPath,
				DiskFileSystem.Default,
				localDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="destinationFileSystem">Specifies destination file system.</param>
		/// <param name="destinationDirectoryPath">Specifies destination directory path.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadDirectory(
			string remoteDirectoryPath,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			bool recursive,
			int threads,
			bool waitForThreads)
		{
			// These are the same fixed defaults as the non-threaded directory download: Skip for
			// existing files and ResolveLocalCopy for symlinks.
			TransferOptions options = new TransferOptions(
				true, recursive, true, (SearchCondition)null,
				FileExistsResolveAction.Skip,
				SymlinksResolveAction.ResolveLocalCopy, false);

			// This delegates to the overload that splits the remote path, so the directory is
			// transferred as an item of its parent.
			return DownloadDirectory(
				remoteDirectoryPath,
				destinationFileSystem,
				destinationDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Download a directory from the remote server.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> directory <b>path</b> to download.</param>
		/// <param name="destinationFileSystem">Specifies destination file system.</param>
		/// <param name="destinationDirectoryPath">Specifies destination directory path.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] DownloadDirectory(
			string remoteDirectoryPath,
			FileSystem destinationFileSystem,
			string destinationDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// The directory is not listed by itself. It is split into a parent path and a name,
			// and then handed to TransferFiles as the single named entry of that parent. The
			// destination therefore receives the directory as one item, not just its loose
			// contents.
			string parent, name;
			FileSystemPath.SplitPath(remoteDirectoryPath, out parent, out name);

			// The list always holds exactly one element, the name from the split. Whether
			// subdirectories are followed is decided by options, not by this call.
			return FileSystem.TransferFiles(
				this,
				parent,
				new string[] { name },
				destinationFileSystem,
				destinationDirectoryPath,
				options,
				threads,
				waitForThreads);
		}
		#endregion

		#region Upload files

		/// <summary>
		/// Uploads the specified files from the specified local directory to the 
		/// remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="sourceFileSystem">Specifies the local file system to transfer files from.</param>
		/// <param name="sourceDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="sourceFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadFiles(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			IFileInfo[] sourceFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// Uploads put this instance on the destination side. The source may be any FileSystem,
			// not only the local disk.
			FileSystem.TransferFiles(
				sourceFileSystem,
				sourceDirectoryPath,
				sourceFilesToTransfer,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the 
		/// remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="sourceFileSystem">Specifies the local file system to transfer files from.</param>
		/// <param name="sourceDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="sourceFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadFiles(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string[] sourceFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// This is the string-name variant, where null selects every entry of
			// sourceDirectoryPath.
			FileSystem.TransferFiles(
				sourceFileSystem,
				sourceDirectoryPath,
				sourceFilesToTransfer,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the 
		/// remote directory (multithread capable method).
		/// <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="sourceFileSystem">Specifies the local file system to transfer files from.</param>
		/// <param name="sourceDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="sourceFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadFiles(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			IFileInfo[] sourceFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// With waitForThreads false, the returned pairs describe work that may still be in
			// progress.
			return FileSystem.TransferFiles(
				sourceFileSystem,
				sourceDirectoryPath,
				sourceFilesToTransfer,
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the 
		/// remote directory (multithread capable method).
		/// <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="sourceFileSystem">Specifies the local file system to transfer files from.</param>
		/// <param name="sourceDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="sourceFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadFiles(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string[] sourceFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded upload with files named by string, under the same thread rules
			// as the IFileInfo[] form.
			return FileSystem.TransferFiles(
				sourceFileSystem,
				sourceDirectoryPath,
				sourceFilesToTransfer,
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="localFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadFiles(
			string localDirectoryPath,
			IFileInfo[] localFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// The source is fixed to DiskFileSystem.Default, so localDirectoryPath is a path on
			// the local disk.
			FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				localFilesToTransfer,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="localFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadFiles(
			string localDirectoryPath,
			string[] localFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// The source is the local disk, with files named by string. null means all files in
			// localDirectoryPath.
			FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				localFilesToTransfer,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the 
		/// remote directory (multithread capable method).
		/// <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="localFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadFiles(
			string localDirectoryPath,
			IFileInfo[] localFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded upload from the local disk, with options supplied by the
			// caller.
			return FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				localFilesToTransfer,
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Uploads the specified files from the specified local directory to the 
		/// remote directory (multithread capable method).
		/// <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="localFilesToTransfer">Specifies the files to be transferred.
		/// When null all files in the specified directory will be transferred.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadFiles(
			string localDirectoryPath,
			string[] localFilesToTransfer,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded local upload with string names. The caller controls options,
			// threads and waiting.
			return FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				localFilesToTransfer,
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Uploads all files from the specified local directory to the remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadFiles(
			string localDirectoryPath,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// The cast picks the IFileInfo[] overload. Null uploads everything in
			// localDirectoryPath that the options allow.
			FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				(IFileInfo[])null,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads all files from the specified local directory to the 
		/// remote directory (multithread capable method). <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadFiles(
			string localDirectoryPath,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// This is the threaded upload of all local files, with options supplied by the caller.
			return FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				(IFileInfo[])null,
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Uploads the files matching the specified search pattern from the specified local directory to the remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="searchPattern">Specifies the search pattern.</param>
		public void UploadFiles(
			string localDirectoryPath,
			string remoteDirectoryPath,
			string searchPattern)
		{
			// The string constructor carries the pattern. Files that already exist on the server
			// are skipped, never replaced.
			TransferOptions options = new TransferOptions(
				searchPattern,
				FileExistsResolveAction.Skip,
				false);

			// Null selects all local entries, which the pattern in options then filters.
			FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				(IFileInfo[])null,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads all files from the specified local directory to the remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="recursive">When <b>true</b> subdirectories will be transferred as well.</param>
		/// <param name="fileExistsResolveAction">Specifies what should the method do if destination
		/// file already exists.</param>
		/// <param name="symlinksResolveAction">Specifies symlinks resolve action.</param>
		public void UploadFiles(
			string localDirectoryPath,
			string remoteDirectoryPath,
			bool recursive,
			FileExistsResolveAction fileExistsResolveAction,
			SymlinksResolveAction symlinksResolveAction)
		{
			// recursive and both resolve actions come from the caller, and the remaining flags are
			// fixed.
			TransferOptions options = new TransferOptions(
				true, recursive, true,
				(SearchCondition)null,
				fileExistsResolveAction,
				symlinksResolveAction,
				false);

			FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				(IFileInfo[])null,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads all files from the specified local directory to the remote directory.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		public void UploadFiles(string localDirectoryPath, string remoteDirectoryPath)
		{
			// These are the defaults for the shortest upload form: no filter, and existing remote
			// files are skipped.
			TransferOptions options = new TransferOptions(
				(SearchCondition)null, FileExistsResolveAction.Skip, false);

			FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				(IFileInfo[])null,
				this,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Uploads all files from the specified local directory to the 
		/// remote directory (multithread capable method). <i>threads</i> count and <i>waitForThreads</i> indicates
		/// if methods should return only when operation is completed or right after all threads are started.
		/// </summary>
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="multithreading"]/*' />
		/// <include file='Quatezo.Xml' path='quatezo/members[@name="on-url-file"]/*' />
		/// <param name="localDirectoryPath">Specifies the local directory containing files to transfer.</param>
		/// <param name="remoteDirectoryPath">Specifies the destination directory name.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadFiles(
			string localDirectoryPath,
			string remoteDirectoryPath,
			int threads,
			bool waitForThreads)
		{
			// The defaults match the non-threaded two-path upload. Only threads and waitForThreads
			// come from the caller.
			TransferOptions options = new TransferOptions(
				(SearchCondition)null, FileExistsResolveAction.Skip, false);

			return FileSystem.TransferFiles(
				DiskFileSystem.Default,
				localDirectoryPath,
				(IFileInfo[])null,
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}
		#endregion

		#region Upload directory (recursively)

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		public void UploadDirectory(string localDirectoryPath)
		{
			// GetCurrentDirectory is evaluated at call time, so the target is whatever remote
			// directory is current at that moment. recursive defaults to true.
			UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				GetCurrentDirectory(),
				true);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		public void UploadDirectory(string localDirectoryPath, bool recursive)
		{
			// The destination is the current remote directory, read when the call is made, and
			// recursion comes from the caller.
			UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				GetCurrentDirectory(),
				recursive);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		public void UploadDirectory(string localDirectoryPath,
			string remoteDirectoryPath)
		{
			// recursive defaults to true, and the source is the local disk.
			UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				remoteDirectoryPath,
				true);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		public void UploadDirectory(string localDirectoryPath,
			string remoteDirectoryPath,
			bool recursive)
		{
			UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				remoteDirectoryPath,
				recursive);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadDirectory(string localDirectoryPath,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// The caller's options pass through to the non-threaded chain, which ends with 0
			// threads and no waiting.
			UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		public void UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath)
		{
			// The destination is the current remote directory at call time. Recursion defaults to
			// true.
			UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				GetCurrentDirectory(),
				true);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		public void UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			bool recursive)
		{
			// The destination is the current remote directory at call time. Recursion comes from
			// the caller.
			UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				GetCurrentDirectory(),
				recursive);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		public void UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string remoteDirectoryPath)
		{
			// recursive defaults to true when an explicit remote destination is given.
			UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				remoteDirectoryPath,
				true);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		public void UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string remoteDirectoryPath,
			bool recursive)
		{
			// These are the directory defaults: existing remote files are skipped, and symlinks
			// use ResolveLocalCopy.
			TransferOptions options = new TransferOptions(
				true, recursive, true, (SearchCondition)null,
				FileExistsResolveAction.Skip,
				SymlinksResolveAction.ResolveLocalCopy, false);

			UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				remoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string remoteDirectoryPath,
			TransferOptions options)
		{
			// Like the download counterpart, this passes 0 threads and waitForThreads false. The
			// engine chooses the thread count, and the call can return while the upload is still
			// in progress. The source/destination pairs are dropped, so the caller has nothing
			// here to wait on.
			UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				remoteDirectoryPath,
				options,
				0,
				false);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath,
			bool recursive,
			int threads,
			bool waitForThreads)
		{
			// The destination is the current remote directory, read once before the threads start.
			return UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				GetCurrentDirectory(),
				recursive,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath,
			string remoteDirectoryPath,
			bool recursive,
			int threads,
			bool waitForThreads)
		{
			// The source is the local disk. Recursion, thread count and waiting come from the
			// caller.
			return UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				remoteDirectoryPath,
				recursive,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="localDirectoryPath">Specifies <b>local</b> directory <b>path</b> to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadDirectory(string localDirectoryPath,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// The source is the local disk, with options supplied by the caller.
			return UploadDirectory(
				DiskFileSystem.Default,
				localDirectoryPath,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			bool recursive,
			int threads,
			bool waitForThreads)
		{
			// The destination is the remote current directory at call time, and the source file
			// system is given by the caller.
			return UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				GetCurrentDirectory(),
				recursive,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="recursive">When <b>true</b>, subdirectories will be transferred as well.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string remoteDirectoryPath,
			bool recursive,
			int threads,
			bool waitForThreads)
		{
			// These are the same fixed defaults as the non-threaded directory upload, and only
			// recursion varies.
			TransferOptions options = new TransferOptions(
				true, recursive, true, (SearchCondition)null,
				FileExistsResolveAction.Skip,
				SymlinksResolveAction.ResolveLocalCopy, false);

			return UploadDirectory(
				sourceFileSystem,
				sourceDirectoryPath,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Upload a directory to the remote server.
		/// </summary>
		/// <param name="sourceFileSystem">Specifies local file system.</param>
		/// <param name="sourceDirectoryPath">Specifies directory to upload.</param>
		/// <param name="remoteDirectoryPath">Specifies <b>remote</b> destination directory <b>path</b>.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Returns source/destination file systems pairs info.</returns>
		public SourceDestinationFileSystemsPair[] UploadDirectory(
			FileSystem sourceFileSystem,
			string sourceDirectoryPath,
			string remoteDirectoryPath,
			TransferOptions options,
			int threads,
			bool waitForThreads)
		{
			// The same split as in DownloadDirectory. The source directory is transferred as one
			// named entry of its parent, so it arrives on the server as an item under
			// remoteDirectoryPath.
			string parent, name;
			FileSystemPath.SplitPath(sourceDirectoryPath, out parent, out name);

			// When the split gives a null or empty name, a null file list is passed. Per the
			// parameter docs, TransferFiles then takes every file in parent. Otherwise exactly one
			// entry, the source directory, is transferred.
			return FileSystem.TransferFiles(
				sourceFileSystem,
				parent,
				string.IsNullOrEmpty(name) ? null : new string[1] { name },
				this,
				remoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}
		#endregion

		#region Move files

		/// <summary>
		/// Moves source file system files to the destination file system. All files are moved.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Source/destination paths map.</returns>
		public SourceDestinationFileSystemsPair[] MoveFiles(
			string remoteDirectoryPath,
			string destinationRemoteDirectoryPath,
			int threads, bool waitForThreads)
		{
			// A new options object is built for each call, so setting MoveFiles here affects no
			// caller state. Existing files at the destination are skipped, and no search condition
			// limits the set.
			TransferOptions transferOptions = new TransferOptions(
				(SearchCondition)null, FileExistsResolveAction.Skip, false);
			// MoveFiles is set after construction because the constructor used here has no move
			// parameter.
			transferOptions.MoveFiles = true;

			// Source and destination are both this instance, so the move stays on the same server
			// and goes through this connection. The null list selects all entries of
			// remoteDirectoryPath.
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				this,
				destinationRemoteDirectoryPath,
				transferOptions,
				threads,
				waitForThreads);
		}
		
		/// <summary>
		/// Moves source file system files to the destination file system. All files are moved.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="options">Specifies desired transfer options.</param>
		public void MoveFiles(
			string remoteDirectoryPath,
			string destinationRemoteDirectoryPath,
			TransferOptions options)
		{
			// The caller's options object is changed in place, not copied. MoveFiles stays true
			// after this method returns, even if TransferFiles throws, so reusing the same
			// instance for a later download or upload turns that call into a move. options must
			// not be null, because it is dereferenced here before any transfer starts.
			options.MoveFiles = true;
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				this,
				destinationRemoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Moves source file system files matching the search pattern to the destination file system.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="searchPattern">Specifies the search pattern.</param>
		public void MoveFiles(
			string remoteDirectoryPath,
			string destinationRemoteDirectoryPath,
			string searchPattern)
		{
			// Fresh options are built per call, so the move flag never leaks to other operations.
			// The pattern filters which entries of remoteDirectoryPath are moved.
			TransferOptions options = new TransferOptions(
				searchPattern,
				FileExistsResolveAction.Skip,
				false);

			// The move flag must be set before TransferFiles runs. Without it, this overload would
			// copy the matching files and leave them at the source.
			options.MoveFiles = true;

			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				this,
				destinationRemoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Moves source file system files to the destination file system. All files are moved.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="recursive">When <b>true</b> subdirectories will be moved recursively.</param>
		/// <param name="fileExistsResolveAction">Specifies what should the method do if destination
		/// file already exists.</param>
		/// <param name="symlinksResolveAction">Specifies symlinks resolve action.</param>
		public void MoveFiles(
			string remoteDirectoryPath,
			string destinationRemoteDirectoryPath,
			bool recursive,
			FileExistsResolveAction fileExistsResolveAction,
			SymlinksResolveAction symlinksResolveAction)
		{
			// recursive and both resolve actions come from the caller. The remaining constructor
			// flags are fixed here, so this overload cannot change them.
			TransferOptions options = new TransferOptions(
				true, recursive, true,
				(SearchCondition)null,
				fileExistsResolveAction,
				symlinksResolveAction,
				false);

			// The flag is set after construction because the seven-argument constructor takes no
			// move parameter.
			options.MoveFiles = true;

			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				this,
				destinationRemoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Moves source file system files to the destination file system. All files are moved.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		public void MoveFiles(
			string remoteDirectoryPath,
			string destinationRemoteDirectoryPath)
		{
			// The options use the same defaults as MoveFiles with threads, but this call runs the
			// non-threaded TransferFiles.
			TransferOptions options = new TransferOptions(
				(SearchCondition)null, FileExistsResolveAction.Skip, false);

			// Without this line, the overload would be a plain copy between two directories on the
			// same server.
			options.MoveFiles = true;

			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				this,
				destinationRemoteDirectoryPath,
				options);
		}

		/// <summary>
		/// Moves source file system files to the destination file system. All files are moved.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Source/destination paths map.</returns>
		public SourceDestinationFileSystemsPair[] MoveFiles(
			string remoteDirectoryPath,
			string destinationRemoteDirectoryPath,
			TransferOptions options,
			int threads, bool waitForThreads)
		{
			// This sets MoveFiles on the caller's own TransferOptions instance. With
			// waitForThreads false the method can return while worker threads are still running,
			// so keep the instance separate from copy operations that run alongside.
			options.MoveFiles = true;
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				(IFileInfo[])null,
				this,
				destinationRemoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Moves source file system files to the destination file system.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="remoteFilesToTransfer">Specifies the files to move. If null all files in the source directory
		/// are moved subject to transfer options.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Source/destination paths map.</returns>
		public SourceDestinationFileSystemsPair[] MoveFiles(
			string remoteDirectoryPath,
			IFileInfo[] remoteFilesToTransfer,
			string destinationRemoteDirectoryPath,
			TransferOptions options,
			int threads, bool waitForThreads)
		{
			// The move flag is written into the caller's options before the transfer. Any later
			// call that passes the same instance also moves unless MoveFiles is reset. A null
			// options fails here, before any thread is started.
			options.MoveFiles = true;
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				this,
				destinationRemoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Moves source file system files to the destination file system.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="remoteFilesToTransfer">Specifies the files to move. If null all files in the source directory
		/// are moved subject to transfer options.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		/// <param name="threads">The number of threads to be started. The value 0 indicates that the engine knows
		/// best how many threads should be started. At current version maximum number of threads used in this function is 5.</param>
		/// <param name="waitForThreads">When true the method returns after all threads has finished transfer; otherwise returns right after all threads are started.</param>
		/// <returns>Source/destination paths map.</returns>
		public SourceDestinationFileSystemsPair[] MoveFiles(
			string remoteDirectoryPath,
			string[] remoteFilesToTransfer,
			string destinationRemoteDirectoryPath,
			TransferOptions options,
			int threads, bool waitForThreads)
		{
			// The caller's options are mutated as in the other move overloads. The names in
			// remoteFilesToTransfer are resolved against remoteDirectoryPath, and null means every
			// entry there.
			options.MoveFiles = true;
			return FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				this,
				destinationRemoteDirectoryPath,
				options,
				threads,
				waitForThreads);
		}

		/// <summary>
		/// Moves source file system files to the destination file system.
		/// </summary>
		/// <param name="remoteDirectoryPath">Specifies source remote directory.</param>
		/// <param name="remoteFilesToTransfer">Specifies the files to move. If null all files in the source directory
		/// are moved subject to transfer options.</param>
		/// <param name="destinationRemoteDirectoryPath">Specifies destination remote directory.</param>
		/// <param name="options">Specifies the transfer options.</param>
		public void MoveFiles(
			string remoteDirectoryPath,
			IFileInfo[] remoteFilesToTransfer,
			string destinationRemoteDirectoryPath,
			TransferOptions options)
		{
			// The caller's options are mutated here too, so a shared TransferOptions instance
			// stays in move mode after this call.
			options.MoveFiles = true;
			FileSystem.TransferFiles(
				this,
				remoteDirectoryPath,
				remoteFilesToTransfer,
				this,
				destinationRemoteDirectoryPath,
				options);
		}
		#endregion
	}
}
