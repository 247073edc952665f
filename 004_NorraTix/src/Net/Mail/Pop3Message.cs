using System;

using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail
{

	/// <summary>
	/// Represents a message in the POP mailbox.
	/// </summary>
	[Serializable()]
	public sealed class Pop3Message
	{
		private readonly Exception    _error;

		/// <summary>
		/// Never null: both constructors create an empty MimeMessage when no headers are given. The
		/// header properties therefore read from an empty message rather than a null reference.
		/// </summary>
		private NorraTix.Net.Mime.MimeMessage _headers;

		/// <summary>
		/// True only when the caller supplied parsed headers.
		/// </summary>
		private readonly bool         _headersParsed;

		private long                  _size = 0;

		private int                   _number = 0;

		private string                _uid = null;

		/// <param name="length">The length of the POP message.</param>
		/// <param name="number">The number of the POP message on the server.</param>
		/// <param name="uniqueId">The unique POP ID assigned to this message</param>
		internal Pop3Message(int number, string uniqueId, long length)
		{
			this._number = number;
			this._size = length;
			this._uid = uniqueId;
            this._headers = new NorraTix.Net.Mime.MimeMessage();
		}
	

		/// <param name="number">The number of the POP message on the server.</param>
		/// <param name="uniqueId">The unique POP ID assigned to this message.</param>
		/// <param name="length">The length of the POP message.</param>
		/// <param name="headers">The headers of the message.</param>
		/// <param name="error">The error, if any occurred while retrieving information about the message.</param>
		internal Pop3Message(int number, string uniqueId, long length, MimeMessage headers, Exception error)
		{
			this._number = number;
			this._size = length;
			this._uid = uniqueId;
			if (headers != null)
			{
				this._headers = headers;
				this._headersParsed = true;
			}
			else
			{
				this._headers = new NorraTix.Net.Mime.MimeMessage();
			}
			// A non-null error means fetching details for this message failed. The number, UID and
			// size set above are still kept.
			this._error = error;
		}

		/// <summary>
		/// Clears every field not requested in fields. The cleared values (null UID, number 0, size
		/// 0) are the ones Pop3MessageCollection treats as absent and leaves out of its lookup
		/// tables.
		/// </summary>
		internal void ApplyFields(Pop3MessageListOption fields)
		{
			if ((fields & Pop3MessageListOption.MessageId) != Pop3MessageListOption.MessageId) this._uid = null;
			if ((fields & Pop3MessageListOption.SequenceNumber) != Pop3MessageListOption.SequenceNumber) this._number = 0;
			if ((fields & Pop3MessageListOption.Length) != Pop3MessageListOption.Length) this._size = 0;
		}

		/// <summary>Gets the blind-copy (BCC) recipients of this message.</summary>
		public MailAddressCollection Bcc { get { return this._headers.Bcc; } }

		/// <summary>Gets the carbon-copy (CC) recipients of this message.</summary>
		public MailAddressCollection Cc { get { return this._headers.Cc; } }

		/// <summary>
		/// Gets the creation date of the message.
		/// </summary>
		public MailDateTime Date { get { return this._headers.Date; } }

		/// <summary>
		/// Gets the sender of this message.
		/// </summary>
		public MailAddressCollection From { get { return this._headers.From; } }

		/// <summary>
		/// Gets the headers of the message.
		/// </summary>
		public MailHeaderCollection Headers { get { return this._headers.Headers; } }

		/// <summary>
		/// Gets the error that caused the POP3 message to fail.
		/// </summary>
		/// <remarks>If an error occurred while retrieving this information, download the entire message by calling <see cref="Pop3MailClient.GetMessage"/> or <see cref="Pop3MailClient.GetMessageSource"/> to get more information about the error.</remarks>
		public System.Exception Error { get { return this._error; } }
		/// <summary>
		/// Gets the size (in bytes) of this message.
		/// </summary>
		public long Size { get { return this._size; } }
		/// <summary>
		/// Gets the unique identifier of this message.
		/// </summary>
		public string MessageId { get { return _headers.MessageId == null ? null : _headers.MessageId.Id; } }

		/// <summary>
		/// Gets the addresses of the user(s) that will receive replies.
		/// </summary>
		public MailAddressCollection ReplyTo { get { return this._headers.ReplyTo; } }

		/// <summary>
		/// Gets the address of the user that created and sent this message.
		/// </summary>
		public MailAddress Sender { get { return this._headers.Sender; } }

		/// <summary>
		/// The POP3 message number.
		/// </summary>
		public int SequenceNumber { get { return this._number; } }

		/// <summary>
		/// Gets a summary of this message.
		/// </summary>
		public string Subject { get { return this._headers.Subject; } }

		/// <summary>
		/// Gets the primary recipients of this message.
		/// </summary>
		public MailAddressCollection To { get { return this._headers.To; } }

		/// <summary>
		/// Gets the unique POP identification number assigned to this message.
		/// </summary>
		/// <remarks>
		/// This identifier is unchanging from session to session. It is assigned to
		/// a message when it has been downloaded, and no other message will ever be
		/// assigned that identifier. </remarks>
		public string UniqueId { get { return this._uid; } }
	}
}
