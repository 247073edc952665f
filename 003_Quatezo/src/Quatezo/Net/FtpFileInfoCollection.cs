using System;
using System.Collections;
using System.Collections.Generic;
using Quatezo.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// The entries of a listing.
	/// </summary>
	public class FtpFileInfoCollection : IFileInfoCollection, IEnumerable<FtpFileInfo>
	{
		private readonly List<FtpFileInfo> items = new List<FtpFileInfo>();
		private int unfilteredCount;

		public void Add(FtpFileInfo item)
		{
			items.Add(item);
		}

		public int Count
		{
			get { return items.Count; }
		}

		/// <summary>
		/// Gets the number of entries the server listed, before the search condition filtered them.
		/// </summary>
		public int UnfilteredCount
		{
			get { return unfilteredCount; }
			internal set { unfilteredCount = value; }
		}

		public FtpFileInfo this[int index]
		{
			get { return items[index]; }
		}

		public FtpFileInfo this[string name]
		{
			get { return items.Find(i => i.Name == name); }
		}

		public IEnumerator<FtpFileInfo> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
