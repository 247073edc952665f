using System;

namespace NorraTix.Net.Mail
{
	/// <summary>Specifies the values for <see cref="MailClient.MailboxUpdate"/> event.</summary>
	[System.Serializable]
	public class ImapUpdateEventArgs : System.EventArgs
	{
		/// <summary>Update event.</summary>
		private readonly ImapUpdateEvent _event;

		/// <summary>Server response to the received unsolicited data.</summary>
		private readonly ImapResponse _response;

		/// <summary>Position of the event in the raw response.</summary>
		private readonly int _line;

		/// <summary>This event is not spontaneous server update notification.</summary>
		private readonly bool _solicited;


		/// <summary>Initializes a new instance of the <see cref="ImapUpdateEventArgs"/> class with the specified values.</summary>
		/// <param name="notification">Server update event.</param>
		/// <param name="response">Full server response to the event.</param>
		/// <param name="line">Offset of the event line in the raw response.</param>
		/// <param name="solicited">Update notify is a result of the previous client action, or a spontaneous update.</param>
		internal ImapUpdateEventArgs(ImapUpdateEvent notification, ImapResponse response, int line, bool solicited)
		{
			// The values are stored without checks.
			_event = notification;
			_response = response;
			_line = line;
			_solicited = solicited;
		}


		/// <summary>Gets the server update event.</summary>
		public ImapUpdateEvent Event
		{
			get { return _event; }
		}


		/// <summary>Gets the full response from the server that triggered the <see cref="MailClient.MailboxUpdate"/> event.</summary>
		public string RawResponse
		{
			// This reads the tagged reply line from the response, not the untagged line at _line.
			// It is null when the response was built for unsolicited data.
			get { return _response.RawResponse; }
		}
	}
}
