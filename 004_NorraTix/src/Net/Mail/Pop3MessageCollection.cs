using System;
using System.Collections;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;
using NorraTix.Collections;

namespace NorraTix.Net.Mail
{

	/// <summary>
	/// Represents a collection of POP3 messages.
	/// </summary>
	[Serializable()]
	public sealed class Pop3MessageCollection : ICollection, System.Collections.Generic.ICollection<Pop3Message>, ISerializable
	{
		/// <summary>
		/// Holds messages in insertion order. The two tables index the same objects by unique ID
		/// and by sequence number. A message with a null UID or sequence number 0 is listed but not
		/// indexed under that key.
		/// </summary>
		private readonly ArrayList _list;
		private Hashtable _numTable;
		private Hashtable _uidTable;

		/// <summary>
		/// Initializes a new instance of the 
		/// 
		/// <see cref="Pop3MessageCollection" />
		/// class.
		/// </summary>
		public Pop3MessageCollection()
			: this(new ArrayList(), new Hashtable(), new Hashtable())
		{
		}

		/// <summary>
		/// Only the list is serialized, so both tables are rebuilt from it here.
		/// </summary>
		private Pop3MessageCollection(SerializationInfo info, StreamingContext context)
		{
			this._uidTable = new Hashtable();
			this._numTable = new Hashtable();
			this._list = (ArrayList)info.GetValue("list", typeof(ArrayList));
			this.FillTables();
		}

		private Pop3MessageCollection(ArrayList itemList, Hashtable uidTable, Hashtable numTable)
		{
			this._uidTable = uidTable;
			this._numTable = numTable;
			this._list = itemList;
		}

		/// <summary>
		/// Adds a POP3 message to the collection.
		/// </summary>
		/// <param name="item">
		/// The 
		/// <see cref="Pop3Message" />
		/// to add to the collection.
		/// </param>
		/// <exception cref="ArgumentNullException">item is a null reference </exception>
		/// <exception cref="ArgumentException">item already exists in the collection.</exception>
		public void Add(Pop3Message item)
		{
			// Locks the list, which is also SyncRoot, so callers holding SyncRoot are serialized
			// with this.
			lock (this._list)
			{
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				if (item.UniqueId != null)
				{
					if (this._uidTable.Contains(item.UniqueId))
					{
						throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Pop3MessageCollection already contains message with unique ID '{0}'.", item.UniqueId), "item");
					}
				}
				if (item.SequenceNumber != 0)
				{
					if (this._numTable.Contains(item.SequenceNumber))
					{
						throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Pop3MessageCollection already contains message with sequence number '{0}'.", item.SequenceNumber), "item");
					}
					this._numTable.Add(item.SequenceNumber, item);
				}
				if (item.UniqueId != null)
				{
					this._uidTable.Add(item.UniqueId, item);
				}
				this._list.Add(item);
			}
		}

		/// <summary>
		/// Used when building a list from server responses; item must not be null. Errors use
		/// InvalidResponse and carry errorCode, uniqueId and sequenceNumber in Data.
		/// </summary>
		internal void AddInternal(Pop3Message item, bool allowDuplicateUniqueIds)
		{
			lock (this._list)
			{
				if (item.UniqueId != null)
				{
					if (this._uidTable.Contains(item.UniqueId))
					{
						// With duplicates allowed, the message is still listed, but the UID table
						// keeps the first one. Find(string) then returns the earlier message.
						if (!allowDuplicateUniqueIds)
						{
							Pop3Exception ex = new Pop3Exception(String.Format(CultureInfo.InvariantCulture, "POP3 message list contains more than one message with an identical unique ID '{0}'.", item.UniqueId), MailClientExceptionStatus.InvalidResponse);
							ex.Data.Add("errorCode", 30011);
							ex.Data.Add("uniqueId", item.UniqueId);
							ex.Data.Add("sequenceNumber", item.SequenceNumber);
							throw ex;
						}
					}
					else
					{
						this._uidTable.Add(item.UniqueId, item);
					}
				}
				if (item.SequenceNumber != 0)
				{
					// Duplicate sequence numbers are rejected regardless of
					// allowDuplicateUniqueIds.
					if (this._numTable.Contains(item.SequenceNumber))
					{
						Pop3Exception ex = new Pop3Exception(String.Format(CultureInfo.InvariantCulture, "POP3 message list contains more than one message with an identical sequence number '{0}'.", item.SequenceNumber), MailClientExceptionStatus.InvalidResponse);
						ex.Data.Add("errorCode", 30010);
						ex.Data.Add("uniqueId", item.UniqueId);
						ex.Data.Add("sequenceNumber", item.SequenceNumber);
						throw ex;
					}
					this._numTable.Add(item.SequenceNumber, item);
				}
				this._list.Add(item);
			}
		}

		/// <summary>
		/// Makes a shallow copy of this message collection.
		/// </summary>
		/// <returns>The cloned message collection.</returns>
		public Pop3MessageCollection Clone()
		{
			// Shallow: the list and both tables are copied, but the messages themselves are
			// shared.
			return new Pop3MessageCollection(this._list.Clone() as ArrayList, this._uidTable.Clone() as Hashtable, this._numTable.Clone() as Hashtable);
		}

		private void FillTables()
		{
			for (int i = 0; i < this._list.Count; i++)
			{
				Pop3Message message = (Pop3Message)this._list[i];
				// The first message with a given key wins, matching AddInternal when duplicate
				// UIDs were allowed.
				if (message.UniqueId != null && !this._uidTable.Contains(message.UniqueId))
				{
					this._uidTable.Add(message.UniqueId, message);
				}
				if (message.SequenceNumber != 0 && !this._numTable.Contains(message.SequenceNumber))
				{
					this._numTable.Add(message.SequenceNumber, message);
				}
			}
		}

		/// <summary>
		/// Gets the POP3 message that is stored by using the specified sequence number.
		/// </summary>
		/// <param name="sequenceNumber">The number that identified the index position of a message.</param>
		/// <returns>The POP3 mesasge if a matching - otherwise a null reference.</returns>
		public Pop3Message Find(int sequenceNumber)
		{
			// Returns null for an unknown number. 0 is never indexed, so Find(0) always returns
			// null.
			return this._numTable[sequenceNumber] as Pop3Message;
		}

		/// <summary>
		/// Gets the POP3 message that is stored using the specified unique ID.
		/// </summary>
		/// <param name="uniqueId">The POP3 unique ID that identified the message.</param>
		/// <returns>The POP3 mesasge if a matching - otherwise a null reference.</returns>
		public Pop3Message Find(string uniqueId)
		{
			// Hashtable rejects a null key with ArgumentNullException, so a null uniqueId throws
			// rather than returning null.
			return this._uidTable[uniqueId] as Pop3Message;
		}

		/// <summary>
		/// Returns an enumerator that can iterate through a collection.
		/// </summary>
		/// <returns>An 
		/// <see cref="IEnumerator" />
		/// that can be used to iterate
		/// through the collection.</returns>
		public IEnumerator GetEnumerator()
		{
			return this._list.GetEnumerator();
		}

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <param name="index">The zero-based index in the collection
		/// at which the range starts.</param>
		/// <param name="count">The number of elements in the range.</param>
		/// <returns>An 
		/// <see cref="IEnumerator" />
		/// for
		/// the specified range of elements in the collection.</returns>
		public IEnumerator GetEnumerator(int index, int count)
		{
			return this._list.GetEnumerator(index, count);
		}

		/// <summary>
		/// Removes a POP3 message from the collection.
		/// </summary>
		/// <param name="item">
		/// The 
		/// <see cref="Pop3Message" />
		/// to remove from the collection.
		/// </param>
		/// <returns>True if removed - otherwise false.</returns>
		/// <exception cref="ArgumentNullException">item is a null reference </exception>
		public bool Remove(Pop3Message item)
		{
			lock (this._list)
			{
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				// Pop3Message does not override Equals, so Contains and Remove match by reference.
				if (!this._list.Contains(item))
				{
					return false;
				}
				this._list.Remove(item);
				if (item.UniqueId != null)
				{
					this._uidTable.Remove(item.UniqueId);
				}
				if (item.SequenceNumber != 0)
				{
					this._numTable.Remove(item.SequenceNumber);
				}
				return true;
			}
		}

		/// <summary>
		/// Removes all POP3 messages from the collection.
		/// </summary>
		public void Clear()
		{
			this._list.Clear();
			this._numTable.Clear();
			this._uidTable.Clear();
		}

		/// <summary>
		/// Determines if the collection contains the POP3 message.
		/// </summary>
		/// <param name="item">
		/// The 
		/// <see cref="Pop3Message" />
		/// to check if it is contained in the collection.
		/// </param>
		/// <returns>True if the POP3 message is contained in the collection - otherwise false.</returns>
		public bool Contains(Pop3Message item)
		{
			return this._list.Contains(item);
		}

		/// <summary>
		/// Removes the POP3 message from the specific index in the collection.
		/// </summary>
		/// <param name="index">The index of the POP3 message.</param>
		public void RemoveAt(int index)
		{
			lock (this._list)
			{
				if (index < 0 || index >= this._list.Count)
				{
					throw new ArgumentOutOfRangeException("index", index, "Index is out of the bounds of an array.");
				}
				Pop3Message message = (Pop3Message)this._list[index];
				this._list.RemoveAt(index);
				if (message.UniqueId != null)
				{
					this._uidTable.Remove(message.UniqueId);
				}
				if (message.SequenceNumber != 0)
				{
					this._numTable.Remove(message.SequenceNumber);
				}
			}
		}

		/// <summary>
		/// Copies the entire collection to a compatible one-dimensional 
		/// <see cref="Pop3Message" />,
		/// starting at the beginning of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional target array.</param>
		/// <param name="index">The zero-based relative index in array at which copying begins.</param>
		public void CopyTo(Pop3Message[] array, int index)
		{
			this._list.CopyTo(array, index);
		}

		/// <summary>
		/// Copies the entire collection to a compatible one-dimensional 
		/// <see cref="Array" />,
		/// starting at the beginning of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional target array.</param>
		/// <param name="index">The zero-based relative index in array at which copying begins. </param>
		public void CopyTo(Array array, int index)
		{
			this._list.CopyTo(array, index);
		}

		bool System.Collections.Generic.ICollection<Pop3Message> .IsReadOnly {get {return false;} }
		/// <summary>
		/// Reported as false even though Add, AddInternal, Remove and RemoveAt lock on SyncRoot.
		/// The other members don't lock, so enumeration and Clear need the caller to hold SyncRoot.
		/// </summary>
		bool ICollection.IsSynchronized {get  {return false;} }

		System.Collections.Generic.IEnumerator<Pop3Message> System.Collections.Generic.IEnumerable<Pop3Message> .GetEnumerator() { return EnumHelper.ToEnumerator<Pop3Message>(GetEnumerator()); }

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The lookup tables are not written; the deserialization constructor rebuilds them.
			info.AddValue("list", this._list);
		}

		/// <summary>
		/// Gets the number of elements actually contained in this collection.
		/// </summary>
		public int Count {get { return this._list.Count; } }

		/// <summary>
		/// Gets the POP3 mesasge in the collection that has the specified index.
		/// </summary>
		public Pop3Message this [int index] { get { return (Pop3Message)this._list[index]; } }

		/// <summary>
		/// Gets an object that can be used to synchronize access to this collection.
		/// </summary>
		public object SyncRoot {get {return this._list;}}
	}
}
