using System;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace NorraTix.Net.Mail
{
	/// <summary>Used internally for the IMAP communication.</summary>
	internal class PtrSocket : System.IDisposable
	{
		/// <summary>True if this instance has been disposed.</summary>
		private bool _isDisposed;

		/// <summary>The parent client instance.</summary>
		private readonly ImapClient _client;

		/// <summary>The remote server endpoint.</summary>
		private readonly EndPoint _remoteEndPoint;

		/// <summary>The associated ordinary socket to be used during the SSL negotiation.</summary>
		private readonly INetworkSocket _netSocket;

		/// <summary>The associated TLS socket.</summary>
		private TlsSslSocket _tls;

		/// <summary>Stored low-level activity event handler.</summary>
		private TlsSslLogEventHandler _sslCallback;

		/// <summary>Low-level activity event handler.</summary>
		private TlsSslLogEventHandler _sslLogHandler;

		/// <summary>Receive buffer.</summary>
		private byte[] _data = new byte[0x8000];

		/// <summary>Length of valid data in _data field.</summary>
		private int _dataLength;

		/// <summary>SSL Log level.</summary>
		private TlsSslLogLevel _sslLogLevel = TlsSslLogLevel.Errors;


		/// <summary>Initializes a new instance of the PtrSocket class.</summary>
		/// <param name="imap">Parent ImapClient instance.</param>
		/// <param name="factory">Factory to be used to create an instance of INetworkSocket.</param>
		/// <param name="serverName">The remote server name to connect to or an IP address.</param>
		/// <param name="serverPort">The remote server port to connect to.</param>
		public PtrSocket(ImapClient imap, INetworkSocketFactory factory, string serverName, int serverPort)
		{
			WebProxyEx px = factory as WebProxyEx;
			// With no factory, or when the proxy is bypassed for this server, a new default
			// WebProxyEx is used instead.
			if (factory == null || (px != null && px.IsBypassed(serverName, serverPort)))
				factory = new WebProxyEx();

			_client = imap;
			INetworkSocket sk = factory.CreateSocket();
			// The connect is asynchronous and is polled in CheckCompletion, so the client timeout
			// can stop a hanging connect.
			System.IAsyncResult ar = sk.BeginConnect(serverName, serverPort, null, null);
			try {
				CheckCompletion(ar);
				sk.EndConnect(ar);
				_remoteEndPoint = sk.RemoteEndPoint;
				_netSocket = sk;
			} catch {
				// On any failure the socket is closed before rethrowing, so a failed constructor
				// leaves no open socket.
				sk.Close();
				throw;
			}
			_client.TraceLog(System.Diagnostics.TraceEventType.Verbose, LogCategory.Info, "Connection established.");
		}


		/// <summary>Forwards secure connection log events to the log handler.</summary>
		private void OnCallback(object sender, TlsSslLogEventArgs e)
		{
			TlsSslLogEventHandler hdr = _sslLogHandler;
			if (hdr != null)
				hdr(_client, e);
		}


		/// <summary>Disposes the current instance.</summary>
		public void Dispose()
		{
			if (!_isDisposed) {
				// Only the TLS socket is closed when it exists; otherwise the plain socket is
				// closed.
				if (_tls != null) {
					_tls.Close();
					_isDisposed = true;
					System.GC.SuppressFinalize(this);
				} else {
					_netSocket.Close();
					_isDisposed = true;
					System.GC.SuppressFinalize(this);
				}
			}
		}


		/// <summary>Tries to find a CFLF sequence in the buffer.</summary>
		/// <param name="buffer">Buffer containing the data to search.</param>
		/// <param name="offset">Start offsetlocation.</param>
		/// <param name="count">Max. number of bytes to search.</param>
		/// <returns>Index after the CRLF pair if present, -1 otherwise.</returns>
		internal static int SearchCflr(byte[] buffer, int offset, int count)
		{
			count += offset;
			// Starting at offset + 1 keeps buffer[i - 1] inside the searched range. For example,
			// bytes "AB\r\n" with offset 0 and count 4 return 4.
			for (int i = offset + 1; i < count; i++) {
				if (buffer[i] == 10 && buffer[i - 1] == 13)
					return i + 1;
			}
			return -1;
		}


		/// <summary>Determines the status of the socket.</summary>
		/// <param name="microSeconds">Number of microseconds to wait for a response.</param>
		/// <returns><c>true</c> if the data is available to be read from the socket.</returns>
		internal bool DataPoll(int microSeconds)
		{
			INetworkSocket sk = _netSocket;
			if (_tls != null)
				sk = _tls;
			return sk.Poll(microSeconds, System.Net.Sockets.SelectMode.SelectRead);
		}


		/// <summary>Receives data from a bound socket into a receive buffer.</summary>
		/// <param name="buffer">An array of <see cref="T:System.Byte"/> that is the storage location for received 
		///   data.</param>
		/// <param name="offset">The position in the buffer parameter to store the received data.</param>
		/// <param name="count">The number of bytes to receive.</param>
		/// <returns>The number of bytes received.</returns>
		private int Receive(byte[] buffer, int offset, int count)
		{
			do {
				// The socket is polled in one-second steps, so CheckTimeout can abort a wait with
				// no data.
				if (DataPoll(1000000))
					break;
				_client.CheckTimeout();
			} while (true);

			int received;
			if (_tls != null)
				received = _tls.Receive(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
			else
				received = _netSocket.Receive(buffer, offset, count, System.Net.Sockets.SocketFlags.None);

			// Receiving zero bytes means the peer closed the connection, and this is turned into
			// an ImapException.
			if (received == 0) {
				_client.TraceLog(System.Diagnostics.TraceEventType.Verbose, LogCategory.Info, "The server has closed the connection.");
				throw new ImapException("The server has closed the connection.", MailClientExceptionStatus.ConnectionClosed);
			}
			_client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Data received from the server: ", buffer, offset, received);
			return received;
		}


		/// <summary>Receives a single line from the data socket.</summary>
		/// <param name="buffer">Destination buffer.</param>
		/// <param name="offset">Index of the first byte to be set.</param>
		/// <param name="count">Number of bytes to receive.</param>
		/// <returns>Number of bytes received.</returns>
		public int ReceiveData(byte[] buffer, int offset, int count)
		{
			// Bytes left over from ReceiveLine are served first, so data read past a line is not
			// lost. Only those buffered bytes are returned, even if count is larger.
			int preread = System.Math.Min(count, _dataLength);
			if (preread > 0) {
				System.Array.Copy(_data, 0, buffer, offset, preread);
				_dataLength -= preread;
				System.Array.Copy(_data, preread, _data, 0, _dataLength);
				return preread;
			}

			return Receive(buffer, offset, count);
		}


		/// <summary>Receive a CRLF-terminated line from the connection.</summary>
		/// <param name="total">Number of bytes received from the socket while reading the line.</param>
		/// <returns>Received line.</returns>
		public string ReceiveLine(out int total)
		{
			total = 0;
			// Total counts only bytes read from the socket during this call, not bytes that were
			// already buffered.
			int pos = SearchCflr(_data, 0, _dataLength);
			while (pos < 0) {
				int rd = Receive(_data, _dataLength, _data.Length - _dataLength);
				_dataLength += rd;
				total += rd;
				pos = SearchCflr(_data, 0, _dataLength);
				if (pos >= 0)
					break;
				// A full buffer with no CRLF is doubled, e.g. 32768 to 65536 bytes, so long lines
				// are limited only by memory.
				if (_dataLength >= _data.Length) {
					byte[] nb = new byte[_data.Length * 2];
					_data.CopyTo(nb, 0);
					_data = nb;
				}
			}
			// pos - 2 leaves out the CRLF, and the text is decoded with the client's encoding.
			string res = _client.Encoding.GetString(_data, 0, pos - 2);
			_dataLength -= pos;
			// Bytes after the line are moved to the start of the buffer for the next read.
			System.Array.Copy(_data, pos, _data, 0, _dataLength);
			return res;
		}


		/// <summary>Sends data to a connected socket, using the specified time-out and socket flags.</summary>
		/// <param name="buffer">An array of <see cref="T:System.Byte"/> that stores the data to be sent. </param>
		/// <param name="offset">The zero-based position in the buffer parameter at which the data to send begins.</param>
		/// <param name="count">The number of bytes to send. </param>
		/// <returns>The number of bytes sent.</returns>
		public int Send(byte[] buffer, int offset, int count)
		{
			int sent;
			if (_tls != null)
				sent = _tls.Send(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
			else
				sent = _netSocket.Send(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
			return sent;
		}


		/// <summary>Sends a single line terminated with CRLF to the server.</summary>
		/// <param name="buffer">Response to send to the server.</param>
		public void SendSingleLine(byte[] buffer)
		{
			int offset = 0;
			int count = buffer.Length;
			// Send may accept fewer bytes than requested, so the loop runs until all are sent. No
			// CRLF is added here; the buffer must already end with one.
			while (count > 0) {
				int sent = Send(buffer, offset, count);
				count -= sent;
				offset += sent;
			}
		}


		/// <summary>Enables or disables secure connection debugging.</summary>
		/// <param name="debugLevel">Specifies verbosity of debugging information.</param>
		/// <param name="debugEvent">Event to fire to deliver debugging information.</param>
		public void EnableSecureLog(TlsSslLogLevel debugLevel, TlsSslLogEventHandler debugEvent)
		{
			// The handler and level are stored even before TLS exists, so that SecureConnection
			// can apply them.
			_sslLogHandler = debugEvent;
			_sslLogLevel = debugLevel;
			if (_tls != null) {
				if (_sslCallback == null) {
					if (debugEvent != null) {
						_sslCallback = new TlsSslLogEventHandler(OnCallback);
						_tls.LogLevel = debugLevel;
					}
				} else {
					if (debugEvent != null)
						_tls.LogLevel = debugLevel;
					else {
						_sslCallback = null;
						_tls.LogLevel = TlsSslLogLevel.None;
					}
				}
			}
		}


		/// <summary>Secures the connection using TLS/SSL.</summary>
		/// <param name="parameters">Settings for the SSL functions.</param>
		public void SecureConnection(TlsSslSecuritySettings parameters)
		{
			// After this point DataPoll, Receive and Send use the TLS socket instead of the plain
			// one.
			_tls = new TlsSslSocket(_netSocket);
			EnableSecureLog(_sslLogLevel, _sslLogHandler);

			_tls.SecuritySettings = parameters;
			_tls.Timeout = _client.Timeout;
			try {
				_tls.Negotiate();
			} catch {
				// _tls is reset to null so that later calls do not use the failed TLS socket.
				_tls.Close();
				_tls = null;
				throw;
			}
			_client.TraceLog(System.Diagnostics.TraceEventType.Verbose, LogCategory.Info, "Connection secured.");
		}


		/// <summary>Blocks until the asynchronous operation completes.</summary>
		/// <param name="result">Asynchronous operation to wait for.</param>
		private void CheckCompletion(System.IAsyncResult result)
		{
			while (!result.IsCompleted) {
				_client.CheckTimeout();
				// A 1 ms sleep keeps the wait from spinning at full speed between timeout checks.
				System.Threading.Thread.Sleep(1);
			}
		}


		/// <summary>Gets the local endpoint that the <see cref="PtrSocket" /> is using for communications.</summary>
		public EndPoint LocalEndPoint
		{
			get { return _netSocket.LocalEndPoint; }
		}


		/// <summary>Gets the remote endpoint that the <see cref="PtrSocket" /> is connected to.</summary>
		public EndPoint RemoteEndPoint
		{
			get { return _remoteEndPoint; }
		}


		/// <summary>Gets an instance of TLS socket used internally to provide encrypted communication.</summary>
		public TlsSslSocket TlsSslSocket
		{
			get { return _tls; }
		}


		/// <summary>Gets the underlying low-level network socket.</summary>
		public INetworkSocket NetSocket
		{
			get { return _netSocket; }
		}
	}
}
