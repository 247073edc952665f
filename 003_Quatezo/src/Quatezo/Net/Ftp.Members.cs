using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Quatezo.IO;
using Quatezo.Security;
using UltimateFtpInternal;

namespace Quatezo.Net
{
	/// <summary>
	/// The fields, properties, events and members of Ftp that the other parts of the class use but
	/// do not declare.
	/// </summary>
	public partial class Ftp
	{
		#region Fields

		private readonly object syncRoot = new object();
		private object asyncOperation;
		private readonly ControlSecurityInfo controlSecurityInfo = new ControlSecurityInfo();
		private FtpOptions config;
		private FtpDataStream dataStream;
		private int serverVersion;
		private int currentTransferType;
		private FtpTransferMode currentTransferMode;
		private SslAuthMode sslAuthMode;
		private SecureSettings secureSettings;
		private TriState dataProtection;
		private string dataTlsServerName;
		private FtpProxy connectionProxy;
		private SocketFactory socketFactory;
		private string proxyUserSuffix;
		private string proxyPasswordSuffix;
		private string connectedHost;
		private int connectedPort;
		private string loggedUserName;
		private bool connected;
		private bool nestedCall;
		private bool keepAliveRunning;
		private int abortState;
		private int abortTimeout;
		private int lastCommandTime;
		private int lastKeepAliveTime;
		private int pendingNoops;
		private int keepAliveInterval;
		private int dataReceiveTimeout;
		private int dataSendTimeout;
		private FtpFeatures detectedFeatures;
		private FtpFeatures enabledFeatures;
		private bool featuresLoaded;
		private string featureText;
		private bool utf8Enabled;
		private Encoding encoding;
		private CommandSupport mdtmSupport;
		private CommandSupport sizeSupport;
		private TriState sizeOnPath;
		private TriState pretSupport;
		private long restartOffset;
		private bool passiveMode;
		private byte[] buffer;
		private string cachedCurrentDirectory;
		private bool changeDirectoryBeforeListing;
		private bool changeDirectoryBeforeFileOperation;

		#endregion

		public Ftp()
		{
			UniqueId = instanceId = Interlocked.Increment(ref instances);
			Proxy = new FtpProxy();
			config = new FtpOptions();
			enabledFeatures = FtpFeatures.All;
			bufferSize = DefaultReceiveBufferSize;
			buffer = new byte[bufferSize];
			passiveMode = true;
			requestSecureChannel = true;
			transferType = FtpTransferType.Binary;
			CommandTimeout = 60000;
			abortTimeout = 10000;
			keepAliveInterval = 60000;
			dataReceiveTimeout = 60000;
			dataSendTimeout = 60000;
			encoding = Encoding.Default;
			remoteFileSystemState = RemoteFileSystemState.Disconnected;
			ResetState();
		}

		#region Properties and events

		/// <summary>
		/// Gets the state of the connection.
		/// </summary>
		public RemoteFileSystemState State
		{
			get { return remoteFileSystemState; }
			internal set { ChangeFileRemoteState(value); }
		}

		/// <summary>
		/// Gets a value indicating whether the control connection is established.
		/// </summary>
		public bool IsConnected
		{
			get { return connected; }
		}

		/// <summary>
		/// Gets or sets the operation timeout in milliseconds; 0 or less waits without limit.
		/// </summary>
		public int Timeout
		{
			get { return CommandTimeout; }
			set { CommandTimeout = value; }
		}

		/// <summary>
		/// Gets or sets the data type used for file transfers.
		/// </summary>
		public FtpTransferType TransferType
		{
			get { return transferType; }
			set { transferType = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether data connections are passive (PASV/EPSV) or active (PORT/EPRT).
		/// </summary>
		public bool Passive
		{
			get { return passiveMode; }
			set { passiveMode = value; }
		}

		/// <summary>
		/// Gets the server flavour detected at connect and login.
		/// </summary>
		public ServerType ServerType
		{
			get { return serverType; }
		}

		internal int ServerVersion
		{
			get { return serverVersion; }
		}

		internal int AbortState
		{
			get { return abortState; }
		}

		/// <summary>
		/// Gets the behaviour switches of this connection.
		/// </summary>
		public FtpOptions Config
		{
			get { return config; }
		}

		internal SocketBase ControlSocket
		{
			get { return networkControlChannel != null ? networkControlChannel.Socket : null; }
		}

		/// <summary>
		/// Occurs when a command is sent to the server or a response line is read.
		/// </summary>
		public event CommandResponseEventHandler CommandResponse
		{
			add { CommandResponseEvent += value; }
			remove { CommandResponseEvent -= value; }
		}

		/// <summary>
		/// Occurs when the connection state changes.
		/// </summary>
		public event RemoteFileSystemStateChangedEventHandler StateChanged
		{
			add { RemoteFileSystemStateChangedEvent += value; }
			remove { RemoteFileSystemStateChangedEvent -= value; }
		}

		/// <summary>
		/// Occurs for each line of a directory listing.
		/// </summary>
		public event FtpListingEventHandler Listing
		{
			add { FtpListingEvent += value; }
			remove { FtpListingEvent -= value; }
		}

		/// <summary>
		/// Occurs when the server's certificate has been received during the TLS handshake.
		/// </summary>
		public event CertificateReceivedEventHandler CertificateReceived
		{
			add { CertificateReceivedEvent += value; }
			remove { CertificateReceivedEvent -= value; }
		}

		/// <summary>
		/// Occurs when the server asks for a client certificate during the TLS handshake.
		/// </summary>
		public event CertificateRequiredEventHandler CertificateRequired
		{
			add { CertificateRequiredEvent += value; }
			remove { CertificateRequiredEvent -= value; }
		}

		private void OnStateChanged(RemoteFileSystemStateChangedEventArgs e)
		{
			RemoteFileSystemStateChangedEventHandler handler = RemoteFileSystemStateChangedEvent;
			if (handler != null)
				handler(this, e);
		}

		private void OnCommandResponse(CommandResponseEventArgs e)
		{
			CommandResponseEventHandler handler = CommandResponseEvent;
			if (handler != null)
				handler(this, e);
		}

		private void OnCertificateRequired(object sender, CertificateRequiredEventArgs e)
		{
			CertificateRequiredEventHandler handler = CertificateRequiredEvent;
			if (handler != null)
				handler(sender, e);
		}

		private void OnCertificateReceived(object sender, CertificateReceivedEventArgs e)
		{
			CertificateReceivedEventHandler handler = CertificateReceivedEvent;
			if (handler != null)
				handler(sender, e);
		}

		#endregion

		#region Connection

		/// <summary>
		/// Connects to the server without security.
		/// </summary>
		public void Connect(string serverName, int serverPort)
		{
			Connect(serverName, serverPort, SecurityMode.None);
		}

		/// <summary>
		/// Ends a call whose result keeps the connection busy (an open transfer stream). End never
		/// changes the connection, so the result is returned as by the two-argument form.
		/// </summary>
		internal object EndMethod(IAsyncResult asyncResult, System.Reflection.MethodBase method, bool resultKeepsConnectionBusy)
		{
			return EndMethod(asyncResult, method);
		}

		/// <summary>
		/// Connects with the given behaviour switches (used by FtpWebRequest).
		/// </summary>
		internal void Connect(string serverName, int serverPort, FtpOptions options, SecurityMode security)
		{
			if (options != null)
				config = options;
			Connect(serverName, serverPort, security);
		}

		/// <summary>
		/// Ends TLS on the control connection (CCC); data connections keep their protection.
		/// </summary>
		public void ClearCommandChannel()
		{
			WaitForReady();
			try
			{
				EnsureConnected();
				Write("CCC");
				GetResponse(2);
				networkControlChannel.Unsecure();
				tlsControlNegotiated = false;
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				ResetKeepAliveCounter();
			}
		}

		/// <summary>
		/// Sets the Unix permissions of a remote file (SITE CHMOD).
		/// </summary>
		public void SetFilePermissions(string remotePath, FtpFilePermissions permissions)
		{
			SetFilePermissions(remotePath, (int)permissions);
		}

		/// <summary>
		/// Sets the Unix permissions of a remote file from mode bits, e.g. 0x1A4 (octal 644).
		/// </summary>
		public void SetFilePermissions(string remotePath, int permissions)
		{
			if (permissions < 0 || permissions > 0xFFF)
				throw new ArgumentOutOfRangeException("permissions", permissions, "Argument is out of range of valid values.");
			SetFilePermissions(remotePath, Convert.ToString(permissions, 8).PadLeft(3, '0'));
		}

		/// <summary>
		/// Sets the permissions of a remote file with SITE CHMOD; permissions is sent as given, e.g. "644".
		/// </summary>
		public void SetFilePermissions(string remotePath, string permissions)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (string.IsNullOrEmpty(permissions))
				throw new ArgumentException("Permissions cannot be empty.", "permissions");
			SendSimpleCommand("SITE CHMOD " + permissions + " " + remotePath);
		}

		/// <summary>
		/// Returns the server clock minus the local clock, to the second: a temporary file is
		/// stored in the current directory, its modification time read and the file deleted.
		/// </summary>
		public TimeSpan GetServerTimeDifference()
		{
			// MDTM has whole seconds, so the local time is cut to whole seconds too.
			DateTime before = DateTime.Now;
			before = before.AddTicks(-(before.Ticks % TimeSpan.TicksPerSecond));
			string name = UploadUniqueFile(new MemoryStream(new byte[0]));
			if (name == null)
				throw new FtpException(string.Format("Unable to parse server response to {0} command.", "STOU"), FtpExceptionStatus.InvalidResponse);
			try
			{
				DateTime serverTime = GetLastWriteTime(name);
				return serverTime - before;
			}
			finally
			{
				DeleteFile(name);
			}
		}

		public object[] GetConnectionParameters()
		{
			return commandArguments;
		}

		public object[] GetAuthenticationParameters()
		{
			return responseArguments;
		}

		/// <summary>
		/// Sends one command on the control connection without taking the operation lock.
		/// </summary>
		internal void Write(string command)
		{
			Write(command, command);
		}

		/// <summary>
		/// Sends one command; traceText is what the trace and the CommandResponse event show.
		/// </summary>
		internal void Write(string command, string traceText)
		{
			ChangeFileRemoteState(RemoteFileSystemState.Sending);
			try
			{
				UpdateLastCommandTime();
				networkControlChannel.Send(GetEncoding().GetBytes(command + "\r\n"));
			}
			catch (SocketException ex)
			{
				CloseConnection();
				throw new FtpException(ex, FtpExceptionStatus.SocketError);
			}
			ChangeFileRemoteState(RemoteFileSystemState.Reading);
			OnCommandSent(traceText);
		}

		/// <summary>
		/// Ends an operation: releases the operation lock and restarts the keep-alive clock.
		/// </summary>
		private void ResetKeepAliveCounter()
		{
			if (nestedCall)
				return;
			lock (syncRoot)
			{
				transferInProgress = false;
			}
			lastKeepAliveTime = Environment.TickCount;
		}

		private bool IsReadyState()
		{
			return CanStartOperation();
		}

		/// <summary>
		/// Sets the data channel protection after login or implicit connect, when the control
		/// connection is secured.
		/// </summary>
		private void SetupDataProtection()
		{
			if (tlsControlNegotiated)
				SetDataChannelProtection(requestSecureChannel);
		}

		/// <summary>
		/// Reads the server's features before login.
		/// </summary>
		private void ValidateSupportedCommands()
		{
			LoadFeatures();
		}

		/// <summary>
		/// Reads the server's features, its flavour and switches to UTF-8 after login.
		/// </summary>
		private void CapabilityValidate()
		{
			LoadFeatures();
			DetectServerType();
			EnableUtf8();
		}

		/// <summary>
		/// Asks an MLST server for the facts the listing parser reads.
		/// </summary>
		private void FetchFileFacts()
		{
			if ((detectedFeatures & enabledFeatures & FtpFeatures.Mlst) == 0)
				return;
			Write("OPTS MLST type;size;modify;");
			GetResponse(0);
		}

		/// <summary>
		/// Releases the sockets without raising events (finalizer path).
		/// </summary>
		private void ReleaseConnection()
		{
			ControlConnection control = networkControlChannel;
			if (control != null)
				control.Dispose();
			TransferStream data = networkDataChannel;
			if (data != null)
				data.CloseDataConnection();
		}

		#endregion

		#region Paths

		/// <summary>
		/// Makes a relative path absolute against the cached current directory, when one is known.
		/// </summary>
		private string AddPath(string path)
		{
			if (path == null || cachedCurrentDirectory == null || FileSystemPath.IsPathRooted(path))
				return path;
			return FileSystemPath.Combine(cachedCurrentDirectory, path);
		}

		private static string GetChangeDirectoryCommand(string path)
		{
			return path == ".." ? "CDUP" : "CWD " + path;
		}

		/// <summary>
		/// Quotes a path whose leading or trailing spaces a server would otherwise drop.
		/// </summary>
		private static string SketchQuotedPath(string path)
		{
			if (path.Length > 0 && (path[0] == ' ' || path[path.Length - 1] == ' '))
				return FileSystemPath.EncloseWithQuotes(path);
			return path;
		}

		private static bool IsRootDirectory(string path)
		{
			return path.Length > 0 && path.TrimEnd(FileSystemPath.DirectorySeparators).Length == 0;
		}

		public override void SetCurrentDirectory(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			WaitForReady();
			try
			{
				EnsureConnected();
				Write(GetChangeDirectoryCommand(remotePath));
				GetResponse(2);
				// A relative change leaves the new directory unknown until the next PWD.
				cachedCurrentDirectory = null;
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				ResetKeepAliveCounter();
			}
		}

		internal override void ClearTempCurrentDirectory()
		{
			cachedCurrentDirectory = null;
		}

		public override FileSystemFeatures FileSystemFeatures
		{
			get { return FileSystemFeatures.None; }
		}

		public override bool ChangeDirectoryBeforeListing
		{
			get { return changeDirectoryBeforeListing; }
			set { changeDirectoryBeforeListing = value; }
		}

		public override bool ChangeDirectoryBeforeFileOperation
		{
			get { return changeDirectoryBeforeFileOperation; }
			set { changeDirectoryBeforeFileOperation = value; }
		}

		public override char[] DirectorySeparators
		{
			get { return FileSystemPath.DirectorySeparators; }
		}

		public override char[] InvalidPathChars
		{
			get { return FileSystemPath.IllegalRemotePathChars; }
		}

		public override string NormalizePath(string path)
		{
			return FileSystemPath.NormalizePath(path);
		}

		public override void ValidatePath(string path, string paramName)
		{
			FileSystemPath.ValidateRemotePath(path, paramName);
		}

		public override void ValidatePathCanBeEmpty(string path, string paramName)
		{
			FileSystemPath.ValidateRemotePathCanBeEmpty(path, paramName);
		}

		public override string CombinePath(string path1, string path2)
		{
			return FileSystemPath.Combine(path1, path2);
		}

		public override string GetDirectoryName(string path)
		{
			return FileSystemPath.GetRemoteDirectoryName(path);
		}

		public override string GetFileName(string path)
		{
			return FileSystemPath.GetRemoteFileName(path);
		}

		public override bool IsPathRooted(string path)
		{
			return FileSystemPath.IsPathRooted(path);
		}

		public override IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, DateTime lastWriteTime)
		{
			return new FtpFileInfo(this, path, FileSystemPath.GetRemoteFileName(path), size, (attrs & FileAttributes.Directory) != 0 ? FtpFileType.Directory : FtpFileType.File, lastWriteTime, null, null, null, null);
		}

		public override IFileSystem Clone()
		{
			Ftp ftp = new Ftp();
			ftp.Proxy = Proxy;
			ftp.socketFactory = socketFactory;
			ftp.config = config.Clone();
			ftp.passiveMode = passiveMode;
			ftp.CommandTimeout = CommandTimeout;
			ftp.encoding = encoding;
			ftp.enabledFeatures = enabledFeatures;
			// A clone connects and logs in on its own, with this object's parameters.
			ftp.commandArguments = commandArguments;
			ftp.responseArguments = responseArguments;
			CopyMembersToOtherSystem(ftp);
			return ftp;
		}

		#endregion

		#region Streams and transfers

		/// <summary>
		/// Neither stream side is preferred: the other file system is asked first.
		/// </summary>
		public override CanGetStreamResult CanGetStreamForWriting
		{
			get { return CanGetStreamResult.TargetFirst; }
		}

		public override CanGetStreamResult CanGetStreamForReading
		{
			get { return CanGetStreamResult.TargetFirst; }
		}

		public override Stream GetStreamForReading(string filePath, long offset)
		{
			return GetDownloadStream(filePath, SeekOrigin.Begin, offset);
		}

		public override Stream GetStreamForWriting(string filePath, long offset)
		{
			return GetUploadStream(filePath, SeekOrigin.Begin, offset);
		}

		public override long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem, IFileInfo destinationFile, Stream destinationStream, long length)
		{
			return ReceiveToStream("RETR " + sourceFile.FullName, sourceFile.FullName, length, destinationFileSystem as FileSystem, destinationFile != null ? destinationFile.FullName : null, destinationStream, sourceOffset, false, false);
		}

		protected internal override long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destFile, Stream destinationStream, bool forComparison, long offset)
		{
			return ReceiveToStream("RETR " + sourceFile.FullName, sourceFile.FullName, sourceFile.Length, destinationFileSystem as FileSystem, destFile != null ? destFile.FullName : null, destinationStream, offset, false, false);
		}

		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, long sourceOffset, IFileInfo destinationFile, long destinationOffset, long length)
		{
			return UploadFromStream("STOR", destinationFile.FullName, destinationFile.FullName, sourceFileSystem as FileSystem, sourceFile != null ? sourceFile.FullName : null, source, destinationOffset, sourceOffset, length, false).BytesTransferred;
		}

		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, IFileInfo destinationFile)
		{
			return UploadFromStream("STOR", destinationFile.FullName, destinationFile.FullName, sourceFileSystem as FileSystem, sourceFile != null ? sourceFile.FullName : null, source, 0, 0, -1, false).BytesTransferred;
		}

		/// <summary>
		/// Appends a stream to a remote file (APPE).
		/// </summary>
		public long AppendFile(Stream sourceStream, string remotePath, long length)
		{
			return UploadFromStream("APPE", remotePath, remotePath, null, null, sourceStream, 0, 0, length, true).BytesTransferred;
		}

		/// <summary>
		/// Appends a local file, from localOffset, to a remote file (APPE).
		/// </summary>
		public long AppendFile(string localPath, string remotePath, long localOffset, long length)
		{
			return UploadFromFile("APPE", remotePath, localPath, 0, localOffset, length, false).BytesTransferred;
		}

		/// <summary>
		/// Bytes sent by an upload and the server's reply that started it.
		/// </summary>
		internal struct UploadResult
		{
			public long BytesTransferred;
			public FtpResponse Response;
		}

		/// <summary>
		/// Uploads from a local file, starting at localOffset.
		/// </summary>
		internal UploadResult UploadFromFile(string command, string remotePath, string localPath, long remoteOffset, long localOffset, long length, bool insideDownload)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			if (localOffset < 0)
				throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
			if (insideDownload)
				nestedCall = true;
			FileStream sourceStream = null;
			try
			{
				try
				{
					sourceStream = File.OpenRead(localPath);
					if (localOffset > 0)
						sourceStream.Seek(localOffset, SeekOrigin.Begin);
				}
				catch (Exception ex)
				{
					ProcessException(ex);
					throw;
				}
				return UploadFromStream(command, remotePath, remotePath, DiskFileSystem.Default, localPath, sourceStream, remoteOffset, localOffset, length, false);
			}
			finally
			{
				if (insideDownload)
					nestedCall = false;
				if (sourceStream != null)
					sourceStream.Close();
			}
		}

		/// <summary>
		/// Uploads a stream with STOR, APPE or STOU (remotePath null), from the stream's position,
		/// at most length bytes (-1: to its end); remoteOffset is sent as REST.
		/// </summary>
		internal UploadResult UploadFromStream(string command, string remotePath, string targetPath, FileSystem sourceFileSystem, string sourcePath, Stream sourceStream, long remoteOffset, long sourceOffset, long length, bool raiseStreamEvents)
		{
			if (sourceStream == null)
				throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
			if (remotePath != null)
				FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			if (length < -1)
				throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");
			string fullCommand = remotePath == null ? command : command + " " + remotePath;
			if (raiseStreamEvents)
			{
				FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.SourceStreamPreparing, 0L, 0, sourceFileSystem, sourcePath, null, this, targetPath, null, null, sourceOffset, remoteOffset, length, sourceStream);
				OnProgress(e);
				if (e.Skip)
					return new UploadResult { BytesTransferred = -1 };
			}
			WaitForReady();
			UploadStream upload;
			try
			{
				EnsureConnected();
				upload = new UploadStream(this, networkDataChannel, fullCommand, remoteOffset, length, remotePath);
				networkDataChannel = upload;
				dataStream = new FtpDataStream(networkDataChannel);
				dataStream.ReceiveTimeout = dataReceiveTimeout;
				dataStream.SendTimeout = dataSendTimeout;
				OpenDataConnection(false, fullCommand, networkDataChannel, sourceFileSystem, sourcePath, remoteOffset, sourceOffset, TransferState.Sending, targetPath, null, length, sourceStream);
			}
			catch (Exception ex)
			{
				ResetKeepAliveCounter();
				ProcessException(ex);
				throw;
			}
			UploadResult result = new UploadResult();
			result.Response = upload.Response;
			Stream stream = dataStream;
			if (currentTransferMode == FtpTransferMode.ZlibCompressed)
				stream = new ZLibStream(stream, CompressionMode.Compress, false);
			try
			{
				try
				{
					long sent = 0;
					bool cancelled = false;
					while (length < 0 || sent < length)
					{
						int count = bufferSize;
						if (length >= 0 && length - sent < count)
							count = (int)(length - sent);
						int read = sourceStream.Read(buffer, 0, count);
						if (read == 0)
							break;
						stream.Write(buffer, 0, read);
						sent += read;
						UpdateLastCommandTime();
						OnProgress(new FileSystemProgressEventArgs(null, TransferState.Sending, sent, read, sourceFileSystem, sourcePath, null, this, targetPath, null, null, sourceOffset, remoteOffset, length, sourceStream));
						lock (syncRoot)
						{
							if (abortRequested)
							{
								cancelled = true;
								break;
							}
						}
					}
					// Closing sends the end of the data and reads the server's final reply.
					stream.Close();
					if (cancelled)
						throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
					result.BytesTransferred = sent;
				}
				catch (Exception ex)
				{
					ProcessException(ex);
					throw;
				}
			}
			finally
			{
				if (dataStream != null)
				{
					dataStream.Close();
					dataStream = null;
				}
				if (currentTransferMode != FtpTransferMode.Block)
					networkDataChannel = null;
			}
			if (raiseStreamEvents)
				OnProgress(new FileSystemProgressEventArgs(null, TransferState.SourceStreamCompleted, result.BytesTransferred, 0, sourceFileSystem, sourcePath, null, this, targetPath, null, null, sourceOffset, remoteOffset, length, sourceStream));
			return result;
		}

		#endregion
	}
}
