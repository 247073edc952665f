/*
 * Adds the Begin/End asynchronous pattern to the Ftp client's synchronous operations, dispatching
 * each one through reflection. A Begin overload checks its arguments, looks up the synchronous
 * method by name and exact parameter types with GetType().GetMethod, and hands that MethodInfo
 * with the arguments to BeginMethod. The matching End method looks up a MethodInfo the same way,
 * passes it with the IAsyncResult from Begin to EndMethod, and casts the returned object to the
 * operation's result type. Overloads that take no AsyncCallback pass a protected OnXxxCompleted
 * method as the callback. That handler raises the Completed event, posting it through
 * SynchronizingObject when that property is set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using Quatezo.IO;

namespace Quatezo.Net
{
    public partial class Ftp : FileSystem, IRemoteFileSystem, IDisposable
    {
        #region Public Members

        /// <summary>
        /// Dispatches SendCommand(string) with the given command. No argument is checked here, and
        /// there is no Completed event or callback-free overload, so the caller must supply its own
        /// callback or poll the returned IAsyncResult.
        /// </summary>
        public IAsyncResult BeginSendCommand(string command, AsyncCallback callback, object state)
        {
            return BeginMethod(callback, state, GetType().GetMethod("SendCommand", new[] {typeof (string)}), command);
        }

        /// <summary>
        /// Completes a SendCommand started by BeginSendCommand. It returns nothing because the
        /// looked-up SendCommand(string) result, if any, is discarded.
        /// </summary>
        public void EndSendCommand(IAsyncResult asyncResult)
        {
            EndMethod(asyncResult, GetType().GetMethod("SendCommand", new[] {typeof (string)}));
        }

        //| ClearCommandChannel

        [Description("Occurs after a BeginClearCommandChannel call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ClearCommandChannelCompleted;

        /// <summary>
        /// Used as the AsyncCallback by the callback-free BeginClearCommandChannel overloads. With
        /// no subscribers it does nothing. If SynchronizingObject is set, the event is queued
        /// through its BeginInvoke with the sender and a new AsyncMethodCompletedEventArgs, so this
        /// method returns without waiting for the handlers. Otherwise the handlers run on the
        /// thread that completes the operation.
        /// </summary>
        protected virtual void OnClearCommandChannelCompleted(IAsyncResult asyncResult)
        {
            if (ClearCommandChannelCompleted != null)
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(ClearCommandChannelCompleted, new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                else
                    ClearCommandChannelCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Resolves the parameterless ClearCommandChannel overload; Type.EmptyTypes makes GetMethod
        /// match only the overload with no parameters. A caller-supplied callback replaces the
        /// event handler, so ClearCommandChannelCompleted is not raised by this code for calls made
        /// through this overload.
        /// </summary>
        public IAsyncResult BeginClearCommandChannel(AsyncCallback callback, object state)
        {
            return BeginMethod(callback, state, GetType().GetMethod("ClearCommandChannel", Type.EmptyTypes));
        }

        /// <summary>
        /// Routes completion to OnClearCommandChannelCompleted, so subscribers to
        /// ClearCommandChannelCompleted are notified. The state object travels through the
        /// IAsyncResult.
        /// </summary>
        public IAsyncResult BeginClearCommandChannel(object state)
        {
            return BeginClearCommandChannel(OnClearCommandChannelCompleted, state);
        }

        public IAsyncResult BeginClearCommandChannel()
        {
            return BeginClearCommandChannel(OnClearCommandChannelCompleted, null);
        }

        /// <summary>
        /// Finishes the operation whose IAsyncResult came from BeginClearCommandChannel. It has no
        /// result value.
        /// </summary>
        public void EndClearCommandChannel(IAsyncResult asyncResult)
        {
            EndMethod(asyncResult, GetType().GetMethod("ClearCommandChannel", Type.EmptyTypes));
        }

        //| Connect

        [Description("Occurs after a BeginConnect call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> ConnectCompleted;

        /// <summary>
        /// Raises ConnectCompleted for the callback-free BeginConnect overloads. The event is
        /// posted through SynchronizingObject.BeginInvoke when that property is set and invoked
        /// inline otherwise.
        /// </summary>
        protected virtual void OnConnectCompleted(IAsyncResult asyncResult)
        {
            if (ConnectCompleted != null)
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(ConnectCompleted,
                                                    new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                else
                    ConnectCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Connects to DefaultPort and raises ConnectCompleted on completion. The state object is
        /// carried in the IAsyncResult.
        /// </summary>
        public IAsyncResult BeginConnect(string serverName, object state)
        {
            return BeginConnect(serverName, OnConnectCompleted, state);
        }

        public IAsyncResult BeginConnect(string serverName)
        {
            return BeginConnect(serverName, OnConnectCompleted, null);
        }

        /// <summary>
        /// Checks are ordered so null is rejected before Trim is called on the name.
        /// </summary>
        public IAsyncResult BeginConnect(string serverName, AsyncCallback callback, object state)
        {
            if (serverName == null)
                throw new ArgumentNullException("serverName", "Hostname cannot be null.");

            // A name made only of whitespace, such as "   ", trims to length 0 and is rejected
            // here. A name with surrounding spaces is passed on untrimmed.
            if (serverName.Trim().Length == 0)
                throw new ArgumentException("Hostname cannot be empty.", "serverName");

            // Because no port is taken, DefaultPort is supplied, and Connect(string, int) is the
            // overload invoked.
            return BeginMethod(callback, state, GetType().GetMethod("Connect", new[] {typeof (string), typeof (int)}), serverName, DefaultPort);
        }

        /// <summary>
        /// Valid ports run from 1 to 65535. For example, 21 passes, while 0 and 65536 both throw
        /// before any connection work is queued.
        /// </summary>
        public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
        {
            if (serverName == null)
                throw new ArgumentNullException("serverName", "Hostname cannot be null.");

            if (serverName.Trim().Length == 0)
                throw new ArgumentException("Hostname cannot be empty.", "serverName");

            // Because all checks throw before BeginMethod is reached, a bad argument surfaces as
            // an exception from the Begin call itself rather than through the IAsyncResult.
            if (serverPort < 1 || serverPort > 65535)
                throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");

            return BeginMethod(callback, state, GetType().GetMethod("Connect", new[] {typeof (string), typeof (int)}), serverName, serverPort);
        }

        public IAsyncResult BeginConnect(string serverName, int serverPort, object state)
        {
            return BeginConnect(serverName, serverPort, OnConnectCompleted, state);
        }

        public IAsyncResult BeginConnect(string serverName, int serverPort)
        {
            return BeginConnect(serverName, serverPort, OnConnectCompleted, null);
        }

        /// <summary>
        /// Uses the same host and port rules as the other overloads but also forwards a
        /// SecurityMode. That selects the three-parameter Connect overload.
        /// </summary>
        public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security, AsyncCallback callback, object state)
        {
            if (serverName == null)
                throw new ArgumentNullException("serverName", "Hostname cannot be null.");

            if (serverName.Trim().Length == 0)
                throw new ArgumentException("Hostname cannot be empty.", "serverName");

            if (serverPort < 1 || serverPort > 65535)
                throw new ArgumentOutOfRangeException("serverPort", serverPort, "Port is out of range of valid values.");

            // The parameter type array must list SecurityMode so that GetMethod resolves
            // Connect(string, int, SecurityMode) rather than the two-parameter form.
            return BeginMethod(callback, state, GetType().GetMethod("Connect", new[] {typeof (string), typeof (int), typeof (SecurityMode)}), serverName, serverPort, security);
        }

        public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security, object state)
        {
            return BeginConnect(serverName, serverPort, security, OnConnectCompleted, state);
        }

        public IAsyncResult BeginConnect(string serverName, int serverPort, SecurityMode security)
        {
            return BeginConnect(serverName, serverPort, security, OnConnectCompleted, null);
        }

        /// <summary>
        /// Finishes a connect started by any BeginConnect overload. Connect produces no value here,
        /// so nothing is returned.
        /// </summary>
        public void EndConnect(IAsyncResult asyncResult)
        {
            EndMethod(asyncResult, GetType().GetMethod("Connect", new[] {typeof (string), typeof (int)}));
        }

        //| Disconnect

        [Description("Occurs after a BeginDisconnect call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DisconnectCompleted;

        /// <summary>
        /// Raises DisconnectCompleted when a callback-free BeginDisconnect finishes. The event is
        /// posted through SynchronizingObject.BeginInvoke when that property is set and invoked
        /// inline otherwise.
        /// </summary>
        protected virtual void OnDisconnectCompleted(IAsyncResult asyncResult)
        {
            if (DisconnectCompleted != null)
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(DisconnectCompleted,
                                                    new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                else
                    DisconnectCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Dispatches the parameterless Disconnect. Nothing is validated, so connection state is
        /// left to the synchronous method to check.
        /// </summary>
        public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
        {
            return BeginMethod(callback, state, GetType().GetMethod("Disconnect", Type.EmptyTypes));
        }

        public IAsyncResult BeginDisconnect(object state)
        {
            return BeginDisconnect(OnDisconnectCompleted, state);
        }

        public IAsyncResult BeginDisconnect()
        {
            return BeginDisconnect(OnDisconnectCompleted, null);
        }

        /// <summary>
        /// Finishes a disconnect started by BeginDisconnect. It has no result value.
        /// </summary>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            EndMethod(asyncResult, GetType().GetMethod("Disconnect", Type.EmptyTypes));
        }

        //| GetCurrentDirectory

        [Description("Occurs after a BeginGetCurrentDirectory call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetCurrentDirectoryCompleted;

        /// <summary>
        /// Raises GetCurrentDirectoryCompleted for the callback-free overloads. Handlers receive
        /// the IAsyncResult in the event args and can pass it to EndGetCurrentDirectory to read the
        /// path.
        /// </summary>
        protected virtual void OnGetCurrentDirectoryCompleted(IAsyncResult asyncResult)
        {
            if (GetCurrentDirectoryCompleted != null)
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(GetCurrentDirectoryCompleted,
                                                    new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                else
                    GetCurrentDirectoryCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Dispatches the parameterless GetCurrentDirectory. The directory string only becomes
        /// available through EndGetCurrentDirectory.
        /// </summary>
        public IAsyncResult BeginGetCurrentDirectory(AsyncCallback callback, object state)
        {
            return BeginMethod(callback, state, GetType().GetMethod("GetCurrentDirectory", Type.EmptyTypes));
        }

        public IAsyncResult BeginGetCurrentDirectory(object state)
        {
            return BeginGetCurrentDirectory(OnGetCurrentDirectoryCompleted, state);
        }

        public IAsyncResult BeginGetCurrentDirectory()
        {
            return BeginGetCurrentDirectory(OnGetCurrentDirectoryCompleted, null);
        }

        /// <summary>
        /// EndMethod returns object, so the result is cast to string. The cast accepts null, so a
        /// null result comes back as null.
        /// </summary>
        public string EndGetCurrentDirectory(IAsyncResult asyncResult)
        {
            return (string) EndMethod(asyncResult, GetType().GetMethod("GetCurrentDirectory", Type.EmptyTypes));
        }

        //| GetDownloadStream

        public IAsyncResult BeginGetDownloadStream(string remotePath, SeekOrigin origin, long offset, AsyncCallback callback, object state)
        {
            // Only the remote path is validated. Origin and offset are passed through unchecked,
            // unlike the DownloadFile overloads, which reject negative offsets.
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // Picks the GetDownloadStream(string, SeekOrigin, long) overload. There is no
            // Completed event for this operation, so the caller must supply a callback or wait on
            // the IAsyncResult.
            return BeginMethod(callback, state, GetType().GetMethod("GetDownloadStream", new[] {typeof (string), typeof (SeekOrigin), typeof (long)}), remotePath, origin, offset);
        }

        /// <summary>
        /// Unlike the other End methods, this passes an extra true argument to EndMethod. The
        /// result is cast to Stream.
        /// </summary>
        public Stream EndGetDownloadStream(IAsyncResult asyncResult)
        {
            return (Stream) EndMethod(asyncResult, GetType().GetMethod("GetDownloadStream", new[] {typeof (string), typeof (SeekOrigin), typeof (long)}), true);
        }

        //| DownloadFile

        [Description("Occurs after a BeginDownloadFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> DownloadFileCompleted;

        /// <summary>
        /// Raises DownloadFileCompleted for every callback-free BeginDownloadFile overload, whether
        /// it writes to a stream or to a local path. The event is posted through
        /// SynchronizingObject.BeginInvoke when that property is set.
        /// </summary>
        protected virtual void OnDownloadFileCompleted(IAsyncResult asyncResult)
        {
            if (DownloadFileCompleted != null)
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(DownloadFileCompleted,
                                                    new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                else
                    DownloadFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// The remote path is validated before the stream null check, so a call with both arguments
        /// bad reports the path first.
        /// </summary>
        public IAsyncResult BeginDownloadFile(string remotePath, Stream outputStream, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream", "Stream cannot be null.");

            // Starts at remote offset 0, which is the same as calling the remoteOffset overload
            // with 0.
            return BeginMethod(callback, state,
                               GetType().GetMethod("DownloadFile", new[] {typeof (string), typeof (Stream), typeof (long)}),
                               remotePath, outputStream, 0);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, Stream outputStream, object state)
        {
            return BeginDownloadFile(remotePath, outputStream, OnDownloadFileCompleted, state);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, Stream outputStream)
        {
            return BeginDownloadFile(remotePath, outputStream, OnDownloadFileCompleted, null);
        }

        /// <summary>
        /// Both paths go through FileSystemPath validation, remote first, before any work is
        /// queued.
        /// </summary>
        public IAsyncResult BeginDownloadFile(string remotePath, string localPath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");

            // Passes 0 for both remote and local offsets, which selects the four-parameter
            // string-path DownloadFile overload.
            return BeginMethod(callback, state,
                               GetType().GetMethod("DownloadFile", new[] {typeof (string), typeof (string), typeof (long), typeof (long)}),
                               remotePath, localPath, 0, 0);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, string localPath, object state)
        {
            return BeginDownloadFile(remotePath, localPath, OnDownloadFileCompleted, state);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, string localPath)
        {
            return BeginDownloadFile(remotePath, localPath, OnDownloadFileCompleted, null);
        }

        /// <summary>
        /// Lets the download begin partway into the remote file. Zero is accepted, and any negative
        /// value, such as -1, throws ArgumentOutOfRangeException.
        /// </summary>
        public IAsyncResult BeginDownloadFile(string remotePath, Stream outputStream, long remoteOffset, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream", "Stream cannot be null.");

            if (remoteOffset < 0)
                throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");

            return BeginMethod(callback, state,
                               GetType().GetMethod("DownloadFile", new[] {typeof (string), typeof (Stream), typeof (long)}),
                               remotePath, outputStream, remoteOffset);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, Stream outputStream, long remoteOffset, object state)
        {
            return BeginDownloadFile(remotePath, outputStream, remoteOffset, OnDownloadFileCompleted, state);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, Stream outputStream, long remoteOffset)
        {
            return BeginDownloadFile(remotePath, outputStream, remoteOffset, OnDownloadFileCompleted, null);
        }

        /// <summary>
        /// Validates remote then local path, then each offset. Either offset may be 0 but not
        /// negative. For example, (100, 0) passes and (0, -5) throws on localOffset.
        /// </summary>
        public IAsyncResult BeginDownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");

            if (remoteOffset < 0)
                throw new ArgumentOutOfRangeException("remoteOffset", remoteOffset, "Argument is out of range of valid values.");

            if (localOffset < 0)
                throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");

            // Offsets are forwarded as long values in the order remoteOffset, localOffset,
            // matching the DownloadFile(string, string, long, long) parameter list.
            return BeginMethod(callback, state,
                               GetType().GetMethod("DownloadFile", new[] {typeof (string), typeof (string), typeof (long), typeof (long)}),
                               remotePath, localPath, remoteOffset, localOffset);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset, object state)
        {
            return BeginDownloadFile(remotePath, localPath, remoteOffset, localOffset, OnDownloadFileCompleted, state);
        }

        public IAsyncResult BeginDownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset)
        {
            return BeginDownloadFile(remotePath, localPath, remoteOffset, localOffset, OnDownloadFileCompleted, null);
        }

        /// <summary>
        /// The result is unboxed as long. EndMethod must therefore return a boxed Int64, or the
        /// cast throws InvalidCastException.
        /// </summary>
        public long EndDownloadFile(IAsyncResult asyncResult)
        {
            return (long) EndMethod(asyncResult, GetType().GetMethod("DownloadFile", new[] {typeof (string), typeof (string), typeof (long), typeof (long)}));
        }

        //| AppendFile

        [Description("Occurs after a BeginAppendFile call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> AppendFileCompleted;

        /// <summary>
        /// Raises AppendFileCompleted for every callback-free BeginAppendFile overload. The event
        /// is posted through SynchronizingObject.BeginInvoke when that property is set and invoked
        /// inline otherwise.
        /// </summary>
        protected virtual void OnAppendFileCompleted(IAsyncResult asyncResult)
        {
            if (AppendFileCompleted != null)
                if (SynchronizingObject != null)
                    SynchronizingObject.BeginInvoke(AppendFileCompleted,
                                                    new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
                else
                    AppendFileCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// The stream is checked for null before the remote path is validated, the reverse of the
        /// download overloads' order.
        /// </summary>
        public IAsyncResult BeginAppendFile(Stream sourceStream, string remotePath, AsyncCallback callback, object state)
        {
            if (sourceStream == null)
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");

            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // Passes -1 as the length, the smallest value the length-taking overloads accept.
            return BeginMethod(callback, state,
                               GetType().GetMethod("AppendFile", new[] {typeof (Stream), typeof (string), typeof (long)}),
                               sourceStream, remotePath, -1);
        }

        public IAsyncResult BeginAppendFile(Stream sourceStream, string remotePath, object state)
        {
            return BeginAppendFile(sourceStream, remotePath, OnAppendFileCompleted, state);
        }

        public IAsyncResult BeginAppendFile(Stream sourceStream, string remotePath)
        {
            return BeginAppendFile(sourceStream, remotePath, OnAppendFileCompleted, null);
        }

        /// <summary>
        /// The local path is validated before the remote path. It is forwarded with local offset 0
        /// and length -1.
        /// </summary>
        public IAsyncResult BeginAppendFile(string localPath, string remotePath, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            return BeginMethod(callback, state, GetType().GetMethod("AppendFile", new[] {typeof (string), typeof (string), typeof (long), typeof (long)}), localPath, remotePath, 0, -1);
        }

        public IAsyncResult BeginAppendFile(string localPath, string remotePath, object state)
        {
            return BeginAppendFile(localPath, remotePath, OnAppendFileCompleted, state);
        }

        public IAsyncResult BeginAppendFile(string localPath, string remotePath)
        {
            return BeginAppendFile(localPath, remotePath, OnAppendFileCompleted, null);
        }

        /// <summary>
        /// Accepts length -1 or any non-negative value. For example, -1 and 0 both pass, while -2
        /// throws.
        /// </summary>
        public IAsyncResult BeginAppendFile(Stream sourceStream, string remotePath, long length, AsyncCallback callback, object state)
        {
            if (sourceStream == null)
                throw new ArgumentNullException("sourceStream", "Stream cannot be null.");

            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            // Accepting -1 here keeps this overload consistent with the shorter overloads, which
            // pass -1 themselves.
            if (length < -1)
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");

            return BeginMethod(callback, state,
                               GetType().GetMethod("AppendFile", new[] {typeof (Stream), typeof (string), typeof (long)}),
                               sourceStream, remotePath, length);
        }

        public IAsyncResult BeginAppendFile(Stream sourceStream, string remotePath, long length, object state)
        {
            return BeginAppendFile(sourceStream, remotePath, length, OnAppendFileCompleted, state);
        }

        public IAsyncResult BeginAppendFile(Stream sourceStream, string remotePath, long length)
        {
            return BeginAppendFile(sourceStream, remotePath, length, OnAppendFileCompleted, null);
        }

        /// <summary>
        /// Both offset and length are range-checked after path validation. localOffset must be at
        /// least 0 and length at least -1, so (0, -1) passes and (-1, 10) throws on localOffset.
        /// </summary>
        public IAsyncResult BeginAppendFile(string localPath, string remotePath, long localOffset, long length, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            if (localOffset < 0)
                throw new ArgumentOutOfRangeException("localOffset", localOffset, "Argument is out of range of valid values.");

            if (length < -1)
                throw new ArgumentOutOfRangeException("length", length, "Argument is out of range of valid values.");

            return BeginMethod(callback, state,
                               GetType().GetMethod("AppendFile", new[] {typeof (string), typeof (string), typeof (long), typeof (long)}),
                               localPath, remotePath, localOffset, length);
        }

        public IAsyncResult BeginAppendFile(string localPath, string remotePath, long localOffset, long length, object state)
        {
            return BeginAppendFile(localPath, remotePath, localOffset, length, OnAppendFileCompleted, state);
        }

        public IAsyncResult BeginAppendFile(string localPath, string remotePath, long localOffset, long length)
        {
            return BeginAppendFile(localPath, remotePath, localOffset, length, OnAppendFileCompleted, null);
        }

        /// <summary>
        /// Casts the boxed result to long. EndMethod must produce an Int64 for the unboxing to
        /// succeed.
        /// </summary>
        public long EndAppendFile(IAsyncResult asyncResult)
        {
            return (long) EndMethod(asyncResult, GetType().GetMethod("AppendFile", new[] {typeof (string), typeof (string), typeof (long), typeof (long)}));
        }

        //| SetFilePermissions

        [Description("Occurs after a BeginSetFilePermissions call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SetFilePermissionsCompleted;

        /// <summary>
        /// Uses an early return instead of nested ifs but behaves like the other On...Completed
        /// handlers. Subscribers are notified through SynchronizingObject when it is set, otherwise
        /// inline.
        /// </summary>
        protected virtual void OnSetFilePermissionsCompleted(IAsyncResult asyncResult)
        {
            if (SetFilePermissionsCompleted == null)
                return;

            if (SynchronizingObject != null)
                SynchronizingObject.BeginInvoke(SetFilePermissionsCompleted,
                                                new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
            else
                SetFilePermissionsCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Takes permissions as the FtpFilePermissions type and validates only the remote path. The
        /// permissions value is forwarded unchecked.
        /// </summary>
        public IAsyncResult BeginSetFilePermissions(string remotePath, FtpFilePermissions permissions, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            return BeginMethod(callback, state, GetType().GetMethod("SetFilePermissions", new[] {typeof (string), typeof (FtpFilePermissions)}), remotePath, permissions);
        }

        public IAsyncResult BeginSetFilePermissions(string remotePath, FtpFilePermissions permissions, object state)
        {
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, state);
        }

        public IAsyncResult BeginSetFilePermissions(string remotePath, FtpFilePermissions permissions)
        {
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, null);
        }

        /// <summary>
        /// Takes the same operation with an int permissions value. The parameter type array picks
        /// SetFilePermissions(string, int), and the number is not range-checked here.
        /// </summary>
        public IAsyncResult BeginSetFilePermissions(string remotePath, int permissions, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            return BeginMethod(callback, state, GetType().GetMethod("SetFilePermissions", new[] {typeof (string), typeof (int)}), remotePath, permissions);
        }

        public IAsyncResult BeginSetFilePermissions(string remotePath, int permissions, object state)
        {
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, state);
        }

        public IAsyncResult BeginSetFilePermissions(string remotePath, int permissions)
        {
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, null);
        }

        /// <summary>
        /// Takes the permissions as a string, forwarded without any null or format check. Only the
        /// remote path is validated.
        /// </summary>
        public IAsyncResult BeginSetFilePermissions(string remotePath, string permissions, AsyncCallback callback, object state)
        {
            FileSystemPath.ValidateRemotePath(remotePath, "remotePath");

            return BeginMethod(callback, state, GetType().GetMethod("SetFilePermissions", new[] {typeof (string), typeof (string)}), remotePath, permissions);
        }

        public IAsyncResult BeginSetFilePermissions(string remotePath, string permissions, object state)
        {
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, state);
        }

        public IAsyncResult BeginSetFilePermissions(string remotePath, string permissions)
        {
            return BeginSetFilePermissions(remotePath, permissions, OnSetFilePermissionsCompleted, null);
        }

        /// <summary>
        /// Finishes a permission change started by BeginSetFilePermissions. It has no result value.
        /// </summary>
        public void EndSetFilePermissions(IAsyncResult asyncResult)
        {
            EndMethod(asyncResult, GetType().GetMethod("SetFilePermissions", new[] {typeof (string), typeof (FtpFilePermissions)}));
        }

        //| GetServerTimeDifference

        [Description("Occurs after a BeginGetServerTimeDifference call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> GetServerTimeDifferenceCompleted;

        /// <summary>
        /// Raises GetServerTimeDifferenceCompleted for the callback-free overloads. Handlers get
        /// the IAsyncResult and can pass it to EndGetServerTimeDifference to read the TimeSpan.
        /// </summary>
        protected virtual void OnGetServerTimeDifferenceCompleted(IAsyncResult asyncResult)
        {
            if (GetServerTimeDifferenceCompleted == null)
                return;

            if (SynchronizingObject != null)
                SynchronizingObject.BeginInvoke(GetServerTimeDifferenceCompleted,
                                                new object[] {this, new AsyncMethodCompletedEventArgs(asyncResult)});
            else
                GetServerTimeDifferenceCompleted(this, new AsyncMethodCompletedEventArgs(asyncResult));
        }

        /// <summary>
        /// Dispatches the parameterless GetServerTimeDifference. No arguments are involved, so
        /// nothing is validated before queuing.
        /// </summary>
        public IAsyncResult BeginGetServerTimeDifference(AsyncCallback callback, object state)
        {
            return BeginMethod(callback, state, GetType().GetMethod("GetServerTimeDifference", Type.EmptyTypes));
        }

        public IAsyncResult BeginGetServerTimeDifference(object state)
        {
            return BeginGetServerTimeDifference(OnGetServerTimeDifferenceCompleted, state);
        }

        public IAsyncResult BeginGetServerTimeDifference()
        {
            return BeginGetServerTimeDifference(OnGetServerTimeDifferenceCompleted, null);
        }

        /// <summary>
        /// Unboxes the result as TimeSpan. A null or non-TimeSpan return from EndMethod would throw
        /// rather than yield a default value.
        /// </summary>
        public TimeSpan EndGetServerTimeDifference(IAsyncResult asyncResult)
        {
            return (TimeSpan) EndMethod(asyncResult, GetType().GetMethod("GetServerTimeDifference", Type.EmptyTypes));
        }

        //| SetMultipleFilesPermissions

        [Description("Occurs after a BeginSetMultipleFilesPermissions call has been completed.")]
        public event EventHandler<AsyncMethodCompletedEventArgs> SetMultipleFilesPermissionsCompleted;
        #endregion
    }
}
