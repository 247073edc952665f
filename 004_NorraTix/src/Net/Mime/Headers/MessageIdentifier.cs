/*
 * Holds two kinds of header value. The first is a Message-ID, stored without its angle brackets
 * and shown with them. It is made fresh from a GUID and the machine name, taken from text, or read
 * from a MailHeaderParser. The second is an unstructured header, kept as decoded text with no line
 * breaks and written back through EncodedWord. Both classes have only readonly fields, and each
 * Clone returns the same instance.
 */
using System;
using System.IO;
using System.Text;

namespace NorraTix.Net.Mime.Headers {
    /// <summary>
    /// A Message-ID value; Id carries the angle brackets.
    /// </summary>
    [Serializable]
    internal sealed class MessageIdentifier : IMailHeader {
        private readonly string _id;

        /// <summary>
        /// Generates a new unique identifier.
        /// </summary>
        public MessageIdentifier() {
            // Format "N" gives 32 hex digits without hyphens, followed by "@" and the machine name
            // in lower case.
            _id = Guid.NewGuid().ToString("N") + "@" + Environment.MachineName.ToLowerInvariant();
        }

        public MessageIdentifier(string id) {
            if (id == null) {
                throw new ArgumentNullException("id");
            }
            // Trimming happens before the brackets are stripped, and every leading '<' and
            // trailing '>' goes. For example, " <<a@b>> " is stored as "a@b", and Id gives
            // "<a@b>".
            _id = id.Trim().TrimStart('<').TrimEnd('>');
        }

        public string Id {
            get { return "<" + _id + ">"; }
        }

        public IMailHeader Clone() {
            return this;
        }

        public void Encode(TextWriter writer) {
            writer.Write(Id);
        }

        /// <summary>
        /// Reads one identifier; it always advances the reader.
        /// </summary>
        internal static IMailHeader Parse(MailHeaderParser reader) {
            // Skips whitespace, comments and any number of '<' characters, so the identifier text
            // starts right after the opening bracket.
            reader.SkipCFWS('<');
            StringBuilder sb = new StringBuilder();
            while (!reader.Eof && reader.Current != '>' && reader.Current != ' ' && reader.Current != '\t'
                && reader.Current != '\r' && reader.Current != '\n' && reader.Current != ',') {
                sb.Append(reader.ReadChar());
            }
            if (!reader.Eof && reader.Current == '>') {
                reader.ReadChar();
            }
            // Example: on ",x" nothing is collected, so the comma is consumed and the result is
            // the empty identifier "<>".
            if (sb.Length == 0 && !reader.Eof) {
                reader.ReadChar();
            }
            return new MessageIdentifier(sb.ToString());
        }

        public static implicit operator MessageIdentifier(string id) {
            return new MessageIdentifier(id);
        }

        public override string ToString() {
            return Id;
        }
    }

    /// <summary>
    /// An unstructured header value (Subject, Comments and any header without a parser), kept as
    /// decoded text.
    /// </summary>
    [Serializable]
    internal sealed class MailHeaderUnstructured : IMailHeader {
        private readonly string _text;

        public MailHeaderUnstructured(string text) {
            if (text == null) {
                throw new ArgumentNullException("text");
            }
            if (text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0) {
                throw new MimeException("Unstructured header value cannot contain line breaks.", MimeExceptionStatus.HeaderParserError);
            }
            _text = text;
        }

        public IMailHeader Clone() {
            return this;
        }

        public void Encode(TextWriter writer) {
            EncodedWord.Write(writer, _text, false);
        }

        internal static IMailHeader Parse(MailHeaderParser reader) {
            string raw = reader.Remaining;
            reader.Position += raw.Length;
            // CR and LF are removed before encoded words are decoded, so a folded value is
            // rejoined into one line. Without this the constructor would throw on the line breaks.
            return new MailHeaderUnstructured(EncodedWord.DecodeText(raw.Replace("\r", "").Replace("\n", "")).Trim());
        }

        public override string ToString() {
            return _text;
        }
    }
}
