/*
 * Implements the FTP control-protocol side of the Ftp client. GetFileInfo finds out whether a
 * remote path exists and whether it is a file by trying MLST first, then MDTM and SIZE probes, and
 * finally a name-filtered directory listing. The other methods each send a command with Write and
 * read its reply with GetResponse or GetFtpResponse, and ChangeFileRemoteState checks each state
 * change against the rules for when a command may be sent or a reply read. What the server can do
 * is cached in fields such as sizeSupport, mdtmSupport, sizeOnPath, pretSupport and
 * dataProtection, and ResetState clears them when the connection closes. OpenDataConnection sets
 * the transfer type, mode and TLS protection, then opens a passive or active data channel before
 * the transfer command's reply is handed over.
 */
using Quatezo.Diagnostics;
using Quatezo.IO;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UltimateFtpInternal;

namespace Quatezo.Net
{
    /// <summary>
    /// Ftp allows you to transfer files and directories directly from your application using FTP/SSL.
    /// </summary>
    public partial class Ftp : FileSystem, IRemoteFileSystem
    {
        /// <summary>
        /// Determines information about a file or directory.
        /// </summary>
        public override IFileInfo GetFileInfo(string remotePath)
        {
            // The quoted path is sent as is with MDTM and SIZE; MLST passes it through
            // GetSafeFileName as well, which only changes it for WsFtp servers.
            string quotedPath = SketchQuotedPath(remotePath);
            // response stays null until one of MLST, MDTM or SIZE is sent from this method. The
            // null-return check near the end depends on it, so a "not found" that comes only from
            // the listing reaches the exception instead of returning null.
            FtpResponse response = null;
            // MLST is skipped for Gene6 servers below 32 in serverVersion; later checks then go through MDTM,
            // SIZE and listings.
            if (serverType != ServerType.Gene6 || (serverType == ServerType.Gene6 && serverVersion >= 32))
            {
                // Attempt MLST
                if ((detectedFeatures & enabledFeatures & FtpFeatures.Mlst) != 0)
                {
                    // MLST is only tried when the feature is both detected on the server and
                    // enabled in this client.
                    Write("MLST " + GetSafeFileName(quotedPath));
                    response = GetResponse(0);
                    // A 500 reply means the server rejected MLST, so the code falls through to the
                    // MDTM, SIZE and listing checks. Any other reply ends the lookup here: 550
                    // means absent, 250 carries the facts, and anything else is an error.
                    if (response.Code != 500)
                    {
                        if (response.Code == 550) return null;
                        if (response.Code != 250) throw new FtpException(response);
                        return FtpFileInfo.Parse(this, FtpParser.ParseMachineListing(response.RawResponse), FtpListingCommand.Mlsd);
                    }
                }

            }

            switch (currentTransferType)
            {
                case 1:
                    break;
                default:
                    SetTransferType(FtpTransferType.Binary);
                    break;
            }

            // Each probe sends its test command only while its support is Untested, so it runs at
            // most once per connection unless the reply was inconclusive.
            TestSizeCommand();
            TestModificationTimeCommand();

            // Three-valued flags: Unknown means no command has settled the question yet. Each
            // later step only fills in what is still Unknown.
            TriState isFile = TriState.Unknown;
            TriState exists = TriState.Unknown;
            long size = 0;
            DateTime modified = DateTime.MinValue;

            // MDTM success proves the item exists. It also proves the item is a file only when the
            // probe found MDTM works for files alone. A failure means "not a file" in FilesOnly
            // mode, but "absent" only in FilesAndDirectories mode, where a directory would also
            // have succeeded.
            if (mdtmSupport != CommandSupport.Unsupported)
            {
                Write("MDTM " + quotedPath);
                response = GetResponse(0);
                if (response.ReplyClass == 2)
                {
                    if (mdtmSupport == CommandSupport.FilesOnly)
                    {
                        isFile = TriState.Yes;
                    }
                    exists = TriState.Yes;
                    modified = FtpParser.ParseModificationTime(response.RawResponse);
                }
                else
                {
                    if (mdtmSupport == CommandSupport.FilesOnly)
                    {
                        isFile = TriState.No;
                    }
                    else if (mdtmSupport == CommandSupport.FilesAndDirectories)
                    {
                        exists = TriState.No;
                    }
                }
            }

            bool sizeSent = false;
            // SIZE is skipped once MDTM has proved the item absent. Otherwise it is read the same
            // way as MDTM: for example, with sizeSupport FilesOnly, a 550 reply sets isFile to No
            // and leaves exists Unknown.
            if (exists != TriState.No && sizeSupport != CommandSupport.Unsupported)
            {
                sizeSent = true;
                Write("SIZE " + quotedPath);
                response = GetResponse(0);
                if (response.ReplyClass == 2)
                {
                    if (sizeSupport == CommandSupport.FilesOnly)
                    {
                        isFile = TriState.Yes;
                    }
                    exists = TriState.Yes;
                    // size is filled only from SIZE or from the listing. MDTM supplies only the
                    // modification time.
                    size = FtpParser.ParseSize(response.RawResponse);
                }
                else
                {
                    if (sizeSupport == CommandSupport.FilesOnly)
                    {
                        isFile = TriState.No;
                    }
                    else if (sizeSupport == CommandSupport.FilesAndDirectories)
                    {
                        exists = TriState.No;
                    }
                }
            }

            // When SIZE has not been probed as supported, it is still tried once on the path
            // itself; sizeOnPath remembers whether the server rejects it outright, so later calls skip it.
            if (!sizeSent)
            {
                // This fallback runs only while something is still unknown. A 2xx reply proves
                // existence but not the item's type, so isFile stays as it was.
                if (exists == TriState.Unknown || isFile == TriState.Unknown)
                {
                    if (sizeOnPath != TriState.No)
                    {
                        Write("SIZE " + quotedPath);
                        response = GetResponse(0);
                        if (response.ReplyClass == 2)
                        {
                            sizeOnPath = TriState.Yes;
                            exists = TriState.Yes;
                            size = FtpParser.ParseSize(response.RawResponse);
                        }
                        else if (response.Code == 500 || (response.ReplyClass == 5 && response.InfoText.IndexOf("is not support") != -1))
                        {
                            sizeOnPath = TriState.No;
                        }
                    }
                }
            }

            // A listing is needed when existence is still unknown, or when the item may exist but
            // its type is unknown.
            if (exists == TriState.Unknown || (exists != TriState.No && isFile == TriState.Unknown))
            {
                bool listDirectory = false;
                while (true)
                {
                    // The loop runs at most twice. A first pass can only set listDirectory and
                    // continue, and the listing branch always breaks.
                    if (sizeOnPath == TriState.No || listDirectory)
                    {
                        int separatorIndex = remotePath.LastIndexOfAny(FileSystemPath.DirectorySeparators);
                        string previousDirectory = null;
                        try
                        {
                            string name;
                            if (separatorIndex == -1)
                            {
                                name = remotePath;
                            }
                            else
                            {
                                // Examples: "/pub/a.txt" gives directory "/pub" and name "a.txt";
                                // "/a.txt" has its separator at index 0, so the directory is "/".
                                // A path with no separator is listed in the current directory
                                // without any CWD.
                                string directory = separatorIndex == 0 ? remotePath[0].ToString() : remotePath.Substring(0, separatorIndex);
                                name = remotePath.Substring(separatorIndex + 1);
                                // cachedCurrentDirectory caches the working directory to avoid a PWD on every lookup;
                                // it must be updated after every CWD here.
                                if (cachedCurrentDirectory == null)
                                {
                                    Write("PWD");
                                    // GetResponse(2) throws unless PWD gets a 2xx reply, so the
                                    // cache is only set from a successful reply.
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
                                    // The directory is already current, so clearing
                                    // previousDirectory stops the finally block from sending a
                                    // needless CWD back.
                                    previousDirectory = null;
                                }
                            }

                            // nestedCall is set while the inner listing runs, so WaitForReady and
                            // ProcessException skip their normal checks for this nested operation.
                            nestedCall = true;
                            // The listing is filtered to entries named like the target. When there
                            // are several matches, only the first one found decides the type and
                            // size.
                            FtpFileInfoCollection list = (FtpFileInfoCollection)ListDirectory(new NameSearchCondition(name));
                            if (list.Count == 0)
                            {
                                exists = TriState.No;
                            }
                            else
                            {
                                exists = TriState.Yes;
                                FtpFileInfo info = list[0];
                                isFile = info.IsFile ? TriState.Yes : TriState.No;
                                size = info.Length;
                            }
                        }
                        finally
                        {
                            // The original working directory is restored even if the listing
                            // throws, and the cache is kept in step with the server's directory.
                            if (previousDirectory != null)
                            {
                                Write(GetChangeDirectoryCommand(previousDirectory));
                                GetResponse(2);
                                cachedCurrentDirectory = previousDirectory;
                            }
                            nestedCall = false;
                        }
                        break;
                    }
                    // The root has no parent to list, so it is taken as an existing directory.
                    if (IsRootDirectory(remotePath))
                    {
                        exists = TriState.Yes;
                        isFile = TriState.No;
                        break;
                    }

                    // Not a file and never seen as existing by SIZE or MDTM, which answer for files
                    // only: a directory or absent, so the listing decides.
                    if (isFile == TriState.No)
                    {
                        listDirectory = true;
                        continue;
                    }

                    // The item exists and nothing has marked it as not a file, so it is taken to
                    // be a file without a listing. This happens, for example, after MDTM or SIZE
                    // succeeded in FilesAndDirectories mode.
                    if (exists == TriState.Yes)
                    {
                        isFile = TriState.Yes;
                        break;
                    }

                    // Existence is still unknown, so the next pass goes to the listing branch.
                    listDirectory = true;
                }
            }

            // The item is reported absent with null only when one of the commands above has been
            // sent.
            if (exists == TriState.No && response != null)
            {
                return null;
            }
            if (exists != TriState.Yes || isFile == TriState.Unknown)
            {
                // This is reached when the server offers too few of MLST, MDTM, SIZE and listing
                // to settle both existence and type.
                throw new FtpException("This FTP file system does not support necessary commands to determine whether this FTP item exists or not.", FtpExceptionStatus.OperationFailed);
            }
            if (isFile == TriState.No)
            {
                size = 0;
            }
            // Trailing separators are trimmed before the name is taken, so "/pub/dir/" yields the
            // name "dir".
            return new FtpFileInfo(this, remotePath, Path.GetFileName(remotePath.TrimEnd(FileSystemPath.DirectorySeparators)), size, isFile != TriState.No ? FtpFileType.File : FtpFileType.Directory, modified, null, null, null, null);
        }

        /// <summary>
        /// Probes MDTM on "." (the current directory). A 2xx reply shows it works for directories
        /// too; 500, or a 5xx whose text contains "not supported", marks it unsupported; 550 marks
        /// it as working for files only. Any other reply leaves it Untested, so the probe runs
        /// again on the next lookup.
        /// </summary>
        private void TestModificationTimeCommand()
        {
            if (mdtmSupport == CommandSupport.Untested)
            {
                Write("MDTM .");
                FtpResponse response = GetResponse(0);
                if (response.ReplyClass == 2)
                {
                    mdtmSupport = CommandSupport.FilesAndDirectories;
                }
                else if (response.Code == 500 || (response.InfoText.IndexOf("not supported") != -1 && response.ReplyClass == 5))
                {
                    mdtmSupport = CommandSupport.Unsupported;
                }
                else if (response.Code == 550)
                {
                    mdtmSupport = CommandSupport.FilesOnly;
                }
            }
        }

        /// <summary>
        /// Same probe and classification as TestModificationTimeCommand, applied to the SIZE
        /// command.
        /// </summary>
        private void TestSizeCommand()
        {
            if (sizeSupport == CommandSupport.Untested)
            {
                Write("SIZE .");
                FtpResponse response = GetResponse(0);
                if (response.ReplyClass == 2)
                {
                    sizeSupport = CommandSupport.FilesAndDirectories;
                }
                else if (response.Code == 500 || (response.InfoText.IndexOf("not supported") != -1 && response.ReplyClass == 5))
                {
                    sizeSupport = CommandSupport.Unsupported;
                }
                else if (response.Code == 550)
                {
                    sizeSupport = CommandSupport.FilesOnly;
                }
            }
        }

        /// <summary>
        /// Called from CloseConnection once the connection is gone. Every cached server capability
        /// goes back to Untested or Unknown, so a new connection probes again. Setting
        /// currentTransferType to -1 means the next operation always sends a fresh TYPE command.
        /// </summary>
        private void ResetState()
        {
            object lockObject;
            Monitor.Enter(lockObject = syncRoot);
            try
            {
                networkControlChannel = null;
                asyncOperation = null;

                transferInProgress = false;
                abortRequested = false;
                lastCommandTime = 0;
                connected = false;
                featureText = null;
                utf8Enabled = false;
                featuresLoaded = false;
                detectedFeatures = FtpFeatures.None;

                this.transferType = FtpTransferType.Binary;
                currentTransferType = -1;
                activeTransferMode = FtpTransferMode.Stream;
                currentTransferMode = FtpTransferMode.Stream;

                connectionProxy = null;
                proxyUserSuffix = null;
                proxyPasswordSuffix = null;

                lastKeepAliveTime = 0;
                pendingNoops = 0;

                serverType = ServerType.Unknown;
                serverVersion = 0;

                sizeSupport = CommandSupport.Untested;
                sizeOnPath = TriState.Unknown;
                mdtmSupport = CommandSupport.Untested;
                pretSupport = TriState.Unknown;

                connectedHost = null;
                tlsControlNegotiated = false;
                dataProtection = TriState.Unknown;
                secureSettings = null;
                sslAuthMode = SslAuthMode.Auto;
                dataTlsServerName = null;
                securityMode = SecurityMode.None;
                loggedUserName = null;
                connectedPort = 0;

                cachedCurrentDirectory = null;
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }

        // Private and loopback IPv4 networks can not be routed on the Internet.
        private static bool IsPrivateAddress(IPAddress address)
        {
            // This routine is only for IPv4 logic.
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] addressBytes = address.GetAddressBytes();
            if (addressBytes.Length != 4)
            {
                return false;
            }
            if (BitConverter.IsLittleEndian)
            {
                // Get host (little-endian) order
                Array.Reverse(addressBytes, 0, addressBytes.Length);
            }
            uint addressInt32 = BitConverter.ToUInt32(addressBytes, 0);
            return
                (addressInt32 & 0xFF000000) == 0x0A000000 ||	// 10.0.0.0    - 10.255.255.255
                (addressInt32 & 0xFFF00000) == 0xAC100000 ||	// 172.16.0.0  - 172.31.255.255
                (addressInt32 & 0xFFFF0000) == 0xC0A80000 ||	// 192.168.0.0 - 192.168.255.255
                (addressInt32 & 0xFF000000) == 0x7F000000 // Loopback: 127.0.0.0 - 127.255.255.255
                ;
        }

        /// <summary>
        /// Polls once per millisecond, rechecking under syncRoot, until IsReadyState allows a new
        /// operation. It then claims that operation by setting transferInProgress while still
        /// holding the lock. A nested call from GetFileInfo's listing skips the wait entirely, and
        /// disposal while waiting ends it with ObjectDisposedException.
        /// </summary>
        private void WaitForReady()
        {
            if (nestedCall)
            {
                return;
            }
            while (true)
            {
                object lockObject;
                Monitor.Enter(lockObject = syncRoot);
                try
                {
                    if (remoteFileSystemState == RemoteFileSystemState.Disposed)
                    {
                        throw new ObjectDisposedException("Ftp", "Ftp object was disposed.");
                    }
                    if (IsReadyState())
                    {
                        transferInProgress = true;
                        return;
                    }
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// These overloads pass the category to XTrace as the text of id.ToString(), together with
        /// this instance's UniqueId.
        /// </summary>
        internal void TraceInformation(TraceEventType eventType, FtpTraceCategory id, string information)
        {
            XTrace.WriteLine(null, this, eventType, UniqueId, information, id.ToString());
        }

        internal void TraceInformation(TraceEventType eventType, FtpTraceCategory id, string statusFormat, params object[] formatArguments)
        {
            XTrace.WriteLine(null, this, eventType, id.ToString(), UniqueId, statusFormat, formatArguments);
        }

        internal void TraceInformation(TraceEventType eventType, FtpTraceCategory id, string information, byte[] buffer, int index, int lastBytesRead)
        {
            XTrace.WriteLine(null, this, eventType, UniqueId, information, id.ToString(), buffer, index, lastBytesRead);
        }

        /// <summary>
        /// Sends SITE AUTH only to Tumbleweed servers, only after TLS on the control channel, and
        /// only when the session carries a client certificate. The reply is read with expected
        /// class 0, so any reply is accepted.
        /// </summary>
        private void EstablishSecurityChannel()
        {
            if (serverType == ServerType.Tumbleweed && tlsControlNegotiated)
            {
                SslSession session = networkControlChannel.SslSession;
                if (session != null && session.ClientCertificate != null)
                {
                    Write("SITE AUTH");
                    GetResponse(0);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        private void SendPortCommand(EndPoint endPoint)
        {
            // PORT can only describe an IP endpoint, so any other endpoint type is refused before
            // anything is sent.
            IPEndPoint localEP = endPoint as IPEndPoint;
            if (localEP == null)
            {
                throw new FtpException("The FTP control channel is running over a non-TCP socket.", FtpExceptionStatus.OperationFailed);
            }
            string portCommand = FtpParser.GetPortCommand(localEP);
            Write(portCommand);
            // Expecting class 2 makes GetResponse throw if the server does not accept the data
            // port.
            GetResponse(2);
        }

        private void SendPreTransfer(string command)
        {
            // Once PRET has been rejected, later transfers skip it without asking again.
            if (pretSupport == TriState.No)
            {
                return;
            }
            Write("PRET " + command);
            FtpResponse response = GetResponse(0);
            if (response.ReplyClass != 2 || pretSupport == TriState.Yes)
            {
                // A 5xx reply marks PRET as unsupported for later calls, but the current attempt
                // still fails with the server's reply.
                if (response.ReplyClass == 5)
                {
                    pretSupport = TriState.No;
                }
                throw new FtpException(response);
            }
            pretSupport = TriState.Yes;
        }

        /// <summary>
        /// Errors raised during GetFileInfo's nested listing are returned untouched and not traced.
        /// If the object was disposed mid-operation, the error is thrown as an FtpException
        /// wrapping the original instead of being returned.
        /// </summary>
        protected override Exception ProcessException(Exception x)
        {
            if (nestedCall)
            {
                return x;
            }
            TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, x.Message);

            if (remoteFileSystemState == RemoteFileSystemState.Disposed && !(x is ObjectDisposedException))
            {
                throw new FtpException("Ftp object was disposed while an operation was in progress.", x, FtpExceptionStatus.OperationFailed);
            }
            return x;
        }

        private string GetSafeFileName(string fileName)
        {
            if (fileName == null)
            {
                return fileName;
            }
            if (serverType != ServerType.WsFtp)
            {
                return fileName;
            }
            // Example: the name my "a" file is sent as "my ""a"" file". The whole name is wrapped
            // in quotes and each inner quote is doubled.
            if (fileName.IndexOf(' ') >= 0 || fileName.IndexOf('"') >= 0)
            {
                return "\"" + fileName.Replace("\"", "\"\"") + "\"";
            }
            return fileName;
        }

        internal FtpResponse GetResponse(int expectedClass)
        {
            // Reading is only legal right after a command was sent, or while its transfer runs.
            switch (remoteFileSystemState)
            {
                case RemoteFileSystemState.Reading:
                case RemoteFileSystemState.Transfering:
                    break;
                case RemoteFileSystemState.Disposed:
                    throw new ObjectDisposedException("Ftp");
                default:
                    throw new InvalidOperationException("Unexpected response from the server.");
            }

            try
            {
                // Refreshing lastCommandTime here makes CheckTimeout measure the wait from the
                // moment the reply is first awaited.
                UpdateLastCommandTime();
                FtpResponse response;
                while (true)
                {
                    response = networkControlChannel.ReadResponse();
                    if (response == null)
                    {
                        // A null means no complete reply yet. The loop keeps polling every
                        // millisecond until a reply arrives or CheckTimeout throws.
                        CheckTimeout();
                        Thread.Sleep(1);
                        continue;
                    }
                    // A 1xx preliminary reply leaves the state unchanged, because the final reply
                    // is still to come. A 3xx reply moves to Processing, which lets the follow-up
                    // command be sent; every other class moves to Ready.
                    if (response.ReplyClass != 1)
                    {
                        if (response.ReplyClass == 3)
                        {
                            ChangeFileRemoteState(RemoteFileSystemState.Processing);
                        }
                        else
                        {
                            ChangeFileRemoteState(RemoteFileSystemState.Ready);
                        }
                    }
                    // expectedClass 0 accepts any reply. Otherwise a mismatch throws after the
                    // state has already been updated, even when the reply is a 1xx reply and a 2xx
                    // was expected.
                    if (response.ReplyClass != expectedClass && expectedClass != 0)
                    {
                        throw new FtpException(response);
                    }
                    return response;
                }
            }
            catch (FtpException ex)
            {
                // Only a closed connection tears down the session. Other FTP errors leave it
                // usable.
                if (ex.Status == FtpExceptionStatus.ConnectionClosed)
                {
                    CloseConnection();
                }
                throw;
            }
            catch (SocketException ex)
            {
                CloseConnection();
                throw new FtpException(ex, FtpExceptionStatus.SocketError);
            }
        }

        private void OnCommandSent(string command)
        {
            TraceInformation(TraceEventType.Information, FtpTraceCategory.Command, command);
            OnCommandResponse(new CommandResponseEventArgs(command, (string)null));
        }

        internal void OnCommandResponse(string information)
        {
            TraceInformation(TraceEventType.Information, FtpTraceCategory.Response, information);
            OnCommandResponse(new CommandResponseEventArgs((string)null, information));
        }

        internal int UpdateLastCommandTime()
        {
            // While abortRequested is set the stored time is frozen and returned unchanged.
            if (!abortRequested)
            {
                // Environment.TickCount is in milliseconds; the value stored here is the base for
                // timeout checks.
                lastCommandTime = Environment.TickCount;
            }
            return lastCommandTime;
        }

        private void SetRestartOffset(string command, long offset)
        {
            // APPE never gets a REST. A negative offset is treated as 0.
            if (!command.StartsWith("APPE"))
            {
                if (offset < 0)
                {
                    offset = 0;
                }
                // REST is skipped only when both the new and the remembered offsets are 0. For
                // example, offset 0 with restartOffset 1024 still sends REST 0 to clear the
                // server's marker. The command expects a 3xx reply.
                if (restartOffset != offset || offset != 0)
                {
                    Write("REST " + offset);
                    GetResponse(3);
                    restartOffset = offset;
                }
            }
        }

        /// <summary>
        /// Determines whether a response is available to be read. Non-blocking.
        /// </summary>
        internal FtpResponse GetFtpResponse(bool noWait)
        {
            // Unlike GetResponse, this may also be called in Ready state, so unsolicited replies
            // can be picked up between commands.
            switch (remoteFileSystemState)
            {
                case RemoteFileSystemState.Ready:
                case RemoteFileSystemState.Reading:
                case RemoteFileSystemState.Transfering:
                    break;
                case RemoteFileSystemState.Disposed:
                    throw new ObjectDisposedException("Ftp");
                default:
                    throw new InvalidOperationException("No response from the server is expected.");
            }

            if (config.KeepAliveEnabled)
            {
                int currentTime = Environment.TickCount;
                int elapsedMilli = currentTime - lastKeepAliveTime;
                // A NOOP is sent once more than keepAliveInterval milliseconds have passed since
                // the last keep-alive. pendingNoops counts the NOOP replies still to arrive, so
                // they can be recognized below.
                if (elapsedMilli > keepAliveInterval)
                {
                    OnCommandSent("NOOP");
                    networkControlChannel.SendNoop();
                    lastKeepAliveTime = currentTime;
                    pendingNoops++;
                }
            }

            // noWait passes 0 to HasData; otherwise HasData gets 1.
            int wait = noWait ? 0 : 1;
            if (!networkControlChannel.HasData(wait))
            {
                return null;
            }
            FtpResponse response;
            try
            {
                response = networkControlChannel.ReadResponse();
            }
            catch (FtpException ex)
            {
                if (ex.Status == FtpExceptionStatus.ConnectionClosed)
                {
                    CloseConnection();
                }
                throw;
            }
            catch (SocketException ex)
            {
                CloseConnection();
                throw new FtpException(ex, FtpExceptionStatus.SocketError);
            }

            if (response != null && config.KeepAliveEnabled)
            {
                // Replies that look like a NOOP acknowledgement (211–213, 200 with the listed
                // texts, or 451 "Another command is currently pending") are swallowed one per
                // outstanding NOOP, and null is returned as if nothing had arrived. Once
                // pendingNoops is 0, such replies are passed through as normal.
                if (response.Code >= 211 && response.Code <= 213 ||
                    (response.Code == 200 && (
                        response.InfoText.StartsWith("NOOP") ||
                        response.InfoText.StartsWith("No-operation ") ||
                        response.InfoText.StartsWith("No operation ") ||
                        response.InfoText.StartsWith("Command okay")) ||
                        (response.Code == 451 && response.InfoText.StartsWith("Another command is currently pending"))))
                {
                    if (pendingNoops > 0)
                    {
                        pendingNoops--;
                        response = null;
                    }
                }
            }


            if (response != null)
            {
                // 2xx, 4xx and 5xx replies finish the exchange and return to Ready. 3xx and 1xx
                // replies are returned without a state change.
                switch (response.ReplyClass)
                {
                    case 2:
                    case 4:
                    case 5:
                        ChangeFileRemoteState(RemoteFileSystemState.Ready);
                        return response;
                    case 3:
                        return response;
                }
            }

            return response;
        }

        private void EnableSSL(SecureSettings sslSettings, SslAuthMode authMode)
        {
            // The method works on a clone of the settings it is given, or on new default settings
            // when it gets null. TargetHost and the stored secureSettings are then set on that
            // copy.
            sslSettings = sslSettings == null ? new SecureSettings() : sslSettings.Clone();
            // Masking with Auto keeps only the bits that make up Auto.
            authMode &= SslAuthMode.Auto;
            while (true)
            {
                // In Auto mode AUTH TLS is tried first. If it gets anything other than 2xx or 3xx,
                // the loop retries once with AUTH SSL, and a failure of that or of an explicitly
                // chosen mode throws.
                if (authMode == SslAuthMode.Ssl)
                {
                    Write("AUTH SSL");
                }
                else
                {
                    Write("AUTH TLS");
                }
                FtpResponse response = GetResponse(0);
                if (response.ReplyClass == 2)
                {
                    break;
                }
                if (response.ReplyClass == 3)
                {
                    // A 3xx reply is accepted as consent too. The state is forced back to Ready
                    // because GetResponse left it in Processing.
                    ChangeFileRemoteState(RemoteFileSystemState.Ready);
                    break;
                }
                if (authMode != SslAuthMode.Auto)
                {
                    throw new FtpException(response);
                }
                authMode = SslAuthMode.Ssl;
            }
            // sslAuthMode records the variant that succeeded: Auto resolves to Tls unless it fell
            // back to Ssl. SetDataChannelProtection later checks this value.
            sslAuthMode = authMode == SslAuthMode.Ssl ? SslAuthMode.Ssl : SslAuthMode.Tls;
            if (string.IsNullOrEmpty(sslSettings.TargetHost))
            {
                sslSettings.TargetHost = connectedHost;
            }
            networkControlChannel.Secure(sslSettings);
            secureSettings = sslSettings;
            // Resetting dataProtection to Unknown makes the next data connection send PBSZ and
            // PROT again, whichever protection it asks for.
            dataProtection = TriState.Unknown;
            tlsControlNegotiated = true;
        }

        private void SendAbort()
        {
            // The extra abort signal is left out when UseSimpleAbort is set, when Proxy.ProxyType
            // is 0, or for FileZilla and GlobalScape servers. ABOR is traced after being sent.
            bool sendSignal = true;
            if (config.UseSimpleAbort)
            {
                sendSignal = false;
            }
            else if (Proxy.ProxyType == 0)
            {
                sendSignal = false;
            }
            else if (serverType == ServerType.FileZilla || serverType == ServerType.GlobalScape)
            {
                sendSignal = false;
            }
            networkControlChannel.SendAbort(sendSignal);
            OnCommandSent("ABOR");
        }

        /// <summary>
        /// Setting the current state again does nothing and raises no event. Leaving Disconnected
        /// is allowed only into Connecting or Disposed, and a disposed object refuses every change.
        /// A new command (Sending) may only follow Ready or a 3xx Processing state.
        /// </summary>
        private void ChangeFileRemoteState(RemoteFileSystemState newState)
        {
            if (remoteFileSystemState == newState)
            {
                return;
            }
            RemoteFileSystemState oldState = remoteFileSystemState;
            if (oldState == RemoteFileSystemState.Disconnected)
            {
                if (newState != RemoteFileSystemState.Connecting && newState != RemoteFileSystemState.Disposed)
                {
                    throw new InvalidOperationException("Not connected to the server.");
                }
            }
            else
            {
                if (oldState == RemoteFileSystemState.Disposed)
                {
                    throw new ObjectDisposedException("Ftp");
                }
                if (newState == RemoteFileSystemState.Connecting)
                {
                    throw new InvalidOperationException("The connection is already established.");
                }
                if (newState == RemoteFileSystemState.Sending && oldState != RemoteFileSystemState.Ready && oldState != RemoteFileSystemState.Processing)
                {
                    throw new InvalidOperationException("Response for the last command has not been received. This command cannot be sent.");
                }
            }
            remoteFileSystemState = newState;
            OnStateChanged(new RemoteFileSystemStateChangedEventArgs(oldState, newState));
        }

        private void SetTransferMode(FtpTransferMode transferMode)
        {
            // MODE Z is downgraded to Stream unless the feature is both detected and enabled.
            // Block mode is kept only for MsFtp7 servers.
            if (transferMode == FtpTransferMode.ZlibCompressed && (detectedFeatures & enabledFeatures & FtpFeatures.ModeZ) == 0)
            {
                transferMode = FtpTransferMode.Stream;
            }
            if (transferMode == FtpTransferMode.Block && serverType != ServerType.MsFtp7)
            {
                transferMode = FtpTransferMode.Stream;
            }
            if (currentTransferMode != transferMode)
            {
                char modeCode;
                switch (transferMode)
                {
                    case FtpTransferMode.Stream:
                        modeCode = 'S';
                        break;
                    case FtpTransferMode.ZlibCompressed:
                        modeCode = 'Z';
                        break;
                    case FtpTransferMode.Block:
                        modeCode = 'B';
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("transferMode", transferMode, "Argument is out of range of valid values.");
                }
                Write("MODE " + modeCode);
                // A rejected MODE does not throw. currentTransferMode keeps its old value, so the
                // change is attempted again on the next transfer.
                if (GetResponse(0).ReplyClass == 2)
                {
                    currentTransferMode = transferMode;
                }
            }
        }

        private void SetTransferState(bool isDownload, bool raiseEvent, TransferState state, string remotePath, Stream stream, FileSystem otherFileSystem, string otherPath, long remoteOffset, long otherOffset, long totalBytes, Stream otherStream)
        {
            // Progress is raised only when the state actually changes. The lock covers only the
            // assignment, so the OnProgress handler runs outside syncRoot.
            if (transferState != state)
            {
                object lockObject;
                Monitor.Enter(lockObject = syncRoot);
                try
                {
                    transferState = state;
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
                if (raiseEvent)
                {
                    // The event always lists the source first. On a download this Ftp is the
                    // source; on an upload the other file system is, and the offsets are swapped
                    // to match.
                    FileSystemProgressEventArgs e = isDownload
                        ? new FileSystemProgressEventArgs(null, state, 0L, 0, this, remotePath, (IFileInfo)null, otherFileSystem, otherPath, (IFileInfo)null, stream, remoteOffset, otherOffset, totalBytes, otherStream)
                        : new FileSystemProgressEventArgs(null, state, 0L, 0, otherFileSystem, otherPath, (IFileInfo)null, this, remotePath, (IFileInfo)null, stream, otherOffset, remoteOffset, totalBytes, otherStream);
                    OnProgress(e);
                }
            }
        }

        private void SetTransferType(FtpTransferType transferType)
        {
            char typeCode;
            switch (transferType)
            {
                case FtpTransferType.Ascii:
                    typeCode = 'A';
                    break;
                case FtpTransferType.Binary:
                    typeCode = 'I';
                    break;
                default:
                    throw new ArgumentOutOfRangeException("transferType", transferType, "Argument is out of range of valid values.");
            }
            // 'A' selects ASCII and 'I' selects binary. The reply must be 2xx or GetResponse
            // throws, and currentTransferType is only updated after success.
            Write("TYPE " + typeCode);
            GetResponse(2);
            currentTransferType = (int)transferType;
        }

        private void CloseConnection()
        {
            // Local copies are taken so each channel is checked for null and then closed through
            // the same reference.
            ControlConnection controlChannel = networkControlChannel;
            if (controlChannel != null)
            {
                controlChannel.Dispose();
            }
            TransferStream dataChannel = networkDataChannel;
            if (dataChannel != null)
            {
                dataChannel.CloseDataConnection();
            }

            // The transfer state is cleared without a progress event. A disposed object keeps its
            // Disposed state; every other state goes to Disconnected, and then all cached session
            // state is reset.
            SetTransferState(false, false, TransferState.None, null, null, null, null, 0, 0, 0, null);
            if (remoteFileSystemState != RemoteFileSystemState.Disposed)
            {
                ChangeFileRemoteState(RemoteFileSystemState.Disconnected);
                ResetState();
            }
        }

        private EndPoint EnterPassiveMode()
        {
            string passiveCommand = "PASV";
            // The control socket's remote endpoint decides the command: PASV for IPv4, EPSV for
            // any other address family.
            IPEndPoint localEP = networkControlChannel.Socket.RemoteEndPoint as IPEndPoint;
            if (localEP != null && localEP.Address.AddressFamily != AddressFamily.InterNetwork)
            {
                passiveCommand = "EPSV";
            }
            Write(passiveCommand);
            FtpResponse passiveResponse = GetResponse(2);
            // EdiPubnet servers may send a second reply after the passive one. If data arrives
            // within the wait, the state is set straight to Reading, bypassing
            // ChangeFileRemoteState, because the first reply already moved it to Ready and
            // GetResponse would refuse to read.
            if (serverType == ServerType.EdiPubnet && networkControlChannel.HasData(500000))
            {
                remoteFileSystemState = RemoteFileSystemState.Reading;
                GetResponse(2);
            }
            IPEndPoint receivedEP = FtpParser.ParsePassiveEndPoint(localEP, passiveCommand, passiveResponse.RawResponse);
            // Address substitution applies only to IPv4 without a proxy. With EnablePortForwarding
            // the control connection's address is always used. Otherwise, unless substitution is
            // disabled, it is used when the control address is public but the PASV reply names a
            // private one, such as a 192.168.x.x address; the port always comes from the reply.
            if (localEP != null && localEP.AddressFamily == AddressFamily.InterNetwork && connectionProxy.ProxyType == 0)
            {
                bool useLocalAddress = config.EnablePortForwarding;
                if (!useLocalAddress && !config.DisableAddressSubstitution)
                {
                    useLocalAddress = !IsPrivateAddress(localEP.Address) && IsPrivateAddress(receivedEP.Address);
                }
                if (useLocalAddress)
                {
                    return new IPEndPoint(localEP.Address, receivedEP.Port);
                }
            }
            return receivedEP;
        }

        private void OpenDataConnection(bool isDownload, string initialCommand, TransferStream dataChannel, FileSystem otherFileSystem, string otherPath, long restartOffset, long otherOffset, TransferState transferState, string remotePath, Stream stream, long totalBytes, Stream otherStream)
        {
            // Order of steps: protection, TYPE and MODE are settled first. Then either the command
            // is sent directly (when PrepareConnection returns true), or a passive or active data
            // connection is set up around it. Any failure closes the data channel.
            TraceInformation(TraceEventType.Verbose, FtpTraceCategory.Info, "Data transfer started.");
            if (tlsControlNegotiated)
            {
                SetDataChannelProtection(requestSecureChannel);
            }
            FtpTransferType transferType;
            bool raiseEvents;
            // Listing commands always run in ASCII and raise no progress events. Other transfers
            // use the configured transferType.
            if (initialCommand != null && (initialCommand.StartsWith("LIST", StringComparison.InvariantCultureIgnoreCase) || initialCommand.StartsWith("MLSD", StringComparison.InvariantCultureIgnoreCase) || initialCommand.StartsWith("NLST", StringComparison.InvariantCultureIgnoreCase)))
            {
                transferType = FtpTransferType.Ascii;
                raiseEvents = false;
            }
            else
            {
                transferType = this.transferType;
                raiseEvents = true;
            }
            if ((int)transferType != currentTransferType)
            {
                SetTransferType(transferType);
            }
            if (activeTransferMode != currentTransferMode)
            {
                SetTransferMode(activeTransferMode);
            }

            // The return value decides the branch: true sends REST and the command directly, with
            // no PASV or PORT exchange from this method.
            bool doWork = dataChannel.PrepareConnection(currentTransferMode, socketFactory, dataProtection);

            try
            {
                FtpResponse lastResponse;
                if (doWork)
                {
                    SetRestartOffset(initialCommand, restartOffset);
                    SetTransferState(isDownload, raiseEvents, transferState, remotePath, stream, otherFileSystem, otherPath, restartOffset, otherOffset, totalBytes, otherStream);
                    Write(initialCommand);
                    // The restart marker covers only the transfer just started, so the remembered
                    // offset drops to 0. A following SetRestartOffset with offset 0 then sends
                    // nothing.
                    this.restartOffset = 0;
                    lastResponse = GetResponse(0);
                    // Both 1xx (transfer starting) and 2xx (already done) replies are accepted.
                    // Anything else aborts the transfer.
                    if (lastResponse.ReplyClass != 1 && lastResponse.ReplyClass != 2)
                    {
                        throw new FtpException(lastResponse);
                    }
                }
                else
                {
                    bool isXfb = (serverType == ServerType.Xfb);
                    if (passiveMode || connectionProxy.ProxyType == FtpProxyType.HttpConnect)
                    {
                        if ((detectedFeatures & enabledFeatures & FtpFeatures.Pret) != 0)
                        {
                            // PRET is sent before PASV, but only when that feature is both
                            // detected and enabled.
                            SendPreTransfer(initialCommand);
                        }

                        // Send PASV and parse response
                        EndPoint pasvEndPoint = EnterPassiveMode();

                        SetRestartOffset(initialCommand, restartOffset);

                        dataChannel.Connect(pasvEndPoint);

                        SetTransferState(isDownload, raiseEvents, transferState, remotePath, stream, otherFileSystem, otherPath, restartOffset, otherOffset, totalBytes, otherStream);
                        if (dataProtection == TriState.Yes)
                        {
                            // For Xfb servers in this branch, the TLS handshake on the data
                            // channel happens before the transfer command is sent. Every other
                            // case secures the channel later, after the command.
                            if (isXfb)
                            {
                                dataChannel.Secure(secureSettings, dataTlsServerName, controlSecurityInfo, transferState);
                            }
                        }

                        Write(initialCommand);
                        this.restartOffset = 0;
                        lastResponse = GetResponse(0);
                        if (lastResponse.ReplyClass != 1 && lastResponse.ReplyClass != 2)
                        {
                            throw new FtpException(lastResponse);
                        }
                    }
                    else
                    {
                        // Send PORT info and notify response
                        EndPoint localEndPoint = dataChannel.Listen(networkControlChannel.Socket);
                        SendPortCommand(localEndPoint);

                        SetRestartOffset(initialCommand, restartOffset);
                        Write(initialCommand);
                        this.restartOffset = 0;

                        try
                        {
                            lastResponse = GetResponse(0);
                        }
                        catch (FtpException ex)
                        {
                            if (ex.Status == FtpExceptionStatus.Timeout)
                            {
                                // In active mode a timeout here usually means the server could not
                                // connect back, so the error says so and keeps the Timeout status.
                                throw new FtpException("No response received from the server. The server was probably unable to establish the active mode data connection.", ex, ex.Status);
                            }
                            throw new FtpException(ex);
                        }
                        if (lastResponse.ReplyClass != 1 && lastResponse.ReplyClass != 2)
                        {
                            throw new FtpException(lastResponse);
                        }

                        UpdateLastCommandTime();
                        IAsyncResult asyncAcceptResult = dataChannel.BeginAccept();
                        // While waiting for the server to connect, the control channel is watched.
                        // A final reply arriving after a 1xx that is not 2xx ends the pending
                        // accept and fails. CheckTimeout bounds the wait.
                        while (!asyncAcceptResult.IsCompleted)
                        {
                            if (lastResponse.ReplyClass == 1 && networkControlChannel.HasData(1))
                            {
                                lastResponse = GetResponse(0);
                                if (lastResponse.ReplyClass != 2)
                                {
                                    dataChannel.EndAccept(asyncAcceptResult, true);
                                    throw new FtpException(lastResponse);
                                }
                            }
                            CheckTimeout();
                            Thread.Sleep(1);
                        }

                        dataChannel.EndAccept(asyncAcceptResult, false);
                        SetTransferState(isDownload, raiseEvents, transferState, remotePath, stream, otherFileSystem, otherPath, restartOffset, otherOffset, totalBytes, otherStream);
                    }

                    if (dataProtection == TriState.Yes)
                    {
                        if (!isXfb || !passiveMode)
                        {
                            try
                            {
                                // Runs for every server in active mode and for non-Xfb servers in
                                // passive mode. Xfb in passive mode was already secured above.
                                dataChannel.Secure(secureSettings, dataTlsServerName, controlSecurityInfo, transferState);
                            }
                            catch (SecureSocketException ex)
                            {
                                // When the handshake fails, a 4xx or 5xx reply arriving on the
                                // control channel within the wait is reported instead, since it
                                // explains the failure. Otherwise the failure is reported as a
                                // closed connection.
                                if (networkControlChannel.HasData(1000))
                                {
                                    lastResponse = GetResponse(0);
                                    if (lastResponse.ReplyClass == 4 || lastResponse.ReplyClass == 5)
                                    {
                                        throw new FtpException(lastResponse);
                                    }
                                }

                                throw new FtpException("The server has closed the connection.", ex, FtpExceptionStatus.ConnectionClosed);
                            }
                        }
                    }
                }
                // Keep-alive bookkeeping restarts here. No NOOP is sent until a full interval has
                // passed, and no replies from earlier NOOPs are still expected.
                pendingNoops = 0;
                lastKeepAliveTime = Environment.TickCount;
                dataChannel.SetResponse(lastResponse);
                // After a preliminary reply the final one arrives when the data has been sent; it
                // is read by CompleteTransfer or AbortTransfer.
                if (lastResponse.ReplyClass == 1)
                {
                    ChangeFileRemoteState(RemoteFileSystemState.Transfering);
                }
            }
            catch (Exception ex)
            {
                TraceInformation(TraceEventType.Error, FtpTraceCategory.Info, "An error has encountered: {0}", ex.Message);
                // The transfer state is cleared without an event, and the data channel is closed
                // before the original exception is rethrown.
                SetTransferState(false, false, TransferState.None, null, null, null, null, 0, 0, 0, null);

                dataChannel.CloseDataConnection();

                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        private void SetDataChannelProtection(bool protect)
        {
            // PBSZ and PROT are sent only when the requested protection differs from the recorded
            // one, so repeated transfers with the same setting cost no extra commands.
            TriState newValue = protect ? TriState.Yes : TriState.No;
            if (newValue != dataProtection)
            {
                Write("PBSZ 0");
                FtpResponse response = GetResponse(0);
                // A failed PBSZ is tolerated after AUTH SSL or in implicit mode. A failed PROT is
                // tolerated only in implicit mode. Either way, dataProtection then records the
                // requested value.
                if (sslAuthMode != SslAuthMode.Ssl && securityMode != SecurityMode.Implicit && response.ReplyClass != 2)
                {
                    throw new FtpException(response);
                }

                if (protect)
                {
                    Write("PROT P");
                }
                else
                {
                    Write("PROT C");
                }
                response = GetResponse(0);
                if (securityMode != SecurityMode.Implicit && response.ReplyClass != 2)
                {
                    throw new FtpException(response);
                }

                dataProtection = newValue;
            }
        }
    }
}
