using System;

namespace Quatezo.Net
{
	public enum ProxySocketExceptionStatus
	{
		/// <summary>
		/// The host or the proxy server could not be reached.
		/// </summary>
		ConnectionFailed,
		/// <summary>
		/// The proxy server closed the connection before the tunnel was set up.
		/// </summary>
		ConnectionClosed,
		/// <summary>
		/// The host name or the proxy server name could not be resolved.
		/// </summary>
		UnknownHost,
		/// <summary>
		/// The proxy server refused the request or sent a reply that is not understood.
		/// </summary>
		ProtocolError
	}

	/// <summary>
	/// Raised when a connection cannot be set up, directly or through a proxy server.
	/// </summary>
	public class ProxySocketException : Exception
	{
		private readonly ProxySocketExceptionStatus status;

		public ProxySocketException(string message, ProxySocketExceptionStatus status)
			: this(message, null, status)
		{
		}

		public ProxySocketException(string message, Exception innerException, ProxySocketExceptionStatus status)
			: base(message, innerException)
		{
			this.status = status;
		}

		public ProxySocketExceptionStatus Status
		{
			get
			{
				return status;
			}
		}
	}
}
