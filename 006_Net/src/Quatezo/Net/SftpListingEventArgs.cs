#region Using directives

using System;

using Quatezo.IO;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// Provides data for the event raised for each parsed listing item.
	/// </summary>
	[Serializable]
	public class SftpListingEventArgs : EventArgs
	{
		/// <summary>
		/// Cancel, Skip and File are writable so handlers can act on each entry. The raw line is
		/// fixed when the object is created.
		/// </summary>
		private bool cancel;
		private bool skip;
		private SftpFileInfo file;
		private readonly string rawData;

		/// <summary>
		/// Initializes a new instance of the <see cref="SftpListingEventArgs"/> class.
		/// </summary>
		public SftpListingEventArgs(string rawLine, SftpFileInfo item)
		{
			rawData = rawLine;
			file = item;
		}

		/// <summary>
		/// Set to <b>true</b> to cancel the list operation.
		/// This property can still be changed later in an event handler (and even then have effect).
		/// </summary>
		public bool Cancel
		{
			get
			{
				return cancel;
			}
			set
			{
				cancel = value;
			}
		}

		/// <summary>
		/// Set to <b>true</b> to skip adding this item to the list.
		/// </summary>
		public bool Skip
		{
			get
			{
				return skip;
			}
			set
			{
				skip = value;
			}
		}

		/// <summary>
		/// Gets or sets the parsed <see cref="SftpFileInfo"/>.
		/// </summary>
		public SftpFileInfo File
		{
			get
			{
				return file;
			}
			set
			{
				file = value;
			}
		}

		/// <summary>
		/// Gets the raw listing data if it is available, otherwise <b>null</b>.
		/// </summary>
		public string RawData
		{
			get
			{
				return rawData;
			}
		}
	}
}
