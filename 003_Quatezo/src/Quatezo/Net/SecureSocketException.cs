using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Raised when a TLS/SSL connection cannot be set up or fails.
	/// </summary>
	public class SecureSocketException : Exception
	{
		private readonly string serverText;

		public SecureSocketException(string message, Exception innerException)
			: base(message, innerException)
		{
			SecureSocketException inner = innerException as SecureSocketException;
			if (inner != null)
			{
				serverText = inner.serverText;
			}
		}

		internal SecureSocketException(string message, Exception innerException, string serverText)
			: base(message, innerException)
		{
			this.serverText = serverText;
		}

		/// <summary>
		/// With a null key, returns the plain text the server sent where a TLS handshake was
		/// expected, or null; other keys look up Exception.Data.
		/// </summary>
		public object GetData(object key)
		{
			if (key == null)
			{
				return serverText;
			}
			return Data[key];
		}
	}
}
