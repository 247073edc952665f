using System;
using System.Collections;
using System.Text;

namespace NorraTix.Net.Mail
{
	/// <summary>Represents a list of unique message IDs or IMAP sequence numbers.</summary>
	/// <remarks>
	///   <para>The <see cref="ImapMessageIdSet"/> class holds lists of message sequence numbers or unique IDs. You can use these types of lists to perform
	///   various actions on specified messages, such as downloading or setting message flags.</para>
	///   <para>Internally, the <see cref="ImapMessageIdSet"/> class keeps a list of specified items, and then produces a set of message ranges when building
	///   a command. The server can perform many actions on the message ranges rather then on the individual messages, so it is highly recommended that you
	///   add as many messages into a single set as possible.</para>
	/// </remarks>
	public class ImapMessageIdSet
	{
		/// <summary>The internal list of message ranges.</summary>
		private readonly System.Collections.ArrayList _list;

		/// <summary>Method used to identify specific messages in the set.</summary>
		private ImapIdentificationMethod _identificationMethod;

		/// <summary>Associated unique ID validity value for the set. Valid only when <see cref="_identificationMethod"/> is set to unique ID based.</summary>
		private uint _validity;


		/// <summary>Initializes a new instance of the <see cref="ImapMessageIdSet"/> class.</summary>
		/// <remarks>
		///   <para>Use the <see cref="Add(Int32)"/>, <see cref="Add(String)"/> and <see cref="Add(Int32,Int32)"/> methods to add messages into the
		///   message set after construction.</para>
		/// </remarks>
		public ImapMessageIdSet()
		{
			// With no arguments the identification method stays None, so the first Add call
			// decides between sequence numbers and unique IDs. If nothing is ever added,
			// IntGetSequence renders the set as all messages.
			_list = new System.Collections.ArrayList();
		}


		/// <summary>Initializes a new instance of the <see cref="ImapMessageIdSet"/> class and adds specified sequence numbers.</summary>
		/// <param name="sequenceNumbers">List of sequence numbers of messages in the selected folder. You do not have to sort the list before passing it to the constructor.</param>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="sequenceNumbers"/> contains an invalid value.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="sequenceNumbers"/> is a null reference.</exception>
		/// <remarks>After construction, you can still dynamically add messages using the <see cref="Add(Int32)"/>, <see cref="Add(String)"/> and
		///   <see cref="Add(Int32,Int32)"/> methods.</remarks>
		public ImapMessageIdSet(params int[] sequenceNumbers)
		{
			_list = new System.Collections.ArrayList();
			if (sequenceNumbers == null)
				throw new System.ArgumentNullException("sequenceNumbers");

			_identificationMethod = ImapIdentificationMethod.SequenceNumber;
			// Every entry is checked before any range is built, so the constructor throws before
			// the list holds anything.
			for (int i = 0; i < sequenceNumbers.Length; i++) {
				if (sequenceNumbers[i] < 1)
					throw new System.ArgumentOutOfRangeException("sequenceNumbers[" + i + "]", sequenceNumbers[i], "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			}

			for (int i = 0; i < sequenceNumbers.Length; i++) {
				// The value is already known to be at least 1, so the unchecked cast keeps it
				// unchanged.
				uint nId = unchecked((uint)sequenceNumbers[i]);
				_list.Add(new MessageSetRange(nId, nId));
			}

			// Duplicate and consecutive numbers collapse here. For example, 3, 1, 2, 7 becomes the
			// ranges 1:3 and 7.
			SortAndOptimize();
		}


		/// <summary>Initializes a new instance of the <see cref="ImapMessageIdSet"/> class and adds specified unique IDs.</summary>
		/// <param name="uniqueIds">List of unique IDs of messages in the selected folder. Unique IDs must all be valid for the selected folder.</param>
		/// <exception cref="ArgumentException"><paramref name="uniqueIds"/> contains an invalid value that does not identify a single message in the current
		///   folder, or the values do not all represent messages in the same folder.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="uniqueIds"/> is a null reference.</exception>
		/// <remarks>After construction, you can still dynamically add messages using the <see cref="Add(Int32)"/>, <see cref="Add(String)"/> and
		///   <see cref="Add(Int32,Int32)"/> methods.</remarks>
		public ImapMessageIdSet(params string[] uniqueIds)
		{
			_list = new System.Collections.ArrayList();
			if (uniqueIds == null)
				throw new System.ArgumentNullException("uniqueIds");

			// All unique IDs must carry the same validity. The first entry sets it and every later
			// entry is compared against it.
			_identificationMethod = ImapIdentificationMethod.MessageId;
			uint[] ids = new uint[uniqueIds.Length];
			for (int i = 0; i < uniqueIds.Length; i++) {
				uint val;
				uint idx;

				if (!ParseUniqueId(uniqueIds[i], out val, out idx))
					throw new System.ArgumentException("Specified unique ID is invalid.", "uniqueIds");

				if (idx == 0)
					throw new System.ArgumentException("Specified unique ID is invalid.", "uniqueIds");

				if (i == 0)
					_validity = val;
				else if (val != _validity)
					throw new System.ArgumentException("Specified unique IDs do not describe messages in a single folder.", "uniqueIds");
				ids[i] = idx;
			}

			// Ranges are added only after the whole array has parsed, so one bad ID rejects the
			// entire call.
			for (int i = 0; i < ids.Length; i++)
				_list.Add(new MessageSetRange(ids[i], ids[i]));

			SortAndOptimize();
		}


		/// <summary>Initializes a new instance of the <see cref="ImapMessageIdSet"/> class and with a specified identification method and unique ID validity (used internally).</summary>
		/// <param name="type">Identification method of the new message set.</param>
		/// <param name="validity">Unique ID validity of the new message set. This value is used only if <paramref name="type"/> is set to <see cref="ImapIdentificationMethod.MessageId"/>.</param>
		/// <remarks>After construction, you can still dynamically add messages using the <see cref="Add(Int32)"/>, <see cref="Add(String)"/> and
		///   <see cref="Add(Int32,Int32)"/> methods.</remarks>
		internal ImapMessageIdSet(ImapIdentificationMethod type, uint validity)
		{
			_list = new System.Collections.ArrayList();
			// Nothing is validated here. A validity of 0 makes IntGetSequence skip its folder
			// check.
			_identificationMethod = type;
			_validity = validity;
		}


		/// <summary>Adds a message to the message set specified by its sequence number.</summary>
		/// <param name="sequenceNumber">Sequence number of the message to be added into the message set.</param>
		/// <exception cref="InvalidOperationException">You cannot combine sequence numbers and unique IDs in the same message set.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="sequenceNumber"/> is out of range. Must be greater than 0 and less than Int32.MaxValue.</exception>
		public void Add(int sequenceNumber)
		{
			// The first Add call fixes the identification method. Sequence sets keep validity 0,
			// so IntGetSequence never compares folders for them.
			if (_identificationMethod == ImapIdentificationMethod.None) {
				_identificationMethod = ImapIdentificationMethod.SequenceNumber;
				_validity = 0;
			} else if (_identificationMethod != ImapIdentificationMethod.SequenceNumber)
				throw new System.InvalidOperationException("Unique IDs and sequence numbers cannot be combined in a single message set.");

			// Accepted values are 1 to Int32.MaxValue - 1.
			if (sequenceNumber <= 0 || sequenceNumber == System.Int32.MaxValue)
				throw new System.ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			_list.Add(new MessageSetRange((uint)sequenceNumber, (uint)sequenceNumber));
			SortAndOptimize();
		}


		/// <summary>Adds a message to the message set specified by its unique ID.</summary>
		/// <param name="uniqueId">Unique ID of the message to be added into the message set.</param>
		/// <exception cref="InvalidOperationException">You cannot combine sequence numbers and unique IDs in the same message set.</exception>
		/// <exception cref="ArgumentException"><paramref name="uniqueId"/> does not specify a valid message in the current folder.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="uniqueId"/> is a null reference.</exception>
		public void Add(string uniqueId)
		{
			if (uniqueId == null)
				throw new System.ArgumentNullException("uniqueId");

			uint val;
			uint idx;
			// The string is parsed before the method check, so an unparsable ID throws
			// ArgumentException even on a sequence-number set.
			if (!ParseUniqueId(uniqueId, out val, out idx))
				throw new System.ArgumentException("Specified unique ID is invalid.", "uniqueId");

			// The first unique ID fixes both the method and the folder validity. Later IDs must
			// match that validity.
			if (_identificationMethod == ImapIdentificationMethod.None) {
				_identificationMethod = ImapIdentificationMethod.MessageId;
				_validity = val;
			} else {
				if (_identificationMethod != ImapIdentificationMethod.MessageId)
					throw new System.InvalidOperationException("Unique IDs and sequence numbers cannot be combined in a single message set.");

				if (val != _validity)
					throw new System.ArgumentException("Specified message unique ID is not valid in the current folder.", "uniqueId");
			}
			_list.Add(new MessageSetRange(idx, idx));
			SortAndOptimize();
		}


		/// <summary>Adds a message to the message set specified by its sequence number or unique ID (internal use only).</summary>
		/// <param name="id">Sequence number or unique ID of the message.</param>
		internal void AddInternal(uint id)
		{
			// This skips validation and sorting, so the ranges stay in insertion order until
			// SortAndOptimize runs.
			_list.Add(new MessageSetRange(id, id));
		}


		/// <summary>Adds a mail message range to the <see cref="ImapMessageIdSet"/>.</summary>
		/// <param name="from">Lower boundary of the message range.</param>
		/// <param name="to">Upper boundary of the message range.</param>
		/// <exception cref="InvalidOperationException">You cannot combine sequence numbers and unique IDs in the same message set.</exception>
		/// <exception cref="ArgumentOutOfRangeException">A mail message range endpoint is out of range. Endpoints must be greater than 0 and less than Int32.MaxValue.</exception>
		/// <exception cref="ArgumentException">The upper bound specified by value is a lower than the lower bound.</exception>
		public void Add(int from, int to)
		{
			if (_identificationMethod == ImapIdentificationMethod.None) {
				_identificationMethod = ImapIdentificationMethod.SequenceNumber;
				_validity = 0;
			} else if (_identificationMethod != ImapIdentificationMethod.SequenceNumber)
				throw new System.InvalidOperationException("Unique IDs and sequence numbers cannot be combined in a single message set.");

			// Unlike from, to may be Int32.MaxValue. AllMessages relies on this, and such a range
			// renders as "n:*".
			if (from <= 0 || from == System.Int32.MaxValue)
				throw new System.ArgumentOutOfRangeException("from", from, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (to <= 0)
				throw new System.ArgumentOutOfRangeException("to", to, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			if (to < from)
				throw new System.ArgumentException("Lower bound is greater that upper bound.", "to");
			_list.Add(new MessageSetRange((uint)from, (uint)to));
			SortAndOptimize();
		}


		/// <summary>Constructs a new instance of the <see cref="ImapMessageIdSet"/> class containing a single message sequence number. (Used internally.)</summary>
		/// <param name="sequenceNumber">Message sequence number.</param>
		/// <returns>New <see cref="ImapMessageIdSet"/> instance. </returns>
		internal static ImapMessageIdSet ConstructMessageSet(int sequenceNumber)
		{
			if (sequenceNumber <= 0 || sequenceNumber == System.Int32.MaxValue)
				throw new System.ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
			ImapMessageIdSet idset = new ImapMessageIdSet(ImapIdentificationMethod.SequenceNumber, 0);
			idset.AddInternal((uint)sequenceNumber);
			return idset;
		}


		/// <summary>Constructs a new instance of the <see cref="ImapMessageIdSet"/> class containing a single unique ID. (Used internally.)</summary>
		/// <param name="uniqueId">Unique ID.</param>
		/// <returns>New <see cref="ImapMessageIdSet"/> instance. </returns>
		internal static ImapMessageIdSet ConstructMessageSet(string uniqueId)
		{
			if (uniqueId == null)
				throw new System.ArgumentNullException("uniqueId");

			uint val, idx;
			if (!ParseUniqueId(uniqueId, out val, out idx))
				throw new System.ArgumentException("Specified unique ID is invalid.", "uniqueId");

			// The set's validity is taken from the unique ID itself.
			ImapMessageIdSet idset = new ImapMessageIdSet(ImapIdentificationMethod.MessageId, val);
			idset.AddInternal(idx);
			return idset;
		}


		/// <summary>Returns an unique ID constructed from a unique ID value and a unique ID validity value.</summary>
		/// <param name="validity">Unique ID validity.</param>
		/// <param name="id">Unique ID.</param>
		/// <returns>Unique ID in a text format.</returns>
		internal static string IntGetUniqueId(uint validity, uint id)
		{
			// The nine bytes are a zero byte, then validity and id each big-endian. Nine bytes
			// encode to exactly 12 Base64 chars with no '=' padding, and the zero byte makes the
			// first char 'A'. All leading 'A's are trimmed because ParseUniqueId pads them back.
			// Example: validity 0 and id 1 encode as "AAAAAAAAAAAB", which is returned as "B".
			byte[] buf = new byte[] {
				0x00,
				(byte)((validity >> 24) & 0xff),
				(byte)((validity >> 16) & 0xff),
				(byte)((validity >> 8) & 0xff),
				(byte)((validity >> 0) & 0xff),
				(byte)((id >> 24) & 0xff),
				(byte)((id >> 16) & 0xff),
				(byte)((id >> 8) & 0xff),
				(byte)((id >> 0) & 0xff)
			};
			return Convert.ToBase64String(buf, 0, buf.Length).TrimStart('A');
		}


		/// <summary>Gets a message ID list in a text format as it will be passed to the server.</summary>
		/// <param name="validity">Unique ID validity.</param>
		/// <returns>Message ID list.</returns>
		internal System.Text.StringBuilder IntGetSequence(uint validity)
		{
			// A set to which nothing was ever added stands for every message, "1:*".
			if (_identificationMethod == ImapIdentificationMethod.None)
				return new StringBuilder(MessageSetRange.All.ToString());
			// A stored validity of 0 skips the folder check, as for sequence-number sets.
			if (_validity > 0 && validity != _validity)
				throw new System.ArgumentException("Specified message set contains messages that do not belong to the current folder.");
			if (_list.Count == 0)
				throw new ImapException("Message set is empty.", MailClientExceptionStatus.OperationFailed);

			StringBuilder seq = new StringBuilder();
			// Ranges are joined with commas in list order, e.g. 1:3 and 7 give "1:3,7". This
			// relies on SortAndOptimize having run.
			for (int i = 0; i < _list.Count; i++) {
				if (i > 0)
					seq.Append(',');
				seq.Append(_list[i]);
			}
			return seq;
		}


		/// <summary>Sorts the message set and optimizes for total space usage by joining consecutive ranges together.</summary>
		internal void SortAndOptimize()
		{
			// Sorting by lower bound lets Combine look only at the next range.
			_list.Sort();
			for (int i = 0; i < _list.Count-1; i++) {
				MessageSetRange cur = (MessageSetRange)_list[i];
				MessageSetRange next = (MessageSetRange)_list[i+1];

				cur = cur.Combine(next);
				// The merged range replaces both entries, and i-- re-checks it against its new
				// neighbour. That way 1, 2, 3, 5 ends as 1:3 and 5 in one pass.
				if (cur != null) {
					_list.RemoveAt(i);
					_list[i] = cur;
					i--;
				}
			}
		}


		/// <summary>Parses an IMAP unique ID in a text format.</summary>
		/// <param name="uniqueId">IMAP unique ID.</param>
		/// <param name="validity">Resulting unique ID validity.</param>
		/// <param name="id">Resulting unique ID.</param>
		/// <returns><c>true</c> if the unique ID is valid and was successfully parsed, <c>false</c> otherwise.</returns>
		internal static bool ParseUniqueId(string uniqueId, out uint validity, out uint id)
		{
			validity = 0;
			id = 0;

			if (uniqueId.Length == 0)
				return false;
			// IntGetUniqueId never produces more than 12 chars.
			if (uniqueId.Length > 12)
				return false;

			try {
				// We pad the UID with 'A', because the encoded value will not be a multiple of three.
				// This does not cause any problems, because the first byte is always 0.
				uniqueId = uniqueId.PadLeft(12, 'A');

				// Padding to 12 chars gives a length that is a multiple of 4. Any non-Base64 char
				// throws FormatException, which is turned into false below.
				byte[] b = Convert.FromBase64String(uniqueId);
				if (b.Length != 9)
					return false;
				// IntGetUniqueId always writes a zero leading byte.
				if (b[0] != 0)
					return false;
				id = ((uint)b[5] << 24) + ((uint)b[6] << 16) + ((uint)b[7] << 8) + (uint)b[8];
				// An id of 0 is rejected, but a validity of 0 is accepted.
				if (id == 0)
					return false;
				validity = ((uint)b[1] << 24) + ((uint)b[2] << 16) + ((uint)b[3] << 8) + (uint)b[4];
				return true;
			} catch (System.FormatException) {
				return false;
			}
		}


		/// <summary>Checks a sequence number for validity.</summary>
		/// <param name="sequenceNumber">Sequence number to check.</param>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="sequenceNumber"/> is out of range. Must be greater than 0 and less than Int32.MaxValue.</exception>
		internal static void CheckMessageSet(int sequenceNumber)
		{
			// The range is the same as in Add(Int32).
			if (sequenceNumber <= 0 || sequenceNumber == System.Int32.MaxValue)
				throw new System.ArgumentOutOfRangeException("sequenceNumber", sequenceNumber, "Specified sequence number is out of range. Must be greater than 0 and less than Int32.MaxValue.");
		}


		/// <summary>Checks a unique ID for validity.</summary>
		/// <param name="uniqueId">Unique ID to check.</param>
		/// <exception cref="ArgumentNullException"><paramref name="uniqueId"/> is a null reference.</exception>
		/// <exception cref="ArgumentException"><paramref name="uniqueId"/> does not specify a valid message in the current folder.</exception>
		internal static void CheckMessageSet(string uniqueId)
		{
			if (uniqueId == null)
				throw new System.ArgumentNullException("uniqueId");

			uint val;
			uint idx;
			// Only the syntax is checked. The validity is not compared against any folder.
			if (!ParseUniqueId(uniqueId, out val, out idx))
				throw new System.ArgumentException("Specified unique ID is invalid.", "uniqueId");
		}


		/// <summary>Returns a message set that represents all messages in the selected folder.</summary>
		/// <remarks>The message set returned by the property does not require optimization and uses very little space.</remarks>
		public static ImapMessageIdSet AllMessages
		{
			get
			{
				ImapMessageIdSet msgset = new ImapMessageIdSet();
				// Going through the public Add sets the method to SequenceNumber. The single range
				// 1..Int32.MaxValue renders as "1:*".
				msgset.Add(1, System.Int32.MaxValue);
				return msgset;
			}
		}


		/// <summary>Gets the number of messages in the message set.</summary>
		/// <remarks>The value of the property is not neccessarily the total number of messages in the set, because the instance might contain unspecified ranges of messages.</remarks>
		/// <seealso cref="AllMessages"/>
		public int Count
		{
			// This counts ranges after merging, not messages. A set holding 1..5 reports 1.
			get { return _list.Count; }
		}


		/// <summary>Gets a value indicating whether the message set contains the <see cref="AllMessages"/> range.</summary>
		internal bool IsAllMessageSet
		{
			get
			{
				if (_list.Count == 0)
					return false;
				// After sorting, a range starting at 1 comes first, so only index 0 needs
				// checking.
				MessageSetRange rg = (MessageSetRange)_list[0];
				return rg.IsAll;
			}
		}


		/// <summary>Gets a value indicating whether the identification method of the message set is other than unique ID based.</summary>
		public bool UseUniqueId
		{
			get
			{
				return _identificationMethod != ImapIdentificationMethod.MessageId;
			}
		}


		/// <summary>Gets the identification method used in the message set.</summary>
		internal ImapIdentificationMethod IdentificationMethod
		{
			// A set that is still empty reports SequenceNumber.
			get { return _identificationMethod == ImapIdentificationMethod.None ? ImapIdentificationMethod.SequenceNumber : _identificationMethod; }
		}


		/// <summary>Message set representing all messages in the selected folder.</summary>
		internal static readonly ImapMessageIdSet InternalAllMessageSet = ImapMessageIdSet.AllMessages;
	}
}
