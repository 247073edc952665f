using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Raised for each line of a listing; a handler may skip the entry or stop the listing.
	/// </summary>
	public class FtpListingEventArgs : EventArgs
	{
		private readonly FtpListingCommand command;
		private readonly string rawLine;
		private readonly FtpFileInfo item;

		public FtpListingEventArgs(FtpListingCommand command, string rawLine, FtpFileInfo item)
		{
			this.command = command;
			this.rawLine = rawLine;
			this.item = item;
		}

		public FtpListingCommand Command
		{
			get { return command; }
		}

		public string RawLine
		{
			get { return rawLine; }
		}

		/// <summary>
		/// Gets the parsed entry, or null for name listings.
		/// </summary>
		public FtpFileInfo Item
		{
			get { return item; }
		}

		public bool Cancel { get; set; }

		public bool Skip { get; set; }
	}

	public delegate void FtpListingEventHandler(object sender, FtpListingEventArgs e);

}
