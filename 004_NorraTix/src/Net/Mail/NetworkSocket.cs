/*
 * Gives the mail clients a stream socket that reaches a host directly or through a SOCKS4,
 * SOCKS4a, SOCKS5 or HTTP CONNECT proxy. WebProxyEx holds the proxy settings, decides which hosts
 * bypass it and, as the socket factory, creates a ProxySocket bound to itself. BeginConnect runs
 * Connect on a thread-pool task. Connect resolves the host, and ConnectTo tries the addresses in
 * turn and keeps the socket in _socket. Then the handshake for the proxy type talks to the proxy
 * through SendAll and ReceiveExactly. Afterwards Send, Receive and Poll pass straight through to
 * that socket.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTix.Net.Mail
{
    /// <summary>A connected stream socket, direct or through a proxy, or a TLS layer over one.</summary>
    internal interface INetworkSocket
    {
        /// <summary>
        /// Starts the connect in the background; EndConnect with the returned result waits for it
        /// and rethrows any failure.
        /// </summary>
        IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state);
        void EndConnect(IAsyncResult asyncResult);
        EndPoint RemoteEndPoint { get; }
        EndPoint LocalEndPoint { get; }
        int Available { get; }
        void Close();
        bool Poll(int microSeconds, SelectMode mode);
        int Receive(byte[] buffer, int offset, int count, SocketFlags flags);
        int Send(byte[] buffer, int offset, int count, SocketFlags flags);
        /// <summary>
        /// Reports whether a socket exists and is connected.
        /// </summary>
        SocketState GetConnectionState();
    }

    /// <summary>Creates the sockets the mail clients connect with.</summary>
    internal interface INetworkSocketFactory
    {
        /// <summary>
        /// Returns a new, not yet connected socket; the caller then calls BeginConnect on it.
        /// </summary>
        INetworkSocket CreateSocket();
    }

    /// <summary>The state of an <see cref="INetworkSocket"/>.</summary>
    internal enum SocketState
    {
        Disconnected = 0,
        Connected = 1
    }

    /// <summary>Why a connection could not be made or was lost.</summary>
    internal enum ProxySocketExceptionStatus
    {
        /// <summary>
        /// ConnectionFailed is used for refused or failed connects, ConnectionClosed when the peer
        /// closes or the socket is closed during a connect, UnknownHost when DNS fails, and
        /// NotResolved when a SOCKS4 target has no IPv4 address.
        /// </summary>
        ConnectionFailed = 0,
        ConnectionClosed = 1,
        UnknownHost = 2,
        NotResolved = 3
    }

    /// <summary>The proxy protocols <see cref="WebProxyEx"/> can tunnel through.</summary>
    public enum WebProxyType
    {
        /// <summary>A direct connection.</summary>
        None = 0,
        /// <summary>
        /// SOCKS4 sends an IPv4 address resolved on this side, SOCKS4a can let the proxy resolve a
        /// name, and SOCKS5 sends either a literal address or a name.
        /// </summary>
        Socks4 = 1,
        Socks4a = 2,
        Socks5 = 3,
        /// <summary>An HTTP proxy that accepts the CONNECT method.</summary>
        HttpConnect = 4
    }

    /// <summary>A failure to connect, directly or through a proxy.</summary>
    internal class ProxySocketException : Exception
    {
        private readonly ProxySocketExceptionStatus _status;

        public ProxySocketException(string message, ProxySocketExceptionStatus status)
            : base(message)
        {
            _status = status;
        }

        public ProxySocketException(string message, Exception innerException, ProxySocketExceptionStatus status)
            : base(message, innerException)
        {
            _status = status;
        }

        public ProxySocketExceptionStatus Status
        {
            get { return _status; }
        }

        /// <summary>The text to report for a socket-level exception.</summary>
        public static string GetSocketExceptionMessage(Exception x)
        {
            // For a SocketException with message "Connection refused." and code ConnectionRefused,
            // the text is "Connection refused (socket error ConnectionRefused)."; TrimEnd keeps a
            // single final period.
            SocketException sx = x as SocketException;
            if (sx != null)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} (socket error {1}).", sx.Message.TrimEnd('.'), sx.SocketErrorCode);
            }
            // Any other exception gives its own message, and null gives a fixed text.
            return x == null ? "Socket error." : x.Message;
        }
    }

    /// <summary>
    /// A TCP socket, connected directly or tunnelled through a SOCKS4, SOCKS4a, SOCKS5 or HTTP CONNECT proxy.
    /// </summary>
    internal class ProxySocket : INetworkSocket
    {
        /// <summary>
        /// Null or of type None means a direct connection; it is read only when Connect runs.
        /// </summary>
        private readonly WebProxyEx _proxy;
        /// <summary>
        /// Connected to the target when connecting directly and to the proxy otherwise; ConnectTo
        /// replaces it for each address it tries.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// Stays null until Connect succeeds. Through a proxy it names the target, not the proxy.
        /// </summary>
        private EndPoint _remoteEndPoint;

        public ProxySocket(WebProxyEx proxy)
        {
            _proxy = proxy;
        }

        /// <summary>Gets the underlying socket (connected to the proxy when one is used).</summary>
        public Socket Socket
        {
            get { return _socket; }
        }

        /// <summary>True if <paramref name="host"/> is a well-formed host name or address.</summary>
        public static bool IsValidHost(string host)
        {
            // Brackets are removed first, so "[::1]" checks as an IPv6 address. Null, empty or
            // malformed text gives Unknown and so false.
            return host != null && Uri.CheckHostName(TrimBrackets(host)) != UriHostNameType.Unknown;
        }

        /// <summary>The end point of a literal address (also in brackets), or null for a name.</summary>
        public static IPEndPoint ToEndPoint(string host, int port)
        {
            IPAddress address;
            // Only literal addresses parse, so a host name returns null and callers then resolve
            // it through DNS.
            if (host != null && IPAddress.TryParse(TrimBrackets(host), out address))
            {
                return new IPEndPoint(address, port);
            }
            return null;
        }

        /// <summary>The end point of the first address of <paramref name="host"/>, or null if it has none.</summary>
        public static IPEndPoint ToEndPoint(IPHostEntry host, int port)
        {
            // Only the first address of the entry is used; null or an empty list gives null.
            if (host == null || host.AddressList == null || host.AddressList.Length == 0)
            {
                return null;
            }
            return new IPEndPoint(host.AddressList[0], port);
        }

        private static string TrimBrackets(string host)
        {
            // Only a string both starting with '[' and ending with ']' is unwrapped; "[" alone or
            // "[x" comes back unchanged.
            return host.Length > 1 && host[0] == '[' && host[host.Length - 1] == ']' ? host.Substring(1, host.Length - 2) : host;
        }

        public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
        {
            // The state object becomes the task's AsyncState, and the task itself is the
            // IAsyncResult. An exception thrown by Connect is stored in the task.
            Task task = Task.Factory.StartNew(s => Connect(host, port), state, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            if (callback != null)
            {
                // The continuation runs whether Connect succeeded or failed and passes the task to
                // the callback, which should call EndConnect.
                task.ContinueWith(t => callback(t), TaskScheduler.Default);
            }
            return task;
        }

        /// <summary>
        /// GetResult blocks until the task ends and rethrows the original exception rather than an
        /// AggregateException.
        /// </summary>
        public void EndConnect(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        private void Connect(string host, int port)
        {
            // A null proxy is handled the same as type None.
            WebProxyType type = _proxy == null ? WebProxyType.None : _proxy.ProxyType;
            if (type == WebProxyType.None)
            {
                IPAddress[] addresses = Resolve(host);
                ConnectTo(addresses, port, host);
                // Taken from the socket, so it is the address that actually answered.
                _remoteEndPoint = _socket.RemoteEndPoint;
                return;
            }

            // The proxy is reached first, and the handshake below runs on that same socket before
            // any mail traffic.
            ConnectTo(Resolve(_proxy.Host), _proxy.Port, _proxy.Host);
            switch (type)
            {
                case WebProxyType.Socks4:
                case WebProxyType.Socks4a:
                    Socks4(host, port, type == WebProxyType.Socks4a);
                    break;
                case WebProxyType.Socks5:
                    Socks5(host, port);
                    break;
                default:
                    HttpConnect(host, port);
                    break;
            }
            // A literal target becomes an IPEndPoint; a name becomes an unresolved DnsEndPoint,
            // because the proxy may have done the resolving.
            IPEndPoint literal = ToEndPoint(host, port);
            _remoteEndPoint = literal != null ? (EndPoint)literal : new DnsEndPoint(host, port);
        }

        private static IPAddress[] Resolve(string host)
        {
            // A literal address skips DNS.
            IPEndPoint literal = ToEndPoint(host, 0);
            if (literal != null)
            {
                return new IPAddress[] { literal.Address };
            }
            try
            {
                // An empty result falls through to the throw below, so a name that resolves to
                // nothing is reported the same way as a DNS error.
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                if (addresses.Length > 0)
                {
                    return addresses;
                }
            }
            catch (SocketException x)
            {
                throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "Unable to resolve host '{0}': {1}", host, x.Message), x, ProxySocketExceptionStatus.UnknownHost);
            }
            throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "Unable to resolve host '{0}'.", host), ProxySocketExceptionStatus.UnknownHost);
        }

        /// <summary>
        /// Tries each address in order and stops at the first that connects. A failed socket is
        /// closed and its error remembered, so the final exception carries the last
        /// SocketException, or "no address" when the array was empty.
        /// </summary>
        private void ConnectTo(IPAddress[] addresses, int port, string host)
        {
            SocketException last = null;
            foreach (IPAddress address in addresses)
            {
                Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Stored before connecting so that Close from another thread aborts a pending connect.
                _socket = socket;
                try
                {
                    socket.Connect(address, port);
                    // Disables Nagle's algorithm, so short command lines are sent at once instead
                    // of being held back.
                    socket.NoDelay = true;
                    return;
                }
                catch (SocketException x)
                {
                    last = x;
                    socket.Close();
                }
                catch (ObjectDisposedException x)
                {
                    throw new ProxySocketException("The connection was closed.", x, ProxySocketExceptionStatus.ConnectionClosed);
                }
            }
            throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "Unable to connect to {0}:{1}: {2}", host, port, last == null ? "no address" : last.Message), last, ProxySocketExceptionStatus.ConnectionFailed);
        }

        /// <summary>
        /// Request layout: version 4, command 1 (connect), the port high byte first, four IPv4
        /// bytes, the user id, a zero byte, and for SOCKS4a the host name with its own zero byte.
        /// </summary>
        private void Socks4(string host, int port, bool remoteResolve)
        {
            byte[] address;
            IPEndPoint literal = ToEndPoint(host, port);
            if (literal != null)
            {
                // A literal address is sent as is, so even a SOCKS4a request then carries no name.
                address = literal.Address.MapToIPv4().GetAddressBytes();
                remoteResolve = false;
            }
            else if (remoteResolve)
            {
                // SOCKS4a: 0.0.0.x asks the proxy to resolve the name sent after the user id.
                address = new byte[] { 0, 0, 0, 1 };
            }
            else
            {
                address = null;
                foreach (IPAddress a in Resolve(host))
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                    {
                        address = a.GetAddressBytes();
                        break;
                    }
                }
                if (address == null)
                {
                    throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "Host '{0}' has no IPv4 address.", host), ProxySocketExceptionStatus.NotResolved);
                }
            }

            // SOCKS4 carries only the user id, never the password.
            byte[] user = Encoding.ASCII.GetBytes(_proxy.UserName ?? "");
            byte[] name = remoteResolve ? Encoding.ASCII.GetBytes(host) : new byte[0];
            // The closing zero bytes come from the zero-filled array. A 3-byte user id gives 8+3+1
            // = 12 bytes, and a 4-byte host name adds 5 more, for 17.
            byte[] request = new byte[8 + user.Length + 1 + (remoteResolve ? name.Length + 1 : 0)];
            request[0] = 4;
            request[1] = 1;
            // Port 1080 is sent as 0x04 0x38 and port 25 as 0x00 0x19.
            request[2] = (byte)(port >> 8);
            request[3] = (byte)port;
            Array.Copy(address, 0, request, 4, 4);
            Array.Copy(user, 0, request, 8, user.Length);
            if (remoteResolve)
            {
                Array.Copy(name, 0, request, 9 + user.Length, name.Length);
            }
            SendAll(request);

            // The reply is always 8 bytes; byte 1 equal to 0x5A means granted, and any other value
            // is reported as the refusal code.
            byte[] reply = ReceiveExactly(8);
            if (reply[1] != 0x5A)
            {
                throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "SOCKS4 proxy refused the connection to {0}:{1} (code {2}).", host, port, reply[1]), ProxySocketExceptionStatus.ConnectionFailed);
            }
        }

        private void Socks5(string host, int port)
        {
            bool login = !string.IsNullOrEmpty(_proxy.UserName);
            // The greeting offers "no authentication" (0) and, when a user name is set,
            // user/password (2); the proxy names its choice in byte 1 of the reply.
            SendAll(login ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            byte[] choice = ReceiveExactly(2);
            // User/password exchange: version 1, the name length and name, the password length and
            // password; the proxy's status byte must be 0.
            if (choice[1] == 2 && login)
            {
                byte[] user = Encoding.UTF8.GetBytes(_proxy.UserName);
                byte[] pass = Encoding.UTF8.GetBytes(_proxy.Password ?? "");
                byte[] auth = new byte[3 + user.Length + pass.Length];
                auth[0] = 1;
                auth[1] = (byte)user.Length;
                Array.Copy(user, 0, auth, 2, user.Length);
                auth[2 + user.Length] = (byte)pass.Length;
                Array.Copy(pass, 0, auth, 3 + user.Length, pass.Length);
                SendAll(auth);
                if (ReceiveExactly(2)[1] != 0)
                {
                    throw new ProxySocketException("SOCKS5 proxy rejected the user name or password.", ProxySocketExceptionStatus.ConnectionFailed);
                }
            }
            else if (choice[1] != 0)
            {
                throw new ProxySocketException("SOCKS5 proxy accepts none of the offered authentication methods.", ProxySocketExceptionStatus.ConnectionFailed);
            }

            byte[] target;
            IPEndPoint literal = ToEndPoint(host, port);
            if (literal != null)
            {
                byte[] a = literal.Address.GetAddressBytes();
                target = new byte[1 + a.Length];
                // Address type 1 is IPv4 and 4 is IPv6; a name uses type 3 with a one-byte length
                // before it.
                target[0] = (byte)(a.Length == 4 ? 1 : 4);
                Array.Copy(a, 0, target, 1, a.Length);
            }
            else
            {
                byte[] n = Encoding.ASCII.GetBytes(host);
                target = new byte[2 + n.Length];
                target[0] = 3;
                target[1] = (byte)n.Length;
                Array.Copy(n, 0, target, 2, n.Length);
            }
            // Version 5, command 1 (connect), a reserved zero at index 2 left by the zero-filled
            // array, the target, then the port high byte first. An IPv4 literal gives 3+5+2 = 10
            // bytes.
            byte[] request = new byte[3 + target.Length + 2];
            request[0] = 5;
            request[1] = 1;
            Array.Copy(target, 0, request, 3, target.Length);
            request[request.Length - 2] = (byte)(port >> 8);
            request[request.Length - 1] = (byte)port;
            SendAll(request);

            byte[] reply = ReceiveExactly(4);
            if (reply[1] != 0)
            {
                throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "SOCKS5 proxy refused the connection to {0}:{1} (code {2}).", host, port, reply[1]), ProxySocketExceptionStatus.ConnectionFailed);
            }
            // The proxy's bound address follows the 4-byte header: 4 bytes for IPv4, 16 for IPv6,
            // otherwise a length byte. It is read and discarded with the 2 port bytes, so the next
            // byte received belongs to the target; a 9-byte name means reading 1 byte and then 11.
            int rest = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReceiveExactly(1)[0];
            ReceiveExactly(rest + 2);
        }

        private void HttpConnect(string host, int port)
        {
            // An IPv6 literal without brackets is wrapped in them, so "::1" on port 443 becomes
            // "[::1]:443".
            string authority = (host.IndexOf(':') >= 0 && host[0] != '[' ? "[" + host + "]" : host) + ":" + port.ToString(CultureInfo.InvariantCulture);
            StringBuilder request = new StringBuilder();
            request.Append("CONNECT ").Append(authority).Append(" HTTP/1.1\r\n");
            request.Append("Host: ").Append(authority).Append("\r\n");
            if (!string.IsNullOrEmpty(_proxy.UserName))
            {
                // Basic credentials are the Base64 of the UTF-8 text "name:password", with an
                // empty password when none is set.
                string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_proxy.UserName + ":" + (_proxy.Password ?? "")));
                request.Append("Proxy-Authorization: Basic ").Append(token).Append("\r\n");
            }
            request.Append("\r\n");
            SendAll(Encoding.ASCII.GetBytes(request.ToString()));

            // The reply is read a byte at a time so that nothing after its blank line is consumed.
            StringBuilder reply = new StringBuilder();
            // A peer that closes before the blank line ends the loop with ConnectionClosed from
            // ReceiveExactly.
            while (!reply.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                reply.Append((char)ReceiveExactly(1)[0]);
            }
            string status = reply.ToString();
            // Only status 200 is accepted; for example "HTTP/1.1 407 Proxy Authentication
            // Required" throws with that first line.
            Match m = Regex.Match(status, @"^HTTP/\d\.\d (\d{3})");
            if (!m.Success || m.Groups[1].Value != "200")
            {
                // A '\r' is always present, because the loop above only ends on CRLF CRLF.
                string line = status.Substring(0, status.IndexOf('\r'));
                throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, "HTTP proxy refused the connection to {0}: {1}", authority, line), ProxySocketExceptionStatus.ConnectionFailed);
            }
        }

        /// <summary>
        /// Send may write only part of the buffer, so it is called again until every byte has gone
        /// out.
        /// </summary>
        private void SendAll(byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                offset += _socket.Send(data, offset, data.Length - offset, SocketFlags.None);
            }
        }

        /// <summary>
        /// Receive may return fewer bytes than asked for, so it loops; a read of 0 means the proxy
        /// closed the connection.
        /// </summary>
        private byte[] ReceiveExactly(int count)
        {
            byte[] data = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = _socket.Receive(data, offset, count - offset, SocketFlags.None);
                if (read == 0)
                {
                    throw new ProxySocketException("The proxy has closed the connection.", ProxySocketExceptionStatus.ConnectionClosed);
                }
                offset += read;
            }
            return data;
        }

        public EndPoint RemoteEndPoint
        {
            // Null until Connect has finished.
            get { return _remoteEndPoint; }
        }

        public EndPoint LocalEndPoint
        {
            // Null before any socket has been created.
            get { return _socket == null ? null : _socket.LocalEndPoint; }
        }

        public int Available
        {
            // Available, Poll, Receive and Send pass straight through and need a socket created by
            // a connect.
            get { return _socket.Available; }
        }

        public void Close()
        {
            // The field is read once, since ConnectTo may replace it on the connecting thread;
            // before any connect, Close does nothing.
            Socket socket = _socket;
            if (socket != null)
            {
                socket.Close();
            }
        }

        public bool Poll(int microSeconds, SelectMode mode)
        {
            return _socket.Poll(microSeconds, mode);
        }

        public int Receive(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Receive(buffer, offset, count, flags);
        }

        public int Send(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Send(buffer, offset, count, flags);
        }

        public SocketState GetConnectionState()
        {
            // Socket.Connected reflects the state as of the last send or receive, so a peer that
            // has already closed can still show as Connected.
            return _socket != null && _socket.Connected ? SocketState.Connected : SocketState.Disconnected;
        }
    }

    /// <summary>
    /// Proxy settings of a mail client: the proxy type, its host and port, the credentials and the
    /// hosts reached without it. A new instance makes direct connections.
    /// </summary>
    public class WebProxyEx : INetworkSocketFactory
    {
        private WebProxyType _proxyType;
        private string _host;
        private int _port;
        private string _userName;
        private string _password;
        /// <summary>
        /// Never null; the setter turns null into an empty list.
        /// </summary>
        private string[] _bypassList = new string[0];
        private bool _bypassProxyOnLocal;

        /// <summary>Initializes a new instance that makes direct connections.</summary>
        public WebProxyEx()
        {
        }

        /// <summary>Initializes a new instance that connects through the given proxy.</summary>
        public WebProxyEx(WebProxyType proxyType, string host, int port)
        {
            _proxyType = proxyType;
            _host = host;
            _port = port;
        }

        /// <summary>Gets or sets the proxy protocol; <see cref="WebProxyType.None"/> connects directly.</summary>
        public WebProxyType ProxyType
        {
            get { return _proxyType; }
            set { _proxyType = value; }
        }

        /// <summary>Gets or sets the proxy host.</summary>
        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }

        /// <summary>Gets or sets the proxy port.</summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>Gets or sets the user name sent to the proxy (the SOCKS4 user id).</summary>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>Gets or sets the password sent to the proxy.</summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Gets or sets the hosts reached without the proxy: names with the wildcards * and ?,
        /// optionally followed by :port.
        /// </summary>
        public string[] BypassList
        {
            get { return _bypassList; }
            set { _bypassList = value ?? new string[0]; }
        }

        /// <summary>Gets or sets whether local hosts (names without a dot, loopback addresses) are reached directly.</summary>
        public bool BypassProxyOnLocal
        {
            get { return _bypassProxyOnLocal; }
            set { _bypassProxyOnLocal = value; }
        }

        /// <summary>True if <paramref name="host"/>:<paramref name="port"/> is reached without the proxy.</summary>
        public bool IsBypassed(string host, int port)
        {
            if (_bypassProxyOnLocal)
            {
                IPEndPoint literal = ProxySocket.ToEndPoint(host, port);
                if (literal != null ? IPAddress.IsLoopback(literal.Address) : host.IndexOf('.') < 0)
                {
                    return true;
                }
            }
            // Entries are also tested against "host:port", which lets an entry limit the bypass to
            // one port.
            string withPort = host + ":" + port.ToString(CultureInfo.InvariantCulture);
            foreach (string entry in _bypassList)
            {
                if (string.IsNullOrEmpty(entry))
                {
                    continue;
                }
                // Escaping turns * into \* and ? into \?, which then become .* and .; the pattern
                // is anchored and case-insensitive. The entry "*.local:25" matches "mail.local" on
                // port 25 but not on port 587.
                string pattern = "^" + Regex.Escape(entry.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                if (Regex.IsMatch(host, pattern, RegexOptions.IgnoreCase) || Regex.IsMatch(withPort, pattern, RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        INetworkSocket INetworkSocketFactory.CreateSocket()
        {
            // The socket keeps a reference to this instance, so changes to the settings made
            // before its connect runs still apply.
            return new ProxySocket(this);
        }

        /// <summary>"NONE" for a direct connection, otherwise the proxy type, host and port.</summary>
        public override string ToString()
        {
            if (_proxyType == WebProxyType.None)
            {
                return "NONE";
            }
            // A SOCKS5 proxy on port 1080 prints as "Socks5 host:1080", with the host as set.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}:{2}", _proxyType, _host, _port);
        }
    }
}
