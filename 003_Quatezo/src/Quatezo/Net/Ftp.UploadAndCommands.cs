/*
 * Uploads files, sends FTP control commands, aborts and finishes data transfers, detects server
 * features and server type, and tests whether remote paths are files or directories. Most public
 * commands follow one pattern: WaitForReady, EnsureConnected, Write the command, then GetResponse
 * with a reply class (calls that pass 0 check ReplyClass themselves). On failure they call
 * ProcessException and rethrow, and ResetKeepAliveCounter runs in a finally block. Shared state
 * includes cachedCurrentDirectory, detectedFeatures masked by enabledFeatures, abortRequested
 * guarded by syncRoot, and dataStream/networkDataChannel, which AbortTransfer, ReceiveToStream and
 * CompleteTransfer each reset when a transfer ends. LoadFeatures must fill featureText before
 * GetFeatureParameter, DetectServerType or EnableUtf8 can find anything.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Quatezo.IO;
using UltimateFtpInternal;

namespace Quatezo.Net
{
	public partial class Ftp : FileSystem, IRemoteFileSystem, IDisposable
	{
		/// <summary>
		/// Unpacks a generic three-element credential array and passes it to the string overload. A
		/// null element passes the cast. Any element that is not a string fails the cast and is
		/// reported as the same ArgumentException as a wrong length.
		/// </summary>
		public void Authenticate(object[] parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}
			if (parameters.Length != 3)
			{
				throw new ArgumentException("Parameter list must contain user name, password and account name", "parameters");
			}
			string userName;
			string password;
			string account;
			try
			{
				userName = (string)parameters[0];
				password = (string)parameters[1];
				account = (string)parameters[2];
			}
			catch
			{
				throw new ArgumentException("Parameter list must contain user name, password and account name", "parameters");
			}
			Authenticate(userName, password, account);
		}

		public long UploadFile(Stream sourceStream, string remotePath)
		{
			// The stream overloads pass remotePath twice, zero offsets, -1 as length and true as
			// the last flag. The file overloads pass false in that position.
			return UploadFromStream("STOR", remotePath, remotePath, null, null, sourceStream, 0L, 0L, -1L, true).BytesTransferred;
		}

		public long UploadFile(string localPath, string remotePath)
		{
			return UploadFromFile("STOR", remotePath, localPath, 0L, 0L, -1L, false).BytesTransferred;
		}

		public long UploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
		{
			return UploadFromStream("STOR", remotePath, remotePath, null, null, sourceStream, remoteOffset, 0L, length, true).BytesTransferred;
		}

		/// <summary>
		/// UploadFromFile takes remoteOffset before localOffset, the reverse of this method's
		/// parameter order. Keep the swap when editing.
		/// </summary>
		public long UploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
		{
			return UploadFromFile("STOR", remotePath, localPath, remoteOffset, localOffset, length, false).BytesTransferred;
		}

		/// <summary>
		/// STOU sends no remote name. The server chooses one, and it is parsed from the InfoText of
		/// the final reply. Unlike UploadFile, this overload rejects a null stream itself.
		/// </summary>
		public string UploadUniqueFile(Stream sourceStream)
		{
			if (sourceStream == null)
			{
				throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
			}
			return FtpParser.ParseUniqueFileName(UploadFromStream("STOU", null, null, null, null, sourceStream, 0L, 0L, -1L, true).Response.InfoText);
		}

		public string UploadUniqueFile(string localPath)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			return FtpParser.ParseUniqueFileName(UploadFromFile("STOU", null, localPath, 0L, 0L, -1L, false).Response.InfoText);
		}

		/// <summary>
		/// Reads one reply of any class without sending anything. It pairs with SendCommand, which
		/// only writes.
		/// </summary>
		public FtpResponse ReadResponse()
		{
			WaitForReady();
			try
			{
				EnsureConnected();
				return GetResponse(0);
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
		/// Goes through SendSimpleCommand, so any reply other than class 2 fails the call.
		/// </summary>
		public override void DeleteDirectory(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			SendSimpleCommand("RMD " + remotePath);
		}

		public override void Rename(string fromPath, string toPath)
		{
			FileSystemPath.ValidateRemotePath(fromPath, "fromPath");
			FileSystemPath.ValidateRemotePath(toPath, "toPath");
			WaitForReady();
			try
			{
				EnsureConnected();
				// RNFR must get an intermediate class 3 reply before RNTO is sent. RNTO then needs
				// a class 2 reply. If the first step fails, RNTO is never sent.
				Write("RNFR " + fromPath);
				GetResponse(3);
				Write("RNTO " + toPath);
				GetResponse(2);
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
		/// Writes a raw command and leaves its reply unread on the control channel. Callers collect
		/// the reply with ReadResponse.
		/// </summary>
		public void SendCommand(string command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}
			if (command.Length == 0)
			{
				throw new ArgumentException("Command cannot be empty.", "command");
			}
			WaitForReady();
			try
			{
				EnsureConnected();
				Write(command);
				// A raw CWD moves the server's working directory without updating the cache.
				// Clearing it makes CanChangeDirectory and IsFile ask PWD again.
				if (command.StartsWith("cwd ", StringComparison.InvariantCultureIgnoreCase))
				{
					cachedCurrentDirectory = null;
				}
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

		public override void SetLastWriteTime(string remotePath, DateTime newDateTime)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			WaitForReady();
			// AddPath is applied before either branch, so both MFMT and MDTM use the same expanded
			// path.
			remotePath = AddPath(remotePath);
			try
			{
				EnsureConnected();
				// MFMT is used only when the server advertises it and the same bit is set in enabledFeatures;
				// the time is converted to UTC first. The fallback MDTM form sends the local time
				// unchanged.
				if ((detectedFeatures & enabledFeatures & FtpFeatures.Mfmt) != 0)
				{
					Write("MFMT " + newDateTime.ToUniversalTime().ToString("yyyyMMddHHmmss") + " " + FileSystemPath.EncloseWithQuotes(remotePath));
					GetResponse(2);
					return;
				}
				// The plain MDTM query must succeed with class 2 before the two-argument set form
				// is tried. If it does not, the set command is never sent.
				Write("MDTM " + remotePath);
				GetResponse(2);
				// The set form puts the fourteen-digit yyyyMMddHHmmss stamp before the path. A
				// reply of any class other than 2 is turned into an OperationFailed exception.
				Write("MDTM " + newDateTime.ToString("yyyyMMddHHmmss") + " " + remotePath);
				if (GetResponse(0).ReplyClass != 2)
				{
					throw new FtpException("The requested operation is not supported.", FtpExceptionStatus.OperationFailed);
				}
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
		/// WaitForReady keeps the socket factory from being replaced while an operation is running.
		/// </summary>
		internal void SetOptions(SocketFactory value)
		{
			WaitForReady();
			socketFactory = value;
			ResetKeepAliveCounter();
		}

		public override string ToString()
		{
			return $"{"Ftp"}, Unique Id:{UniqueId}, Thread Id:{ThreadId}";
		}

		/// <summary>
		/// Cancels a pending background operation; a transfer in progress stops after its current
		/// buffer (the transfer loops read the cancel flag under the same lock).
		/// </summary>
		public override void Cancel()
		{
			lock (syncRoot)
			{
				// The flag is set only while a data stream is open. With no transfer running, only
				// base.Cancel acts.
				if (dataStream != null)
					abortRequested = true;
			}
			base.Cancel();
		}

		/// <summary>
		/// Stops a running transfer in one of two ways. By default it sends ABOR and reads the
		/// replies. With AbortByClosingDataConnection set, it closes the data connection and reads
		/// a single reply instead. Either way, the outer finally clears the data stream state and
		/// returns the state to Ready. A disposed instance does nothing.
		/// </summary>
		internal void AbortTransfer(DownloadStream dataConnection, long bytesTransferred)
		{
			if (remoteFileSystemState != RemoteFileSystemState.Disposed)
			{
				// abortState becomes 1 only when waiting for the final class 2 reply throws.
				abortState = 0;
				TraceInformation(TraceEventType.Information, FtpTraceCategory.Info, "Aborting...");
				try
				{
					// Setting abortRequested first makes CheckTimeout apply abortTimeout to every
					// reply read below.
					abortRequested = true;
					FtpResponse response = null;
					FtpException abortError = null;
					bool timedOut = false;
					bool closeData = false;
					if (!config.AbortByClosingDataConnection)
					{
						SendAbort();
						try
						{
							// lastCommandTime is refreshed before each read, so the timeouts
							// measure from that read and not from the start of the transfer.
							lastCommandTime = Environment.TickCount;
							response = GetResponse(0);
							// A class 4 first reply (for example 426), or 550 from the MsFtp7
							// server type, leaves the data connection open and skips ahead to the
							// class 2 wait. Any other first reply, such as 226, sets closeData.
							// The data connection is then closed, one more reply is read, and the
							// method returns.
							if (response.ReplyClass != 4 && (response.Code != 550 || serverType != ServerType.MsFtp7))
							{
								closeData = true;
								ChangeFileRemoteState(RemoteFileSystemState.Transfering);
							}
						}
						catch (FtpException ex)
						{
							abortError = ex;
							response = null;
						}
						// A timeout on the first reply is tolerated. timedOut makes the code close
						// the data connection, read again, and then continue to the class 2 wait.
						// Any other error is rethrown with the byte count.
						if (abortError != null)
						{
							if (abortError.Status != FtpExceptionStatus.Timeout)
							{
								throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
							}
							timedOut = true;
						}
					}
					else
					{
						closeData = true;
					}
					if (timedOut || closeData)
					{
						dataConnection.CloseDataConnection();
						try
						{
							lastCommandTime = Environment.TickCount;
							response = GetResponse(0);
						}
						catch (FtpException ex)
						{
							if (ex.Status != FtpExceptionStatus.Timeout)
							{
								throw new FtpException(ex.Message, ex, ex.Status, bytesTransferred);
							}
							response = null;
						}
						// Only the closeData path returns here. The timedOut path continues and
						// still waits for the ABOR success reply.
						if (closeData)
						{
							return;
						}
					}
					abortError = null;
					ChangeFileRemoteState(RemoteFileSystemState.Transfering);
					try
					{
						lastCommandTime = Environment.TickCount;
						// This call is expected to throw an FtpException when no class 2 reply
						// arrives. The catch below relies on that.
						GetResponse(2);
					}
					catch (FtpException ex)
					{
						abortState = 1;
						abortError = ex;
						TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Exception encountered when waiting for ABOR successful response: {0}. Trying to close the socket and wait again.", new object[] { ex.Message });
					}
					// Some protocol errors count as a finished abort. 426 is accepted only when
					// the reply read after closing the data connection was class 2, which happens
					// only on the timedOut path. 500 is accepted when its text contains "BOR". 550
					// is accepted with the given text. Every other protocol error is rethrown with
					// bytesTransferred.
					if (abortError != null)
					{
						if (abortError.Status == FtpExceptionStatus.ProtocolError)
						{
							switch (abortError.Response.Code)
							{
							case 426:
								if (response != null && response.ReplyClass == 2)
								{
									return;
								}
								break;
							case 500:
								if (abortError.Response.InfoText.IndexOf("BOR") >= 0)
								{
									return;
								}
								break;
							case 550:
								if (abortError.Response.InfoText.IndexOf("network name is no longer available") >= 0)
								{
									return;
								}
								break;
							}
							throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
						}
						if (abortError.Status != FtpExceptionStatus.Timeout)
						{
							throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
						}
						// On a timeout, the method tries to read one more reply from networkControlChannel; only a
						// reply of class 0 or 2 is accepted, and every other case is rethrown with
						// the byte count.
						if (networkControlChannel == null)
						{
							throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
						}
						response = networkControlChannel.GetResponse();
						if (response.ReplyClass != 0 && response.ReplyClass != 2)
						{
							throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
						}
						// After the extra reply is accepted, the control channel is Reset before
						// the method leaves.
						networkControlChannel.Reset();
					}
				}
				finally
				{
					try
					{
						// Block mode keeps networkDataChannel for the next transfer. Other modes
						// drop it. The inner finally still restores Ready and resets keep-alive if
						// SetTransferState throws.
						if (currentTransferMode != FtpTransferMode.Block)
						{
							networkDataChannel = null;
						}
						dataStream = null;
						abortRequested = false;
						SetTransferState(false, false, TransferState.Querying, null, null, null, null, 0L, 0L, 0L, null);
					}
					finally
					{
						ChangeFileRemoteState(RemoteFileSystemState.Ready);
						ResetKeepAliveCounter();
					}
				}
			}
		}

		/// <summary>
		/// Tests a path by changing into it and back. Example: cache "/home" and path "/home/a".
		/// CWD /home/a succeeds, so the cache becomes "/home/a". CWD /home then succeeds, so the
		/// cache returns to "/home". If the return CWD fails, the cache keeps the path the server
		/// is now in.
		/// </summary>
		private bool CanChangeDirectory(string path)
		{
			// A path equal to the cached directory is already known to be a directory, so no
			// command is sent.
			if (path == cachedCurrentDirectory)
			{
				return true;
			}
			string currentDirectory;
			if (cachedCurrentDirectory == null)
			{
				Write("PWD");
				FtpResponse response = GetResponse(0);
				if (response.ReplyClass != 2)
				{
					throw new FtpException(response);
				}
				currentDirectory = FtpParser.ParseWorkingDirectory(response.RawResponse);
				if (currentDirectory == null)
				{
					throw new FtpException($"Unable to parse server response to {"PWD"} command.", FtpExceptionStatus.InvalidResponse);
				}
				cachedCurrentDirectory = currentDirectory;
			}
			else
			{
				currentDirectory = cachedCurrentDirectory;
			}
			Write(GetChangeDirectoryCommand(path));
			// A refused CWD returns false and leaves the cache unchanged, because the server has
			// not moved.
			if (GetResponse(0).ReplyClass != 2)
			{
				return false;
			}
			cachedCurrentDirectory = path;
			if (currentDirectory != path)
			{
				Write(GetChangeDirectoryCommand(currentDirectory));
				if (GetResponse(0).ReplyClass == 2)
				{
					cachedCurrentDirectory = currentDirectory;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true when no transfer is running. Returns false so the caller can queue when
		/// QueueOperations is set. Throws NotFinished otherwise.
		/// </summary>
		private bool CanStartOperation()
		{
			if (!transferInProgress)
			{
				return true;
			}
			if (!config.QueueOperations)
			{
				TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, "Previous operation has not finished yet.");
				throw new FtpException("Previous operation has not finished yet.", FtpExceptionStatus.NotFinished);
			}
			return false;
		}

		private void EnsureConnected()
		{
			if (!connected)
			{
				throw new InvalidOperationException("Not connected to the server.");
			}
		}

		internal void CheckTimeout()
		{
			object obj = syncRoot;
			Monitor.Enter(obj);
			try
			{
				// Integer subtraction of TickCount values stays correct across wraparound, because
				// C# arithmetic is unchecked by default. Example: CommandTimeout 30000,
				// lastCommandTime 1000, TickCount 32000 gives elapsed 31000, which throws.
				int elapsed = Environment.TickCount - lastCommandTime;
				if (asyncOperation == null || !config.NoTimeoutDuringAsyncOperation)
				{
					// A timeout of 0 or less disables the check. The general timeout applies only
					// when the condition on asyncOperation and config holds; the abort timeout applies only while
					// an abort is in progress.
					if (CommandTimeout > 0 && elapsed > CommandTimeout)
					{
						throw new FtpException("Operation has timed out.", FtpExceptionStatus.Timeout);
					}
				}
				// This check runs even when the general check above was skipped for an async
				// operation.
				if (abortRequested && abortTimeout > 0 && elapsed > abortTimeout)
				{
					throw new FtpException("Abort operation has timed out.", FtpExceptionStatus.Timeout);
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		internal string CreateDirectoryCore(string path)
		{
			Write("MKD " + path);
			// The created path is read with the same parser as the PWD reply, so the result can be
			// null when the reply holds no parsable path.
			return FtpParser.ParseWorkingDirectory(GetResponse(2).RawResponse);
		}

		private void LoadFeatures()
		{
			// Runs once per connection. featuresLoaded stays false after a failed or single-line
			// FEAT reply, so a later call asks again.
			if (config.DisableFeatureDetection || featuresLoaded)
			{
				return;
			}
			if (serverType == ServerType.MsFtp5)
			{
				// For this server type, FEAT is not sent and the method returns before
				// detectedFeatures is assigned, leaving its previous value.
				featureText = "";
				featuresLoaded = true;
				return;
			}
			Write("FEAT");
			FtpResponse response = GetResponse(0);
			if (response.ReplyClass == 2)
			{
				string text = FtpParser.GetFeatureText(response);
				featureText = "";
				if (text != null)
				{
					// The first line of the FEAT text is the header. Only the lines after the
					// first newline become featureText. With no newline after the header,
					// featureText stays empty.
					int index = text.IndexOf('\n');
					if (index > 0)
					{
						featureText = text.Substring(index + 1);
						featuresLoaded = true;
					}
				}
			}
			else
			{
				featureText = "";
				featuresLoaded = false;
			}
			// Each feature bit is set only when its name appears as a line in featureText. An
			// empty featureText therefore gives FtpFeatures.None.
			FtpFeatures features = FtpFeatures.None;
			string parameter = GetFeatureParameter("MLST");
			if (parameter != null)
			{
				features |= FtpFeatures.Mlst;
			}
			if (GetFeatureParameter("MFMT") != null)
			{
				features |= FtpFeatures.Mfmt;
			}
			if (GetFeatureParameter("SSCN") != null)
			{
				features |= FtpFeatures.Sscn;
			}
			if (GetFeatureParameter("PRET") != null)
			{
				features |= FtpFeatures.Pret;
			}
			if (GetFeatureParameter("XCRC") != null)
			{
				features |= FtpFeatures.Xcrc;
			}
			if (GetFeatureParameter("XMD5") != null)
			{
				features |= FtpFeatures.Xmd5;
			}
			if (GetFeatureParameter("XSHA1") != null)
			{
				features |= FtpFeatures.Xsha1;
			}
			if (GetFeatureParameter("HOST") != null)
			{
				features |= FtpFeatures.Host;
			}
			parameter = GetFeatureParameter("MODE");
			// Only a MODE parameter of exactly "Z", or one starting with "Z ", enables ModeZ. For
			// example, "Z" matches but "B Z" does not.
			if (parameter != null && (parameter == "Z" || parameter.StartsWith("Z ")))
			{
				features |= FtpFeatures.ModeZ;
			}
			if (GetFeatureParameter("UTF8") != null)
			{
				features |= FtpFeatures.Utf8;
			}
			detectedFeatures = features;
		}

		private void DetectServerType()
		{
			// Wrapping the SITE parameter list in semicolons and uppercasing it lets ";ABOUT;"
			// match only a whole entry. A missing SITE feature gives ";;".
			string siteCommands = (";" + GetFeatureParameter("SITE") + ";").ToUpper();
			if (siteCommands.IndexOf(";ABOUT;") >= 0)
			{
				Write("SITE ABOUT");
				FtpResponse aboutResponse = GetResponse(0);
				if (aboutResponse.ReplyClass == 2 && aboutResponse.RawResponse.IndexOf("Nofeel FTP") >= 0)
				{
					serverType = ServerType.Nofeel;
					return;
				}
			}
			// GetFeatureParameter returns "" only when CLNT is listed without parameters. This
			// probe is skipped when the server type is already Gene6.
			if (GetFeatureParameter("CLNT") == "" && serverType != ServerType.Gene6)
			{
				Write("SYST");
				FtpResponse systemResponse = GetResponse(0);
				if (systemResponse.ReplyClass == 2 && systemResponse.RawResponse.IndexOf("FileZilla") >= 0)
				{
					serverType = ServerType.FileZilla;
					return;
				}
			}
			string authParameter = GetFeatureParameter("AUTH");
			if (authParameter != null)
			{
				// The AUTH parameter must equal this exact text. A bare SITE reply containing
				// "DIRSTYLE" then sets the type.
				if (authParameter == "TLS;TLS-C;SSL;TLS-P;")
				{
					Write("SITE");
					FtpResponse siteResponse = GetResponse(0);
					if (siteResponse.ReplyClass == 2 && siteResponse.RawResponse.IndexOf("DIRSTYLE") >= 0)
					{
						serverType = ServerType.MsFtp7;
					}
				}
				else if (authParameter == "" && siteCommands == ";;" && GetFeatureParameter("SYST") == "" && GetFeatureParameter("QUIT") == "")
				{
					Write("SITE FEAT");
					FtpResponse featResponse = GetResponse(0);
					if (featResponse.ReplyClass == 2 && featResponse.RawResponse.IndexOf("FEATURES") >= 0)
					{
						serverType = ServerType.Tumbleweed;
					}
				}
			}
		}

		private void EnableUtf8()
		{
			// UTF-8 is requested only when the server advertised it and it is enabled locally.
			// Otherwise utf8Enabled is cleared, and GetEncoding falls back to the configured
			// encoding.
			if ((detectedFeatures & enabledFeatures & FtpFeatures.Utf8) == 0)
			{
				utf8Enabled = false;
				return;
			}
			if (serverType == ServerType.Gene6)
			{
				// For this server type a CLNT command is sent before OPTS. Its reply is read and
				// ignored.
				Write("CLNT UltimateFtp");
				GetResponse(0);
			}
			Write("OPTS UTF8 ON");
			utf8Enabled = (GetResponse(0).ReplyClass == 2);
		}

		private bool IsDirectory(string path)
		{
			if (path == cachedCurrentDirectory)
			{
				return true;
			}
			path = AddPath(path);
			// MLST is skipped for Gene6 unless serverVersion is at least 32.
			if ((serverType != ServerType.Gene6 || serverType == ServerType.Gene6 && serverVersion >= 32) && (detectedFeatures & enabledFeatures & FtpFeatures.Mlst) != 0)
			{
				Write("MLST " + GetSafeFileName(path));
				FtpResponse response = GetResponse(0);
				return response.Code == 250 && FtpListingParser.GetMlsdType(FtpParser.ParseMachineListing(response.RawResponse)) == "dir";
			}
			// The SIZE reply depends on the transfer type (RFC 3659), so binary type is set before
			// probing.
			if (currentTransferType != 1)
			{
				SetTransferType(FtpTransferType.Binary);
			}
			TestSizeCommand();
			TestModificationTimeCommand();
			// When MDTM works on both files and directories and sizeSupport is 0, a path is
			// classified by probing. MDTM success with SIZE success means a file. MDTM success
			// with SIZE failing (not 500) means a directory. A failed MDTM means not a directory.
			// A 500 from either command, or the root path on the FileZilla type, falls through to
			// the CWD probe.
			if (mdtmSupport == CommandSupport.FilesAndDirectories && sizeSupport == 0)
			{
				if (serverType != ServerType.FileZilla || !(path == "/"))
				{
					Write("MDTM " + path);
					FtpResponse probeResponse = GetResponse(0);
					if (probeResponse.Code != 500)
					{
						if (probeResponse.ReplyClass != 2)
						{
							return false;
						}
						Write("SIZE " + path);
						probeResponse = GetResponse(0);
						if (probeResponse.ReplyClass == 2)
						{
							return false;
						}
						if (probeResponse.Code != 500)
						{
							return true;
						}
					}
				}
			}
			return CanChangeDirectory(path);
		}

		protected override void Dispose(bool disposing)
		{
			object obj = syncRoot;
			Monitor.Enter(obj);
			try
			{
				// The state change and its event happen under syncRoot, so StateChanged fires at
				// most once. Later Dispose calls still close or release the connection.
				if (remoteFileSystemState != RemoteFileSystemState.Disposed)
				{
					RemoteFileSystemState state = remoteFileSystemState;
					remoteFileSystemState = RemoteFileSystemState.Disposed;
					OnStateChanged(new RemoteFileSystemStateChangedEventArgs(state, RemoteFileSystemState.Disposed));
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
			// An explicit Dispose closes the connection. The finalizer path only releases it.
			if (disposing)
			{
				CloseConnection();
			}
			else
			{
				ReleaseConnection();
			}
		}

		internal long ReceiveToStream(string command, string remotePath, long length, FileSystem targetFileSystem, string targetPath, Stream targetStream, long remoteOffset, bool raiseStreamEvents, bool sendingState)
		{
			// A length of -1 is resolved with a size query only when progress reporting needs it.
			if (NeedProgression && length == -1)
			{
				length = GetFileLength(remotePath);
			}
			// Converts the length to the remaining byte count. Example: length 1000 and offset 200
			// give 800. A length of -1, or any length not above the offset, is left unchanged.
			if (length > remoteOffset)
			{
				length -= remoteOffset;
			}
			FtpInternalDataOutputStream stoppableStream = targetStream as FtpInternalDataOutputStream;
			// Progress events are raised only for RETR commands, not for listings.
			bool isRetrieve = command.StartsWith("RETR ");
			if (isRetrieve && raiseStreamEvents)
			{
				FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.SourceStreamPreparing, 0L, 0, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0L, length, targetStream);
				OnProgress(e);
				// A handler can skip the download, which returns -1 before any data connection is
				// opened, or rewrite the source path.
				if (e.Skip)
				{
					return -1L;
				}
				remotePath = e.SourcePath;
			}
			WaitForReady();
			try
			{
				networkDataChannel = new DownloadStream(this, networkDataChannel, command, remoteOffset, 0L);
				dataStream = new FtpDataStream(networkDataChannel);
				dataStream.ReceiveTimeout = dataReceiveTimeout;
				dataStream.SendTimeout = dataSendTimeout;
				OpenDataConnection(true, command, networkDataChannel, targetFileSystem, targetPath, remoteOffset, 0L, sendingState ? TransferState.SendingComplete : TransferState.Receiving, remotePath, null, length, targetStream);
			}
			catch (Exception ex)
			{
				// The keep-alive counter is reset here only when setting up the data connection
				// fails.
				ResetKeepAliveCounter();
				ProcessException(ex);
				throw;
			}
			Stream stream = dataStream;
			// In compressed mode, reads go through a zlib decompressor layered over dataStream.
			// The finally block closes dataStream itself.
			if (currentTransferMode == FtpTransferMode.ZlibCompressed)
			{
				stream = new ZLibStream(stream, CompressionMode.Decompress, false);
			}
			long result;
			try
			{
				try
				{
					long received = 0L;
					bool cancelled = false;
					while (true)
					{
						int read = stream.Read(buffer, 0, bufferSize);
						if (read == 0)
						{
							break;
						}
						targetStream.Write(buffer, 0, read);
						received += read;
						// Refreshing lastCommandTime per buffer makes CheckTimeout measure time
						// since the last data, not the total transfer time.
						UpdateLastCommandTime();
						if (isRetrieve)
						{
							FileSystemProgressEventArgs e2 = new FileSystemProgressEventArgs(null, sendingState ? TransferState.SendingComplete : TransferState.Receiving, received, read, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0L, length, targetStream);
							OnProgress(e2);
						}
						// A cancelled FtpInternalDataOutputStream ends the loop quietly and
						// returns the bytes so far. abortRequested, read under syncRoot, raises a
						// cancellation exception instead.
						if (stoppableStream != null && stoppableStream.Cancelled)
						{
							break;
						}
						object obj = syncRoot;
						Monitor.Enter(obj);
						try
						{
							if (abortRequested)
							{
								cancelled = true;
								break;
							}
						}
						finally
						{
							Monitor.Exit(obj);
						}
					}
					if (cancelled)
					{
						throw new FileOperationException("The operation was cancelled.", FileOperationExceptionStatus.OperationCancelled);
					}
					result = received;
				}
				catch (Exception ex2)
				{
					ProcessException(ex2);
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
				{
					networkDataChannel = null;
				}
			}
			// The completion event is raised only when the loop ends without an exception.
			if (isRetrieve && raiseStreamEvents)
			{
				FileSystemProgressEventArgs e3 = new FileSystemProgressEventArgs(null, TransferState.SourceStreamCompleted, result, 0, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0L, length, targetStream);
				OnProgress(e3);
			}
			return result;
		}

		/// <summary>
		/// Interprets the final control reply after a data transfer. The finally block always
		/// clears the data stream state and returns to the Querying state, even on the early
		/// return.
		/// </summary>
		internal void CompleteTransfer(TransferStream dataConnection, FtpResponse response, string command, long bytesTransferred, string remotePath, bool serverEndedUpload)
		{
			try
			{
				// A preliminary class 1 reply means the completion reply is still pending. It is
				// read only while the state is Transfering. Otherwise the method returns.
				if (response.ReplyClass == 1)
				{
					if (remoteFileSystemState != RemoteFileSystemState.Transfering)
					{
						return;
					}
					response = GetResponse(0);
				}
				bool accepted = false;
				if (response.ReplyClass != 2)
				{
					TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Error code received after transferring data: {0}.", new object[] { response.Code });
					// Two narrow cases accept a failed reply after an encrypted transfer. Each
					// sends a SIZE query and accepts the transfer only when the remote size equals
					// bytesTransferred. Example: 426 after sending 5000 bytes, with SIZE reporting
					// 5000, is treated as success.
					if (serverType == ServerType.FileZilla && response.Code == 426 && dataProtection == TriState.Yes && transferState == TransferState.Sending && remotePath != null && !config.KeepAliveEnabled && !command.StartsWith("APPE "))
					{
						Write("SIZE " + remotePath);
						FtpResponse sizeResponse = GetResponse(0);
						if (sizeResponse.ReplyClass == 2 && FtpParser.ParseSize(sizeResponse.RawResponse) == bytesTransferred)
						{
							accepted = true;
						}
					}
					else if (serverType == ServerType.Cerberus && response.Code == 550 && dataProtection == TriState.Yes && transferState == TransferState.Receiving && !config.KeepAliveEnabled && command.StartsWith("RETR "))
					{
						// Turning the RETR command into SIZE reuses the exact path that was sent.
						// For example, "RETR /a.bin" becomes "SIZE /a.bin".
						Write(command.Replace("RETR ", "SIZE "));
						FtpResponse sizeResponse2 = GetResponse(0);
						if (sizeResponse2.ReplyClass == 2 && FtpParser.ParseSize(sizeResponse2.RawResponse) == bytesTransferred)
						{
							accepted = true;
						}
					}
					if (!accepted)
					{
						throw new FtpException(response);
					}
				}
				if (serverEndedUpload)
				{
					TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "The server has ended the upload operation.");
					// A transfer the server ended is reported as a connection reset, even after a
					// class 2 reply.
					throw new SocketException((int)SocketError.ConnectionReset);
				}
				TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data transfer completed.");
				if (config.KeepAliveEnabled && pendingNoops > 0)
				{
					// Drains leftover NOOP replies while HasData reports more, so they are not
					// read as the reply to the next command.
					while (true)
					{
						if (!networkControlChannel.HasData(500000))
						{
							break;
						}
						networkControlChannel.ReadResponse();
					}
					pendingNoops = 0;
				}
				if (dataProtection == TriState.Yes)
				{
					dataTlsServerName = dataConnection.ServerName;
				}
			}
			finally
			{
				try
				{
					if (currentTransferMode != FtpTransferMode.Block)
					{
						networkDataChannel = null;
					}
					dataStream = null;
					abortRequested = false;
					SetTransferState(false, false, TransferState.Querying, null, null, null, null, 0L, 0L, 0L, null);
				}
				finally
				{
					ResetKeepAliveCounter();
				}
			}
		}

		private FtpResponse SendSimpleCommand(string command)
		{
			if (command != "NOOP")
			{
				// Every command except NOOP waits, polling every 70 ms, until keepAliveRunning is cleared, so
				// commands do not interleave with it. NOOP is exempt from this wait.
				while (keepAliveRunning)
				{
					Thread.Sleep(70);
				}
			}
			// The reply must be class 2, or the call fails.
			WaitForReady();
			try
			{
				EnsureConnected();
				Write(command);
				return GetResponse(2);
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

		private bool IsFile(string path)
		{
			// With MLST available, only code 250 with type "file" counts as a file.
			if ((detectedFeatures & enabledFeatures & FtpFeatures.Mlst) != 0)
			{
				Write("MLST " + GetSafeFileName(path));
				FtpResponse response = GetResponse(0);
				return response.Code == 250 && FtpListingParser.GetMlsdType(FtpParser.ParseMachineListing(response.RawResponse)) == "file";
			}
			if (currentTransferType != 1)
			{
				SetTransferType(FtpTransferType.Binary);
			}
			// sizeOnPath records whether SIZE works on a path. A 500 reply, or a class 5 reply
			// whose text contains "is not support", marks it TriState.No, and the directory
			// listing below decides instead.
			if (sizeOnPath != 0)
			{
				TestSizeCommand();
				Write("SIZE " + path);
				FtpResponse sizeResponse = GetResponse(0);
				if (sizeResponse.ReplyClass == 2 && sizeSupport == 0)
				{
					sizeOnPath = TriState.Yes;
					return true;
				}
				// For other SIZE failures, 550 means not a file. Otherwise the path is a file only
				// when sizeSupport is nonzero and a CWD into it fails.
				if (sizeResponse.Code != 500 && (sizeResponse.ReplyClass != 5 || sizeResponse.InfoText.IndexOf("is not support") == -1))
				{
					if (sizeResponse.Code == 550)
					{
						return false;
					}
					return sizeSupport != 0 && !CanChangeDirectory(path);
				}
				sizeOnPath = TriState.No;
			}
			// Splits the path for a name-filtered listing. For example, "/a.txt" gives directory
			// "/" and name "a.txt", and "docs/a.txt" gives "docs" and "a.txt". A path with no
			// separator lists the current directory.
			int index = path.LastIndexOfAny(FileSystemPath.DirectorySeparators);
			string previousDirectory = null;
			try
			{
				string name;
				if (index == -1)
				{
					name = path;
				}
				else
				{
					string directory = (index == 0) ? path[0].ToString() : path.Substring(0, index);
					name = path.Substring(index + 1);
					if (cachedCurrentDirectory == null)
					{
						Write("PWD");
						previousDirectory = FtpParser.ParseWorkingDirectory(GetResponse(2).RawResponse);
						cachedCurrentDirectory = previousDirectory;
					}
					else
					{
						previousDirectory = cachedCurrentDirectory;
					}
					// The code changes directory only when needed. previousDirectory stays
					// non-null only when the finally block must change back.
					if (directory != previousDirectory)
					{
						Write(GetChangeDirectoryCommand(directory));
						GetResponse(2);
						cachedCurrentDirectory = directory;
					}
					else
					{
						previousDirectory = null;
					}
				}
				// nestedCall is set only for the duration of the ListDirectory call and is cleared
				// in finally.
				nestedCall = true;
				FtpFileInfoCollection files = (FtpFileInfoCollection)ListDirectory(new NameSearchCondition(name));
				if (files.Count == 0)
				{
					return false;
				}
				return true;
			}
			finally
			{
				if (previousDirectory != null)
				{
					Write(GetChangeDirectoryCommand(previousDirectory));
					GetResponse(2);
					cachedCurrentDirectory = previousDirectory;
				}
				nestedCall = false;
			}
		}

		private SocketException CheckControlConnection()
		{
			WaitForReady();
			try
			{
				EnsureConnected();
				// Non-plain sockets are checked through their reported state. A plain socket is
				// checked with a zero-byte non-blocking send, the usual .NET test for a live
				// connection.
				SocketBase channel = networkControlChannel.Socket;
				PlainSocket socketChannel = channel as PlainSocket;
				if (socketChannel == null)
				{
					if (channel.GetState() != SocketState.Connected)
					{
						return new SocketException((int)SocketError.ConnectionReset);
					}
					return null;
				}
				Socket socket = socketChannel.InnerSocket;
				bool blocking = socket.Blocking;
				try
				{
					socket.Blocking = false;
					socket.Send(new byte[1], 0, 0, SocketFlags.None);
				}
				catch (SocketException ex)
				{
					// WouldBlock still means the connection is alive. Any other socket error
					// closes the connection and is returned rather than thrown.
					if (ex.SocketErrorCode != SocketError.WouldBlock)
					{
						CloseConnection();
						return ex;
					}
				}
				socket.Blocking = blocking;
				return null;
			}
			catch (Exception ex2)
			{
				ProcessException(ex2);
				throw;
			}
			finally
			{
				ResetKeepAliveCounter();
			}
		}

		internal Encoding GetEncoding()
		{
			if (utf8Enabled)
			{
				return Encoding.UTF8;
			}
			return encoding;
		}

		private string GetFeatureParameter(string feature)
		{
			if (featureText == null)
			{
				return null;
			}
			// Matches one whole line: the feature name, optionally followed by a space and
			// parameters. Returns null when the name is absent, "" when it has no parameters, and
			// otherwise the text after the space. For example, the line "REST STREAM" gives
			// "STREAM" for "REST".
			Match match = new Regex(string.Format(CultureInfo.InvariantCulture, "^{0}(?:\\x20(.*))?$", new object[1]
			{
				feature
			}), RegexOptions.IgnoreCase | RegexOptions.Multiline).Match(featureText);
			if (!match.Success)
			{
				return null;
			}
			return match.Result("$1");
		}

		private long GetRemoteFileSize(string path)
		{
			// Asks SIZE on the expanded path first. Unlike IsFile, any failure other than
			// "unsupported" throws.
			if (sizeOnPath != 0)
			{
				if (currentTransferType != 1)
				{
					SetTransferType(FtpTransferType.Binary);
				}
				Write("SIZE " + AddPath(path));
				FtpResponse response = GetResponse(0);
				if (response.ReplyClass == 2)
				{
					sizeOnPath = TriState.Yes;
					return FtpParser.ParseSize(response.RawResponse);
				}
				if (response.Code != 500 && (response.ReplyClass != 5 || response.InfoText.IndexOf("is not support") == -1))
				{
					throw new FtpException(response);
				}
				sizeOnPath = TriState.No;
			}
			// Falls back to a name-filtered listing of the parent directory and returns the first
			// match's length. No match throws.
			int index = path.LastIndexOfAny(FileSystemPath.DirectorySeparators);
			string previousDirectory = null;
			try
			{
				string name;
				if (index == -1)
				{
					name = path;
				}
				else
				{
					string directory = (index == 0) ? path[0].ToString() : path.Substring(0, index);
					name = path.Substring(index + 1);
					if (cachedCurrentDirectory == null)
					{
						Write("PWD");
						previousDirectory = FtpParser.ParseWorkingDirectory(GetResponse(2).RawResponse);
						cachedCurrentDirectory = previousDirectory;
					}
					else
					{
						previousDirectory = cachedCurrentDirectory;
					}
					if (directory != previousDirectory)
					{
						Write(GetChangeDirectoryCommand(directory));
						GetResponse(2);
						cachedCurrentDirectory = directory;
					}
					else
					{
						previousDirectory = null;
					}
				}
				nestedCall = true;
				FtpFileInfoCollection files = (FtpFileInfoCollection)ListDirectory(new NameSearchCondition(name));
				if (files.Count == 0)
				{
					throw new FtpException($"'{path}' not found");
				}
				return files[0].Length;
			}
			finally
			{
				if (previousDirectory != null)
				{
					Write(GetChangeDirectoryCommand(previousDirectory));
					GetResponse(2);
					cachedCurrentDirectory = previousDirectory;
				}
				nestedCall = false;
			}
		}
	}
}
