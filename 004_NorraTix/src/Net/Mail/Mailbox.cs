using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Represents an IMAP mailbox enetity.
	/// </summary>
	public class Mailbox
	{
		private int _messages;

		private int _recentMessages;
		private string _levelsDelimiter;
		private int _funseenMessages;

		private ImapMessageFlags _mailboxFlags;
		/// <summary>
		/// Until a PERMANENTFLAGS reply arrives, all six flags count as permanent.
		/// </summary>
		private ImapMessageFlags _permanentFlags = ImapMessageFlags.Answered | ImapMessageFlags.Deleted |
			ImapMessageFlags.Draft | ImapMessageFlags.Flagged | ImapMessageFlags.Recent | ImapMessageFlags.Seen;

		private string _mailbox;
		private readonly bool _hasFlags;
		private readonly bool _readOnly = true;
		private string _purpose;
		private MailboxFlags _type;
		private uint _nextUid;
		internal uint _validityUid;
		private int _unseenCount;

		// Internal constructor that folder browser should only use.
		internal Mailbox(string mailbox, bool readOnly, bool hasFlags)
		{
			_mailbox = mailbox;
			_readOnly = readOnly;
			_hasFlags = hasFlags;
		}

		// Given the response of a LIST command, update this folder's fields.
		internal static Mailbox ProcessFolder(ImapItem node, string command)
		{
			// A LIST or XLIST line must carry the attribute list, the delimiter and the name, in
			// that order.
			if (node.ChildNodes < 3)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}

			// [0] - Structure.
			// [1] - Folders delimiter.
			// [2] - Folder name

			string folderDelimiter = node.GetStrNode(1);
			string folderName = node.GetStrNode(2);
			if (folderDelimiter == null)
			{
				// A missing delimiter falls back to "/", so LevelsDelimiter does not throw for
				// mailboxes built here.
				folderDelimiter = "/";
			}
			if (folderName == null)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			// Names arrive in IMAP's modified UTF-7 and are decoded before they are compared or
			// stored.
			folderName = ImapComUtil.FromModUtf7(folderName);
			var folder = new Mailbox(folderName, false, false)
			             	{
			             		_levelsDelimiter = folderDelimiter
			             	};
			// The name INBOX is case-insensitive in IMAP, so any casing gets the Inbox purpose,
			// whichever command was used.
			if (string.Compare(folderName, "inbox", true, CultureInfo.InvariantCulture) == 0)
			{
				folder._purpose = "Inbox";
			}

			var childNode = node.GetObjNode(0) as ImapItem;
			if (childNode != null)
			{
				for (int loop = 0; loop < childNode.ChildNodes; loop++)
				{
					string type = childNode.GetStrNode(loop);
					if (type != null)
					{
						// Attributes are matched case-insensitively, and unknown ones are ignored.
						// continue moves on to the next attribute.
						switch (type.ToLower(CultureInfo.InvariantCulture))
						{
							case "\\hasnochildren":
								folder._type |= MailboxFlags.HasNoChildren;
								continue;

							case "\\haschildren":
								folder._type |= MailboxFlags.HasChildren;
								continue;

							case "\\noinferiors":
								folder._type |= MailboxFlags.NoInferiors;
								continue;

							case "\\noselect":
								folder._type |= MailboxFlags.NoSelect;
								continue;

							case "\\marked":
								folder._type |= MailboxFlags.Marked;
								continue;

							case "\\unmarked":
								folder._type |= MailboxFlags.NotMarked;
								continue;

							case "\\inbox":
								// An \Inbox attribute renames the mailbox to "Inbox" for either
								// command, but the purpose is only taken from it under XLIST.
								folder._mailbox = "Inbox";
								if (command == "XLIST")
								{
									folder._purpose = type.Substring(1);
								}
								continue;

							case "\\allmail":
							case "\\drafts":
							case "\\sent":
							case "\\spam":
							case "\\starred":
							case "\\trash":
								if (command == "XLIST")
								{
									// Special-use attributes set the purpose only for XLIST.
									// Substring(1) drops the backslash and keeps the server's
									// casing, so \Sent becomes Sent.
									folder._purpose = type.Substring(1);
								}
								continue;
						}
					}
				}
			}

			return folder;
		}

		internal static Mailbox ProcessImapStatus(string mailbox, ImapItem node)
		{
			if (node.ChildNodes < 2)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}

			var folder = new Mailbox(mailbox, false, false);
			var subnode = node.GetObjNode(1) as ImapItem;
			if (subnode != null)
			{
				// Items come as name/value pairs. Stopping at ChildNodes - 1 ignores an odd
				// trailing item, so 5 children give pairs 0-1 and 2-3 and skip item 4.
				for (int loop = 0; loop < subnode.ChildNodes - 1; loop += 2)
				{
					string statusItem = subnode.GetStrNode(loop);
					string statusValue = subnode.GetStrNode(loop + 1);
					if (statusItem != null && statusValue != null)
					{
						// Passing STATUS routes UNSEEN to the unseen count rather than to the
						// first-unseen sequence number that SELECT reports.
						folder.UpdateFolderParameter(statusItem, statusValue, "STATUS");
					}
				}
			}

			return folder;
		}

		internal void UpdateFolderFlags(string name, ImapMessageFlags flags)
		{
			// Unlike in UpdateFolderParameter, names are matched case-sensitively here, and any
			// other name is ignored.
			switch (name)
			{
				case "FLAGS":
					_mailboxFlags = flags;
					break;

				case "PERMANENTFLAGS":
					_permanentFlags = flags;
					break;
			}
		}

		internal void UpdateFolderParameter(string name, string val, string command)
		{
			switch (name.ToUpper(CultureInfo.InvariantCulture))
			{
				// MESSAGES from STATUS and EXISTS from SELECT both set the total.
				case "MESSAGES":
				case "EXISTS":
					_messages = ImapComUtil.ConvertToInt32(val, 0);
					break;

				case "RECENT":
					_recentMessages = ImapComUtil.ConvertToInt32(val, 0);
					break;

				case "UIDNEXT":
					_nextUid = ImapComUtil.ConvertToUInt32(val, 0);
					break;

				case "UIDVALIDITY":
					_validityUid = ImapComUtil.ConvertToUInt32(val, 0);
					break;

				case "UNSEEN":
					// SELECT reports UNSEEN as the sequence number of the first unseen message,
					// while STATUS reports it as a count. The two are stored apart and only
					// combined in NotSeenMessages.
					if (command != "STATUS")
					{
						_funseenMessages = ImapComUtil.ConvertToInt32(val, 0);
					}
					else
					{
						_unseenCount = ImapComUtil.ConvertToInt32(val, 0);
					}
					break;

				case "EXPUNGE":
					if (ImapComUtil.ConvertToInt32(val, int.MaxValue) <= _messages)
					{
						_messages--;
					}
					break;
			}
		}

		internal void SetUnseenCount(ImapItem node)
		{
			// Only the unseen count is taken from the parsed STATUS reply; its other values are
			// dropped.
			var info = ProcessImapStatus(_mailbox, node);
			_unseenCount = info.NotSeenMessages;
		}

		/// <summary>
		/// Gets a value that indicates whether this mailbox allows sublevels to be created.
		/// </summary>
		public bool SublevelsAllowed
		{
			// ReSharper disable RedundantNameQualifier
			get { return (_type & MailboxFlags.NoInferiors) == 0; }

			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Gets the levels delimiter: the character used to seperate mailbox name levels.
		/// </summary>
		public string LevelsDelimiter
		{
			get
			{
				// Only ProcessFolder sets the delimiter, so mailboxes built by ProcessImapStatus
				// throw here.
				if (_levelsDelimiter == null)
				{
					throw new InvalidOperationException("Delimiter is only available" +
						" in Mailbox objects returned by a call to ImapClient.ListMailboxes.");
				}
				return _levelsDelimiter;
			}
		}

		/// <summary>
		/// Gets a value that indicates the number of new messages "not seen", read the documentation for
		/// details on what "seen" is.
		/// </summary>
		public int NewUnseenMessages
		{
			get
			{
				// The first-unseen number is capped at the total count.
				if (_funseenMessages <= 0)
				{
					return 0;
				}
				return Math.Min(_messages, _funseenMessages);
			}
		}

		/// <summary>
		/// Gets a property that indicates whether a mailbox contains new messages of any kind.
		/// </summary>
		public bool ContainsNewMessages
		{
			get
			{
				// ReSharper disable RedundantNameQualifier
				return _recentMessages > 0 || (_type & MailboxFlags.Marked) != 0;

				// ReSharper restore RedundantNameQualifier
			}
		}

		/// <summary>
		/// Gets a value that indicates whether the mailbox is selectable or can only have the sublevels.
		/// </summary>
		public bool Selectable
		{
			get
			{
				// ReSharper disable RedundantNameQualifier
				return (_type & MailboxFlags.NoSelect) == 0;

				// ReSharper restore RedundantNameQualifier
			}
		}

		/// <summary>
		/// Gets the full name of the mailbox.
		/// </summary>
		public string Name
		{
			get { return _mailbox; }
		}

		/// <summary>
		/// Gets the name of the mailbox.
		/// </summary>
		public string ShortName
		{
			get
			{
				if (_shortName == null)
				{
					// The result is computed once and cached. It is the text after the last
					// delimiter, so Archive/Work with "/" gives Work. With no delimiter, or none
					// found in the name, the full name is used.
					int index = _levelsDelimiter != null ? _mailbox.LastIndexOf(_levelsDelimiter) : -1;
					if (index >= 0)
					{
						_shortName = _mailbox.Substring(index + 1);
					}
					else
					{
						_shortName = _mailbox;
					}
				}
				return _shortName;
			}
		}

		/// <summary>
		/// Gets the unique ID referring to the next message that will be appended or copied to this folder.
		/// Returns null if ImapClient returns no UID NEXT value for this folder.
		/// </summary>
		public string UidNext
		{
			get
			{
				// Building the id needs both a next UID and a validity value; a zero in either
				// means the server gave none.
				if (_nextUid == 0)
				{
					return null;
				}
				if (_validityUid == 0)
				{
					return null;
				}
				return ImapMessageIdSet.IntGetUniqueId(_validityUid, _nextUid);
			}
		}

		/// <summary>
		/// Gets the number of messages "not seen", read the documentation for details on what "seen" is.
		/// </summary>
		public int NotSeenMessages
		{
			get
			{
				// A positive STATUS count wins. Otherwise every message from the first unseen one
				// onward counts as unseen, so 10 messages with the first unseen at 7 give 4.
				if (_unseenCount > 0)
				{
					return _unseenCount;
				}
				if (_funseenMessages <= 0)
				{
					return 0;
				}
				return Math.Max(0, _messages - _funseenMessages + 1);
			}
		}

		/// <summary>
		/// Gets the purpose of the mailbox if ImapClient knows the purpose.
		/// </summary>
		public string KnownPurpose
		{
			get { return _purpose; }
		}

		/// <summary>
		/// Gets a value that indicates whether this folder has been opened in read-only mode.
		/// </summary>
		public bool ReadOnly
		{
			get { return _readOnly; }
		}

		/// <summary>
		/// Gets the number of recent messages.
		/// </summary>
		public int RecentMessages
		{
			// The recent count is capped so it never exceeds the total.
			get { return Math.Min(_recentMessages, _messages); }
		}

		/// <summary>
		/// Gets the flags supported by the mailbox.
		/// </summary>
		public ImapMessageFlags SupportedFlags
		{
			get
			{
				// ProcessFolder and ProcessImapStatus both pass hasFlags false, so only mailboxes
				// constructed with true expose flags.
				if (!_hasFlags)
				{
					throw new InvalidOperationException("SupportedFlags and PermanentFlags properties are only available" +
						" in Mailbox object returned by ImapClient.WorkingMailbox property.");
				}
				return _mailboxFlags;
			}
		}

		/// <summary>
		/// Gets the total number of messages in the mailbox.
		/// </summary>
		public int TotalMessages
		{
			get { return _messages; }
		}

		/// <summary>
		/// Gets a value that can be used with UID NEXT value to create an Uid that is unique between mailboxes.
		/// </summary>
		public long UidValidity
		{
			get { return _validityUid; }
		}

		/// <summary>
		/// IMAP mailbox flags.
		/// </summary>
		[Flags]
		private enum MailboxFlags
		{
			// No flags.
			None,

			// No selection of this mailbox is permitted.
			NoSelect = 0x00000002,

			// Mailbox is marked.
			Marked = 0x00000004,

			// Mailbox is not marked.
			NotMarked = 0x00000008,

			// This mailbox is not allowed to contain a submailbox.
			NoInferiors = 0x00000001,

			// Mailbox has no children.
			HasNoChildren = 0x00000020,

			// Mailbox has children.
			HasChildren = 0x00000010,
		} ;

		/// <summary>
		/// Mailbox name.
		/// </summary>
		private string _shortName;
	}

	/// <summary>
	/// A collection of IMAP4 mailboxes.
	/// </summary>
	[Serializable]
	public sealed class MailboxCollection : ICollection, ICollection<Mailbox>, IEnumerable<Mailbox>, IEnumerable, ISerializable
	{
		/// <summary>
		/// Initializes a new instance of the MailboxCollection class that is empty and has the default initial capacity.
		/// </summary>
		public MailboxCollection() : this(new ArrayList(), new Hashtable())
		{
		}

		// Internal constructor.
		private MailboxCollection(ArrayList folderList, Hashtable nameTable)
		{
			// Invariant: _nameTable maps each non-null Name to one mailbox in _list. Mailboxes
			// with a null name live only in _list.
			_nameTable = nameTable;
			_list = folderList;
		}

		// Deserialization constructor.
		private MailboxCollection(SerializationInfo info, StreamingContext context)
		{
			// Only the list is serialized, so the name table is rebuilt here. When names repeat,
			// the first mailbox stays indexed.
			_nameTable = new Hashtable();
			_list = (ArrayList) info.GetValue("folderList", typeof (ArrayList));

			for (int loop = 0; loop < _list.Count; loop++)
			{
				var item = (Mailbox) _list[loop];
				if (!_nameTable.Contains(item.Name))
				{
					_nameTable.Add(item.Name, item);
				}
			}
		}

		/// <summary>
		/// Adds a Mailbox to this collection.
		/// </summary>
		/// <param name="item">The Mailbox to add to this collection.</param>
		public void Add(Mailbox item)
		{
			// This locks the same object that SyncRoot returns, so callers holding SyncRoot
			// exclude Add.
			lock (_list)
			{
				// Validate parameter.
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				if (item.Name != null)
				{
					// Name table cannot contain duplicates.
					if (_nameTable.Contains(item.Name))
					{
						// The duplicate check runs before either store changes, so a rejected item
						// leaves both untouched.
						throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
							"MailboxCollection already contains folder '{0}'.", item.Name), "item");
					}
					_nameTable.Add(item.Name, item);
				}

				// Add the item.
				_list.Add(item);
			}
		}

		// Added by result collection processor only that assumes there cannot the equal.
		internal void AddInternal(Mailbox item)
		{
			// Unlike Add, a duplicate name is skipped silently, and no lock is taken.
			if (item.Name != null)
			{
				if (_nameTable.Contains(item.Name))
				{
					return;
				}
				_nameTable.Add(item.Name, item);
			}
			_list.Add(item);
		}

		/// <summary>
		/// Creates new shallow copy of MailboxCollection instance.
		/// </summary>
		/// <returns>Returns a new shallow copy of MailboxCollection instance.</returns>
		public MailboxCollection Clone()
		{
			// The list and the table are new, but the Mailbox objects are shared with this
			// collection.
			return new MailboxCollection((ArrayList) _list.Clone(), (Hashtable) _nameTable.Clone());
		}

		/// <summary>
		/// Gets an IEnumerator for this collection.
		/// </summary>
		/// <returns>Returns an IEnumerator for this collection.</returns>
		public IEnumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		/// <summary>
		/// Removes the Mailbox at the specified index from this collection.
		/// </summary>
		/// <param name="index">Index of the Mailbox to remove.</param>
		public void RemoveAt(int index)
		{
			Mailbox item;
			lock (_list)
			{
				if (index < 0 || index >= _list.Count)
				{
					throw new ArgumentOutOfRangeException("index", index, "Index is out of the bounds of an array.");
				}

				item = (Mailbox) _list[index];
				// The name entry is removed as well, keeping the table in step with the list.
				_list.RemoveAt(index);
				if (item.Name != null)
				{
					_nameTable.Remove(item.Name);
				}
			}
		}

		/// <summary>
		/// Gets the Mailbox at the specified index.
		/// </summary>
		/// <param name="index">Index of the Mailbox to get.</param>
		public Mailbox this[int index]
		{
			get { return (Mailbox) _list[index]; }
		}

		/// <summary>
		/// Serializes instance of MailboxCollection callback.
		/// </summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the list is written; the deserialization constructor rebuilds the name table
			// from it.
			info.AddValue("folderList", _list);
		}

		#region ICollection Members

		/// <summary>
		/// Returns the number of mailboxes in the collection.
		/// </summary>
		public int Count
		{
			get { return _list.Count; }
		}

		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		public object SyncRoot
		{
			get { return _list; }
		}
		#endregion

		#region ICollection<Mailbox> Members
		/// <summary>
		/// Removes a folder from this collection.
		/// </summary>
		/// <param name="item">The folder to remove from this collection.</param>
		public bool Remove(Mailbox item)
		{
			lock (_list)
			{
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				if (!_list.Contains(item))
				{
					return false;
				}
				_list.Remove(item);
				_nameTable.Remove(item.Name);
				return true;
			}
		}

		/// <summary>
		/// Clears the contents of this collection.
		/// </summary>
		public void Clear()
		{
			_list.Clear();
			_nameTable.Clear();
		}

		/// <summary>
		/// Does this collection contain a specific folder?
		/// </summary>
		/// <param name="item">The folder to look for in this collection.</param>
		/// <returns>True if this collection contains folder, false otherwise.</returns>
		public bool Contains(Mailbox item)
		{
			return _list.Contains(item);
		}

		bool ICollection<Mailbox>.IsReadOnly
		{
			get { return false; }
		}

		bool ICollection.IsSynchronized
		{
			// This reports false even though several members lock SyncRoot. Callers that enumerate
			// while others change the collection must lock SyncRoot themselves.
			get { return false; }
		}

		/// <summary>
		/// Copies the elements of the ICollection to an Array, starting at a particular Array index.
		/// </summary>
		/// <param name="array">The one-dimensional Array that is the destination of the elements copied from ICollection. The Array must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		public void CopyTo(Mailbox[] array, int index)
		{
			_list.CopyTo(array, index);
		}
		#endregion

		#region IEnumerable<Mailbox> Members
		IEnumerator<Mailbox> IEnumerable<Mailbox>.GetEnumerator()
		{
			// Wraps the non-generic list enumerator so that the generic interface yields Mailbox
			// items.
			return NorraTix.Collections.EnumHelper.ToEnumerator<Mailbox>(GetEnumerator());
		}

		#endregion

		#region ICollection Members

		/// <summary>
		/// Copies the elements of the collection to an Array, starting at a particular Array index.
		/// </summary>
		/// <param name="array">The one-dimensional destination Array.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		public void CopyTo(Array array, int index)
		{
			_list.CopyTo(array, index);
		}

		#endregion

		private readonly ArrayList _list;
		private readonly Hashtable _nameTable;
	}
}
