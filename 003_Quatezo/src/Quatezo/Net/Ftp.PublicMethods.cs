namespace Quatezo.Net
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Diagnostics;
	using System.Net.Sockets;
	using System.Collections;
	using System.IO.Compression;
	using Quatezo.IO;
	using Quatezo.Security;
	using UltimateFtpInternal;

	public partial class Ftp : FileSystem, IRemoteFileSystem, IDisposable
	{
		#region - Public Methods -
		/// <summary>
		/// Connect with encyrption using the specified host with the supplied port number.
		/// </summary>
		public void Connect(string serverName, int serverPort, SecurityMode security)
		{

			// Builds default security settings that route certificate requests and received
			// certificates to this instance's handlers, with the unparsed host name as the default
			// target name.
			SecureSettings securityProperties = new SecureSettings();
			securityProperties.CertificateRequiredHandler = new Quatezo.Security.CertificateRequiredEventRelay(this, new Quatezo.Security.CertificateRequiredEventHandler(this.OnCertificateRequired));
			securityProperties.CertificateReceivedHandler = new Quatezo.Security.CertificateReceivedEventRelay(this, new Quatezo.Security.CertificateReceivedEventHandler(this.OnCertificateReceived));
			securityProperties.TargetHost = serverName;
			Connect(serverName, serverPort, securityProperties, security);
		}

		/// <summary>
		/// Connect using given parameters.
		/// </summary>
		/// <param name="parameters">Connect expects an array of parameters accepted by Connect(string,int[,SecurityMode]) method. The first item must be server address, the second item must be port number and the third parameter can optionally be the security mode.</param>
		public void Connect(object[] parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");
			// Accepts exactly two or three items. Any other count is rejected before any cast is
			// attempted.
			if (parameters.Length < 2 || parameters.Length > 3)
				throw new ArgumentException("First item must be server address, the second item must be port number and the third parameter can optionally be the security mode.", "parameters");
			string serverName;
			int serverPort;
			SecurityMode security;
			// A wrong item type, such as a boxed long in place of an int or a null port, makes the
			// cast throw. The message is then replaced with one uniform ArgumentException.
			try
			{
				serverName = (string)parameters[0];
				serverPort = (int)parameters[1];
				// When the third item is left out, the connection is made without security.
				security = parameters.Length > 2 ? (SecurityMode)parameters[2] : SecurityMode.None;
			}
			catch
			{
				throw new ArgumentException("First item must be server address, the second item must be port number and the third parameter can optionally be the security mode.", "parameters");
			}

			Connect(serverName, serverPort, security);
		}

		/// <summary>
		/// Returns the raw welcome message from the server. On any failure, the connection state is
		/// reset and the exception goes through ProcessException before it is rethrown.
		/// </summary>
		internal string Connect(string serverName, int serverPort, SecureSettings securityProperties, SecurityMode security)
		{
			if (serverName == null)
				throw new ArgumentNullException("serverName", "Hostname cannot be null.");
			// Leading and trailing white space is removed before the empty check, so a name made
			// only of spaces is rejected as empty.
			serverName = serverName.Trim();
			if (serverName.Length == 0)
				throw new ArgumentException("Hostname cannot be empty.", "serverName");

			if (serverName.StartsWith("ftp://"))
			{
				Uri ftpUrl;
				try
				{
					ftpUrl = new Uri(serverName);
				}
				catch
				{
					ftpUrl = null;
				}
				if (ftpUrl != null)
				{
					if (ftpUrl.Port != DefaultPort && ftpUrl.Port != serverPort)
					{
						if (serverPort != DefaultPort)
							throw new InvalidOperationException("Two different server ports specified.");
						serverPort = ftpUrl.Port;
					}
					serverName = ftpUrl.Host;
				}
			}

			if (!Verifier.IsHostName(serverName))
				throw new ArgumentException("Hostname is invalid.", "serverName");
			if (serverPort < 1 || serverPort > 65535)
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");

			// Connection parameters are stored only after all argument checks have passed.
			WaitForReady();
	
			commandArguments = new object[] { serverName, serverPort, security };
			try
			{
				try
				{
					#region - Set proxy. -
					// A per-call relay (socketFactory) or a bypass rule replaces the configured proxy with a
					// fresh default FtpProxy, so no FTP-level proxy commands are sent in those
					// cases.
					if (Proxy.IsBypassed(serverName, serverPort) || socketFactory != null)
						connectionProxy = new FtpProxy();
					else
						connectionProxy = Proxy;
					#endregion - Set proxy. -

					#region - Validate security mode. -
					// SITE, USER and OPEN proxies send the target host in plain FTP commands, so
					// they cannot be combined with any TLS/SSL mode.
					if (security != SecurityMode.None)
					{
						switch (connectionProxy.ProxyType)
						{
							case FtpProxyType.Site:
							case FtpProxyType.User:
							case FtpProxyType.Open:
								throw new InvalidOperationException("Invalid operation. TLS/SSL cannot be used with FTP proxy.");
						}
					}
					#endregion - Validate security mode. -

					ChangeFileRemoteState(RemoteFileSystemState.Connecting);
					string proxyStatus = socketFactory != null ? socketFactory.ToString() : Proxy.ToString();
					// The format arguments are ordered {0} host, {1} port, {4} proxy, {2} product
					// name and {3} assembly version. Keep this order in step with the format
					// string.
					TraceInformation(TraceEventType.Information, FtpTraceCategory.Connecting, "Connecting to {0}:{1} through proxy {4} [{2} v{3} (Production Version)].", serverName, serverPort, "UltimateFtp", GetType().Assembly.GetName().Version, proxyStatus);

					networkControlChannel = new ControlConnection(this, socketFactory, serverName, serverPort);

					#region - Set host and port. -
					connectedHost = serverName;
					connectedPort = serverPort;
					#endregion - Set host and port. -

					// Implicit mode starts TLS on the socket before any FTP bytes are read, so the
					// handshake must finish before the welcome message is read.
					if (security == SecurityMode.Implicit)
					{
						#region - Set security mode properties. -
						// Cloning keeps the caller's properties object from being changed when
						// TargetName is filled in.
						securityProperties = securityProperties != null ? securityProperties.Clone() : new SecureSettings();
						if (string.IsNullOrEmpty(securityProperties.TargetHost))
							securityProperties.TargetHost = connectedHost;
						#endregion - Set security mode properties. -

						#region - Connect connection socket. -
						try
						{
							networkControlChannel.Secure(securityProperties);
						}
						catch (SecureSocketException ex)
						{
							// The data attached to the failed handshake is the text the server
							// sent. It is used to diagnose protocol mismatches.
							string serverResponse = ex.GetData(null) as string;
							if (serverResponse != null)
							{
								if (serverResponse.StartsWith("SSH-"))
									throw new FtpException("You are trying to connect to an SSH server that is not supported by UltimateFtp. Please use UltimateSftp or UltimateSshShellTelnet instead. It is available at http://www.vendor.example/component/sftp.net/", ex, FtpExceptionStatus.InvalidResponse);
								// Three digits followed by a space or hyphen is the form of an FTP
								// reply line. Getting one here means the server spoke plain FTP
								// where TLS was expected.
								if (Char.IsNumber(serverResponse[0]) && Char.IsNumber(serverResponse[1]) && Char.IsNumber(serverResponse[2]))
								{
									if (serverResponse[3] == ' ' || serverResponse[3] == '-')
										throw new FtpException("You are trying to connect to an ordinary FTP or explicitly secured FTP/SSL server using the Implicit FTP/SSL mode. Please use Explicit security mode instead.", ex, FtpExceptionStatus.InvalidResponse);
								}
							}
							// Rewrapping keeps the original failure as the inner exception for any
							// other handshake error.
							throw new SecureSocketException(ex.Message, ex);
						}
						#endregion - Connect connection socket. -

						#region - Set connection properties. -
						// In implicit mode the data channel protection starts at None. It is set
						// later by SetupDataProtection.
						dataProtection = TriState.No;
						secureSettings = securityProperties;
						securityMode = security;
						tlsControlNegotiated = true;
						#endregion - Set connection properties. -
					}
				
					#region - Read and process welcome message. -
					FtpResponse response;
					ChangeFileRemoteState(RemoteFileSystemState.Reading);
					try
					{
						// Reads until a 2xx reply arrives, so any preliminary lines of the welcome
						// banner are consumed.
						response = GetResponse(2);
					}
					catch (FtpException ex)
					{
						// A timeout here most often means the security mode does not match the
						// server. The message tells the caller to check the settings.
						if (ex.Status == FtpExceptionStatus.Timeout)
							throw new FtpException("No welcome message received within the allowed time. It is possible that you have tried to connect to the server with wrong security settings, be sure that the server is an ordinary FTP or explicitly secured FTP/SSL server and your security settings are correct.", ex, FtpExceptionStatus.Timeout);
						throw new FtpException(ex);
					}
					#endregion - Read and process welcome message. -

					#region - Proxy related settings. -
					// These two fields hold suffixes that are appended to the USER and PASS
					// commands. They are cleared here so that nothing from an earlier connection
					// leaks into this one.
					proxyUserSuffix = "";
					proxyPasswordSuffix = "";

					FtpProxyType proxyType = connectionProxy.ProxyType;
					// Proxy commands name the target as "host:port" only when the port is not the
					// default, for example "example.org:2121".
					if (serverPort != DefaultPort)
						serverName = serverName + ":" + serverPort;
					string welcomeMessage = response.RawResponse;
					switch (proxyType)
					{
						// A SITE or OPEN proxy is told the target host before login. After that,
						// connectionProxy is replaced with a plain proxy of the same type, so its credentials
						// are not used again.
						case FtpProxyType.Site:
							Write("SITE " + serverName);
							response = GetResponse(2);
							connectionProxy = new FtpProxy();
							connectionProxy.ProxyType = proxyType;
							break;
						case FtpProxyType.User:
							// A USER proxy takes the target in the user name: "user@host". With
							// proxy credentials, the form becomes "user@proxyUser@host" and
							// "pass@proxyPass". A Blue Coat proxy instead takes "user@host
							// proxyUser".
							proxyUserSuffix = "@" + serverName;
							if (!string.IsNullOrEmpty(connectionProxy.UserName))
							{
								if (welcomeMessage.IndexOf("Blue Coat") != -1)
								{
									serverType = ServerType.BlueCoat;
								}
								if (serverType == ServerType.BlueCoat)
								{
									proxyUserSuffix = "@" + serverName + " " + connectionProxy.UserName;
								}
								else
								{
									proxyUserSuffix = "@" + connectionProxy.UserName + proxyUserSuffix;
									if (!string.IsNullOrEmpty(connectionProxy.Password))
									{
										proxyPasswordSuffix = "@" + connectionProxy.Password;
									}
								}
							}
							connectionProxy = new FtpProxy();
							connectionProxy.ProxyType = proxyType;
							break;
						case FtpProxyType.Open:
							Write("OPEN " + serverName);
							response = GetResponse(2);
							connectionProxy = new FtpProxy();
							connectionProxy.ProxyType = proxyType;
							break;
						default:
							// Data protection is set up before login only for implicit
							// connections, and never for servers that announce themselves as ICC
							// FTP Service.
							bool autoUpgradeSecurity = true;
							if (welcomeMessage != null)
							{
								if (welcomeMessage.IndexOf("Microsoft FTP Service (Version 5.0)") >= 0)
								{
									serverType = ServerType.MsFtp5;
								}
								else if (welcomeMessage.IndexOf("ICC FTP Service") >= 0)
								{
									autoUpgradeSecurity = false;
								}
							}
							if (security != SecurityMode.Implicit)
							{
								autoUpgradeSecurity = false;
							}
							if (autoUpgradeSecurity)
							{
								SetupDataProtection();
							}
							// The configured proxy is cloned, so later changes to the shared proxy
							// settings do not affect this connection.
							connectionProxy = connectionProxy.Clone();
							break;
					}
					#endregion - Proxy related settings. -

					#region - Try to determine server type. -
					// The welcome text is read again from the latest response. For SITE and OPEN
					// proxies, that is the reply from the target server after the proxy command,
					// not the proxy's own banner.
					welcomeMessage = response.RawResponse;
					if (welcomeMessage != null)
					{
						// The checks are ordered from most to least specific. "Microsoft FTP
						// Service" alone would also match the 5.0 and 7.0 banners, so those must
						// be tested first.
						if (welcomeMessage.IndexOf("Microsoft FTP Service (Version 5.0)") >= 0)
						{
							serverType = ServerType.MsFtp5;
						}
						else if (welcomeMessage.IndexOf("Microsoft FTP Service (Version 7.0)") >= 0)
						{
							serverType = ServerType.MsFtp7;
						}
						else if (welcomeMessage.IndexOf("Microsoft FTP Service") >= 0)
						{
							serverType = ServerType.MsFtp;
						}
						else if (welcomeMessage.IndexOf("GlobalSCAPE") >= 0)
						{
							serverType = ServerType.GlobalScape;
						}
						else if (welcomeMessage.IndexOf("WS_FTP") >= 0)
						{
							serverType = ServerType.WsFtp;
						}
						else if (welcomeMessage.IndexOf("XFB Gateway") >= 0)
						{
							serverType = ServerType.Xfb;
						}
						else if (welcomeMessage.IndexOf("zFTPServer") >= 0)
						{
							serverType = ServerType.Zftp;
						}
						else if (welcomeMessage.IndexOf("Serv-U") >= 0)
						{
							serverType = ServerType.Servu;
						}
						else if (welcomeMessage.IndexOf("SecureTransport") >= 0)
						{
							serverType = ServerType.Tumbleweed;
						}
						else if (welcomeMessage.IndexOf("VShell") >= 0)
						{
							serverType = ServerType.VShell;
						}
						else if (welcomeMessage.IndexOf("Cerberus") >= 0)
						{
							serverType = ServerType.Cerberus;
						}
						else if (welcomeMessage.IndexOf("Gene6") >= 0)
						{
							serverType = ServerType.Gene6;
							// The value in serverVersion stores the server version as major*10+minor. For
							// example, vsFTPd 2.0 becomes 20, and any vsFTPd later than 2.0 counts
							// as 21.
							if (welcomeMessage.IndexOf("v3.0") >= 0 || welcomeMessage.IndexOf("v3.1") >= 0)
							{
								serverVersion = 30;
							}
						}
						else if (welcomeMessage.IndexOf("vsFTPd") >= 0)
						{
							serverType = ServerType.VsFtpd;
							if (welcomeMessage.IndexOf("vsFTPd 1.") >= 0)
							{
								serverVersion = 10;
							}
							else if (welcomeMessage.IndexOf("vsFTPd 2.0") >= 0)
							{
								serverVersion = 20;
							}
							else
							{
								serverVersion = 21;
							}
						}
						else if (welcomeMessage.IndexOf("IBM FTP CS") >= 0) 
						{
							serverType = ServerType.IbmFtp;
						}
					}
					#endregion - Try to determine server type. -

					#region - Write host command for servers like Novell NetWare. -
					// HOST is sent only when the capability is both enabled locally (detectedFeatures) and
					// supported (enabledFeatures). When a proxy is used, serverName here may already include
					// ":port".
					if ((detectedFeatures & enabledFeatures & FtpFeatures.Host) != 0)
					{
						Write("HOST " + serverName);
						GetResponse(0);
					}
					#endregion - Write host command for servers like Novell NetWare. -

					// The flag is set before the explicit TLS upgrade, because the upgrade already
					// runs over the established command channel.
					connected = true;

					#region - Upgrade to SSL if explicit security defined. -
					if (security == SecurityMode.Explicit)
					{
						// Only SSL 2 leaves the data channel unencrypted (Cleared). Every other
						// protocol set protects data transfers as well.
						requestSecureChannel = securityProperties.Protocols != CustomSecuritySuites.Ssl2;
						EnableSSL(securityProperties, sslAuthMode);
						securityMode = security;
					}
					#endregion - Upgrade to SSL if explicit security defined. -

					EstablishSecurityChannel();
					ValidateSupportedCommands();
					// Resetting the counter keeps a keep-alive NOOP from being sent right after a
					// successful connect.
					ResetKeepAliveCounter();
					return welcomeMessage;
				}
				catch (SocketException ex)
				{
					CloseConnection();
					throw new FtpException(ex, FtpExceptionStatus.SocketError);
				}
				catch(ProxySocketException ex)
				{
					// Proxy socket failures are mapped to matching FTP statuses. Any status not
					// listed becomes a SocketError.
					CloseConnection();
					FtpExceptionStatus ftpExceptionStatus;
					switch(ex.Status)
					{
						case ProxySocketExceptionStatus.ConnectionFailed:
							ftpExceptionStatus = FtpExceptionStatus.ConnectionFailed;
							break;
						case ProxySocketExceptionStatus.ConnectionClosed:
							ftpExceptionStatus = FtpExceptionStatus.ConnectionClosed;
							break;
						default:
							ftpExceptionStatus = FtpExceptionStatus.SocketError;
							break;
						case ProxySocketExceptionStatus.UnknownHost:
							ftpExceptionStatus = FtpExceptionStatus.UnknownHost;
							break;
					}
					throw new FtpException(ex.Message, ex, ftpExceptionStatus);
				}
				catch (SecureSocketException ex)
				{
					CloseConnection();
					throw new SecureSocketException(ex.Message, ex);
				}
				catch
				{
					CloseConnection();
					throw;
				}
			}
			catch (Exception ex)
			{
				// ProcessException runs for every failure, including argument and state errors
				// raised inside this block, before the exception is rethrown.
				ProcessException(ex);
				throw;
			}
		}

		/// <summary>
		/// Creates a directory on the remote server.
		/// </summary>
		public override void CreateDirectory(string remotePath)
		{
			// The path is validated before the object state check, so a bad argument is reported
			// even when the object is disconnected.
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			WaitForReady();
			try
			{
				EnsureConnected();
				// AddPath is applied here, unlike DirectoryExists and FileExists, which pass the
				// path on unchanged.
				CreateDirectoryCore(AddPath(remotePath));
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
		/// Deletes a file from the remote server.
		/// </summary>
		/// <param name="remotePath">Complete path of the file to delete (UltimateFtp version 1.1.602 or above).</param>
		/// <exception cref="ArgumentException">Invalid remote path specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public override void DeleteFile(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			// The path goes to DELE unchanged, without AddPath or encoding.
			SendSimpleCommand("DELE " + remotePath);
		}

		/// <summary>
		/// Returns true if the specified directory exists.
		/// </summary>
		/// <param name="remotePath">Remote path of the directory. If remotePath beginning with "./" or "../", the remotePath refers to a relative path.</param>
		public override bool DirectoryExists(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			WaitForReady();
			try
			{
				EnsureConnected();
				return IsDirectory(remotePath);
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
		/// Disconnect from a remote host.
		/// </summary>
		public void Disconnect()
		{
			WaitForReady();
			try
			{
				// Disconnecting an already disconnected object does nothing, apart from resetting
				// the keep-alive counter.
				if (remoteFileSystemState == RemoteFileSystemState.Disconnected)
				{
					ResetKeepAliveCounter();
					return;
				}
				try
				{
					// QUIT is sent only when the command channel is idle or multitasking.
					// Otherwise the connection is just reset.
					if (remoteFileSystemState == RemoteFileSystemState.Ready || remoteFileSystemState == RemoteFileSystemState.MultiTasking)
					{
						Write("QUIT");
						GetResponse(2);
					}
				}
				catch (InvalidOperationException)
				{
				}
				catch (FtpException)
				{
				}
				catch (SecureSocketException)
				{
				}
				finally
				{
					// The local state is always reset, even when QUIT fails or the server replies
					// with an error.
					CloseConnection();
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
		}

		/// <summary>
		/// Check whether the speicified file exists on remote server.
		/// </summary>
		public override bool FileExists(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			// The current directory and the root are directories, so they are reported as not
			// being files without contacting the server.
			if (remotePath == "." || remotePath == "/")
			{
				return false;
			}
			WaitForReady();
			try
			{
				EnsureConnected();
				return IsFile(remotePath);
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
		/// Flushes any data from the command channel until the specified amount of time has elapsed.
		/// </summary>
		/// <param name="timeLimit">The amount of time in seconds the method will block waiting for data.</param>
		public FtpResponse Flush(int timeLimit)
		{
			if (timeLimit < 0)
				throw new ArgumentOutOfRangeException("timeLimit", timeLimit, "Timeout is out of range of valid values.");
			WaitForReady();
			try
			{
				EnsureConnected();
				SocketBase w = networkControlChannel.Socket;
				switch (remoteFileSystemState)
				{
					case RemoteFileSystemState.Ready:
						// When idle, a 1 µs poll checks whether any unsolicited data is waiting.
						// If there is none, nothing is flushed and null is returned.
						if (!w.Poll(1, SelectMode.SelectRead))
							return null;
						// A socket that is readable with no bytes available means the server
						// closed the connection.
						if (w.Available == 0)
							throw new FtpException("The server has closed the connection.", FtpExceptionStatus.ConnectionClosed);
						break;
					case RemoteFileSystemState.Sending:
						ChangeFileRemoteState(RemoteFileSystemState.Reading);
						break;
					case RemoteFileSystemState.MultiTasking:
						ChangeFileRemoteState(RemoteFileSystemState.Reading);
						break;
					case RemoteFileSystemState.Reading:
						break;
					default:
						throw new InvalidOperationException(
							string.Format("Invalid operation. Ftp object is {0}.", remoteFileSystemState.ToString().ToLower())
						);
				}
				// The timeout is given in seconds, but Poll expects microseconds, so it is
				// multiplied by 1000000: 5 becomes 5000000 µs.
				if (!w.Poll(timeLimit * 1000000, SelectMode.SelectRead))
				{
					if (w.Available == 0)
						throw new FtpException("The server has closed the connection.", FtpExceptionStatus.ConnectionClosed);
					ChangeFileRemoteState(RemoteFileSystemState.Ready);
					return null;
				}
				FtpResponse response = GetResponse(0);
				// Reply classes 1xx and 3xx are intermediate, so one more reply is read to get the
				// final status.
				if (response.ReplyClass == 1 || response.ReplyClass == 3)
					response = GetResponse(0);
				return response;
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
		/// Gets the current working directory on the remote server.
		/// </summary>
		public override string GetCurrentDirectory()
		{
			// The working directory is cached in cachedCurrentDirectory. PWD is sent only when the cache is empty.
			if (cachedCurrentDirectory != null)
				return cachedCurrentDirectory;
			string currentDirectory = FtpParser.ParseWorkingDirectory(SendSimpleCommand("PWD").RawResponse);
			if (currentDirectory == null)
				throw new FtpException(string.Format("Unable to parse server response to {0} command.", "PWD"), FtpExceptionStatus.InvalidResponse);
			cachedCurrentDirectory = currentDirectory;
			return currentDirectory;
		}

		/// <summary>
		/// Opens a stream for reading file from a remote server and optionally resume transfer from the specified position.
		/// </summary>
		/// <param name="remotePath">The path of the remote file to access.</param>
		/// <returns>A download stream.</returns>
		public Stream GetDownloadStream(string remotePath)
		{
			return GetDownloadStream(remotePath, SeekOrigin.Begin, 0);
		}

		/// <summary>
		/// Opens a stream for reading file from a remote server and optionally resume transfer from the specified position.
		/// </summary>
		/// <param name="remotePath">The path of the remote file to access.</param>
		/// <param name="offset">A byte offset relative to the origin devide for seek command. Set to 0 if you want to start from beginning.</param>
		/// <param name="origin">A value of type System.IO.SeekOrigin that specifies the reference point used to obtain the new position.</param>
		/// <returns>A download stream.</returns>
		public Stream GetDownloadStream(string remotePath, SeekOrigin origin, long offset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			EnsureConnected();
			Stream result;
			// The file length is fetched first. It is needed to resolve SeekOrigin.End and is
			// passed to the download state.
			long remoteFileLength = GetRemoteFileSize(remotePath);
			if (origin == SeekOrigin.End)
				offset += remoteFileLength;
			if (offset < 0)
				throw new FtpException("Invalid offset.", FtpExceptionStatus.OperationFailed);
			string command = "RETR " + remotePath;
			WaitForReady();
			try
			{
				// The new transfer keeps a link to the previous networkDataChannel, so transfers form a chain.
				networkDataChannel = new DownloadStream(this, networkDataChannel, command, offset, remoteFileLength);
				OpenDataConnection(true, command, networkDataChannel, null, null, offset, 0, TransferState.GetStream, remotePath, null, 0, null);
				dataStream = new FtpDataStream(networkDataChannel);
				dataStream.ReceiveTimeout = dataReceiveTimeout;
				dataStream.SendTimeout = dataSendTimeout;
				Stream outputStream = dataStream;
				// In zlib mode, the raw data stream is wrapped so the caller reads decompressed
				// bytes.
				if (currentTransferMode == FtpTransferMode.ZlibCompressed)
					outputStream = new ZLibStream(outputStream, CompressionMode.Decompress, false);
				result = outputStream;
			}
			catch (Exception ex)
			{
				ResetKeepAliveCounter();
				ProcessException(ex);
				throw;
			}
			return result;
		}

		/// <summary>
		/// Gets a file from remote server.
		/// </summary>
		/// <param name="remotePath">Relative or complete file path of the file on remote system.</param>
		/// <param name="outputStream">A stream object into which the downloaded data will be written.</param>
		/// <exception cref="ArgumentException">Invalid remote path specified.</exception>
		/// <exception cref="ArgumentNullException">Stream cannot be null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Invalid remote offset specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public long DownloadFile(string remotePath, Stream outputStream)
		{
			return DownloadFile(remotePath, outputStream, 0);
		}

		/// <summary>
		/// Gets a file from remote server.
		/// </summary>
		/// <param name="remotePath">Relative or complete file path of the file on remote system.</param>
		/// <param name="localPath">File path of the file on local file system. This file cannot contain invalid file characters such as *,?.</param>
		/// <exception cref="ArgumentException">Invalid remote path or local path specified.</exception>
		/// <exception cref="System.DirectoryNotFoundException">A directory along the path specified cannot be found.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="System.IO.PathTooLongException">The specified path, file name, or combined exceed the systemdefined maximum length.</exception> 
		/// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public long DownloadFile(string remotePath, string localPath)
		{
			return DownloadFile(remotePath, localPath, 0, 0);
		}

		/// <summary>
		/// Gets a file from remote server.
		/// </summary>
		/// <param name="remotePath">Relative or complete file path of the file on remote system.</param>
		/// <param name="outputStream">A stream object into which the downloaded data will be written.</param>
		/// <param name="remoteOffset">Specify an offset to resume transfer. Set to zero if you do not want to resume transfer or the specified stream is not seekable.</param>
		/// <exception cref="ArgumentException">Invalid remote path specified.</exception>
		/// <exception cref="ArgumentNullException">Stream cannot be null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Invalid stream length, invalid remote offset or local offset specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public long DownloadFile(string remotePath, Stream outputStream, long remoteOffset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			if (outputStream == null)
				throw new ArgumentNullException("outputStream", "Stream cannot be null.");
			// A negative offset is rejected. Zero means the download starts from the beginning.
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			try
			{
				EnsureConnected();
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			// The value -1 is passed where the file length would go, so the length is not known in
			// advance.
			return ReceiveToStream("RETR " + remotePath, remotePath, -1, null, null, outputStream, remoteOffset, true, false);
		}

		/// <summary>
		/// Gets a file or files from remote server using complete file or directory path.
		/// </summary>
		/// <param name="remotePath">Relative or complete path of the file on remote system.</param>
		/// <param name="localPath">Path of the file on local file system. This file cannot contain invalid file characters such as *,?.</param>
		/// <param name="remoteOffset">Specify an offset to resume transfer. Set to zero if you do not want to resume transfer or the specified stream is not seekable.</param>
		/// <param name="localOffset">Specify an offset to resume transfer. Set to zero if you do not want to resume transfer or the specified stream is not seekable.</param>
		/// <exception cref="ArgumentException">Invalid remote path or local path specified.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Invalid remote offset or local offset specified.</exception>
		/// <exception cref="System.DirectoryNotFoundException">A directory along the path specified cannot be found.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="System.IO.PathTooLongException">The specified path, file name, or combined exceed the systemdefined maximum length.</exception> 
		/// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public long DownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			if (remoteOffset < 0)
				throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");
			if (localOffset < 0)
				throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");
			return InternalDownloadFile(remotePath, localPath, remoteOffset, localOffset, false);
		}

		internal long InternalDownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset, bool insideUpload)
		{
			// Listeners see a PromptUser event first. They may skip the file, which returns -1, or
			// change either path before anything is opened.
			FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.PromptUser, 0, 0, this, remotePath, null, DiskFileSystem.Default, localPath, null, null, remoteOffset, localOffset, -1, null);
			OnProgress(e);
			if (e.Skip)
				return -1;
			localPath = e.DestinationPath;
			remotePath = e.SourcePath;
			// The nestedCall flag marks this download as nested in an upload. It is cleared in the finally
			// block even if the download fails.
			if (insideUpload)
				nestedCall = true;
			FileStream outputStream = null;
			long num;
			try
			{
				try
				{
					EnsureConnected();
					// A positive local offset reopens the existing file and moves forward from its
					// start. Otherwise the local file is created or truncated.
					if (localOffset > 0)
					{
						outputStream = File.OpenWrite(localPath);
						outputStream.Seek(localOffset, SeekOrigin.Current);
					}
					else
					{
						outputStream = File.Create(localPath);
					}
				}
				catch (Exception ex)
				{
					ProcessException(ex);
					throw;
				}
				num = this.ReceiveToStream("RETR " + remotePath, remotePath, -1, Quatezo.IO.DiskFileSystem.Default, localPath, outputStream, remoteOffset, false, false);
			}
			finally
			{
				if (insideUpload)
					nestedCall = false;
				// The local file is always closed, even when the transfer fails.
				if (outputStream != null)
					outputStream.Close();
			}
			// FileTransferred is raised only after a download finishes without an exception.
			e = new FileSystemProgressEventArgs(null, TransferState.FileTransferred, 0, 0, this, remotePath, null, DiskFileSystem.Default, localPath, null, null, remoteOffset, localOffset, -1, null);
			OnProgress(e);
			return num;
		}

		/// <summary>
		/// Returns the date and time at which a file on the server was LastWriteTime.
		/// </summary>
		/// <param name="remotePath">Complete path of the file on remote server.</param>
		/// <exception cref="ArgumentException">Invalid remote path specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public override DateTime GetLastWriteTime(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			remotePath = AddPath(remotePath);
			// VShell servers are asked with MLST and the modify fact is parsed from it. All other
			// servers use MDTM.
			if (serverType == ServerType.VShell)
				return FtpFileInfo.Parse(this, FtpParser.ParseMachineListing(SendSimpleCommand("MLST " + GetSafeFileName(remotePath)).RawResponse), FtpListingCommand.Mlsd).LastWriteTime;
			return FtpParser.ParseModificationTime(SendSimpleCommand("MDTM " + remotePath).RawResponse);
		}

		/// <summary>
		/// Gets the length in bytes of a file on remote server.
		/// </summary>
		/// <param name="remotePath">Complete path of the file on remote server.</param>
		/// <exception cref="ArgumentException">Invalid remote path specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public override long GetFileLength(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			WaitForReady();
			try
			{
				EnsureConnected();
				return GetRemoteFileSize(remotePath);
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
		/// Lists file and directories in the current remote directory.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns an array of FtpFileInfo objects from the current remote directory.</returns>
		public override IFileInfoCollection ListDirectory()
		{
			return ListDirectory((string)null);
		}

		/// <summary>
		/// Lists file and directories in the current remote directory.
		/// </summary>
		/// <param name="searchCondition">Specifies the parameter which contains a target directory can be used as an alternative for complete path/file names. When null, the current remote directory's content will be returned.</param>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns an array of FtpFileInfo objects from the current remote directory or the specified directory.</returns>
		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition)
		{
			return ListDirectory(null, searchCondition, false);
		}

		/// <summary>
		/// Lists file and folder informations.
		/// </summary>
		/// <param name="parameter">Specifies the parameter which contains a target directory can be used as an alternative for complete path/file names. When null, the current remote directory's content will be returned.</param>
		/// <exception cref="ArgumentException">Invalid listing arguments specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns an array of file names found in the current remote directory or the specified directory.</returns>
		public override IFileInfoCollection ListDirectory(string parameter)
		{
			return ListDirectory(parameter, null, false);
		}

		/// <summary>
		/// Lists file and directories in the current remote directory.
		/// </summary>
		/// <param name="searchCondition">Specifies the parameter which contains a target directory can be used as an alternative for complete path/file names. When null, the current remote directory's content will be returned.</param>
		/// <param name="alwaysIncludeDirectories">Always include directory entries.</param>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns an array of FtpFileInfo objects from the current remote directory or the specified directory.</returns>
		public override IFileInfoCollection ListDirectory(SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			return ListDirectory(null, searchCondition, alwaysIncludeDirectories);
		}

		/// <summary>
		/// Lists file and folder informations.
		/// </summary>
		/// <param name="parameter">Specifies the parameter which contains a target directory can be used as an alternative for complete path/file names. When null, the current remote directory's content will be returned.</param>
		/// <param name="searchCondition">Defines a condition of the search.</param>
		/// <exception cref="ArgumentException">Invalid listing arguments specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns an array of file infos of a remote directory.</returns>
		public override IFileInfoCollection ListDirectory(string parameter, SearchCondition searchCondition)
		{
			return ListDirectory(parameter, searchCondition, false);
		}

		/// <summary>
		/// Lists file and folder informations.
		/// </summary>
		/// <param name="arguments">Specifies the parameter which contains a target directory can be used as an alternative for complete path/file names. When null, the current remote directory's content will be returned.</param>
		/// <param name="searchCondition">Specifies the search condition parameter which contains a target directory can be used as an alternative for complete path/file names. When null, the current remote directory's content will be returned.</param>
		/// <param name="alwaysIncludeDirectories">Always include directory entries.</param>
		/// <exception cref="ArgumentException">Invalid listing arguments specified.</exception>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns an array of FtpFileInfo objects from the specified remote directory.</returns>
		public override IFileInfoCollection ListDirectory(string arguments, SearchCondition searchCondition, bool alwaysIncludeDirectories)
		{
			string command;
			FtpFileInfoCollectionWriter files;
			try
			{
				EnsureConnected();
				// The working directory is fetched only for a listing with no argument. It becomes
				// the base path of the parsed entries.
				if (string.IsNullOrEmpty(arguments) && cachedCurrentDirectory == null)
				{
					cachedCurrentDirectory = FtpParser.ParseWorkingDirectory(SendSimpleCommand("PWD").RawResponse);
				}
				FtpListingCommand listingCommand;
				// MLSD is used when it is both enabled and supported. Its argument is encoded,
				// while a LIST argument is sent unchanged.
				if ((detectedFeatures & enabledFeatures & FtpFeatures.Mlst) != 0)
				{
					command = "MLSD";
					arguments = GetSafeFileName(arguments);
					listingCommand = FtpListingCommand.Mlsd;
				}
				else
				{
					command = "LIST";
					listingCommand = FtpListingCommand.List;
				}
				if (arguments != null)
					command = command + " " + arguments;
				files = new FtpFileInfoCollectionWriter(this, searchCondition, alwaysIncludeDirectories, arguments != null ? arguments : cachedCurrentDirectory, FtpListingEvent, listingCommand);
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			// The data connection fills the collection. This call runs outside the try above, so
			// its errors do not go through ProcessException here.
			ReceiveToStream(command, null, 0, null, null, files, 0, false, false);
			return files.GetCollection();
		}

		/// <summary>
		/// Lists directory as Name list.
		/// </summary>
		/// <remarks>
		/// This method opens a data connection and issues a NLST command to list names of files present in thecurrent remote directory.
		/// </remarks>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns a string array containing directory contents.</returns>
		public override string[] ListName()
		{
			return InternalListName(null, FtpListingCommand.Nlst);
		}

		/// <summary>
		/// Lists directory as Name list.
		/// </summary>
		/// <remarks>
		/// This method opens a data connection and issues a NLST command to list names of files present in thecurrent remote directory,
		/// </remarks>
		/// <param name="arguments">Can be used to pass a switch or path off the remote directory if you do not wish to specify the path using ChangeRemoteDirectory method.</param>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns a string array containing directory contents.</returns>
		public override string[] ListName(string arguments)
		{
			return InternalListName(arguments, FtpListingCommand.Nlst);
		}

		public override string[] ListRawName()
		{
			return InternalListName(null, FtpListingCommand.List);
		}

		/// <summary>
		/// Lists directory as raw listing lines.
		/// </summary>
		/// <remarks>
		/// This method opens a data connection and issues a LIST command to list files present in thecurrent remote directory,
		/// </remarks>
		/// <param name="arguments">Can be used to display list with some extra details.</param>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		/// <returns>Returns a string array containing directory contents.</returns>
		public override string[] ListRawName(string arguments)
		{
			return InternalListName(arguments, FtpListingCommand.List);
		}

		internal string[] InternalListName(string arguments, FtpListingCommand listingCommand)
		{
			string command;
			FtpInternalDataOutputStream list;
			ArrayList nameCollection = new ArrayList();
			try
			{
				EnsureConnected();
				switch (listingCommand)
				{
					case FtpListingCommand.Mlsd:
						arguments = GetSafeFileName(arguments);
						command = "MLSD";
						break;
					case FtpListingCommand.List:
						command = "LIST";
						break;
					case FtpListingCommand.Nlst:
						command = "NLST";
						break;
					default:
						throw new ArgumentException("Unknown listing type.", "listingType");
				}
				if (arguments != null)
					command = command + " " + arguments;
				// The name list writes each received line into nameCollection, and that collection
				// becomes the result.
				list = new FtpInternalDataOutputStream(this, null, false, null, FtpListingEvent, listingCommand, nameCollection);
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			ReceiveToStream(command, null, 0, null, null, list, 0, false, false);
			return (string[])nameCollection.ToArray(typeof(string));
		}

		/// <summary>
		/// Opens a stream for writing to upload a stream for a remote server.
		/// </summary>
		/// <param name="remotePath">The path of the remote file to access.</param>
		/// <returns>A upload stream.</returns>
		public Stream GetUploadStream(string remotePath)
		{
			return GetUploadStream(remotePath, SeekOrigin.Begin, 0);
		}

		/// <summary>
		/// Opens a stream for writing to upload a stream for a remote server.
		/// </summary>
		/// <param name="remotePath">The path of the remote file to access.</param>
		/// <param name="offset">A byte offset relative to the origin parameter.</param>
		/// <param name="origin">A value of System.IO.SeekOrigin indicating the reference point used to obtain the new position.</param>
		/// <returns>A upload stream.</returns>
		public Stream GetUploadStream(string remotePath, SeekOrigin origin, long offset)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			WaitForReady();
			Stream result;
			try
			{
				EnsureConnected();
				string command = "STOR " + remotePath;
				// SeekOrigin.End with offset 0 is sent as APPE, which appends. Any other End
				// offset is turned into a STOR from length+offset.
				if (origin == SeekOrigin.End && offset == 0)
					command = "APPE " + remotePath;
				else if (origin == SeekOrigin.End)
					offset += GetRemoteFileSize(remotePath);
				if (offset < 0)
					throw new FtpException("Invalid offset.", FtpExceptionStatus.OperationFailed);
				networkDataChannel = new UploadStream(this, networkDataChannel, command, offset, 0, remotePath);
				OpenDataConnection(false, command, networkDataChannel, null, null, offset, 0, TransferState.PutStream, remotePath, null, 0, null);
				dataStream = new FtpDataStream(networkDataChannel);
				dataStream.ReceiveTimeout = dataReceiveTimeout;
				dataStream.SendTimeout = dataSendTimeout;
				Stream outputStream = dataStream;
				if (currentTransferMode == FtpTransferMode.ZlibCompressed)
					outputStream = new ZLibStream(outputStream, CompressionMode.Compress, false);
				result = outputStream;
			}
			catch (Exception ex)
			{
				ResetKeepAliveCounter();
				ProcessException(ex);
				throw;
			}
			return result;
		}
		
		/// <summary>
		/// Keeps the connection alive. Has no effect if KeepAlive is false or connection is off.
		/// </summary>
		public void KeepAlive()
		{
			// NOOP is sent only while the connection is idle and the transferInProgress flag is clear. keepAliveRunning marks
			// the command as a keep-alive for the duration of the call.
			if (transferInProgress || remoteFileSystemState != RemoteFileSystemState.Ready)
				return;
			keepAliveRunning = true;
			try
			{
				SendSimpleCommand("NOOP");
			}
			finally
			{
				keepAliveRunning = false;
			}
		}

		/// <summary>
		/// Go through authentication process.
		/// </summary>
		/// <remarks>If userName is not specified, anonymous/user@anonymous.com is used.</remarks>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public void Authenticate(string userName, string password)
		{
			Authenticate(userName, password, null);
		}

		/// <summary>
		/// Go through authentication process.
		/// </summary>
		/// <remarks>If userName is not specified, anonymous/user@anonymous.com is used.</remarks>
		/// <exception cref="System.InvalidOperationException">Invalid operation. Ftp object is {0}.</exception>
		/// <exception cref="FtpException"></exception>
		/// <exception cref="SecureSocketException"></exception>
		public void Authenticate(string userName, string password, string accountName)
		{
			WaitForReady();
			responseArguments = new object[] { userName, password, accountName };
			try
			{
				EnsureConnected();
				// The default password is used only when the user name is also empty. An empty
				// user name with a given password keeps that password.
				if (string.IsNullOrEmpty(userName))
				{
					userName = "anonymous";
					if (string.IsNullOrEmpty(password))
						password = "user@anonymous.com";
				}
				loggedUserName = userName;
				FtpResponse response1 = null;
				// The proxy suffix is appended to the user name, for example "USER user@host".
				Write("USER " + userName + proxyUserSuffix);
				if (proxyUserSuffix != null)
				{
					do
					{
						try
						{
							// An InvalidResponse drops the worker connection and reads again,
							// until a valid reply arrives. Other errors end the loop.
							response1 = GetResponse(0);
							break;
						}
						catch (FtpException ex)
						{
							if (ex.Status != FtpExceptionStatus.InvalidResponse)
								throw;
							networkControlChannel.Reset();
						}
					}
					while (response1 == null);
				}
				else
				{
					response1 = GetResponse(0);
				}
				// A 2xx reply to USER means login is complete, unless a USER proxy with a password
				// still has a password prompt to send.
				if (response1.ReplyClass == 2)
				{
					proxyUserSuffix = "";
					proxyPasswordSuffix = "";
					if (Proxy.ProxyType == FtpProxyType.User && !string.IsNullOrEmpty(password))
					{
						//Read the password prompt sent through the proxy.
						ChangeFileRemoteState(RemoteFileSystemState.Reading);
						response1 = GetResponse(0);
					}
					else
					{
						return;
					}
				}
				else if (response1.ReplyClass != 3)
				{
					throw new FtpException(response1);
				}
				if (response1.RawResponse.IndexOf("edi.pubnet.org") >= 0)
				{
					serverType = ServerType.EdiPubnet;
				}
				string password1 = "PASS " + password + proxyPasswordSuffix;
				// The log shows "PASS " padded with asterisks to the real command's length, so the
				// password is never written to the trace.
				string commandStr = "PASS ".PadRight(password1.Length, '*');
				Write(password1, commandStr);
				response1 = GetResponse(0);
				if (response1.ReplyClass == 2)
				{
					if (response1.InfoText.IndexOf("Connect:Enterprise UNIX") == 0)
					{
						serverType = ServerType.ConnectEnterpriseUnix;
					}
					else
					{
						if (response1.InfoText.IndexOf("CONNECT:Enterprise for UNIX") == 0)
						{
							serverType = ServerType.ConnectEnterpriseUnix;
						}
					}
					// After a successful login, data protection, capabilities and file facts are
					// set up in this order, and the proxy suffixes are cleared.
					SetupDataProtection();
					CapabilityValidate();
					FetchFileFacts();
					proxyUserSuffix = "";
					proxyPasswordSuffix = "";
					return;
				}
				else if (response1.ReplyClass != 3)
					throw new FtpException(response1);
				if (serverType == Quatezo.Net.ServerType.BlueCoat && Proxy.ProxyType == FtpProxyType.User && !string.IsNullOrEmpty(Proxy.Password))
				{
					// Behind a Blue Coat USER proxy, ACCT carries the proxy password. Otherwise it
					// carries the account name, or "unknown" when none is given.
					Write("ACCT " + Proxy.Password);
				}
				else
				{
					Write("ACCT " + (string.IsNullOrEmpty(accountName) ? "unknown" : accountName));
				}
				response1 = GetResponse(0);
				if (response1.ReplyClass != 2)
					throw new FtpException(response1);
				SetupDataProtection();
				CapabilityValidate();
				FetchFileFacts();
				proxyUserSuffix = "";
				proxyPasswordSuffix = "";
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
		#endregion - Public Methods -
	}
}
