using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quatezo.Security;

namespace Quatezo.Net
{
	/// <summary>
	/// TLS/SSL over another socket, as client. Decrypted data is read in the background, so Poll
	/// reports application data only, not TLS records such as session tickets.
	/// </summary>
	public class SecureSocket : SocketBase
	{
		private readonly SocketBase socket;
		private SecureSettings settings;
		private int timeout = -1;
		private SecureMessageTypes messageTypes;
		private SocketStream stream;
		private SslStream sslStream;
		private Task<int> pendingRead;
		private readonly byte[] readBuffer = new byte[16384];
		private int readOffset;
		private int readCount;
		private bool endOfStream;
		private bool closed;
		private bool certificateRejected;
		private bool clientCertificateAsked;
		private X509Certificate clientCertificate;

		public SecureSocket(SocketBase socket)
		{
			this.socket = socket;
		}

		public SecureSettings Settings
		{
			get
			{
				return settings;
			}
			set
			{
				settings = value;
			}
		}

		/// <summary>
		/// Time limit in milliseconds for the handshake and for each receive; 0 or less means no
		/// limit.
		/// </summary>
		public int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				timeout = value;
			}
		}

		/// <summary>
		/// Raw TLS messages to report. The platform's TLS layer does not expose them, so none are
		/// reported.
		/// </summary>
		public SecureMessageTypes MessageTypes
		{
			get
			{
				return messageTypes;
			}
			set
			{
				messageTypes = value;
			}
		}

		/// <summary>
		/// Server name the handshake was made for.
		/// </summary>
		public string ServerName
		{
			get
			{
				return (sslStream != null) ? sslStream.TargetHostName : null;
			}
		}

		public SslSession Session
		{
			get
			{
				return (sslStream != null && sslStream.IsAuthenticated) ? new SslSession(sslStream.LocalCertificate) : null;
			}
		}

		/// <summary>
		/// Makes the client side of the TLS handshake.
		/// </summary>
		public void Authenticate()
		{
			if (settings == null)
			{
				settings = new SecureSettings();
			}
			stream = new SocketStream(socket);
			stream.ReadTimeout = timeout;
			sslStream = new SslStream(stream, true);
			SslClientAuthenticationOptions options = new SslClientAuthenticationOptions();
			options.TargetHost = settings.TargetHost ?? "";
			options.EnabledSslProtocols = settings.GetSslProtocols();
			options.CertificateRevocationCheckMode = X509RevocationMode.NoCheck;
			options.RemoteCertificateValidationCallback = ValidateServerCertificate;
			options.LocalCertificateSelectionCallback = SelectClientCertificate;
			try
			{
				sslStream.AuthenticateAsClient(options);
			}
			catch (Exception ex)
			{
				string message = certificateRejected ? "The server certificate was rejected." : "TLS/SSL negotiation failed: " + ex.Message;
				throw new SecureSocketException(message, ex, stream.GetPlainText());
			}
			// From here on, reads run in the background and wait as long as needed; Receive
			// applies the time limit.
			stream.ReadTimeout = -1;
			stream.StopRecording();
		}

		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Without a target name (a data connection before the server name is known) there is
			// no name to check the certificate against.
			if (string.IsNullOrEmpty(settings.TargetHost))
			{
				sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
			}
			bool accept = sslPolicyErrors == SslPolicyErrors.None;
			CertificateReceivedEventRelay relay = settings.CertificateReceivedHandler;
			if (relay != null && certificate != null)
			{
				// A copy, because the TLS layer frees its certificate when the connection ends.
				CertificateReceivedEventArgs e = new CertificateReceivedEventArgs(new X509Certificate2(certificate), chain, sslPolicyErrors);
				relay.Raise(e);
				accept = e.Accept;
			}
			certificateRejected = !accept;
			return accept;
		}

		private X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			// The platform's TLS layer asks for the client certificate before the handshake
			// starts, not knowing yet whether the server wants one; the handler is asked once.
			CertificateRequiredEventRelay relay = settings.CertificateRequiredHandler;
			if (relay != null && !clientCertificateAsked)
			{
				clientCertificateAsked = true;
				CertificateRequiredEventArgs e = new CertificateRequiredEventArgs(acceptableIssuers);
				relay.Raise(e);
				clientCertificate = e.Certificate;
			}
			return clientCertificate;
		}

		/// <summary>
		/// Ends TLS on the connection (clear command channel) and leaves the socket under it open
		/// for plain use. Both sides send close_notify; the server's is awaited so that it is not
		/// read as plain data later.
		/// </summary>
		public void Unsecure()
		{
			try
			{
				WaitFor(sslStream.ShutdownAsync());
				if (readCount == 0 && !endOfStream)
				{
					Task<int> task = StartRead();
					if (WaitFor(task) && task.Status == TaskStatus.RanToCompletion && task.Result == 0)
					{
						pendingRead = null;
					}
				}
			}
			catch (IOException ex)
			{
				throw Translate(ex);
			}
			finally
			{
				stream.Detached = true;
				sslStream.Dispose();
			}
		}

		private bool WaitFor(Task task)
		{
			try
			{
				return task.Wait(timeout > 0 ? timeout : System.Threading.Timeout.Infinite);
			}
			catch (AggregateException ex)
			{
				throw ex.InnerException;
			}
		}

		private Task<int> StartRead()
		{
			if (pendingRead == null)
			{
				pendingRead = sslStream.ReadAsync(readBuffer, 0, readBuffer.Length);
			}
			return pendingRead;
		}

		private static Exception Translate(Exception ex)
		{
			SocketException socketError = ex.InnerException as SocketException;
			if (socketError != null)
			{
				return socketError;
			}
			return new SecureSocketException(ex.Message, ex);
		}

		public int Send(byte[] buffer)
		{
			return Send(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			try
			{
				sslStream.Write(buffer, offset, size);
			}
			catch (IOException ex)
			{
				throw Translate(ex);
			}
			return size;
		}

		public int Receive(byte[] buffer)
		{
			return Receive(buffer, 0, buffer.Length, SocketFlags.None);
		}

		/// <summary>
		/// Returns 0 once the server has ended the TLS stream or closed the connection.
		/// </summary>
		public override int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			if (readCount == 0 && !endOfStream)
			{
				Task<int> task = StartRead();
				try
				{
					if (!task.Wait(timeout > 0 ? timeout : System.Threading.Timeout.Infinite))
					{
						throw new SocketException((int)SocketError.TimedOut);
					}
				}
				catch (AggregateException)
				{
				}
				pendingRead = null;
				int read;
				try
				{
					read = task.GetAwaiter().GetResult();
				}
				catch (IOException ex)
				{
					throw Translate(ex);
				}
				if (read == 0)
				{
					endOfStream = true;
				}
				readOffset = 0;
				readCount = read;
			}
			int count = Math.Min(size, readCount);
			Buffer.BlockCopy(readBuffer, readOffset, buffer, offset, count);
			readOffset += count;
			readCount -= count;
			return count;
		}

		public override bool Poll(int microSeconds, SelectMode mode)
		{
			if (mode != SelectMode.SelectRead)
			{
				return socket.Poll(microSeconds, mode);
			}
			if (readCount > 0 || endOfStream)
			{
				return true;
			}
			Task<int> task = StartRead();
			try
			{
				return task.Wait(microSeconds < 0 ? System.Threading.Timeout.Infinite : microSeconds / 1000);
			}
			catch (AggregateException)
			{
				// A failed read is reported by the next Receive.
				return true;
			}
		}

		public override void Shutdown(SocketShutdown how)
		{
			socket.Shutdown(how);
		}

		/// <summary>
		/// Sends close_notify (unless a server workaround is set) and closes the socket under it.
		/// </summary>
		public override void Close()
		{
			if (closed)
			{
				return;
			}
			closed = true;
			if (sslStream != null)
			{
				if (sslStream.IsAuthenticated && (settings.Options & (SecureOptions.ServUWorkaround | SecureOptions.VsFtpdWorkaround)) == 0)
				{
					try
					{
						sslStream.ShutdownAsync().Wait(timeout > 0 ? timeout : System.Threading.Timeout.Infinite);
					}
					catch (Exception)
					{
						// The connection is closed anyway.
					}
				}
				stream.Detached = true;
				sslStream.Dispose();
				// Unread bytes, such as session tickets the server sent after the handshake,
				// would make the close a reset, and the server could lose data still unread.
				try
				{
					byte[] discard = new byte[4096];
					while (socket.Available > 0)
					{
						socket.Receive(discard, 0, discard.Length, SocketFlags.None);
					}
				}
				catch (Exception)
				{
					// The connection is closed anyway.
				}
			}
			socket.Close();
		}

		public override SocketState GetState()
		{
			return closed ? SocketState.Closed : socket.GetState();
		}

		public override EndPoint LocalEndPoint
		{
			get
			{
				return socket.LocalEndPoint;
			}
		}

		public override EndPoint RemoteEndPoint
		{
			get
			{
				return socket.RemoteEndPoint;
			}
		}

		/// <summary>
		/// Decrypted bytes that can be read without blocking.
		/// </summary>
		public override int Available
		{
			get
			{
				return readCount;
			}
		}

		public override IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
		{
			return socket.BeginConnect(serverName, serverPort, callback, state);
		}

		public override IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
		{
			return socket.BeginConnect(remoteEP, callback, state);
		}

		public override void EndConnect(IAsyncResult asyncResult)
		{
			socket.EndConnect(asyncResult);
		}

		public override IAsyncResult BeginListen(SocketBase controlSocket, AsyncCallback callback, object state)
		{
			return socket.BeginListen(controlSocket, callback, state);
		}

		public override EndPoint EndListen(IAsyncResult asyncResult)
		{
			return socket.EndListen(asyncResult);
		}

		public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return socket.BeginAccept(callback, state);
		}

		public override SocketBase EndAccept(IAsyncResult asyncResult)
		{
			return socket.EndAccept(asyncResult);
		}

		/// <summary>
		/// A stream over a SocketBase for SslStream. Reads poll in short steps so that a read can
		/// be given up (Detached) without taking bytes from the socket.
		/// </summary>
		private sealed class SocketStream : Stream
		{
			private readonly SocketBase socket;
			private readonly byte[] firstBytes = new byte[256];
			private int firstCount;
			private bool recording = true;
			private int readTimeout = -1;
			internal volatile bool Detached;

			internal SocketStream(SocketBase socket)
			{
				this.socket = socket;
			}

			public override int ReadTimeout
			{
				get
				{
					return readTimeout;
				}
				set
				{
					readTimeout = value;
				}
			}

			internal void StopRecording()
			{
				recording = false;
			}

			/// <summary>
			/// The first bytes the server sent, as text, when they are not a TLS record (for
			/// example a plain FTP reply); otherwise null.
			/// </summary>
			internal string GetPlainText()
			{
				if (firstCount == 0 || (firstBytes[0] >= 20 && firstBytes[0] <= 23))
				{
					return null;
				}
				return Encoding.UTF8.GetString(firstBytes, 0, firstCount);
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int waited = 0;
				while (!socket.Poll(50000, SelectMode.SelectRead))
				{
					if (Detached)
					{
						return 0;
					}
					waited += 50;
					if (readTimeout > 0 && waited >= readTimeout)
					{
						throw new TimeoutException("The TLS/SSL operation has timed out.");
					}
				}
				if (Detached)
				{
					return 0;
				}
				int read = socket.Receive(buffer, offset, count, SocketFlags.None);
				if (recording && firstCount < firstBytes.Length)
				{
					int copy = Math.Min(read, firstBytes.Length - firstCount);
					Buffer.BlockCopy(buffer, offset, firstBytes, firstCount, copy);
					firstCount += copy;
				}
				return read;
			}

			public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				return Task.Run(() => Read(buffer, offset, count));
			}

			public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
			{
				byte[] temp = new byte[buffer.Length];
				return new ValueTask<int>(Task.Run(delegate
				{
					int read = Read(temp, 0, temp.Length);
					temp.AsSpan(0, read).CopyTo(buffer.Span);
					return read;
				}));
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				while (count > 0)
				{
					int sent = socket.Send(buffer, offset, count, SocketFlags.None);
					offset += sent;
					count -= sent;
				}
			}

			public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				Write(buffer, offset, count);
				return Task.CompletedTask;
			}

			public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
			{
				byte[] data = buffer.ToArray();
				Write(data, 0, data.Length);
				return ValueTask.CompletedTask;
			}

			public override void Flush()
			{
			}

			public override bool CanRead
			{
				get
				{
					return true;
				}
			}

			public override bool CanWrite
			{
				get
				{
					return true;
				}
			}

			public override bool CanSeek
			{
				get
				{
					return false;
				}
			}

			public override long Length
			{
				get
				{
					throw new NotSupportedException();
				}
			}

			public override long Position
			{
				get
				{
					throw new NotSupportedException();
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}
		}
	}
}
