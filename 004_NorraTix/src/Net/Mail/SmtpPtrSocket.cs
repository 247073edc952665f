using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorraTix.Net.Mail
{
	/// <summary>Used internally for the SMTP communication: one connection and its reply assembly.</summary>
	internal class SmtpPtrSocket : System.IDisposable
	{
		/// <summary>True if this instance has been disposed.</summary>
		private bool _isDisposed;

		/// <summary>The parent client instance.</summary>
		private readonly SmtpClient _client;

		/// <summary>The remote server endpoint.</summary>
		private readonly EndPoint _remoteEndPoint;

		/// <summary>The associated ordinary socket to be used during the SSL negotiation.</summary>
		private readonly INetworkSocket _netSocket;

		/// <summary>The associated TLS socket.</summary>
		private TlsSslSocket _tls;

		/// <summary>Low-level activity event handler.</summary>
		private TlsSslLogEventHandler _sslLogHandler;

		/// <summary>SSL Log level.</summary>
		private TlsSslLogLevel _sslLogLevel = TlsSslLogLevel.Errors;

		/// <summary>Receive buffer.</summary>
		private byte[] _data = new byte[0x2000];

		/// <summary>Length of valid data in _data field.</summary>
		private int _dataLength;

		/// <summary>Initializes a new instance of the SmtpPtrSocket class and connects it.</summary>
		/// <param name="smtp">Parent SmtpClient instance.</param>
		/// <param name="factory">Factory to be used to create an instance of INetworkSocket.</param>
		/// <param name="serverName">The remote server name to connect to or an IP address.</param>
		/// <param name="serverPort">The remote server port to connect to.</param>
		public SmtpPtrSocket(SmtpClient smtp, INetworkSocketFactory factory, string serverName, int serverPort)
		{
			WebProxyEx px = factory as WebProxyEx;
			if (factory == null || (px != null && px.IsBypassed(serverName, serverPort)))
				factory = new WebProxyEx();

			_client = smtp;
			INetworkSocket sk = factory.CreateSocket();
			IAsyncResult ar = sk.BeginConnect(serverName, serverPort, null, null);
			try {
				_client.CompletionWait(ar);
				sk.EndConnect(ar);
				_remoteEndPoint = sk.RemoteEndPoint;
				_netSocket = sk;
			} catch {
				sk.Close();
				throw;
			}
			_client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Connection established.");
		}

		/// <summary>Disposes the current instance.</summary>
		public void Dispose()
		{
			if (!_isDisposed) {
				if (_tls != null)
					_tls.Close();
				else
					_netSocket.Close();
				_isDisposed = true;
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Returns the next complete reply, or null if it has not fully arrived yet. Does not wait: it
		/// takes in only what the socket already holds.
		/// </summary>
		public SmtpResponse Read()
		{
			SmtpResponse response = TakeResponse();
			if (response != null)
				return response;

			INetworkSocket sk = Socket;
			if (!sk.Poll(0, SelectMode.SelectRead))
				return null;

			if (_dataLength == _data.Length)
				Array.Resize(ref _data, _data.Length * 2);
			int received = sk.Receive(_data, _dataLength, _data.Length - _dataLength, SocketFlags.None);
			if (received == 0) {
				_client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "The server has closed the connection.");
				throw new SmtpException("The server has closed the connection.", MailClientExceptionStatus.ConnectionClosed);
			}
			_client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Data received from the server: ", _data, _dataLength, received);
			_dataLength += received;
			return TakeResponse();
		}

		/// <summary>
		/// Takes one reply off the buffer if its last line ("ddd text" or "ddd") is there; the lines
		/// before it have the form "ddd-text".
		/// </summary>
		private SmtpResponse TakeResponse()
		{
			int start = 0;
			StringBuilder raw = new StringBuilder();
			StringBuilder text = new StringBuilder();
			while (true) {
				int end = PtrSocket.SearchCflr(_data, start, _dataLength - start);
				if (end < 0)
					return null;

				string line = _client.Encoding.GetString(_data, start, end - start - 2);
				start = end;
				if (line.Length < 3 || !char.IsDigit(line[0]) || !char.IsDigit(line[1]) || !char.IsDigit(line[2])
					|| (line.Length > 3 && line[3] != ' ' && line[3] != '-')) {
					Consume(start);
					throw new SmtpException("Invalid response received from the server: " + line, MailClientExceptionStatus.InvalidResponse);
				}

				if (raw.Length > 0) {
					raw.Append("\r\n");
					text.Append("\r\n");
				}
				raw.Append(line);
				text.Append(line.Length > 4 ? line.Substring(4) : "");

				if (line.Length == 3 || line[3] == ' ') {
					Consume(start);
					foreach (string l in raw.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None))
						_client.InvokeReportResponseEvent(l);
					int code = int.Parse(line.Substring(0, 3), CultureInfo.InvariantCulture);
					return new SmtpResponse(code, text.ToString(), raw.ToString());
				}
			}
		}

		/// <summary>Drops the first <paramref name="count"/> bytes of the buffer.</summary>
		private void Consume(int count)
		{
			_dataLength -= count;
			Array.Copy(_data, count, _data, 0, _dataLength);
		}

		/// <summary>Sends the whole of the given bytes.</summary>
		public void SendCmd(byte[] buffer, int offset, int count)
		{
			INetworkSocket sk = Socket;
			while (count > 0) {
				int sent = sk.Send(buffer, offset, count, SocketFlags.None);
				count -= sent;
				offset += sent;
			}
		}

		/// <summary>Sets the secure connection log level and handler.</summary>
		public void SetLogger(TlsSslLogLevel debugLevel, TlsSslLogEventHandler debugEvent)
		{
			_sslLogHandler = debugEvent;
			_sslLogLevel = debugLevel;
			if (_tls != null)
				_tls.LogLevel = debugEvent != null ? debugLevel : TlsSslLogLevel.None;
		}

		/// <summary>Secures the connection using TLS/SSL.</summary>
		/// <param name="parameters">Settings for the SSL functions.</param>
		public void SecureConnection(TlsSslSecuritySettings parameters)
		{
			_tls = new TlsSslSocket(_netSocket);
			SetLogger(_sslLogLevel, _sslLogHandler);

			_tls.SecuritySettings = parameters;
			_tls.Timeout = _client.Timeout;
			try {
				_tls.Negotiate();
			} catch {
				_tls.Close();
				_tls = null;
				throw;
			}
			_client.TraceLog(TraceEventType.Verbose, LogCategory.Info, "Connection secured.");
		}

		/// <summary>Gets the socket in use: the TLS socket once the connection is secured.</summary>
		public INetworkSocket Socket
		{
			get { return _tls != null ? (INetworkSocket)_tls : _netSocket; }
		}

		/// <summary>Gets the local endpoint of the connection.</summary>
		public EndPoint LocalEndPoint
		{
			get { return _netSocket.LocalEndPoint; }
		}

		/// <summary>Gets the remote endpoint of the connection.</summary>
		public EndPoint RemoteEndPoint
		{
			get { return _remoteEndPoint; }
		}
	}
}
