using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NorraTix.Security;

namespace NorraTix.Net.Mail
{
    /// <summary>
    /// How a mail client secures its connection. The names of the three clients stand for the same
    /// three modes: plain text; TLS from the start (implicit); TLS after a command (STARTTLS, STLS).
    /// </summary>
    public enum SecurityMode
    {
        /// <summary>SMTP: no TLS.</summary>
        None = 0,
        /// <summary>POP3: no TLS.</summary>
        Normal = 0,
        /// <summary>IMAP: no TLS.</summary>
        PlainText = 0,
        /// <summary>SMTP: TLS from the start of the connection.</summary>
        Ssl = 1,
        /// <summary>POP3: TLS from the start of the connection.</summary>
        Secured = 1,
        /// <summary>IMAP: TLS from the start of the connection.</summary>
        Secure = 1,
        /// <summary>SMTP: STARTTLS after the greeting.</summary>
        Tls = 2,
        /// <summary>POP3: STLS after the greeting.</summary>
        Explicit = 2,
        /// <summary>IMAP: STARTTLS after the greeting.</summary>
        SecureOnDemand = 2
    }

    /// <summary>How much of the TLS layer's activity is logged. None and Off both mean nothing.</summary>
    internal enum TlsSslLogLevel
    {
        None = 0,
        Off = 0,
        Errors = 1,
        Partial = 2,
        Debug = 3
    }

    /// <summary>Data of a TLS layer log event.</summary>
    internal class TlsSslLogEventArgs : EventArgs
    {
    }

    internal delegate void TlsSslLogEventHandler(object sender, TlsSslLogEventArgs e);

    /// <summary>TLS options of one connection.</summary>
    internal class TlsSslSecuritySettings
    {
        private string _commonName;
        private UltimateCertificateValidator _validator;
        private UltimateCertificateProvider _provider;

        /// <summary>Gets or sets the name the server certificate must carry.</summary>
        public string CommonName
        {
            get { return _commonName; }
            set { _commonName = value; }
        }

        /// <summary>Gets or sets the validator that decides on the server certificate.</summary>
        public UltimateCertificateValidator CertificateValidator
        {
            get { return _validator; }
            set { _validator = value; }
        }

        /// <summary>Gets or sets the provider of the client certificate.</summary>
        public UltimateCertificateProvider CertificateProvider
        {
            get { return _provider; }
            set { _provider = value; }
        }

        public TlsSslSecuritySettings Clone()
        {
            return (TlsSslSecuritySettings)MemberwiseClone();
        }
    }

    /// <summary>
    /// TLS over an already connected socket, on <see cref="SslStream"/>. After <see cref="Negotiate"/>
    /// a reader thread decrypts what arrives into a buffer, so that <see cref="Poll"/> and
    /// <see cref="Available"/> answer for decrypted data as they do for a plain socket.
    /// </summary>
    internal class TlsSslSocket : INetworkSocket
    {
        private readonly INetworkSocket _inner;
        private readonly SocketStream _stream;
        private SslStream _ssl;
        private TlsSslSecuritySettings _settings;
        private int _timeout = -1;
        private TlsSslLogLevel _logLevel;

        private readonly object _sync = new object();
        private byte[] _received = new byte[0x4000];
        private int _receivedCount;
        private bool _ended;

        public TlsSslSocket(INetworkSocket inner)
        {
            _inner = inner;
            _stream = new SocketStream(inner);
        }

        public TlsSslSecuritySettings SecuritySettings
        {
            set { _settings = value; }
        }

        /// <summary>Sets the handshake timeout in milliseconds; zero or less waits without limit.</summary>
        public int Timeout
        {
            set { _timeout = value; }
        }

        /// <summary>
        /// Sets the log level. SslStream does not expose the handshake messages, so nothing is logged
        /// at any level.
        /// </summary>
        public TlsSslLogLevel LogLevel
        {
            set { _logLevel = value; }
        }

        /// <summary>Runs the client side of the TLS handshake and starts the reader.</summary>
        public void Negotiate()
        {
            TlsSslSecuritySettings settings = _settings ?? new TlsSslSecuritySettings();
            SslClientAuthenticationOptions options = new SslClientAuthenticationOptions();
            options.TargetHost = settings.CommonName ?? "";
            options.CertificateRevocationCheckMode = X509RevocationMode.NoCheck;
            if (settings.CertificateValidator != null)
            {
                options.RemoteCertificateValidationCallback = settings.CertificateValidator.Validate;
            }
            if (settings.CertificateProvider != null)
            {
                options.LocalCertificateSelectionCallback = settings.CertificateProvider.Select;
            }

            _ssl = new SslStream(_stream, true);
            _stream.Timeout = _timeout;
            try
            {
                _ssl.AuthenticateAsClient(options);
            }
            catch (AuthenticationException x)
            {
                throw new ProxySocketException("TLS negotiation failed: " + x.Message, x, ProxySocketExceptionStatus.ConnectionFailed);
            }
            catch (IOException x)
            {
                throw new ProxySocketException("TLS negotiation failed: " + x.Message, x, ProxySocketExceptionStatus.ConnectionFailed);
            }
            _stream.Timeout = -1;

            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Name = "TLS reader";
            reader.Start();
        }

        private void ReadLoop()
        {
            byte[] chunk = new byte[0x4000];
            try
            {
                for (;;)
                {
                    int read = _ssl.Read(chunk, 0, chunk.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    lock (_sync)
                    {
                        if (_receivedCount + read > _received.Length)
                        {
                            Array.Resize(ref _received, Math.Max(_received.Length * 2, _receivedCount + read));
                        }
                        Array.Copy(chunk, 0, _received, _receivedCount, read);
                        _receivedCount += read;
                        Monitor.PulseAll(_sync);
                    }
                }
            }
            catch (Exception)
            {
                // A failed read ends the connection as a close by the server does.
            }
            lock (_sync)
            {
                _ended = true;
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>Waits until decrypted data is buffered or the connection has ended.</summary>
        private bool WaitData(int microSeconds)
        {
            lock (_sync)
            {
                if (microSeconds < 0)
                {
                    while (_receivedCount == 0 && !_ended)
                    {
                        Monitor.Wait(_sync);
                    }
                    return true;
                }
                DateTime until = DateTime.UtcNow.AddTicks(microSeconds * 10L);
                while (_receivedCount == 0 && !_ended)
                {
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(_sync, left);
                }
                return true;
            }
        }

        public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
        {
            return _inner.BeginConnect(host, port, callback, state);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            _inner.EndConnect(asyncResult);
        }

        public EndPoint RemoteEndPoint
        {
            get { return _inner.RemoteEndPoint; }
        }

        public EndPoint LocalEndPoint
        {
            get { return _inner.LocalEndPoint; }
        }

        public int Available
        {
            get
            {
                lock (_sync)
                {
                    return _receivedCount;
                }
            }
        }

        public void Close()
        {
            _inner.Close();
            if (_ssl != null)
            {
                _ssl.Dispose();
            }
        }

        public bool Poll(int microSeconds, SelectMode mode)
        {
            if (mode == SelectMode.SelectRead)
            {
                return WaitData(microSeconds);
            }
            return _inner.Poll(microSeconds, mode);
        }

        /// <summary>Returns buffered decrypted data, waiting for some; 0 once the connection has ended.</summary>
        public int Receive(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            WaitData(-1);
            lock (_sync)
            {
                int n = Math.Min(count, _receivedCount);
                Array.Copy(_received, 0, buffer, offset, n);
                _receivedCount -= n;
                Array.Copy(_received, n, _received, 0, _receivedCount);
                return n;
            }
        }

        public int Send(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            try
            {
                _ssl.Write(buffer, offset, count);
            }
            catch (IOException x)
            {
                SocketException sx = x.InnerException as SocketException;
                throw sx ?? new SocketException((int)SocketError.ConnectionReset);
            }
            return count;
        }

        public int Send(byte[] buffer)
        {
            return Send(buffer, 0, buffer.Length, SocketFlags.None);
        }

        public SocketState GetConnectionState()
        {
            lock (_sync)
            {
                if (_ended)
                {
                    return SocketState.Disconnected;
                }
            }
            return _inner.GetConnectionState();
        }

        /// <summary>The stream SslStream reads and writes: the inner socket, with a timeout on reads.</summary>
        private sealed class SocketStream : Stream
        {
            private readonly INetworkSocket _socket;
            private int _timeout = -1;

            public SocketStream(INetworkSocket socket)
            {
                _socket = socket;
            }

            public int Timeout
            {
                set { _timeout = value; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_timeout > 0 && !_socket.Poll((int)Math.Min(_timeout * 1000L, int.MaxValue), SelectMode.SelectRead))
                {
                    throw new IOException("The TLS negotiation timed out.");
                }
                try
                {
                    return _socket.Receive(buffer, offset, count, SocketFlags.None);
                }
                catch (SocketException x)
                {
                    throw new IOException(x.Message, x);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                try
                {
                    while (count > 0)
                    {
                        int sent = _socket.Send(buffer, offset, count, SocketFlags.None);
                        offset += sent;
                        count -= sent;
                    }
                }
                catch (SocketException x)
                {
                    throw new IOException(x.Message, x);
                }
            }

            public override void Flush()
            {
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanWrite
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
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
