using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Behaviour switches of one FTP connection (<see cref="Ftp.Config"/>).
	/// </summary>
	public class FtpOptions
	{
		/// <summary>
		/// Reads and reports stale replies waiting on the control connection before each command.
		/// </summary>
		public bool DrainBeforeSend { get; set; }

		/// <summary>
		/// Sends NOOP on the control connection during long transfers and discards its replies.
		/// </summary>
		public bool KeepAliveEnabled { get; set; }

		/// <summary>
		/// Sends ABOR without the Telnet out-of-band signal.
		/// </summary>
		public bool UseSimpleAbort { get; set; }

		/// <summary>
		/// Aborts a transfer by closing the data connection, without sending ABOR.
		/// </summary>
		public bool AbortByClosingDataConnection { get; set; }

		/// <summary>
		/// Always connects passive data connections to the control connection's address.
		/// </summary>
		public bool EnablePortForwarding { get; set; }

		/// <summary>
		/// Never replaces a private address of a PASV reply with the control connection's address.
		/// </summary>
		public bool DisableAddressSubstitution { get; set; }

		/// <summary>
		/// Waits for a running operation to finish instead of failing with NotFinished.
		/// </summary>
		public bool QueueOperations { get; set; }

		/// <summary>
		/// Suspends the operation timeout while an asynchronous operation runs.
		/// </summary>
		public bool NoTimeoutDuringAsyncOperation { get; set; }

		/// <summary>
		/// Does not ask the server for its features (FEAT).
		/// </summary>
		public bool DisableFeatureDetection { get; set; }

		public FtpOptions Clone()
		{
			return (FtpOptions)MemberwiseClone();
		}
	}
}
