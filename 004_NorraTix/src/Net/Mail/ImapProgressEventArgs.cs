using System;
using System.IO;

namespace NorraTix.Net.Mail
{
	/// <summary>Specifies the values for the <see cref="ImapClient.ProgressChanged"/> event.</summary>
	[System.Serializable]
	public class ImapProgressEventArgs : System.EventArgs
	{
		/// <summary>Number of bytes transferred since last transfer progress update.</summary>
		private readonly long _bytesSinceLastEvent;

		/// <summary>Total message length in bytes.</summary>
		private readonly long _length;

		/// <summary>Length of bytes transferred so far.</summary>
		private readonly long _bytesTransferred;

		/// <summary>Current process state.</summary>
		private readonly MailClientTransferState _state;

		/// <summary>Message that is being transferred. This property is <c>null</c> unless <see cref="State"/> is set to <see cref="MailClientTransferState.MessageReceived"/>.</summary>
		private readonly MailMessage _message;

		/// <summary>Source email message stream. This property is <c>null</c> unless <see cref="State"/> is set to <see cref="MailClientTransferState.MessageSent"/>.</summary>
		private readonly Stream _messageStream;


		/// <summary>Initializes a new instance of the <see cref="ImapProgressEventArgs"/> class with the specified values.</summary>
		/// <param name="state">Transfer state.</param>
		/// <param name="bytesTransferred">Total bytes transferred so far.</param>
		/// <param name="bytesSinceLastEvent">Number of bytes transferred since last progress update.</param>
		/// <param name="message">Transferred message.</param>
		/// <param name="bytesTotal">Total number of bytes in the mail message.</param>
		/// <param name="sourceStream">Source email message stream.</param>
		internal ImapProgressEventArgs(MailClientTransferState state, long bytesTransferred, long bytesSinceLastEvent, long bytesTotal, MailMessage message, System.IO.Stream sourceStream)
		{
			// In the Ready state only the state is kept. The counters stay 0 and the message and
			// stream stay null, so Percentage reads 0.
			_state = state;
			if (state == MailClientTransferState.Ready)
				return;
			_bytesTransferred = bytesTransferred;
			_bytesSinceLastEvent = bytesSinceLastEvent;
			_length = bytesTotal;
			_message = message;
			_messageStream = sourceStream;
		}


		/// <summary>Gets the number of bytes transferred since the last progress update.</summary>
		/// <remarks>This property is useful if you want to measure the current raw data throughput.</remarks>
		public long LastBytesTransferred
		{
			get { return _bytesSinceLastEvent; }
		}


		/// <summary>Gets the total number of bytes in the mail message.</summary>
		/// <remarks>
		///   <para>If <see cref="State"/> is set to <see cref="MailClientTransferState.MessageReceived"/>, the property value may not be a precise number of bytes in
		///   the mail message. This is due to specifications of the protocol, which does not provide an exact number of bytes in the mail message until
		///   the transfer has been completed.</para>
		///   <para>If <see cref="State"/> is set to <see cref="MailClientTransferState.MessageSent"/>, the property will always be set to the exact number
		///   of bytes in the mail message.</para>
		/// </remarks>
		public long Length
		{
			get { return _length; }
		}


		/// <summary>Gets the total number of bytes transferred.</summary>
		/// <remarks>Warning: Because the value of <see cref="Length"/> property is sometimes imprecise, the value of this property may also exceed the value of <see cref="Length"/>. In this case <see cref="Percentage"/> property will be set to 100% and the event will be periodically invoked until the transfer is complete.</remarks>
		public long BytesTransferred
		{
			get { return _bytesTransferred; }
		}


		/// <summary>Gets the mail message being transferred.</summary>
		/// <remarks>
		///   <para>This property is only valid while <see cref="State"/> is set to <see cref="MailClientTransferState.MessageReceived"/>. If <see cref="State"/> is set to <see cref="MailClientTransferState.MessageSent"/>, this property will be set to <c>null</c>.</para>
		///   <para>The message represented by the <see cref="Message"/> property is only partially loaded and some properties might not be set. Moreover, message contents (message body, attached files) and recipient list might be unavailable at all.</para>
		///   </remarks>
		public MailMessage Message
		{
			get { return _message; }
		}


		/// <summary>Gets the source email message stream.</summary>
		/// <remarks>
		///  <para>This property is valid only while <see cref="State"/> is set to <see cref="MailClientTransferState.MessageSent"/>. If <see cref="State"/> is set to <see cref="MailClientTransferState.MessageReceived"/>, this property will be set to <c>null</c>.</para>
		/// </remarks>
		public Stream SourceStream
		{
			get { return _messageStream; }
		}


		/// <summary>Gets the total main message transfer progress in percent.</summary>
		/// <remarks>If <see cref="Length"/> is not known or is set to 0, the property value will be always set to 0.</remarks>
		public float Percentage
		{
			get
			{
				if (_length > 0) {
					// The calculation is done in float. For example, 50 of 200 bytes gives 25.
					float pct = (_bytesTransferred * 100f) / _length;
					// While receiving, Length may be an estimate, so the transfer can pass it. For
					// example, 250 of 200 bytes is clamped to 100.
					if (pct > 100)
						pct = 100;
					return pct;
				}
				// An unknown or zero length returns 0 instead of dividing by zero.
				return 0f;
			}
		}


		/// <summary>Gets the current transfer state.</summary>
		/// <remarks>When this property is set to <see cref="MailClientTransferState.Ready"/>, then entire mail message has been transferred.</remarks>
		public MailClientTransferState State
		{
			get { return _state; }
		}
	}
}
