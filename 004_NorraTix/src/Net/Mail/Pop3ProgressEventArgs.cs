using System;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Provides data for the 
	/// <see cref="Pop3MailClient.TransferProgress"/>
	/// event.
	/// </summary>
	[Serializable()]
	public class Pop3ProgressEventArgs : EventArgs
	{
		/// <summary>
		/// Stored as int but exposed as long by LastBytesTransferred.
		/// </summary>
		private readonly int _lastBytesTransferred;
		private readonly long _bytesTransferred;
		private readonly MailClientTransferState _state;

		/// <param name="bytesTransferred">The total size (in bytes) of the content that has been transferred.</param>
		/// <param name="lastBytesTransferred">The size (in bytes) of the last completed block.</param>
		/// <param name="state">The 
		/// <see cref="MailClientTransferState"/>
		/// of the transfer when this event was called.
		/// </param>
		internal Pop3ProgressEventArgs(MailClientTransferState state, long bytesTransferred, int lastBytesTransferred)
		{
			this._state = state;
			this._bytesTransferred = bytesTransferred;
			this._lastBytesTransferred = lastBytesTransferred;
		}


		/// <summary>
		/// Gets the size (in bytes) of the content that was transferred when this event was called.
		/// </summary>
		public long LastBytesTransferred
		{
			get {return this._lastBytesTransferred;}
		}


		/// <summary>
		/// Gets the total number of bytes transferred when this event was called.
		/// </summary>
		public long BytesTransferred
		{
			get {return this._bytesTransferred;}
		}


		/// <summary>
		/// Gets the state of the transfer when this event was called.
		/// </summary>
		public MailClientTransferState State
		{
			get {return this._state;}
		}


		/// <summary>
		/// Calculates how much of the message that has been transferred, and returns a number between 0 and 100 
		/// (0 % and 100 % transferred).
		/// </summary>
		/// <param name="messageSize">The actual size (in bytes) of the message.</param>
		/// <returns>A number between 0 and 100 that tells how much of the message has been transferred. If 0 is returned, either 
		/// the transfer has not started yet, or the message is 0 bytes large.</returns>
		public float CalculatePercentage(long messageSize)
		{
			// A size of 0 returns 0 rather than dividing by zero.
			if (messageSize == 0)
				return 0;

			// Example: 512 of 2048 bytes gives 25. More bytes than messageSize is capped at 100.
			float result = this._bytesTransferred * 100f / messageSize;
			return (result > 100) ? 100 : result;
		}
	}
}
