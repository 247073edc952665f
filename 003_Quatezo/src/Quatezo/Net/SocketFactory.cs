namespace Quatezo.Net
{
	/// <summary>
	/// Source of the sockets for the control and data connections. When one is set, its sockets
	/// are used instead of those of the Ftp object's proxy; override CreateSocket to supply
	/// sockets of your own.
	/// </summary>
	public class SocketFactory
	{
		public virtual SocketBase CreateSocket()
		{
			return new PlainSocket();
		}
	}
}
