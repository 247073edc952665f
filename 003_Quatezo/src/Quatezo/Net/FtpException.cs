using System;
using System.Net;

namespace Quatezo.Net
{
	/// <summary>
	/// Status of an <see cref="FtpException"/>.
	/// </summary>
	public enum FtpExceptionStatus
	{
		OperationFailed,
		ProtocolError,
		InvalidResponse,
		Timeout,
		SocketError,
		ConnectionFailed,
		ConnectionClosed,
		UnknownHost,
		NotFinished
	}

	/// <summary>
	/// The exception thrown when an FTP operation fails.
	/// </summary>
	[Serializable]
	public class FtpException : Exception
	{
		private readonly FtpExceptionStatus status;
		private readonly FtpResponse response;
		private readonly long bytesTransferred;

		public FtpException(string message)
			: this(message, null, FtpExceptionStatus.OperationFailed)
		{
		}

		public FtpException(string message, FtpExceptionStatus status)
			: this(message, null, status)
		{
		}

		public FtpException(string message, Exception innerException, FtpExceptionStatus status)
			: this(message, innerException, status, 0)
		{
		}

		public FtpException(string message, Exception innerException, FtpExceptionStatus status, long bytesTransferred)
			: base(message, innerException)
		{
			this.status = status;
			this.bytesTransferred = bytesTransferred;
			FtpException inner = innerException as FtpException;
			if (inner != null)
				response = inner.response;
		}

		/// <summary>
		/// Makes a protocol error from a server reply that was not expected.
		/// </summary>
		public FtpException(FtpResponse response)
			: base(response.RawResponse)
		{
			this.response = response;
			status = FtpExceptionStatus.ProtocolError;
		}

		public FtpException(Exception innerException, FtpExceptionStatus status)
			: this(innerException.Message, innerException, status)
		{
		}

		/// <summary>
		/// Wraps another FtpException, keeping its message, status, reply and byte count.
		/// </summary>
		public FtpException(FtpException innerException)
			: this(innerException.Message, innerException, innerException.Status, innerException.BytesTransferred)
		{
		}

		public FtpExceptionStatus Status
		{
			get { return status; }
		}

		/// <summary>
		/// Gets the server reply that caused the error, or null.
		/// </summary>
		public FtpResponse Response
		{
			get { return response; }
		}

		/// <summary>
		/// Gets the number of bytes transferred before the error.
		/// </summary>
		public long BytesTransferred
		{
			get { return bytesTransferred; }
		}

		public WebException ToWebException()
		{
			WebExceptionStatus webStatus;
			switch (status)
			{
				case FtpExceptionStatus.ProtocolError:
					webStatus = WebExceptionStatus.ProtocolError;
					break;
				case FtpExceptionStatus.Timeout:
					webStatus = WebExceptionStatus.Timeout;
					break;
				case FtpExceptionStatus.ConnectionFailed:
					webStatus = WebExceptionStatus.ConnectFailure;
					break;
				case FtpExceptionStatus.ConnectionClosed:
					webStatus = WebExceptionStatus.ConnectionClosed;
					break;
				case FtpExceptionStatus.UnknownHost:
					webStatus = WebExceptionStatus.NameResolutionFailure;
					break;
				case FtpExceptionStatus.InvalidResponse:
					webStatus = WebExceptionStatus.ServerProtocolViolation;
					break;
				default:
					webStatus = WebExceptionStatus.UnknownError;
					break;
			}
			return new WebException(Message, this, webStatus, null);
		}
	}
}
