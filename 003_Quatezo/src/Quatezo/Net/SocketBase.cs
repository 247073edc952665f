using System;
using System.Net;
using System.Net.Sockets;

namespace Quatezo.Net
{
	/// <summary>
	/// State of a socket as seen by the FTP control and data channels.
	/// </summary>
	public enum SocketState
	{
		NotConnected,
		Connected,
		Listening,
		Closed
	}

	/// <summary>
	/// A TCP socket used for the FTP control and data connections. Subclasses may reach the
	/// remote host directly, through a proxy, or over TLS.
	/// </summary>
	public abstract class SocketBase
	{
		public abstract IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state);

		public abstract IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);

		public abstract void EndConnect(IAsyncResult asyncResult);

		/// <summary>
		/// Starts listening for one incoming connection on the local address of the control
		/// socket.
		/// </summary>
		public abstract IAsyncResult BeginListen(SocketBase controlSocket, AsyncCallback callback, object state);

		/// <summary>
		/// Returns the endpoint the remote side must connect to.
		/// </summary>
		public abstract EndPoint EndListen(IAsyncResult asyncResult);

		public abstract IAsyncResult BeginAccept(AsyncCallback callback, object state);

		/// <summary>
		/// Returns the accepted connection; the listening socket stays open.
		/// </summary>
		public abstract SocketBase EndAccept(IAsyncResult asyncResult);

		public abstract int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);

		public abstract int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);

		public abstract bool Poll(int microSeconds, SelectMode mode);

		public abstract void Shutdown(SocketShutdown how);

		public abstract void Close();

		public abstract SocketState GetState();

		public abstract EndPoint LocalEndPoint { get; }

		public abstract EndPoint RemoteEndPoint { get; }

		/// <summary>
		/// Number of bytes that can be read without blocking.
		/// </summary>
		public abstract int Available { get; }
	}
}
