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

namespace Quatezo.Net
{
	public partial class Ftp : FileSystem, IRemoteFileSystem, IDisposable
	{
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
			return ѾÂ("STOR", remotePath, remotePath, null, null, sourceStream, 0L, 0L, -1L, true).JÀ;
		}

		public long UploadFile(string localPath, string remotePath)
		{
			return ѿÂ("STOR", remotePath, localPath, 0L, 0L, -1L, false).JÀ;
		}

		public long UploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
		{
			return ѾÂ("STOR", remotePath, remotePath, null, null, sourceStream, remoteOffset, 0L, length, true).JÀ;
		}

		public long UploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
		{
			return ѿÂ("STOR", remotePath, localPath, remoteOffset, localOffset, length, false).JÀ;
		}

		public string UploadUniqueFile(Stream sourceStream)
		{
			if (sourceStream == null)
			{
				throw new ArgumentNullException("sourceStream", "Stream cannot be null.");
			}
			return ǣ.ӐÂ(ѾÂ("STOU", null, null, null, null, sourceStream, 0L, 0L, -1L, true).мÂ.InfoText);
		}

		public string UploadUniqueFile(string localPath)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			return ǣ.ӐÂ(ѿÂ("STOU", null, localPath, 0L, 0L, -1L, false).мÂ.InfoText);
		}

		public FtpResponse ReadResponse()
		{
			ҖÂ();
			try
			{
				EnsureConnected();
				return ϲÂ(0);
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				ҝÂ();
			}
		}

		public override void DeleteDirectory(string remotePath)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			SendSimpleCommand("RMD " + remotePath);
		}

		public override void Rename(string fromPath, string toPath)
		{
			FileSystemPath.ValidateRemotePath(fromPath, "fromPath");
			FileSystemPath.ValidateRemotePath(toPath, "toPath");
			ҖÂ();
			try
			{
				EnsureConnected();
				ҁÂ("RNFR " + fromPath);
				ϲÂ(3);
				ҁÂ("RNTO " + toPath);
				ϲÂ(2);
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				ҝÂ();
			}
		}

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
			ҖÂ();
			try
			{
				EnsureConnected();
				ҁÂ(command);
				// A raw CWD changes the server's directory without going through this class, so
				// the cached current directory is cleared and will be re-read with PWD next time.
				if (command.StartsWith("cwd ", StringComparison.InvariantCultureIgnoreCase))
				{
					ѻÂ = null;
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				ҝÂ();
			}
		}

		public override void SetLastWriteTime(string remotePath, DateTime newDateTime)
		{
			FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
			ҖÂ();
			remotePath = ҬÂ(remotePath);
			try
			{
				EnsureConnected();
				// MFMT is used only when the server advertises it and the same bit is set in ѢÂ;
				// the time is converted to UTC first. The fallback MDTM form sends the local time
				// unchanged.
				if ((ѳÂ & ѢÂ & Ǚ.Ç) != 0)
				{
					ҁÂ("MFMT " + newDateTime.ToUniversalTime().ToString("yyyyMMddHHmmss") + " " + FileSystemPath.EncloseWithQuotes(remotePath));
					ϲÂ(2);
					return;
				}
				// The one-argument MDTM must succeed first, which confirms that the path exists
				// before the two-argument form is tried; anything other than a 2xx reply to the
				// set form is reported as unsupported.
				ҁÂ("MDTM " + remotePath);
				ϲÂ(2);
				ҁÂ("MDTM " + newDateTime.ToString("yyyyMMddHHmmss") + " " + remotePath);
				if (ϲÂ(0).ϫÂ != 2)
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
				ҝÂ();
			}
		}

		internal void SetOptions(Î value)
		{
			ҖÂ();
			ѣÂ = value;
			ҝÂ();
		}

		public override string ToString()
		{
			return $"{"Ftp"}, Unique Id:{UniqueId}, Thread Id:{ThreadId}";
		}

		internal void AbortTransfer(ǐ dataConnection, long bytesTransferred)
		{
			if (їÀ != RemoteFileSystemState.Disposed)
			{
				ϱÂ = 0;
				ŐÂ(TraceEventType.Information, Ǣ.Info, "Aborting...");
				try
				{
					ьÂ = true;
					FtpResponse response = null;
					FtpException abortError = null;
					bool timedOut = false;
					bool closeData = false;
					if (!ИÀ.ӕÂ)
					{
						ӖÂ();
						try
						{
							ѴÂ = Environment.TickCount;
							response = ϲÂ(0);
							// A 4xx reply to ABOR, or 550 from MsFtp7, means the server has
							// already answered for the transfer; any other reply means the data
							// connection still has to be closed and a second reply read.
							if (response.ϫÂ != 4 && (response.Code != 550 || ѲÂ != ServerType.MsFtp7))
							{
								closeData = true;
								ҡÂ(RemoteFileSystemState.Transfering);
							}
						}
						catch (FtpException ex)
						{
							abortError = ex;
							response = null;
						}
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
					// The data connection is closed both after a timeout and when closeData is
					// set. Only when closeData is set does the method return here without waiting
					// for the final 2xx.
					if (timedOut || closeData)
					{
						dataConnection.ωÀ();
						try
						{
							ѴÂ = Environment.TickCount;
							response = ϲÂ(0);
						}
						catch (FtpException ex)
						{
							if (ex.Status != FtpExceptionStatus.Timeout)
							{
								throw new FtpException(ex.Message, ex, ex.Status, bytesTransferred);
							}
							response = null;
						}
						if (closeData)
						{
							return;
						}
					}
					abortError = null;
					ҡÂ(RemoteFileSystemState.Transfering);
					try
					{
						ѴÂ = Environment.TickCount;
						ϲÂ(2);
					}
					catch (FtpException ex)
					{
						ϱÂ = 1;
						abortError = ex;
						ŐÂ(TraceEventType.Verbose, Ǣ.Info, "Exception encountered when waiting for ABOR successful response: {0}. Trying to close the socket and wait again.", new object[] { ex.Message });
					}
					if (abortError != null)
					{
						if (abortError.Status == FtpExceptionStatus.ProtocolError)
						{
							switch (abortError.Response.Code)
							{
							// A 426 after a 2xx from the earlier read means the transfer had
							// finished before the abort arrived, so it counts as success.
							case 426:
								if (response != null && response.ϫÂ == 2)
								{
									return;
								}
								break;
							// These 500 and 550 replies are treated as a completed abort, not as a
							// failure.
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
						// On a timeout, the method tries to read one more reply from ќÂ; only a
						// reply of class 0 or 2 is accepted, and every other case is rethrown with
						// the byte count.
						if (ќÂ == null)
						{
							throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
						}
						response = ќÂ.ϒÂ();
						if (response.ϫÂ != 0 && response.ϫÂ != 2)
						{
							throw new FtpException(abortError.Message, abortError, abortError.Status, bytesTransferred);
						}
						ќÂ.ϖÂ();
					}
				}
				finally
				{
					try
					{
						// In Block mode the data connection object is kept for reuse; in other
						// modes it is dropped after every transfer.
						if (юÂ != FtpTransferMode.Block)
						{
							ѝÂ = null;
						}
						ўÂ = null;
						ьÂ = false;
						ӗÂ(false, false, TransferState.Querying, null, null, null, null, 0L, 0L, 0L, null);
					}
					finally
					{
						// The nested finally sets the state back to Ready and releases the lock
						// even if resetting the transfer state throws.
						ҡÂ(RemoteFileSystemState.Ready);
						ҝÂ();
					}
				}
			}
		}

		private bool CanChangeDirectory(string path)
		{
			if (path == ѻÂ)
			{
				return true;
			}
			string currentDirectory;
			if (ѻÂ == null)
			{
				ҁÂ("PWD");
				FtpResponse response = ϲÂ(0);
				if (response.ϫÂ != 2)
				{
					throw new FtpException(response);
				}
				currentDirectory = ǣ.үÂ(response.RawResponse);
				if (currentDirectory == null)
				{
					throw new FtpException($"Unable to parse server response to {"PWD"} command.", FtpExceptionStatus.InvalidResponse);
				}
				ѻÂ = currentDirectory;
			}
			else
			{
				currentDirectory = ѻÂ;
			}
			// This changes into the target to test it, then returns to the previous directory so
			// the caller's working directory is kept. The cache is updated only after a 2xx, so it
			// follows the server's real position.
			ҁÂ(ҐÂ(path));
			if (ϲÂ(0).ϫÂ != 2)
			{
				return false;
			}
			ѻÂ = path;
			if (currentDirectory != path)
			{
				ҁÂ(ҐÂ(currentDirectory));
				if (ϲÂ(0).ϫÂ == 2)
				{
					ѻÂ = currentDirectory;
				}
			}
			return true;
		}

		private bool CanStartOperation()
		{
			if (!ѨÂ)
			{
				return true;
			}
			if (!ИÀ.ӚÂ)
			{
				ŐÂ(TraceEventType.Error, Ǣ.Info, "Previous operation has not finished yet.");
				throw new FtpException("Previous operation has not finished yet.", FtpExceptionStatus.NotFinished);
			}
			return false;
		}

		private void EnsureConnected()
		{
			if (!ћÂ)
			{
				throw new InvalidOperationException("Not connected to the server.");
			}
		}

		internal void CheckTimeout()
		{
			object obj = ỨÁ;
			Monitor.Enter(obj);
			try
			{
				// TickCount wraps around, but subtracting the two values still gives the correct
				// elapsed time for intervals under about 24.8 days.
				int elapsed = Environment.TickCount - ѴÂ;
				if (іÂ == null || !ИÀ.ӛÂ)
				{
					// A timeout of 0 or less disables the check. The general timeout applies only
					// when the condition on іÂ and ИÀ holds; the abort timeout applies only while
					// an abort is in progress.
					if (ЖÀ > 0 && elapsed > ЖÀ)
					{
						throw new FtpException("Operation has timed out.", FtpExceptionStatus.Timeout);
					}
				}
				if (ьÂ && эÂ > 0 && elapsed > эÂ)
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
			ҁÂ("MKD " + path);
			return ǣ.үÂ(ϲÂ(2).RawResponse);
		}

		private void LoadFeatures()
		{
			if (ИÀ.ӜÂ || ѤÂ)
			{
				return;
			}
			// MsFtp5 is never sent FEAT; it gets an empty feature list, which is still marked as
			// loaded.
			if (ѲÂ == ServerType.MsFtp5)
			{
				ڧÀ = "";
				ѤÂ = true;
				return;
			}
			ҁÂ("FEAT");
			FtpResponse response = ϲÂ(0);
			if (response.ϫÂ == 2)
			{
				string text = ǣ.ӝÂ(response);
				ڧÀ = "";
				if (text != null)
				{
					// The first line of the FEAT body is the header; only the lines after it are
					// kept as the feature list. A body with no line break leaves the list empty
					// and the flag unset.
					int index = text.IndexOf('\n');
					if (index > 0)
					{
						ڧÀ = text.Substring(index + 1);
						ѤÂ = true;
					}
				}
			}
			else
			{
				ڧÀ = "";
				ѤÂ = false;
			}
			Ǚ features = Ǚ.À;
			string parameter = GetFeatureParameter("MLST");
			if (parameter != null)
			{
				features |= Ǚ.Ä;
			}
			if (GetFeatureParameter("MFMT") != null)
			{
				features |= Ǚ.Ç;
			}
			if (GetFeatureParameter("SSCN") != null)
			{
				features |= Ǚ.É;
			}
			if (GetFeatureParameter("PRET") != null)
			{
				features |= Ǚ.È;
			}
			if (GetFeatureParameter("XCRC") != null)
			{
				features |= Ǚ.Â;
			}
			if (GetFeatureParameter("XMD5") != null)
			{
				features |= Ǚ.Å;
			}
			if (GetFeatureParameter("XSHA1") != null)
			{
				features |= Ǚ.Ê;
			}
			if (GetFeatureParameter("HOST") != null)
			{
				features |= Ǚ.Ã;
			}
			parameter = GetFeatureParameter("MODE");
			if (parameter != null && (parameter == "Z" || parameter.StartsWith("Z ")))
			{
				features |= Ǚ.Æ;
			}
			if (GetFeatureParameter("UTF8") != null)
			{
				features |= Ǚ.Ë;
			}
			ѳÂ = features;
		}

		private void DetectServerType()
		{
			// Wrapping the SITE parameter in semicolons lets a whole-token search match the first
			// and last entries too; for example "ABOUT;FEAT" becomes ";ABOUT;FEAT;" and ";ABOUT;"
			// is found. With no SITE feature the result is ";;".
			string siteCommands = (";" + GetFeatureParameter("SITE") + ";").ToUpper();
			if (siteCommands.IndexOf(";ABOUT;") >= 0)
			{
				ҁÂ("SITE ABOUT");
				FtpResponse aboutResponse = ϲÂ(0);
				if (aboutResponse.ϫÂ == 2 && aboutResponse.RawResponse.IndexOf("Nofeel FTP") >= 0)
				{
					ѲÂ = ServerType.Nofeel;
					return;
				}
			}
			// An empty CLNT parameter means the feature is listed with no argument, which is what
			// triggers the SYST probe; a missing CLNT line (null) skips it.
			if (GetFeatureParameter("CLNT") == "" && ѲÂ != ServerType.Gene6)
			{
				ҁÂ("SYST");
				FtpResponse systemResponse = ϲÂ(0);
				if (systemResponse.ϫÂ == 2 && systemResponse.RawResponse.IndexOf("FileZilla") >= 0)
				{
					ѲÂ = ServerType.FileZilla;
					return;
				}
			}
			string authParameter = GetFeatureParameter("AUTH");
			if (authParameter != null)
			{
				// This exact AUTH list, followed by a SITE reply that mentions DIRSTYLE, is what
				// classifies the server as MsFtp7.
				if (authParameter == "TLS;TLS-C;SSL;TLS-P;")
				{
					ҁÂ("SITE");
					FtpResponse siteResponse = ϲÂ(0);
					if (siteResponse.ϫÂ == 2 && siteResponse.RawResponse.IndexOf("DIRSTYLE") >= 0)
					{
						ѲÂ = ServerType.MsFtp7;
					}
				}
				else if (authParameter == "" && siteCommands == ";;" && GetFeatureParameter("SYST") == "" && GetFeatureParameter("QUIT") == "")
				{
					ҁÂ("SITE FEAT");
					FtpResponse featResponse = ϲÂ(0);
					if (featResponse.ϫÂ == 2 && featResponse.RawResponse.IndexOf("FEATURES") >= 0)
					{
						ѲÂ = ServerType.Tumbleweed;
					}
				}
			}
		}

		private void EnableUtf8()
		{
			if ((ѳÂ & ѢÂ & Ǚ.Ë) == 0)
			{
				ѺÂ = false;
				return;
			}
			if (ѲÂ == ServerType.Gene6)
			{
				ҁÂ("CLNT UltimateFtp");
				ϲÂ(0);
			}
			ҁÂ("OPTS UTF8 ON");
			ѺÂ = (ϲÂ(0).ϫÂ == 2);
		}

		private bool IsDirectory(string path)
		{
			if (path == ѻÂ)
			{
				return true;
			}
			path = ҬÂ(path);
			// MLST is skipped for Gene6 unless шÂ is at least 32.
			if ((ѲÂ != ServerType.Gene6 || ѲÂ == ServerType.Gene6 && шÂ >= 32) && (ѳÂ & ѢÂ & Ǚ.Ä) != 0)
			{
				ҁÂ("MLST " + ҼÂ(path));
				FtpResponse response = ϲÂ(0);
				return response.Code == 250 && Ǒ.ГÂ(ǣ.һÂ(response.RawResponse)) == "dir";
			}
			if (яÂ != 1)
			{
				ӡÂ(FtpTransferType.Binary);
			}
			ӢÂ();
			ӣÂ();
			// The MDTM/SIZE probe is used only when both checks report the default state. A 500
			// (unknown command) from either probe falls back to trying a directory change.
			// Succeeding on MDTM but failing on SIZE is taken to mean a directory.
			if (їÂ == ǋ.Á && љÂ == 0)
			{
				// FileZilla and the root path "/" skip the probe and go straight to the
				// directory-change test.
				if (ѲÂ != ServerType.FileZilla || !(path == "/"))
				{
					ҁÂ("MDTM " + path);
					FtpResponse probeResponse = ϲÂ(0);
					if (probeResponse.Code != 500)
					{
						if (probeResponse.ϫÂ != 2)
						{
							return false;
						}
						ҁÂ("SIZE " + path);
						probeResponse = ϲÂ(0);
						if (probeResponse.ϫÂ == 2)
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
			object obj = ỨÁ;
			Monitor.Enter(obj);
			try
			{
				if (їÀ != RemoteFileSystemState.Disposed)
				{
					RemoteFileSystemState state = їÀ;
					їÀ = RemoteFileSystemState.Disposed;
					OnStateChanged(new RemoteFileSystemStateChangedEventArgs(state, RemoteFileSystemState.Disposed));
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
			if (disposing)
			{
				ωÀ();
			}
			else
			{
				ڬÀ();
			}
		}

		internal long ReceiveToStream(string command, string remotePath, long length, FileSystem targetFileSystem, string targetPath, Stream targetStream, long remoteOffset, bool raiseStreamEvents, bool sendingState)
		{
			if (NeedProgression && length == -1)
			{
				length = GetFileLength(remotePath);
			}
			// When the offset is below the known length, the length becomes the remaining byte
			// count; for example 1000 bytes from offset 300 gives 700. Otherwise, including the
			// unknown value -1, the length is left as it is.
			if (length > remoteOffset)
			{
				length -= remoteOffset;
			}
			Ǥ stoppableStream = targetStream as Ǥ;
			bool isRetrieve = command.StartsWith("RETR ");
			if (isRetrieve && raiseStreamEvents)
			{
				FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(null, TransferState.SourceStreamPreparing, 0L, 0, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0L, length, targetStream);
				OnProgress(e);
				// A progress handler can skip the download, giving -1 with no command sent, or
				// change the source path.
				if (e.Skip)
				{
					return -1L;
				}
				remotePath = e.SourcePath;
			}
			ҖÂ();
			try
			{
				ѝÂ = new ǐ(this, ѝÂ, command, remoteOffset, 0L);
				ўÂ = new ǌ(ѝÂ);
				ўÂ.ΧÂ = ѩÂ;
				ўÂ.ΩÂ = ѪÂ;
				ұÂ(true, command, ѝÂ, targetFileSystem, targetPath, remoteOffset, 0L, sendingState ? TransferState.SendingComplete : TransferState.Receiving, remotePath, null, length, targetStream);
			}
			catch (Exception ex)
			{
				// If setup fails, the lock is released here; once the transfer has started,
				// releasing it is left to the completion path.
				ҝÂ();
				ProcessException(ex);
				throw;
			}
			Stream stream = ўÂ;
			if (юÂ == FtpTransferMode.ZlibCompressed)
			{
				stream = new Ǩ(stream, CompressionMode.Decompress, false);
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
						int read = stream.Read(ђÂ, 0, ѸÂ);
						if (read == 0)
						{
							break;
						}
						targetStream.Write(ђÂ, 0, read);
						received += read;
						ŖÂ();
						if (isRetrieve)
						{
							FileSystemProgressEventArgs e2 = new FileSystemProgressEventArgs(null, sendingState ? TransferState.SendingComplete : TransferState.Receiving, received, read, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0L, length, targetStream);
							OnProgress(e2);
						}
						if (stoppableStream != null && stoppableStream.הÂ)
						{
							break;
						}
						// The cancel flag is checked under the same lock that AbortTransfer uses,
						// once per buffer, so a cancel takes effect after the chunk currently
						// being written.
						object obj = ỨÁ;
						Monitor.Enter(obj);
						try
						{
							if (ьÂ)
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
				if (ўÂ != null)
				{
					ўÂ.Close();
					ўÂ = null;
				}
				if (юÂ != FtpTransferMode.Block)
				{
					ѝÂ = null;
				}
			}
			if (isRetrieve && raiseStreamEvents)
			{
				FileSystemProgressEventArgs e3 = new FileSystemProgressEventArgs(null, TransferState.SourceStreamCompleted, result, 0, this, remotePath, null, targetFileSystem, targetPath, null, null, remoteOffset, 0L, length, targetStream);
				OnProgress(e3);
			}
			return result;
		}

		internal void CompleteTransfer(ǒ dataConnection, FtpResponse response, string command, long bytesTransferred, string remotePath, bool serverEndedUpload)
		{
			try
			{
				if (response.ϫÂ == 1)
				{
					if (їÀ != RemoteFileSystemState.Transfering)
					{
						return;
					}
					response = ϲÂ(0);
				}
				bool accepted = false;
				if (response.ϫÂ != 2)
				{
					ŐÂ(TraceEventType.Verbose, Ǣ.Info, "Error code received after transferring data: {0}.", new object[] { response.Code });
					// FileZilla can send 426 for an upload that actually completed. The reply is
					// accepted when SIZE reports exactly the number of bytes sent; APPE is
					// excluded, since its remote size includes data that was already there.
					if (ѲÂ == ServerType.FileZilla && response.Code == 426 && иÂ == ǩ.Á && ѵÂ == TransferState.Sending && remotePath != null && !ИÀ.יÂ && !command.StartsWith("APPE "))
					{
						ҁÂ("SIZE " + remotePath);
						FtpResponse sizeResponse = ϲÂ(0);
						if (sizeResponse.ϫÂ == 2 && ǣ.ךÂ(sizeResponse.RawResponse) == bytesTransferred)
						{
							accepted = true;
						}
					}
					else if (ѲÂ == ServerType.Cerberus && response.Code == 550 && иÂ == ǩ.Á && ѵÂ == TransferState.Receiving && !ИÀ.יÂ && command.StartsWith("RETR "))
					{
						ҁÂ(command.Replace("RETR ", "SIZE "));
						FtpResponse sizeResponse2 = ϲÂ(0);
						if (sizeResponse2.ϫÂ == 2 && ǣ.ךÂ(sizeResponse2.RawResponse) == bytesTransferred)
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
					ŐÂ(TraceEventType.Verbose, Ǣ.Info, "The server has ended the upload operation.");
					// 10054 is the Winsock connection-reset code, raised when the server closed
					// the upload on its own.
					throw new SocketException(10054);
				}
				ŐÂ(TraceEventType.Verbose, Ǣ.Info, "Data transfer completed.");
				if (ИÀ.יÂ && ѬÂ > 0)
				{
					// Leftover replies are drained, polling with a 500000 timeout on each wait,
					// until none remain; the pending count is then cleared.
					while (true)
					{
						if (!ќÂ.ϓÂ(500000))
						{
							break;
						}
						ќÂ.ώÂ();
					}
					ѬÂ = 0;
				}
				if (иÂ == ǩ.Á)
				{
					ĂÂ = dataConnection.ĐÂ;
				}
			}
			finally
			{
				try
				{
					if (юÂ != FtpTransferMode.Block)
					{
						ѝÂ = null;
					}
					ўÂ = null;
					ӗÂ(false, false, TransferState.Querying, null, null, null, null, 0L, 0L, 0L, null);
				}
				finally
				{
					ҝÂ();
				}
			}
		}

		private FtpResponse SendSimpleCommand(string command)
		{
			if (command != "NOOP")
			{
				// Every command except NOOP waits, polling every 70 ms, until ѹÂ is cleared, so
				// commands do not interleave with it. NOOP is exempt from this wait.
				while (ѹÂ)
				{
					Thread.Sleep(70);
				}
			}
			ҖÂ();
			try
			{
				EnsureConnected();
				ҁÂ(command);
				return ϲÂ(2);
			}
			catch (Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				ҝÂ();
			}
		}

		private bool IsFile(string path)
		{
			if ((ѳÂ & ѢÂ & Ǚ.Ä) != 0)
			{
				ҁÂ("MLST " + ҼÂ(path));
				FtpResponse response = ϲÂ(0);
				return response.Code == 250 && Ǒ.ГÂ(ǣ.һÂ(response.RawResponse)) == "file";
			}
			if (яÂ != 1)
			{
				ӡÂ(FtpTransferType.Binary);
			}
			if (њÂ != 0)
			{
				ӢÂ();
				ҁÂ("SIZE " + path);
				FtpResponse sizeResponse = ϲÂ(0);
				if (sizeResponse.ϫÂ == 2 && љÂ == 0)
				{
					њÂ = ǩ.Á;
					return true;
				}
				// A 500 reply, or a 5xx containing "is not support", marks SIZE as unsupported and
				// falls through to listing the parent directory. A 550 means the path is not a
				// file.
				if (sizeResponse.Code != 500 && (sizeResponse.ϫÂ != 5 || sizeResponse.InfoText.IndexOf("is not support") == -1))
				{
					if (sizeResponse.Code == 550)
					{
						return false;
					}
					return љÂ != 0 && !CanChangeDirectory(path);
				}
				њÂ = ǩ.À;
			}
			int index = path.LastIndexOfAny(FileSystemPath.ҒÂ);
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
					// An index of 0 means the path is directly under the root, so the parent is
					// the separator itself, for example "/a" gives "/".
					string directory = (index == 0) ? path[0].ToString() : path.Substring(0, index);
					name = path.Substring(index + 1);
					if (ѻÂ == null)
					{
						ҁÂ("PWD");
						previousDirectory = ǣ.үÂ(ϲÂ(2).RawResponse);
						ѻÂ = previousDirectory;
					}
					else
					{
						previousDirectory = ѻÂ;
					}
					// previousDirectory stays non-null only when the directory was actually
					// changed, so the finally block changes back only in that case.
					if (directory != previousDirectory)
					{
						ҁÂ(ҐÂ(directory));
						ϲÂ(2);
						ѻÂ = directory;
					}
					else
					{
						previousDirectory = null;
					}
				}
				ѥÂ = true;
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
					ҁÂ(ҐÂ(previousDirectory));
					ϲÂ(2);
					ѻÂ = previousDirectory;
				}
				ѥÂ = false;
			}
		}

		private SocketException CheckControlConnection()
		{
			ҖÂ();
			try
			{
				EnsureConnected();
				Í channel = ќÂ.ωÂ;
				Ö socketChannel = channel as Ö;
				if (socketChannel == null)
				{
					if (channel.ςÀ() != Ü.Ý)
					{
						return new SocketException(10054);
					}
					return null;
				}
				Socket socket = socketChannel.ЛÀ;
				bool blocking = socket.Blocking;
				try
				{
					// A zero-byte non-blocking send checks the socket without sending any data.
					// 10035 (WSAEWOULDBLOCK) still counts as connected; any other error closes the
					// connection and is returned instead of thrown.
					socket.Blocking = false;
					socket.Send(new byte[1], 0, 0, SocketFlags.None);
				}
				catch (SocketException ex)
				{
					if (ex.NativeErrorCode != 10035)
					{
						ωÀ();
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
				ҝÂ();
			}
		}

		internal Encoding GetEncoding()
		{
			if (ѺÂ)
			{
				return Encoding.UTF8;
			}
			return ǟÀ;
		}

		private string GetFeatureParameter(string feature)
		{
			if (ڧÀ == null)
			{
				return null;
			}
			// The feature name is inserted into the pattern unescaped and matched per line,
			// case-insensitively; group 1 is everything after a single space, so a feature listed
			// with no parameter yields an empty string while an absent feature yields null.
			Match match = new Regex(string.Format(CultureInfo.InvariantCulture, "^{0}(?:\\x20(.*))?$", new object[1]
			{
				feature
			}), RegexOptions.IgnoreCase | RegexOptions.Multiline).Match(ڧÀ);
			if (!match.Success)
			{
				return null;
			}
			return match.Result("$1");
		}

		private long GetRemoteFileSize(string path)
		{
			if (њÂ != 0)
			{
				if (яÂ != 1)
				{
					ӡÂ(FtpTransferType.Binary);
				}
				ҁÂ("SIZE " + ҬÂ(path));
				FtpResponse response = ϲÂ(0);
				if (response.ϫÂ == 2)
				{
					њÂ = ǩ.Á;
					return ǣ.ךÂ(response.RawResponse);
				}
				// Any other SIZE failure is a real error and is thrown, not hidden by falling back
				// to a listing.
				if (response.Code != 500 && (response.ϫÂ != 5 || response.InfoText.IndexOf("is not support") == -1))
				{
					throw new FtpException(response);
				}
				њÂ = ǩ.À;
			}
			int index = path.LastIndexOfAny(FileSystemPath.ҒÂ);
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
					if (ѻÂ == null)
					{
						ҁÂ("PWD");
						previousDirectory = ǣ.үÂ(ϲÂ(2).RawResponse);
						ѻÂ = previousDirectory;
					}
					else
					{
						previousDirectory = ѻÂ;
					}
					if (directory != previousDirectory)
					{
						ҁÂ(ҐÂ(directory));
						ϲÂ(2);
						ѻÂ = directory;
					}
					else
					{
						previousDirectory = null;
					}
				}
				ѥÂ = true;
				FtpFileInfoCollection files = (FtpFileInfoCollection)ListDirectory(new NameSearchCondition(name));
				if (files.Count == 0)
				{
					throw new FtpException($"'{path}' not found");
				}
				// Only the first entry that matches the name is used.
				return files[0].Length;
			}
			finally
			{
				if (previousDirectory != null)
				{
					ҁÂ(ҐÂ(previousDirectory));
					ϲÂ(2);
					ѻÂ = previousDirectory;
				}
				ѥÂ = false;
			}
		}
	}
}
