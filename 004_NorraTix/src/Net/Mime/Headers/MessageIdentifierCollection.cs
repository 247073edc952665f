/*
 * Holds a header's message identifiers, reads them from header text and writes them back separated
 * by single spaces. The reader-based constructor does the parsing. Both the implicit string
 * conversion and the internal Parse go through it. Add(string) instead wraps a single string
 * directly.
 */
using NorraTix.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace NorraTix.Net.Mime.Headers {
	/// <summary>
	/// A collection which represents message-identifier(s).
	/// </summary>
	[Serializable]
	internal sealed class MessageIdentifierCollection : Mail.MailHeaderValueCollection, IEnumerable<MessageIdentifier> {
		public MessageIdentifierCollection()
			: base(typeof(MessageIdentifier)) {
		}

		private MessageIdentifierCollection(MailHeaderParser reader)
			: this() {
			while (true) {
				// The loop ends only when the reader is at Eof after this skip. Each pass adds the
				// one identifier that MessageIdentifier.Parse reads from the current position.
				reader.SkipCFWS(',', ';', '<');
				if (reader.Eof) {
					break;
				}
				var item = (MessageIdentifier)MessageIdentifier.Parse(reader);
				base.Add(item);
			}
		}

		private MessageIdentifierCollection(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// The string becomes exactly one MessageIdentifier and is never split by MailHeaderParser.
		/// The implicit conversion, by contrast, can yield several items.
		/// </summary>
		public int Add(string messageId) {
			if (messageId == null) {
				throw new ArgumentNullException("messageId");
			}
			return base.Add(new MessageIdentifier(messageId));
		}

		public override void Encode(TextWriter writer) {
			if (writer == null) {
				throw new ArgumentNullException("writer");
			}
			// For example, items A and B encode as "A B", and an empty collection writes nothing.
			bool first = true;
			foreach (MessageIdentifier item in this) {
				if (!first) {
					writer.Write(' ');
				}
				first = false;
				item.Encode(writer);
			}
		}

		public static implicit operator MessageIdentifierCollection(string messageIDs) {
			if (messageIDs == null) {
				throw new ArgumentNullException("messageIDs");
			}
			return new MessageIdentifierCollection(new MailHeaderParser(messageIDs));
		}

		internal static IMailHeader Parse(MailHeaderParser reader) {
			return new MessageIdentifierCollection(reader);
		}

		IEnumerator<MessageIdentifier> IEnumerable<MessageIdentifier>.GetEnumerator() {
			return EnumHelper.ToEnumerator<MessageIdentifier>(GetEnumerator());
		}

		public override string ToString() {
			StringBuilder s = new StringBuilder();
			bool first = true;
			foreach (MessageIdentifier item in this) {
				if (!first) {
					s.Append(' ');
				}
				first = false;
				s.Append(item.ToString());
			}
			return s.ToString();
		}

		public new MessageIdentifier this[int index] {
			get { return (MessageIdentifier)base[index]; }
			set {
				// Null is rejected here, so items set through this indexer are never null.
				if (value == null) {
					throw new ArgumentNullException("value");
				}
				base[index] = value;
			}
		}
	}
}
