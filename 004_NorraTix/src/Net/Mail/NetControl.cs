/*
 * Runs a POP3 client's network connection over a plain socket, which can later be wrapped in a
 * TLS/SSL socket, and reads and writes bytes through whichever of the two is active. The
 * constructor connects at once, and SecureConnection can switch all later traffic to the secure
 * socket. ReceiveLine and ReceiveData share one 4096-byte buffer. Bytes left over after a line is
 * read stay at the front of that buffer and are consumed first by the next call of either method.
 * Waits for data check the client's timeout through EnsureTimeout.
 */
using System;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;

namespace NorraTix.Net.Mail
{
    internal class NetControl
    {
        /// <summary>
        /// Shared receive buffer. Its unconsumed bytes always sit at index 0, because ReceiveLine
        /// shifts the remainder to the front after each line.
        /// </summary>
        private readonly byte[] _dataBuffer = new byte[4096];
        /// <summary>
        /// Count of bytes at the start of _dataBuffer that were received but not yet handed out.
        /// ReceiveData drains it before it reads from the socket again.
        /// </summary>
        private int _bufferLength = 0;
        private bool _isDisposed = false;
        private readonly Pop3Client _client;
        private readonly EndPoint _remoteEndPoint;
        private readonly INetworkSocket _netsocket;

        private TlsSslSocket    _secSocket = null;
        private TlsSslLogEventHandler  _secCallback = null;        
        private TlsSslLogEventHandler  _secLogEvent = null;
        /// <summary>
        /// Level applied to the secure socket when it is created, unless EnableSecureLog has set
        /// another level before then.
        /// </summary>
        private TlsSslLogLevel  _sslLogLevel = TlsSslLogLevel.Debug;

		public NetControl(Pop3Client pop3, INetworkSocketFactory factory, string serverName, int serverPort)
		{
            // When no factory is given, or the given proxy factory reports the server as bypassed,
            // a new WebProxyEx instance is used in its place.
            if (factory == null || (factory is WebProxyEx && ((WebProxyEx)factory).IsBypassed(serverName, serverPort)))
            {
                factory = new WebProxyEx();
            }
            _client = pop3;
            INetworkSocket socket = factory.CreateSocket();
            // The connect is started asynchronously so that CheckCompletion can poll it and apply
            // the client's timeout while it waits.
            IAsyncResult ar = socket.BeginConnect(serverName, serverPort, null, null);
            try
            {
                CheckCompletion(ar);
                socket.EndConnect(ar);
                this._remoteEndPoint = socket.RemoteEndPoint;
                _netsocket = socket;
            }
            catch
            {
                // On a timeout or connect failure the half-open socket is closed before the
                // exception is rethrown, so no socket outlives a failed constructor.
                socket.Close();
                throw;
            }
            _client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Connection established.");
		}

        #region Help
        private void OnLog(object sender, TlsSslLogEventArgs e)
        {
            // Copying the field to a local first means the null check and the call see the same
            // handler, even if EnableSecureLog replaces it in between.
            TlsSslLogEventHandler handler = _secLogEvent;
            if (handler != null)
            {
                // Subscribers receive the Pop3Client as the sender, not this object or the socket.
                handler(_client, e);
            }
        }

        public void Dispose()
        {
            // Closes either the secure socket or the plain socket, and only on the first call;
            // later calls do nothing.
            if (!_isDisposed)
            {
                if (_secSocket != null)
                {
                    _secSocket.Close();
                    _isDisposed = true;
                    GC.SuppressFinalize(this);
                }
                else
                {
                    _netsocket.Close();
                    _isDisposed = true;
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Returns the index just past the first CR LF pair inside buffer[offset, offset+count), or
        /// -1 if there is none. For "+OK\r\n" with offset 0 and count 5, the LF at index 4 follows
        /// a CR, so the result is 5.
        /// </summary>
        private static int SearchCflr(byte[] buffer, int offset, int count)
        {
            int endIndex = offset + count;
            // The loop starts at offset+1 because each check looks back one byte for the CR. A
            // count of 0 or 1 therefore always gives -1.
            for (int i = offset + 1; i < endIndex; i++)
            {
                if (buffer[i] == (byte)Constants.Lf && buffer[i - 1] == (byte)Constants.Cr)
                {
                    return i + 1;
                }
            }
            return -1;
        }

        private bool DataPoll(int microSeconds)
        {
            INetworkSocket socket = _netsocket; 
            if (_secSocket != null)
            {
                socket = _secSocket;
            }
            return socket.Poll(microSeconds, SelectMode.SelectRead);
        }

        private int Receive(byte[] buffer, int offset, int count)
        {
            // Polls one second (1,000,000 microseconds) at a time and calls EnsureTimeout after
            // each second that brings no readable data.
            while (!DataPoll(1000000))
            {
                _client.EnsureTimeout();
            }
            int bytesReceived;
            if (_secSocket != null)
            {
                bytesReceived = _secSocket.Receive(buffer, offset, count, SocketFlags.None);
            }
            else
            {
                bytesReceived = _netsocket.Receive(buffer, offset, count, SocketFlags.None);
            }
            // A read of zero bytes after a successful poll means the peer has closed the
            // connection, so it is reported as ConnectionClosed instead of being returned.
            if (bytesReceived == 0)
            {
                _client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "The server has closed the connection.");
                throw new Pop3Exception("The server has closed the connection.", MailClientExceptionStatus.ConnectionClosed);
            }
            _client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Data received from the server: ", buffer, offset, bytesReceived);
            return bytesReceived;
        }

        public int ReceiveData(Pop3ReceiverDestuffingStream stream, bool ignoreInvalidEndings)
        {
            int bytesReceived;
            // Leftover bytes from an earlier ReceiveLine are at the front of _dataBuffer and are
            // passed on before any new read.
            if (_bufferLength > 0)
            {
                bytesReceived = _bufferLength;
                _bufferLength = 0;
            }
            else
            {
                bytesReceived = Receive(_dataBuffer, 0, _dataBuffer.Length);
            }
            long oldLength = stream.Written;
            stream.Write(_dataBuffer, 0, bytesReceived);
            // The return value is what the destuffing stream reports as written, which can differ
            // from the number of raw bytes received.
            bytesReceived = (int)(stream.Written - oldLength);
            if (stream.EndSeen)
            {
                // After the end marker, a 10 ms poll checks whether anything else arrives.
                if (DataPoll(10000))
                {
                    // A socket that polls readable but has zero bytes available has been closed by
                    // the server.
                    if ((_secSocket != null ? _secSocket.Available : _netsocket.Available) == 0)
                    {
                        _client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "The server has closed the connection.");
                        throw new Pop3Exception("The server has closed the connection.", MailClientExceptionStatus.ConnectionClosed);
                    }
                    else
                    {
                        if (!ignoreInvalidEndings)
                        {
                            throw new Pop3Exception("Unexpected data following end of data.", MailClientExceptionStatus.InvalidResponse);
                        }
                        // Extra data after the end is tolerated only when ignoreInvalidEndings is
                        // set. Clearing EndSeen lets the caller keep reading.
                        stream.ResetEndSeen();
                    }
                }
            }
            else if (ignoreInvalidEndings)
            {
                // If the stream is marked broken and no more data arrives within 10 ms, EndSeen is
                // reset.
                bool pollResult = DataPoll(10000);
                if (stream.IsBroken && !pollResult)
                {
                    stream.ResetEndSeen();
                }
            }
            return bytesReceived;
        }

        public string ReceiveLine(out int total)
        {
            total = 0;
            // Lines already in the buffer from an earlier read are found without touching the
            // socket.
            int index = SearchCflr(_dataBuffer, 0, _bufferLength);
            int bytes;
            while (index < 0)
            {
                // New bytes are appended after the existing ones, and the whole buffer is searched
                // again because the CR may be the last byte of the earlier data.
                bytes = this.Receive(_dataBuffer, _bufferLength, _dataBuffer.Length - _bufferLength);
                _bufferLength += bytes;
                total = total + bytes;
                index = SearchCflr(_dataBuffer, 0, _bufferLength);
                if (index >= 0)
                {
                    break;
                }
                // A full 4096-byte buffer with no CR LF is rejected, since no free space is left
                // to receive into.
                if (_bufferLength >= _dataBuffer.Length)
                {
                    throw new Pop3Exception("POP3 response is too long.", MailClientExceptionStatus.InvalidResponse);
                }
            }
            // index - 2 drops the CR LF. With "+OK\r\n" the index is 5, so 3 bytes are decoded
            // with the client's Encoding.
            string outString = _client.Encoding.GetString(_dataBuffer, 0, index - 2);
            _bufferLength -= index;
            // Moves any bytes that follow the line to the front, keeping the
            // unconsumed-data-at-index-0 rule.
            Array.Copy(_dataBuffer, index, _dataBuffer, 0, _bufferLength);
            return outString;
        }

        /// <summary>
        /// Sends the whole array on the active socket and returns the count that the socket's Send
        /// reports.
        /// </summary>
        public int SendSingleLine(byte[] ln)
        {
            int status;
            if (_secSocket != null)
            {
                status = _secSocket.Send(ln);
            }
            else
            {
                status = _netsocket.Send(ln, 0, ln.Length, SocketFlags.None);
            }
            return status;
        }
        #endregion

        #region Secure TLS/SSL Socket
        public void EnableSecureLog(TlsSslLogLevel debugLevel, TlsSslLogEventHandler debugEvent)
        {
            // The handler and level are always stored, so SecureConnection can apply them when it
            // creates the secure socket later.
            _secLogEvent = debugEvent;
            _sslLogLevel = debugLevel;
            if (_secSocket != null)
            {
                // With no callback yet, a non-null handler creates the OnLog callback and sets the
                // level. With a callback already in place, a non-null handler only updates the
                // level, and a null handler removes the callback and sets logging to Off.
                if (_secCallback == null)
                {
                    if (debugEvent != null)
                    {
                        _secCallback = this.OnLog;
                        _secSocket.LogLevel = debugLevel;
                    }
                }
                else
                {
                    if (debugEvent != null)
                    {
                        _secSocket.LogLevel = debugLevel;
                    }
                    else
                    {
                        _secCallback = null;
                        _secSocket.LogLevel = TlsSslLogLevel.Off;
                    }
                }
            }
        }

        public void SecureConnection(TlsSslSecuritySettings parameters)
        {
            // The secure socket wraps the already connected plain socket, and it takes the
            // client's Timeout.
            _secSocket = new TlsSslSocket(_netsocket);
            // Replays the stored logging settings now that a secure socket exists.
            EnableSecureLog(_sslLogLevel, _secLogEvent);
            _secSocket.SecuritySettings = parameters;
			_secSocket.Timeout = _client.Timeout;
            try
            {
                _secSocket.Negotiate();
            }
            catch
            {
                _secSocket.Close();
                // Resetting to null sends DataPoll, Receive and SendSingleLine back to the plain
                // socket.
                _secSocket = null;
                throw;
            }
            _client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Connection secured.");
        }
        #endregion

        private void CheckCompletion(IAsyncResult result)
        {
            // Busy-waits with a 1 ms sleep and calls EnsureTimeout on each pass until the connect
            // completes.
            while (!result.IsCompleted)
            {
                _client.EnsureTimeout();
                Thread.Sleep(1);
            }
        }

        public EndPoint LocalEndPoint
        {
            get
            {
                return _netsocket.LocalEndPoint;
            }
        }

        public EndPoint RemoteEndPoint
        {
            get
            {
                // Captured once when the connection was made, and not read again from the socket.
                return _remoteEndPoint;
            }
        }

        public TlsSslSocket TlsSslSocket
        {
            get
            {
                return _secSocket;
            }
        }

        public INetworkSocket NetSocket
        {
			get
			{
				return _netsocket;
			}
		}	
    }
}
