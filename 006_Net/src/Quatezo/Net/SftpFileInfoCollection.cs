#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;

using Quatezo;
using Quatezo.IO;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	/// Represents a collection of <see cref="SftpFileInfo"/> objects.
	/// </summary>
	[Serializable]
	public sealed class SftpFileInfoCollection : IFileInfoCollection, ICollection, ICollection<SftpFileInfo>, IEnumerable<SftpFileInfo>, IEnumerable, ISerializable
	{
		/// <summary>
		/// Shared by all instances and created lazily without a lock. Any instance created sorts
		/// the same way.
		/// </summary>
		private static NameComparer nameComparer;
		/// <summary>
		/// items keeps the order, and itemsByName gives lookup by name. Add and Remove update both,
		/// and names stay unique.
		/// </summary>
		private readonly ArrayList items;
		private readonly Hashtable itemsByName;
		/// <summary>
		/// Only read here, through IFileInfoCollection.UnfilteredCount.
		/// </summary>
		internal int unfilteredCount;

		#region Contructor

		/// <summary>
		/// Initializes a new instance of the <see cref="SftpFileInfoCollection"/> class.
		/// </summary>
		public SftpFileInfoCollection()
		{
			itemsByName = new Hashtable();
			items = new ArrayList();
		}


		private SftpFileInfoCollection(ArrayList items, Hashtable itemsByName)
		{
			this.itemsByName = new Hashtable();
			this.items = new ArrayList();
			this.itemsByName = itemsByName;
			this.items = items;
		}


		/// <summary>
		/// Only the ordered list is serialized. The name index is rebuilt from it, and the first
		/// item wins for a repeated name.
		/// </summary>
		private SftpFileInfoCollection(SerializationInfo info, StreamingContext context)
		{
			itemsByName = new Hashtable();
			items = new ArrayList();
			if (info == null)
				throw new ArgumentNullException("info");

			itemsByName = new Hashtable();

			items = (ArrayList)info.GetValue("itemList", typeof(ArrayList));

			for (int i = 0; i < items.Count; i++)
			{
				SftpFileInfo fInfo = (SftpFileInfo)items[i];
				if (!itemsByName.Contains(fInfo.Name))
					itemsByName.Add(fInfo.Name, fInfo);
			}
		}

		#endregion

		/// <summary>
		/// Adds an <see cref="SftpFileInfo"/> with the specified value to the <see cref="SftpFileInfoCollection"/>.
		/// </summary>
		/// <param name="item">The SftpFileInfo to add to the end of this SftpFileInfoCollection.</param>
		public void Add(SftpFileInfo item)
		{
			// Null items and duplicate names are rejected before either store changes, so the list
			// and the index stay in step.
			lock(items)
			{
				if (item == null)
					throw new ArgumentNullException("item");

				if (itemsByName.Contains(item.Name))
					throw new ArgumentException(
									    string.Format(CultureInfo.InvariantCulture,
											  "The list already contains file '{0}'.",
											  item.Name));

				items.Add(item);
				itemsByName.Add(item.Name, item);
			}
		}

		/// <summary>
		/// Removes all items from this list.
		/// </summary>
		public void Clear()
		{
			// Unlike Add and the Remove overloads, this runs without locking items.
			items.Clear();
			itemsByName.Clear();
		}

		/// <summary>
		/// Creates a clone of this SftpFileInfoCollection. 
		/// </summary>
		/// <returns>The clone.</returns>
		public SftpFileInfoCollection Clone()
		{
			// The list and the index are new, but the SftpFileInfo instances are shared with this
			// collection.
			return new SftpFileInfoCollection((ArrayList)items.Clone(), (Hashtable)itemsByName.Clone());
		}

		/// <summary>
		/// Determines if this SftpFileInfoCollection contains the specified item.
		/// </summary>
		/// <param name="item">The object to locate in this SftpFileInfoCollection.</param>
		/// <returns>true if item is found in this SftpFileInfoCollection; otherwise, false.</returns>
		public bool Contains(SftpFileInfo item)
		{
			// Searches the list by equality, not by name.
			return items.Contains(item);
		}

		/// <summary>
		/// Copies this SftpFileInfoCollection or a portion of it to the provided Array. 
		/// </summary>
		/// <param name="array">The destination Array.</param>
		/// <param name="index">An index into the array indicating where to insert the first item.</param>
		public void CopyTo(Array array, int index)
		{
			items.CopyTo(array, index);
		}

		/// <summary>
		/// Copies this SftpFileInfoCollection or a portion of it to the provided Array. 
		/// </summary>
		/// <param name="array">The destination Array.</param>
		/// <param name="index">An index into the array indicating where to insert the first item.</param>
		public void CopyTo(SftpFileInfo[] array, int index)
		{
			items.CopyTo(array, index);
		}

		/// <summary>
		/// Returns an IEnumerator over this SftpFileInfoCollection.
		/// </summary>
		/// <returns> An IEnumerator over this SftpFileInfoCollection. </returns>
		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		/// <summary>
		/// This interface version returns false for a null or absent item, where the public Remove
		/// throws.
		/// </summary>
		bool ICollection<SftpFileInfo>.Remove(SftpFileInfo item)
		{
			lock(items)
			{
				if (item == null)
					return false;

				if (!items.Contains(item))
					return false;

				items.Remove(item);
				itemsByName.Remove(item.Name);
				return true;
			}
		}

		IEnumerator<SftpFileInfo> IEnumerable<SftpFileInfo>.GetEnumerator()
		{
			return EnumeratorHelper.ToEnumerator<SftpFileInfo>(GetEnumerator());
		}

		/// <summary> 
		/// Returns an IEnumerator over this SftpFileInfoCollection.
		/// </summary>
		/// <param name="index">The index to be used to defin the start of the enumearation.</param>
		/// <param name="count"> A value that is added to index to specify the last location.</param>
		/// <returns> An IEnumerator over this SftpFileInfoCollection. </returns>
		public IEnumerator GetEnumerator(int index, int count)
		{
			return items.GetEnumerator(index, count);
		}

		/// <summary>
		/// Gets all Sftp files matching the specified search conditions.
		/// </summary>
		/// <param name="searchConditions">The search conditions.</param>
		/// <returns>The filtered files.</returns>
		public SftpFileInfo[] Filter(SearchCondition searchConditions)
		{
			// Null conditions return every item, in list order.
			List<SftpFileInfo> tmp = new List<SftpFileInfo>();
			foreach (SftpFileInfo sftpFileInfo in items)
			{
				if (searchConditions == null || searchConditions.Matches(sftpFileInfo))
					tmp.Add(sftpFileInfo);
			}
			return tmp.ToArray();
		}

		/// <summary>
		/// <see cref="ISerializable.GetObjectData"/>
		/// </summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			info.AddValue("itemList", items);
		}

		/// <summary>
		///  Returns the sum of all file sizes
		/// </summary>
		public long CalculateTotalSize()
		{
			lock(items)
			{
				long size = 0;
				for (int i = 0; i < items.Count; i++)
				{
					SftpFileInfo fInfo = (SftpFileInfo)items[i];
					// Only regular files count, including entries with no type bits. An empty
					// collection gives 0.
					if (fInfo.IsFile)
					{
						size += fInfo.Length;
					}
				}

				return size;
			}
		}

		/// <summary>
		/// Removes the specified file from the list.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		public void Remove(SftpFileInfo item)
		{
			lock(items)
			{
				if (item == null)
					throw new ArgumentNullException("item");

				if (!items.Contains(item))
					throw new ArgumentException("SftpFileInfoCollection does not contain the item.");

				items.Remove(item);
				itemsByName.Remove(item.Name);
			}
		}

		/// <summary>
		/// Removes the specified file from the list.
		/// </summary>
		/// <param name="index">The index of the file to remove.</param>
		public void Remove(int index)
		{
			lock(items)
			{
				if (index < 0 || index >= items.Count)
					throw new ArgumentOutOfRangeException("index", index, 
									      "Argument is out of range of valid values.");
				// Remove(SftpFileInfo) takes the same lock again. Monitor locks are re-entrant, so
				// this does not deadlock.
				Remove((SftpFileInfo)items[index]);
			}
		}

		/// <summary>
		/// Removes the specified file from the list.
		/// </summary>
		/// <param name="name">The name of the file to remove.</param>
		public void Remove(string name)
		{
			lock(items)
			{
				if (name == null)
					throw new ArgumentNullException("name");

				// Hashtable returns null for a missing key, which becomes the not-found error
				// below.
				SftpFileInfo item = (SftpFileInfo)this.itemsByName[name];
				if (item == null)
					throw new ArgumentException(
									    string.Format(CultureInfo.InvariantCulture,
											  "The list does not contain file '{0}'.",
											  name));

				items.Remove(item);
				this.itemsByName.Remove(name);
			}
		}

		/// <summary>
		/// Sorts the files in ascending name order.
		/// </summary>
		public void Sort()
		{
			lock(items)
			{
				if (nameComparer == null)
					nameComparer = new NameComparer();

				items.Sort(nameComparer);
			}
		}

		/// <summary>
		/// Sorts the items files given comparer.
		/// </summary>
		public void Sort(IComparer comparer)
		{
			// A null comparer falls back to name order.
			if (comparer == null)
			{
				if (nameComparer == null)
					nameComparer = new NameComparer();
				comparer = nameComparer;
			}

			lock(items)
			{
				items.Sort(comparer);
			}
		}

		/// <summary>
		/// Sorts the items files given comparer starting at the element specified
		/// by index and thereafter count elements.
		/// </summary>
		public void Sort(int index, int count, IComparer comparer)
		{
			if (comparer == null)
			{
				if (nameComparer == null)
					nameComparer = new NameComparer();
				comparer = nameComparer;
			}

			lock(items)
			{
				// Sorting reorders only the list. The name index needs no change.
				items.Sort(index, count, comparer);
			}
		}

		/// <summary>
		/// Gets the number of SftpFileInfo in this SftpFileInfoCollection
		/// </summary>
		public int Count
		{
			get
			{
				return items.Count;
			}
		}

		/// <summary>
		/// Gets a value indicating whether access to this SftpFileInfoCollection is synchronized.
		/// </summary>
		public bool IsSynchronized
		{
			get
			{
				// SyncRoot is the object the locking members use. Callers needing several calls to
				// be consistent must lock it themselves.
				return false;
			}
		}

		/// <summary>
		/// Gets the file by the specified name.
		/// </summary>
		public SftpFileInfo this[string filename]
		{
			get
			{
				// An unknown name returns null rather than throwing.
				return (SftpFileInfo)itemsByName[filename];
			}
		}

		/// <summary>
		/// Gets the file by the specified index.
		/// </summary>
		public SftpFileInfo this[int index]
		{
			get
			{
				return (SftpFileInfo)items[index];
			}
		}

		/// <summary> 
		/// Gets an object that can be used to synchronize access to this SftpFileInfoCollection. 
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return items;
			}
		}

		bool ICollection<SftpFileInfo>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		int IFileInfoCollection.UnfilteredCount
		{
			get
			{
				return unfilteredCount;
			}
		}

		/// <summary>
		/// Compares files by name.
		/// </summary>
		private class NameComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				// A culture-sensitive, case-sensitive comparison under the current culture.
				return string.Compare(((SftpFileInfo)x).Name, ((SftpFileInfo)y).Name);
			}
		}
	}
}
