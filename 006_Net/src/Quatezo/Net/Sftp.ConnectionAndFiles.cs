#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Quatezo;
using Quatezo.IO;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// Connection, authentication, the FileSystem members and the single-file transfers of Sftp.
	/// The SSH transport, session and SFTP requests are in SshTransport, SshSessionHandler,
	/// AuthenticationHandler, UserAccountHandler, SftpPacketHandler and SftpRequestQueue.
	/// </summary>
	public partial class Sftp
	{
		#region Members

		private const int _timeout = 30000;

		private bool _changeDirectoryBeforeListing;
		private bool _changeDirectoryBeforeFileOperation;

		#endregion

		#region Construction and state

		/// <summary>
		/// Initializes a new instance of the <see cref="Sftp"/> class.
		/// </summary>
		public Sftp()
		{
			_state = RemoteFileSystemState.Disconnected;
			_sshSessionHandler = new SshSessionHandler();
			_sftpPacketHandler = new SftpPacketHandler(_sshSessionHandler, OnCommandResponse);
			_authenticationHandler = new AuthenticationHandler();
			_userAccountHandler = new UserAccountHandler(OnPasswordChangeRequest);
			_requestQueue = new SftpRequestQueue(_maxPacketSize);
		}

		/// <summary>
		/// Gets the state of the connection.
		/// </summary>
		[Browsable(false)]
		public RemoteFileSystemState State
		{
			get { return _state; }
		}

		/// <summary>
		/// Gets a value indicating whether Connect succeeded and the session has not been closed.
		/// </summary>
		[Browsable(false)]
		public bool IsConnected
		{
			get { return _connectionEstablished && !_isClosed && (_sshSessionHandler.Client == null || _sshSessionHandler.IsConnected); }
		}

		private void SetState(RemoteFileSystemState state)
		{
			RemoteFileSystemState old = _state;
			if (old == state || old == RemoteFileSystemState.Disposed)
				return;
			_state = state;
			RemoteFileSystemStateChangedEventHandler handler = _stateChangedHandler;
			if (handler != null)
				handler(this, new RemoteFileSystemStateChangedEventArgs(old, state));
		}

		/// <summary>
		/// Occurs when the state of the connection changes.
		/// </summary>
		public event RemoteFileSystemStateChangedEventHandler StateChanged
		{
			add { _stateChangedHandler += value; }
			remove { _stateChangedHandler -= value; }
		}

		/// <summary>
		/// Occurs when the server sends a banner before authentication.
		/// </summary>
		public event BannerEventHandler Banner
		{
			add { _bannerHandler += value; }
			remove { _bannerHandler -= value; }
		}

		/// <summary>
		/// Occurs when the server presents its host key. Set Accept to false to refuse it.
		/// </summary>
		public event HostKeyVerifyingEventHandler HostKeyVerifying
		{
			add { _hostKeyVerifyingHandler += value; }
			remove { _hostKeyVerifyingHandler -= value; }
		}

		/// <summary>
		/// Occurs when the server asks for a new password during authentication.
		/// </summary>
		public event PasswordChangeRequestEventHandler PasswordChangeRequest
		{
			add { _passwordChangeRequestHandler += value; }
			remove { _passwordChangeRequestHandler -= value; }
		}

		/// <summary>
		/// Occurs when an SFTP request is sent, and when the server refuses it (with its error).
		/// </summary>
		public event CommandResponseEventHandler CommandResponse
		{
			add { _commandResponseHandler += value; }
			remove { _commandResponseHandler -= value; }
		}

		/// <summary>
		/// Occurs for each entry of a directory listing.
		/// </summary>
		public event SftpListingEventHandler Listing
		{
			add { _listCompletedHandler += value; }
			remove { _listCompletedHandler -= value; }
		}

		private void OnBanner(BannerEventArgs e)
		{
			BannerEventHandler handler = _bannerHandler;
			if (handler != null)
				handler(this, e);
		}

		private bool OnHostKeyVerifying(HostKeyVerifyingEventArgs e)
		{
			HostKeyVerifyingEventHandler handler = _hostKeyVerifyingHandler;
			if (handler != null)
				handler(this, e);
			return e.Accept;
		}

		private void OnPasswordChangeRequest(PasswordChangeRequestEventArgs e)
		{
			PasswordChangeRequestEventHandler handler = _passwordChangeRequestHandler;
			if (handler != null)
				handler(this, e);
		}

		private void OnCommandResponse(string command, string response)
		{
			CommandResponseEventHandler handler = _commandResponseHandler;
			if (handler != null)
				handler(this, new CommandResponseEventArgs(command, response));
		}

		#endregion

		#region Connect, authenticate, disconnect

		/// <summary>
		/// Connects to an SSH server on the default port.
		/// </summary>
		public void Connect(string serverName)
		{
			Connect(serverName, DefaultPort);
		}

		/// <summary>
		/// Connects to an SSH server. The SSH key exchange and the host key check take place in
		/// Authenticate.
		/// </summary>
		public void Connect(string serverName, int port)
		{
			if (serverName == null)
				throw new ArgumentNullException("serverName");
			SetState(RemoteFileSystemState.Connecting);
			try
			{
				SshTransport transport = new SshTransport(serverName, port, _timeout);
				transport.Probe();
				_sshTransport = transport;
				_remoteProtocolVersion = transport.ServerIdentification;
				_funcParams1 = new object[] { serverName, port };
				_connectionEstablished = true;
				_isClosed = false;
				SetState(RemoteFileSystemState.Ready);
			}
			catch (Exception x)
			{
				SetState(RemoteFileSystemState.Disconnected);
				throw ProcessException(x);
			}
		}

		/// <summary>
		/// Connects with the parameters GetConnectionParameters returns: server name and port.
		/// </summary>
		public void Connect(object[] parameters)
		{
			if (parameters == null || parameters.Length < 2)
				throw new ArgumentException("Parameter list must contain server name and port", "parameters");
			Connect((string)parameters[0], (int)parameters[1]);
		}

		/// <summary>
		/// Gets the server name and port of the last Connect.
		/// </summary>
		public object[] GetConnectionParameters()
		{
			return _funcParams1;
		}

		/// <summary>
		/// Authenticates with a user name and password.
		/// </summary>
		public void Authenticate(string userName, string password)
		{
			Authenticate(userName, password, null, null);
		}

		/// <summary>
		/// Authenticates with a password, a private key file (with its passphrase), or both. A
		/// null password or key path leaves that method out.
		/// </summary>
		public void Authenticate(string userName, string password, string privateKeyPath, string passphrase)
		{
			if (userName == null)
				throw new ArgumentNullException("userName");
			if (_sshTransport == null)
				throw new SshException(Messages.InvalidSessionState, SshExceptionStatus.OperationFailed);
			SetState(RemoteFileSystemState.Processing);
			try
			{
				Renci.SshNet.AuthenticationMethod[] methods = _authenticationHandler.CreateMethods(userName, password, privateKeyPath, passphrase, _userAccountHandler);
				_sshSessionHandler.Open(_sshTransport.CreateConnectionInfo(userName, methods), OnHostKeyVerifying, OnBanner);
				_funcParams2 = new object[] { userName, password, privateKeyPath, passphrase };
				_currentDirectory = _sftpPacketHandler.GetWorkingDirectory();
				SetState(RemoteFileSystemState.Ready);
			}
			catch (Exception x)
			{
				SetState(RemoteFileSystemState.Ready);
				if (_userAccountHandler.ChangeRequired)
					throw new SshException("The server requires a new password.", x, SshExceptionStatus.PasswordChangeRequired);
				throw ProcessException(x);
			}
		}

		/// <summary>
		/// Authenticates with the parameters GetAuthenticationParameters returns.
		/// </summary>
		public void Authenticate(object[] parameters)
		{
			if (parameters == null || parameters.Length < 2)
				throw new ArgumentException("Parameter list must contain user name and password", "parameters");
			Authenticate((string)parameters[0], (string)parameters[1],
				parameters.Length > 2 ? (string)parameters[2] : null,
				parameters.Length > 3 ? (string)parameters[3] : null);
		}

		/// <summary>
		/// Gets the user name, password, private key path and passphrase of the last successful
		/// Authenticate.
		/// </summary>
		public object[] GetAuthenticationParameters()
		{
			return _funcParams2;
		}

		/// <summary>
		/// GSSAPI (Kerberos) authentication. The SSH layer has no GSSAPI, so this always throws.
		/// </summary>
		public void AuthenticateGssApi(string userName, string domainName, string servicePrincipalName)
		{
			throw new FileOperationException(string.Format("The '{0}' operation is not supported.", "AuthenticateGssApi"),
				FileOperationExceptionStatus.NotSupported);
		}

		/// <summary>
		/// Closes the session.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				_sshSessionHandler.Close();
			}
			finally
			{
				_connectionEstablished = false;
				_isClosed = true;
				_sshTransport = null;
				_currentDirectory = null;
				SetState(RemoteFileSystemState.Disconnected);
			}
		}

		/// <summary>
		/// Closes the session and releases the component.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && _state != RemoteFileSystemState.Disposed)
			{
				Disconnect();
				SetState(RemoteFileSystemState.Disposed);
			}
			base.Dispose(disposing);
		}

		#endregion

		#region FileSystem members

		/// <summary>
		/// Sftp follows symbolic links when transferring.
		/// </summary>
		public override FileSystemFeatures FileSystemFeatures
		{
			get { return FileSystemFeatures.ResolveSymlink; }
		}

		/// <summary>
		/// Turns the SSH layer's exceptions into SshException or FileOperationException.
		/// </summary>
		protected override Exception ProcessException(Exception x)
		{
			if (x is SshException || x is FileOperationException || x is ArgumentException)
				return x;
			if (x is Renci.SshNet.Common.SftpPathNotFoundException)
				return new FileOperationException(x.Message, x, FileOperationExceptionStatus.FileOrDirectoryNotFound);
			if (x is Renci.SshNet.Common.SshAuthenticationException || x is Renci.SshNet.Common.SftpException)
				return new SshException(x.Message, x, SshExceptionStatus.OperationFailed);
			if (x is Renci.SshNet.Common.SshOperationTimeoutException)
				return new SshException(x.Message, x, SshExceptionStatus.Timeout);
			Renci.SshNet.Common.SshConnectionException connection = x as Renci.SshNet.Common.SshConnectionException;
			if (connection != null)
				return new SshException(x.Message, x, connection.DisconnectReason == Renci.SshNet.Messages.Transport.DisconnectReason.HostKeyNotVerifiable
					|| connection.DisconnectReason == Renci.SshNet.Messages.Transport.DisconnectReason.KeyExchangeFailed
					? SshExceptionStatus.ConnectFailure : SshExceptionStatus.ConnectionClosed);
			if (x is Renci.SshNet.Common.ProxyException || x is System.Net.Sockets.SocketException)
				return new SshException(x.Message, x, SshExceptionStatus.ConnectFailure);
			if (x is Renci.SshNet.Common.SshException)
				return new SshException(x.Message, x, SshExceptionStatus.ProtocolError);
			return x;
		}

		/// <summary>
		/// Gets or sets whether the transfer engine changes into a directory before listing it.
		/// </summary>
		public override bool ChangeDirectoryBeforeListing
		{
			get { return _changeDirectoryBeforeListing; }
			set { _changeDirectoryBeforeListing = value; }
		}

		/// <summary>
		/// Gets or sets whether the transfer engine changes into a directory before working on its files.
		/// </summary>
		public override bool ChangeDirectoryBeforeFileOperation
		{
			get { return _changeDirectoryBeforeFileOperation; }
			set { _changeDirectoryBeforeFileOperation = value; }
		}

		public override char[] DirectorySeparators
		{
			get { return new char[] { '/' }; }
		}

		public override char[] InvalidPathChars
		{
			get { return FileSystemPath.IllegalRemotePathChars; }
		}

		public override string GetCurrentDirectory()
		{
			if (_currentDirectory == null)
				_currentDirectory = _sftpPacketHandler.GetWorkingDirectory();
			return _currentDirectory;
		}

		public override void SetCurrentDirectory(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			try
			{
				_sftpPacketHandler.ChangeDirectory(path);
				_currentDirectory = _sftpPacketHandler.GetWorkingDirectory();
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		internal override void ClearTempCurrentDirectory()
		{
			_currentDirectory = null;
		}

		public override string NormalizePath(string path)
		{
			return FileSystemPath.NormalizePath(path);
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

		public override void ValidatePath(string path, string paramName)
		{
			FileSystemPath.ValidateRemotePath(path, paramName);
		}

		public override void ValidatePathCanBeEmpty(string path, string paramName)
		{
			FileSystemPath.ValidateRemotePathCanBeEmpty(path, paramName);
		}

		public override CanGetStreamResult CanGetStreamForReading
		{
			get { return CanGetStreamResult.Yes; }
		}

		public override CanGetStreamResult CanGetStreamForWriting
		{
			get { return CanGetStreamResult.Yes; }
		}

		/// <summary>
		/// Opens a remote file for reading from the offset.
		/// </summary>
		public override Stream GetStreamForReading(string filePath, long offset)
		{
			FileSystemPath.ValidateRemotePath(filePath, "filePath");
			try
			{
				return _sftpPacketHandler.Open(filePath, FileMode.Open, FileAccess.Read, offset);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		/// <summary>
		/// Opens a remote file for writing at the offset. Offset 0 creates or truncates the file.
		/// </summary>
		public override Stream GetStreamForWriting(string filePath, long offset)
		{
			FileSystemPath.ValidateRemotePath(filePath, "filePath");
			try
			{
				return _sftpPacketHandler.Open(filePath, offset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, offset);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		public override IFileInfo CreateFileInfo(string path, FileAttributes attrs, long size, DateTime lastWriteTime)
		{
			uint permissions = (attrs & FileAttributes.Directory) != 0 ? 0x41EDu : 0x81A4u;
			return new SftpFileInfo(this, path, GetFileName(path), new SftpFileAttributes(size, permissions, lastWriteTime, lastWriteTime));
		}

		public override void CreateDirectory(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			try
			{
				_sftpPacketHandler.MakeDirectory(path);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		public override void DeleteDirectory(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			try
			{
				_sftpPacketHandler.RemoveDirectory(path);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		public override void DeleteFile(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			try
			{
				_sftpPacketHandler.Remove(path);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		public override void Rename(string path, string newPath)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			FileSystemPath.ValidateRemotePath(newPath, "newPath");
			try
			{
				_sftpPacketHandler.Rename(path, newPath);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		public override IFileInfoCollection ListDirectory()
		{
			return ListDirectory(null, null, false);
		}

		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition)
		{
			return ListDirectory(null, searchCondition, false);
		}

		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			return ListDirectory(null, searchCondition, alwaysIncludeDirectories);
		}

		public override IFileInfoCollection ListDirectory(string path)
		{
			return ListDirectory(path, null, false);
		}

		public override IFileInfoCollection ListDirectory(string path, SearchCondition searchCondition)
		{
			return ListDirectory(path, searchCondition, false);
		}

		/// <summary>
		/// Lists a directory (the current one when path is null or empty). The Listing event is
		/// raised for each entry; entries that do not match searchCondition are left out, except
		/// directories when alwaysIncludeDirectories is true.
		/// </summary>
		public override IFileInfoCollection ListDirectory(string path, SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			if (string.IsNullOrEmpty(path))
				path = GetCurrentDirectory();
			SetState(RemoteFileSystemState.Reading);
			try
			{
				SftpFileInfoCollection result = new SftpFileInfoCollection();
				foreach (SftpFileInfo item in _sftpPacketHandler.List(this, path))
				{
					SftpListingEventArgs e = new SftpListingEventArgs(null, item);
					SftpListingEventHandler handler = _listCompletedHandler;
					if (handler != null)
						handler(this, e);
					if (e.Cancel)
						break;
					if (e.Skip || e.File == null)
						continue;
					result.unfilteredCount++;
					if ((alwaysIncludeDirectories && e.File.IsDirectory) || e.File.Matches(searchCondition))
						result.Add(e.File);
				}
				return result;
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
			finally
			{
				SetState(RemoteFileSystemState.Ready);
			}
		}

		public override string[] ListName()
		{
			return ListName(null);
		}

		/// <summary>
		/// Lists the names of the entries of a directory.
		/// </summary>
		public override string[] ListName(string path)
		{
			List<string> names = new List<string>();
			foreach (SftpFileInfo item in ListDirectory(path))
				names.Add(item.Name);
			return names.ToArray();
		}

		public override string[] ListRawName()
		{
			return ListRawName(null);
		}

		/// <summary>
		/// Lists the entries of a directory as ls -l lines. The SSH layer does not pass on the
		/// server's lines, so they are built from the attributes.
		/// </summary>
		public override string[] ListRawName(string path)
		{
			List<string> lines = new List<string>();
			foreach (SftpFileInfo item in ListDirectory(path))
				lines.Add(item.LongName);
			return lines.ToArray();
		}

		private SftpFileAttributes Stat(string path)
		{
			try
			{
				return _sftpPacketHandler.Stat(path);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		private SftpFileAttributes StatExisting(string path)
		{
			SftpFileAttributes attributes = Stat(path);
			if (attributes == null)
				throw new FileOperationException(string.Format("File or directory '{0}' not found", path), FileOperationExceptionStatus.FileOrDirectoryNotFound);
			return attributes;
		}

		public override bool DirectoryExists(string directoryPath)
		{
			FileSystemPath.ValidateRemotePath(directoryPath, "directoryPath");
			IFileInfo info = GetFileInfo(directoryPath);
			return info != null && info.IsDirectory;
		}

		public override bool FileExists(string filePath)
		{
			FileSystemPath.ValidateRemotePath(filePath, "filePath");
			IFileInfo info = GetFileInfo(filePath);
			return info != null && info.IsFile;
		}

		/// <summary>
		/// Gets the information of an entry, or null when it does not exist. A link gives its
		/// target's attributes under the link's path.
		/// </summary>
		public override IFileInfo GetFileInfo(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			SftpFileAttributes attributes = Stat(path);
			if (attributes == null)
				return null;
			return new SftpFileInfo(this, path, GetFileName(path), attributes);
		}

		public override long GetFileLength(string filePath)
		{
			FileSystemPath.ValidateRemotePath(filePath, "filePath");
			return StatExisting(filePath).Size;
		}

		public override DateTime GetLastWriteTime(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			return StatExisting(path).LastWriteTime;
		}

		/// <summary>
		/// Sets the last write time (and the access time with it).
		/// </summary>
		public override void SetLastWriteTime(string path, DateTime lastWriteTime)
		{
			SftpFileAttributes attributes = new SftpFileAttributes();
			attributes.LastWriteTime = lastWriteTime;
			SetFileAttributes(path, attributes);
		}

		/// <summary>
		/// Sets the attributes that were set on the attributes object.
		/// </summary>
		public void SetFileAttributes(string path, SftpFileAttributes attributes)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			if (attributes == null)
				throw new ArgumentNullException("attributes");
			try
			{
				_sftpPacketHandler.SetStat(path, attributes);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		/// <summary>
		/// Sets the attributes on the entries of a directory that match the condition, and in
		/// its subdirectories when recursive.
		/// </summary>
		public void SetMultipleFilesAttributes(string path, SftpFileAttributes attributes, bool recursive, SearchCondition searchCondition)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			foreach (SftpFileInfo item in ListDirectory(path, searchCondition, recursive))
			{
				if (item.Matches(searchCondition))
					SetFileAttributes(item.FullName, attributes);
				if (recursive && item.IsDirectory)
					SetMultipleFilesAttributes(item.FullName, attributes, true, searchCondition);
			}
		}

		/// <summary>
		/// Gets the absolute path a symbolic link resolves to. The server resolves the whole chain
		/// of links, so this is the final target, not the text stored in the link.
		/// </summary>
		public string GetSymlinkPath(string path)
		{
			FileSystemPath.ValidateRemotePath(path, "path");
			try
			{
				return _sftpPacketHandler.RealPath(path);
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		/// <summary>
		/// Gets the difference between the server's clock and the local clock, by writing a
		/// temporary file in the current directory and reading its time (1 s resolution).
		/// </summary>
		public TimeSpan GetServerTimeDifference()
		{
			string path = CombinePath(GetCurrentDirectory(), ".time" + Guid.NewGuid().ToString("N"));
			try
			{
				DateTime now = DateTime.Now;
				_sftpPacketHandler.Open(path, FileMode.Create, FileAccess.Write, 0).Dispose();
				DateTime serverTime = StatExisting(path).LastWriteTime;
				_sftpPacketHandler.Remove(path);
				return serverTime - now;
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
		}

		/// <summary>
		/// Creates a new Sftp with the same settings, event handlers and connection and
		/// authentication parameters, not connected.
		/// </summary>
		public override IFileSystem Clone()
		{
			Sftp clone = new Sftp();
			clone._funcParams1 = _funcParams1;
			clone._funcParams2 = _funcParams2;
			clone._changeDirectoryBeforeListing = _changeDirectoryBeforeListing;
			clone._changeDirectoryBeforeFileOperation = _changeDirectoryBeforeFileOperation;
			clone._bannerHandler = _bannerHandler;
			clone._hostKeyVerifyingHandler = _hostKeyVerifyingHandler;
			clone._passwordChangeRequestHandler = _passwordChangeRequestHandler;
			clone._commandResponseHandler = _commandResponseHandler;
			clone._listCompletedHandler = _listCompletedHandler;
			clone.SynchronizingObject = SynchronizingObject;
			CopyMembersToOtherSystem(clone);
			return clone;
		}

		#endregion

		#region Data transfer

		public override long TransferDataFromFileToStream(IFileInfo sourceFile, long sourceOffset, IFileSystem destinationFileSystem, IFileInfo destinationFile, Stream destinationStream, long length)
		{
			return DownloadFileInternal(null, sourceFile.FullName, length, destinationFileSystem as FileSystem,
				destinationFile == null ? null : destinationFile.FullName, destinationStream, sourceOffset, sourceFile.Length - sourceOffset, true, false);
		}

		protected internal override long TransferDataFromFileToStream(IFileInfo sourceFile, IFileSystem destinationFileSystem, IFileInfo destFile, Stream destinationStream, bool forComparison, long offset)
		{
			return DownloadFileInternal(null, sourceFile.FullName, -1, destinationFileSystem as FileSystem,
				destFile == null ? null : destFile.FullName, destinationStream, offset, sourceFile.Length - offset, !forComparison, false);
		}

		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, long sourceOffset, IFileInfo destinationFile, long destinationOffset, long length)
		{
			return UploadFileInternal(UploadMode.Upload, null, destinationFile.FullName, sourceFileSystem as FileSystem,
				sourceFile == null ? null : sourceFile.FullName, source, destinationOffset, sourceOffset, length, true);
		}

		public override long TransferDataFromStreamToFile(IFileSystem sourceFileSystem, IFileInfo sourceFile, Stream source, IFileInfo destinationFile)
		{
			return UploadFileInternal(UploadMode.Upload, null, destinationFile.FullName, sourceFileSystem as FileSystem,
				sourceFile == null ? null : sourceFile.FullName, source, 0, 0, -1, true);
		}

		/// <summary>
		/// Downloads a remote file into a stream.
		/// </summary>
		public long DownloadFile(string remotePath, Stream outputStream)
		{
			return DownloadFile(remotePath, outputStream, 0);
		}

		/// <summary>
		/// Downloads a remote file, from remoteOffset on, into a stream.
		/// </summary>
		public long DownloadFile(string remotePath, Stream outputStream, long remoteOffset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (outputStream == null)
				throw new ArgumentNullException("outputStream", "Stream cannot be null.");
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			return DownloadFileInternal(null, remotePath, -1, null, null, outputStream, remoteOffset, 0, true, false);
		}

		/// <summary>
		/// Downloads a remote file to a local file.
		/// </summary>
		public long DownloadFile(string remotePath, string localPath)
		{
			return DownloadFile(remotePath, localPath, 0, 0);
		}

		/// <summary>
		/// Downloads a remote file from remoteOffset on and writes it into the local file at
		/// localOffset. With both offsets 0 the local file is created or replaced.
		/// </summary>
		public long DownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			if (localOffset < 0)
				throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
			return DownloadFileInternal(localOffset > 0 ? FileMode.OpenOrCreate : FileMode.Create, null, remotePath, remoteOffset, localPath, localOffset, -1, -1);
		}

		/// <summary>
		/// Downloads the rest of a remote file, appending it to the local file from the local
		/// file's length on.
		/// </summary>
		public long ResumeDownloadFile(string remotePath, string localPath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			long localLength = File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
			return DownloadFileInternal(FileMode.Append, null, remotePath, localLength, localPath, localLength, -1, -1);
		}

		/// <summary>
		/// Uploads a stream, from its current position, to a remote file.
		/// </summary>
		public long UploadFile(Stream sourceStream, string remotePath)
		{
			return UploadFile(sourceStream, remotePath, 0, -1);
		}

		/// <summary>
		/// Uploads length bytes (all when negative) of a stream, from its current position, into
		/// the remote file at remoteOffset. Offset 0 creates or replaces the remote file.
		/// </summary>
		public long UploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (sourceStream == null)
				throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			return UploadFileInternal(UploadMode.Upload, null, remotePath, null, null, sourceStream, remoteOffset, 0, length, true);
		}

		/// <summary>
		/// Uploads a local file to a remote file.
		/// </summary>
		public long UploadFile(string localPath, string remotePath)
		{
			return UploadFile(localPath, remotePath, 0, 0, -1);
		}

		/// <summary>
		/// Uploads length bytes (all when negative) of a local file from localOffset on into the
		/// remote file at remoteOffset. Offset 0 creates or replaces the remote file.
		/// </summary>
		public long UploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (localOffset < 0)
				throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			return UploadFileInternal(UploadMode.Upload, null, remotePath, localPath, remoteOffset, localOffset, length);
		}

		/// <summary>
		/// Uploads what the remote file is missing: the stream's bytes after as many bytes as the
		/// remote file already has.
		/// </summary>
		public long ResumeUploadFile(Stream sourceStream, string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (sourceStream == null)
				throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
			return UploadFileInternal(UploadMode.Resume, null, remotePath, null, null, sourceStream, 0, 0, -1, true);
		}

		/// <summary>
		/// Uploads what the remote file is missing from the local file.
		/// </summary>
		public long ResumeUploadFile(string localPath, string remotePath)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			return UploadFileInternal(UploadMode.Resume, null, remotePath, localPath, 0, 0, -1);
		}

		/// <summary>
		/// Downloads a remote file into a local file opened with localMode. remoteLength is the
		/// size reported in progress events (-1 when unknown).
		/// </summary>
		internal long DownloadFileInternal(FileMode localMode, object userState, string remotePath, long remoteOffset, string localPath, long localOffset, long length, long remoteLength)
		{
			FileStream output = null;
			try
			{
				try
				{
					output = new FileStream(localPath, localMode, FileAccess.Write);
					if (localMode != FileMode.Append && localOffset > 0)
						output.Seek(localOffset, SeekOrigin.Begin);
				}
				catch (Exception x)
				{
					throw ProcessException(x);
				}
				return DownloadFileInternal(userState, remotePath, length, DiskFileSystem.Default, localPath, output, remoteOffset, remoteLength, true, false);
			}
			finally
			{
				if (output != null)
					output.Close();
			}
		}

		/// <summary>
		/// Copies length bytes (all when negative) of a remote file from remoteOffset on into
		/// targetStream. Progress events name targetFileSystem and targetPath; totalLength is the
		/// size they report (-1 when unknown). sendingState marks a download made for an upload.
		/// </summary>
		internal long DownloadFileInternal(object userState, string remotePath, long length, FileSystem targetFileSystem, string targetPath, Stream targetStream, long remoteOffset, long totalLength, bool raiseStreamEvents, bool sendingState)
		{
			if (totalLength <= 0)
				totalLength = length;
			CountTransfer(1);
			SetState(RemoteFileSystemState.Reading);
			try
			{
				using (Stream source = _sftpPacketHandler.Open(remotePath, FileMode.Open, FileAccess.Read, remoteOffset))
				{
					TransferState state = sendingState ? TransferState.SendingComplete : TransferState.Receiving;
					return _requestQueue.Copy(source, targetStream, length, delegate(long total, int read)
					{
						if (raiseStreamEvents)
							OnProgress(new FileSystemProgressEventArgs(userState, state, total, read, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0, totalLength, targetStream));
						return !IsCancelling();
					});
				}
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
			finally
			{
				CountTransfer(-1);
			}
		}

		/// <summary>
		/// Uploads a local file opened at localOffset (or, to resume, at the remote file's length).
		/// </summary>
		internal long UploadFileInternal(UploadMode mode, object userState, string remotePath, string localPath, long remoteOffset, long localOffset, long length)
		{
			FileStream input = null;
			try
			{
				try
				{
					input = new FileStream(localPath, FileMode.Open, FileAccess.Read);
					if (localOffset > 0)
						input.Seek(localOffset, SeekOrigin.Begin);
				}
				catch (Exception x)
				{
					throw ProcessException(x);
				}
				return UploadFileInternal(mode, userState, remotePath, DiskFileSystem.Default, localPath, input, remoteOffset, localOffset, length, true);
			}
			finally
			{
				if (input != null)
					input.Close();
			}
		}

		/// <summary>
		/// Copies length bytes (all when negative) of sourceStream, from its current position,
		/// into the remote file. Upload writes at remoteOffset (0 creates or replaces the file),
		/// Resume skips as many source bytes as the remote file has and appends the rest.
		/// sourceOffset is the position reported in progress events.
		/// </summary>
		internal long UploadFileInternal(UploadMode mode, object userState, string remotePath, FileSystem sourceFileSystem, string sourcePath, Stream sourceStream, long remoteOffset, long sourceOffset, long length, bool raiseStreamEvents)
		{
			CountTransfer(1);
			SetState(RemoteFileSystemState.Sending);
			try
			{
				FileMode remoteMode = remoteOffset > 0 ? FileMode.OpenOrCreate : FileMode.Create;
				if (mode == UploadMode.Resume)
				{
					SftpFileAttributes existing = _sftpPacketHandler.Stat(remotePath);
					long skip = existing == null ? 0 : existing.Size;
					if (skip > 0)
					{
						if (sourceStream.CanSeek)
							sourceStream.Seek(skip, SeekOrigin.Current);
						else
							_requestQueue.Copy(sourceStream, Stream.Null, skip, null);
					}
					sourceOffset += skip;
					remoteMode = FileMode.Append;
					remoteOffset = 0;
				}
				using (Stream target = _sftpPacketHandler.Open(remotePath, remoteMode, FileAccess.Write, remoteOffset))
				{
					return _requestQueue.Copy(sourceStream, target, length, delegate(long total, int read)
					{
						if (raiseStreamEvents)
							OnProgress(new FileSystemProgressEventArgs(userState, TransferState.Sending, total, read, sourceFileSystem, sourcePath, null, this, remotePath, null, sourceStream, sourceOffset, remoteOffset, length, null));
						return !IsCancelling();
					});
				}
			}
			catch (Exception x)
			{
				throw ProcessException(x);
			}
			finally
			{
				CountTransfer(-1);
			}
		}

		/// <summary>
		/// Counts running transfers; the state returns to Ready when the last one ends.
		/// </summary>
		private void CountTransfer(int change)
		{
			int count = System.Threading.Interlocked.Add(ref _transfersCount, change);
			if (change < 0 && count == 0)
				SetState(RemoteFileSystemState.Ready);
		}

		#endregion
	}
}
