using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Represents information about a POP3 mailbox.
	/// </summary>
	public sealed class Pop3MailboxInfo
	{
		/// <summary>
		/// Specifies the total size (in bytes) of the POP3 mailbox.
		/// </summary>
		private readonly long _size;
		/// <summary>
		/// Specifies the number of messages in the POP3 mailbox.
		/// </summary>
		private readonly int _count;

		/// <param name="count">Number of messages in the POP3 mailbox.</param>
		/// <param name="size">Total size of messages in POP3 mailbox.</param>
		internal Pop3MailboxInfo(long size, int count)
		{
			// Arguments arrive size first, then count. Neither is range-checked, so both are
			// stored exactly as given.
			this._size = size;
			this._count = count;
		}


		/// <summary>
		/// Gets the length of the POP3 mailbox.
		/// </summary>
		/// <value>The length of the POP3 mailbox.</value>
		public long Size
		{
			// Total bytes of all messages, held as a long so totals beyond the Int32 range fit.
			get {return this._size;}
		}

		/// <summary>
		/// Gets the number of messages in the POP3 mailbox.
		/// </summary>
		/// <value>An integer representing the count of messages in the POP3 mailbox.</value>
		public int MessageCount
		{
			get {return this._count;}
		}
	}
}
