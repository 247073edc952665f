using NorraTix.Collections;
using NorraTix.Net.Mime;
using NorraTix.Net.Mime.Headers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Represents a collection of Mailbox addresses.
	/// </summary>
	[Serializable]
	public sealed class MailAddressCollection : MailHeaderValueCollection, IEnumerable<MailAddress> {
		/// <summary>
		/// Creates a new object instance.
		/// </summary>
		public MailAddressCollection()
			: base(typeof(MailAddress)) {
		}

		/// <summary>
		/// Creates an instance of MailAddressCollection class by specifying one or multiple addresses.
		/// </summary>
		/// <param name="addresses">A string list of addresses that are delimited by comma(,).</param>
		/// <exception cref="ArgumentNullException">The addresses is a null reference (Nothing in Visual Basic).</exception>
		public MailAddressCollection(string addresses)
			: this() {
			if (addresses == null) {
				throw new ArgumentNullException("addresses");
			}
			Fill(new MailHeaderParser(addresses));
		}

		/// <summary>
		/// Serialization constructor. All state is restored by the base class.
		/// </summary>
		private MailAddressCollection(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Appends a mail address to the set.
		/// </summary>
		/// <param name="address">A mail address.</param>
		/// <returns>Index of the inserted value.</returns>
		/// <exception cref="ArgumentNullException">The address is a null reference (Nothing in Visual Basic).</exception>
		public int Add(MailAddress address) {
			if (address == null) {
				throw new ArgumentNullException("address");
			}
			return base.Add(address);
		}

		/// <summary>
		/// Appends an e-mail address to the set.
		/// </summary>
		/// <param name="address">An e-mail address.</param>
		/// <returns>Index of the inserted value.</returns>
		/// <exception cref="ArgumentNullException">The address is a null reference (Nothing in Visual Basic).</exception>
		public int Add(string address) {
			if (address == null) {
				throw new ArgumentNullException("address");
			}
			return base.Add(new MailAddress(address));
		}

		/// <summary>
		/// Appends a quoted e-mail address to the set.
		/// </summary>
		/// <param name="quotedAddress">A quoted e-mail address.</param>
		/// <returns>Index of the inserted value.</returns>
		/// <exception cref="ArgumentNullException">The address is a null reference (Nothing in Visual Basic).</exception>
		public int AddQuotedAddress(string quotedAddress) {
			if (quotedAddress == null) {
				throw new ArgumentNullException("quotedAddress");
			}
			// The true flag parses the string as a quoted mailbox header field.
			return base.Add(new MailAddress(quotedAddress, true));
		}

		/// <summary>
		/// Copies the elements of the collection to a destination array.
		/// </summary>
		/// <param name="array">The destination array.</param>
		/// <param name="index">The zero-based relative index that at which copying begins.</param>
		public void CopyTo(MailAddress[] array, int index) {
			base.CopyTo(array, index);
		}

		/// <summary>
		/// Encodes mail value string.
		/// </summary>
		/// <param name="writer">A TextWriter to write data to.</param>
		public override void Encode(TextWriter writer) {
			if (writer == null) {
				throw new ArgumentNullException("writer");
			}
			// Entries are joined by ", ", the same separator that ToString uses.
			bool first = true;
			foreach (MailAddress item in this) {
				if (!first) {
					writer.Write(",");
					writer.Write(' ');
				}
				first = false;
				item.Encode(writer);
			}
		}

		/// <summary>
		/// Parses comma-separated entries into this collection. Each MailAddress.Parse call must
		/// advance the reader, or this loop never ends.
		/// </summary>
		private void Fill(MailHeaderParser reader) {
			MailAddress group = null;
			while (true) {
				// Separators ',', ';' and '>' left between entries are skipped before each parse.
				reader.SkipCFWS(',', ';', '>');
				if (reader.Eof) {
					// Groups are held back: only the last one is kept, and it is added only if no
					// ordinary address was found. "Team:;, a@b" gives only a@b, while "Team:;"
					// alone gives the group.
					if (Count == 0 && group != null) {
						Add(group);
					}
					break;
				}
				var item = (MailAddress)MailAddress.Parse(reader);
				if (item.IsGroup) {
					group = item;
				} else if (!item.IsEmpty) {
					Add(item);
				}
			}
		}

		/// <summary>
		/// Creates MailAddressCollection instance out of one mail address.
		/// </summary>
		/// <param name="mailbox">Mail address to add to collection</param>
		/// <returns>Collection that has only one mail address.</returns>
		public static implicit operator MailAddressCollection(MailAddress mailbox) {
			// A null mailbox is rejected rather than producing an empty collection.
			if (mailbox == null) {
				throw new ArgumentNullException("mailbox");
			}
			var collection = new MailAddressCollection();
			collection.Add(mailbox);
			return collection;
		}

		/// <summary>
		/// Creates an instance of MailAddressCollection class by specifying one or multiple addresses.
		/// </summary>
		/// <param name="addresses">A string list of addresses that are delimited by comma(,).</param>
		/// <returns>Collection of all addresses in the string list.</returns>
		/// <exception cref="ArgumentNullException">The addresses is a null reference (Nothing in Visual Basic).</exception>
		public static implicit operator MailAddressCollection(string addresses) {
			if (addresses == null) {
				throw new ArgumentNullException("addresses");
			}
			return new MailAddressCollection(addresses);
		}

		/// <summary>
		/// Address lists and mailbox lists are parsed the same way.
		/// </summary>
		internal static IMailHeader ParseAddress(MailHeaderParser reader) {
			return ParseMailbox(reader);
		}

		internal static IMailHeader ParseMailbox(MailHeaderParser reader) {
			var collection = new MailAddressCollection();
			collection.Fill(reader);
			// An empty list stands for undisclosed recipients, so the result always holds at least
			// one entry. That entry is a group with no display name, because the empty name is not
			// stored.
			if (collection.Count == 0) {
				collection.Add(new MailAddress("Undisclosed recipients:;", ""));
			}
			return collection;
		}

		IEnumerator<MailAddress> IEnumerable<MailAddress>.GetEnumerator() {
			return EnumHelper.ToEnumerator<MailAddress>(GetEnumerator());
		}

		/// <summary>
		/// Returns a System.String object that represents the current System.Object object.
		/// </summary>
		/// <returns>A string that represents the current System.Object object.</returns>
		public override string ToString() {
			StringBuilder s = new StringBuilder();
			bool first = true;
			foreach (MailAddress item in this) {
				if (!first) {
					s.Append(", ");
				}
				first = false;
				s.Append(item.ToString());
			}
			return s.ToString();
		}

		/// <summary>
		/// Gets or sets the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to be get or set.</param>
		/// <returns>The element at the specified index.</returns>
		/// <exception cref="ArgumentNullException">The value is a null reference (Nothing in Visual Basic).</exception>
		public new MailAddress this[int index] {
			get { return (MailAddress)base[index]; }
			set {
				// Like Add, the setter rejects null, so items met by Encode and ToString come from
				// checked inputs.
				if (value == null) {
					throw new ArgumentNullException("value");
				}
				base[index] = value;
			}
		}
	}
}
