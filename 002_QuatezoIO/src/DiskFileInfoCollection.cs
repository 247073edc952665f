/*
 * Keeps the entries kept by a directory listing, in the order they were added, together with the
 * number of entries there were before filtering.
 */
using System.Collections;
using System.Collections.Generic;

namespace Quatezo.IO
{
	/// <summary>
	/// The entries of a local directory listing.
	/// </summary>
	public class DiskFileInfoCollection : IFileInfoCollection
	{
		private readonly List<DiskFileInfo> items = new List<DiskFileInfo>();
		/// <summary>
		/// This can exceed Count: a listing of 10 entries where 3 match gives Count 3 and
		/// UnfilteredCount 10.
		/// </summary>
		private readonly int unfilteredCount;

		internal DiskFileInfoCollection(int unfilteredCount)
		{
			this.unfilteredCount = unfilteredCount;
		}

		internal void Add(DiskFileInfo item)
		{
			items.Add(item);
		}

		/// <inheritdoc/>
		public int Count
		{
			get { return items.Count; }
		}

		/// <inheritdoc/>
		public int UnfilteredCount
		{
			get { return unfilteredCount; }
		}

		/// <inheritdoc/>
		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
