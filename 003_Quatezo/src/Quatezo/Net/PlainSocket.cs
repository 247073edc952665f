/*
 * Opens TCP connections, directly or through an HTTP CONNECT proxy, and listens for one incoming
 * connection, exposing both through the SocketBase Begin/End pattern by wrapping tasks with
 * TaskToAsyncResult. ConnectAsync resolves the target, or the proxy when one is set, and tries
 * each address in turn. With a proxy it then sends CONNECT and checks the reply before the socket
 * carries data. BeginListen binds a listener, and EndAccept wraps each accepted socket in a new
 * PlainSocket. Send, Receive, Poll, Shutdown and Available act on the socket field set by a
 * connect, a listen or that constructor.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Quatezo.Net
{
	/// <summary>
	/// A plain TCP socket. With an HTTP CONNECT proxy, connections are tunnelled through the
	/// proxy server.
	/// </summary>
	public class PlainSocket : SocketBase
	{
		private Socket socket;
		private readonly FtpProxy proxy;
		/// <summary>
		/// Set only by BeginListen; it makes GetState report Listening instead of consulting
		/// Socket.Connected.
		/// </summary>
		private bool listening;
		/// <summary>
		/// Set by Close and checked first in GetState, so a closed instance reports Closed whatever
		/// its socket says.
		/// </summary>
		private bool closed;

		public PlainSocket()
			: this((FtpProxy)null)
		{
		}

		/// <summary>
		/// The proxy, if not null, must be of type HttpConnect.
		/// </summary>
		internal PlainSocket(FtpProxy proxy)
		{
			this.proxy = proxy;
		}

		private PlainSocket(Socket accepted)
		{
			socket = accepted;
		}

		/// <summary>
		/// The underlying socket; null before a connect or listen.
		/// </summary>
		public Socket InnerSocket
		{
			get
			{
				return socket;
			}
		}

		public override IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
		{
			return TaskToAsyncResult.Begin(ConnectAsync(serverName, serverPort), callback, state);
		}

		public override IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
		{
			Task task;
			IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
			DnsEndPoint dnsEndPoint = remoteEP as DnsEndPoint;
			if (ipEndPoint != null)
			{
				// An IP endpoint goes through the same host-string path as a DNS endpoint, so
				// proxy substitution applies to both.
				task = ConnectAsync(ipEndPoint.Address.ToString(), ipEndPoint.Port);
			}
			else if (dnsEndPoint != null)
			{
				task = ConnectAsync(dnsEndPoint.Host, dnsEndPoint.Port);
			}
			else
			{
				throw new ArgumentException("Only IP and DNS endpoints are supported.", "remoteEP");
			}
			return TaskToAsyncResult.Begin(task, callback, state);
		}

		public override void EndConnect(IAsyncResult asyncResult)
		{
			TaskToAsyncResult.End(asyncResult);
		}

		private async Task ConnectAsync(string host, int port)
		{
			// With a proxy, TCP goes to the proxy, while the original host and port are kept for
			// the CONNECT line.
			string connectHost = host;
			int connectPort = port;
			if (proxy != null)
			{
				connectHost = proxy.Server;
				connectPort = proxy.Port;
			}
			IPAddress[] addresses;
			try
			{
				addresses = await Dns.GetHostAddressesAsync(connectHost).ConfigureAwait(false);
			}
			catch (SocketException ex)
			{
				throw new ProxySocketException(string.Format("Unable to resolve host name '{0}'.", connectHost), ex, ProxySocketExceptionStatus.UnknownHost);
			}
			SocketException lastError = null;
			// Addresses are tried in the order they were resolved. The first that connects is
			// kept, each failed candidate is disposed, and only the last SocketException is kept
			// for the message.
			foreach (IPAddress address in addresses)
			{
				Socket candidate = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					await candidate.ConnectAsync(address, connectPort).ConfigureAwait(false);
					socket = candidate;
					break;
				}
				catch (SocketException ex)
				{
					candidate.Dispose();
					lastError = ex;
				}
			}
			if (socket == null)
			{
				// No socket and no recorded error means resolution returned no addresses, which is
				// reported as an unknown host.
				if (lastError == null)
				{
					throw new ProxySocketException(string.Format("Unable to resolve host name '{0}'.", connectHost), ProxySocketExceptionStatus.UnknownHost);
				}
				string format = (proxy != null) ? "Unable to connect to the proxy server {0}:{1}: {2}" : "Unable to connect to {0}:{1}: {2}";
				throw new ProxySocketException(string.Format(format, connectHost, connectPort, lastError.Message), lastError, ProxySocketExceptionStatus.ConnectionFailed);
			}
			if (proxy != null)
			{
				await OpenTunnelAsync(host, port).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Asks the HTTP proxy to open a tunnel to host:port. The reply is read byte by byte so
		/// that nothing the target host sends after it is consumed.
		/// </summary>
		private async Task OpenTunnelAsync(string host, int port)
		{
			// A host containing a colon is an IPv6 literal and gets brackets, so "::1" with port
			// 21 becomes "[::1]:21". A host already starting with "[" is left as it is.
			string target = ((host.IndexOf(':') >= 0 && !host.StartsWith("[")) ? "[" + host + "]" : host) + ":" + port;
			StringBuilder request = new StringBuilder();
			request.Append("CONNECT ").Append(target).Append(" HTTP/1.1\r\n");
			request.Append("Host: ").Append(target).Append("\r\n");
			if (!string.IsNullOrEmpty(proxy.UserName))
			{
				// Basic credentials are user name, a colon and the password, UTF-8 encoded and
				// then Base64 encoded.
				string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.UserName + ":" + proxy.Password));
				request.Append("Proxy-Authorization: Basic ").Append(credentials).Append("\r\n");
			}
			request.Append("\r\n");
			byte[] data = Encoding.ASCII.GetBytes(request.ToString());
			await socket.SendAsync(data, SocketFlags.None).ConfigureAwait(false);

			StringBuilder reply = new StringBuilder();
			byte[] one = new byte[1];
			// The size check runs before each append, so a header block over 16384 bytes fails
			// instead of growing without bound. Each byte is cast straight to a char.
			while (reply.Length < 4 || reply.ToString(reply.Length - 4, 4) != "\r\n\r\n")
			{
				int read = await socket.ReceiveAsync(one, SocketFlags.None).ConfigureAwait(false);
				if (read == 0)
				{
					throw new ProxySocketException("The proxy server closed the connection.", ProxySocketExceptionStatus.ConnectionClosed);
				}
				if (reply.Length >= 16384)
				{
					throw new ProxySocketException("The reply of the proxy server is too long.", ProxySocketExceptionStatus.ProtocolError);
				}
				reply.Append((char)one[0]);
			}
			// For "HTTP/1.1 200 Connection established", parts[0] is "HTTP/1.1" and parts[1] is
			// "200", which passes. A code such as 407 falls outside 200–299 and is a refusal.
			string statusLine = reply.ToString(0, reply.ToString().IndexOf("\r\n"));
			string[] parts = statusLine.Split(' ');
			int code;
			if (parts.Length < 2 || !parts[0].StartsWith("HTTP/") || !int.TryParse(parts[1], out code))
			{
				throw new ProxySocketException("Invalid reply from the proxy server: " + statusLine, ProxySocketExceptionStatus.ProtocolError);
			}
			if (code < 200 || code > 299)
			{
				throw new ProxySocketException("The proxy server refused the connection: " + statusLine, ProxySocketExceptionStatus.ProtocolError);
			}
		}

		public override IAsyncResult BeginListen(SocketBase controlSocket, AsyncCallback callback, object state)
		{
			// The listener takes the control connection's local address, and with it its address
			// family. Without one it binds to IPAddress.Any. Port 0 lets the system choose, and
			// EndListen returns the resulting end point.
			IPEndPoint controlEndPoint = (controlSocket != null) ? (controlSocket.LocalEndPoint as IPEndPoint) : null;
			IPAddress address = (controlEndPoint != null) ? controlEndPoint.Address : IPAddress.Any;
			Task task = Task.Run(delegate
			{
				Socket listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					listener.Bind(new IPEndPoint(address, 0));
					listener.Listen(1);
				}
				catch
				{
					listener.Dispose();
					throw;
				}
				// Assigned only after bind and listen succeed, so a failure leaves the instance
				// reporting NotConnected.
				socket = listener;
				listening = true;
			});
			return TaskToAsyncResult.Begin(task, callback, state);
		}

		public override EndPoint EndListen(IAsyncResult asyncResult)
		{
			TaskToAsyncResult.End(asyncResult);
			return socket.LocalEndPoint;
		}

		public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return TaskToAsyncResult.Begin(socket.AcceptAsync(), callback, state);
		}

		public override SocketBase EndAccept(IAsyncResult asyncResult)
		{
			// The accepted socket gets a new instance with no proxy and listening false, so its
			// GetState follows Socket.Connected.
			return new PlainSocket(TaskToAsyncResult.End<Socket>(asyncResult));
		}

		public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			return socket.Send(buffer, offset, size, socketFlags);
		}

		public override int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			return socket.Receive(buffer, offset, size, socketFlags);
		}

		public override bool Poll(int microSeconds, SelectMode mode)
		{
			return socket.Poll(microSeconds, mode);
		}

		public override void Shutdown(SocketShutdown how)
		{
			socket.Shutdown(how);
		}

		public override void Close()
		{
			closed = true;
			if (socket != null)
			{
				socket.Close();
			}
		}

		public override SocketState GetState()
		{
			if (closed)
			{
				return SocketState.Closed;
			}
			if (socket == null)
			{
				return SocketState.NotConnected;
			}
			if (listening)
			{
				return SocketState.Listening;
			}
			// Socket.Connected reflects the last completed operation, not a live check of the
			// peer.
			return socket.Connected ? SocketState.Connected : SocketState.NotConnected;
		}

		public override EndPoint LocalEndPoint
		{
			get
			{
				return (socket != null) ? socket.LocalEndPoint : null;
			}
		}

		public override EndPoint RemoteEndPoint
		{
			get
			{
				return (socket != null) ? socket.RemoteEndPoint : null;
			}
		}

		public override int Available
		{
			get
			{
				return socket.Available;
			}
		}
	}
}
