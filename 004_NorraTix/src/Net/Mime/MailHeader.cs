using System;
using System.Collections;
using System.Globalization;
using System.IO;
using NorraTix.Net.Mail;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mime {
    internal delegate IMailHeader MailHeaderValueParser(MailHeaderParser reader);

    /// <summary>
    /// One header field: a name and a value that is parsed when first asked for, by the parser
    /// the name selects.
    /// </summary>
    [Serializable]
    public sealed class MailHeader {
        private static readonly Hashtable Parsers = CreateParsers();

        private readonly string _name;
        private readonly string _raw;
        private IMailHeader _value;

        /// <summary>
        /// Creates a header from its name and its raw (unfolded) value text.
        /// </summary>
        public MailHeader(string name, string rawValue) {
            if (name == null) {
                throw new ArgumentNullException("name");
            }
            if (rawValue == null) {
                throw new ArgumentNullException("rawValue");
            }
            _name = name;
            _raw = rawValue;
        }

        internal MailHeader(string name, IMailHeader value) {
            if (name == null) {
                throw new ArgumentNullException("name");
            }
            if (value == null) {
                throw new ArgumentNullException("value");
            }
            _name = name;
            _value = value;
        }

        private static Hashtable CreateParsers() {
            Hashtable table = new Hashtable(StringComparer.OrdinalIgnoreCase);
            MailHeaderValueParser mailbox = new MailHeaderValueParser(MailAddressCollection.ParseMailbox);
            MailHeaderValueParser address = new MailHeaderValueParser(MailAddressCollection.ParseAddress);
            table["From"] = mailbox;
            foreach (string name in new string[] { "To", "Cc", "Bcc", "Reply-To" }) {
                table[name] = address;
            }
            table["Sender"] = new MailHeaderValueParser(MailAddress.Parse);
            table["Message-ID"] = new MailHeaderValueParser(MessageIdentifier.Parse);
            table["In-Reply-To"] = new MailHeaderValueParser(MessageIdentifierCollection.Parse);
            table["Date"] = new MailHeaderValueParser(MailDateTime.Parse);
            table["Content-Type"] = new MailHeaderValueParser(ContentType.Parse);
            table["Content-Disposition"] = new MailHeaderValueParser(ContentDisposition.Parse);
            return table;
        }

        /// <summary>
        /// Gets the header name as it was given.
        /// </summary>
        public string Name {
            get { return _name; }
        }

        /// <summary>
        /// Gets the parsed value; throws MimeException when the raw text cannot be parsed.
        /// </summary>
        public object Value {
            get {
                if (_value == null) {
                    MailHeaderValueParser parser = (MailHeaderValueParser)Parsers[_name];
                    if (parser == null) {
                        parser = new MailHeaderValueParser(MailHeaderUnstructured.Parse);
                    }
                    _value = parser(new MailHeaderParser(_raw));
                }
                return _value;
            }
        }

        /// <summary>
        /// Gets the value as text: the parsed value, or the raw text when it cannot be parsed.
        /// </summary>
        public string StringValue {
            get {
                try {
                    return Value.ToString();
                }
                catch (MimeException) {
                    return _raw.Trim();
                }
            }
        }

        /// <summary>
        /// Gets the raw value text, or the encoded value when the header was made from a value.
        /// </summary>
        internal string Raw {
            get {
                if (_raw != null && _value == null) {
                    return _raw;
                }
                StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
                _value.Encode(writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// True when the value is a list that holds nothing; such headers are not written.
        /// </summary>
        internal bool IsEmptyList {
            get {
                MailHeaderValueCollection list = _value as MailHeaderValueCollection;
                return list != null && list.Count == 0;
            }
        }

        public MailHeader Clone() {
            if (_value == null) {
                return new MailHeader(_name, _raw);
            }
            return new MailHeader(_name, _value.Clone());
        }

        /// <summary>
        /// Writes the whole header line with its CRLF. A parsed value is encoded again, so changes
        /// made to it are written; a raw value goes out word by word so the writer can fold it.
        /// </summary>
        internal void Encode(TextWriter writer) {
            writer.Write(_name + ":");
            if (_value != null) {
                writer.Write(' ');
                _value.Encode(writer);
            } else {
                foreach (string word in _raw.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
                    writer.Write(' ');
                    writer.Write(word);
                }
            }
            writer.Write("\r\n");
        }

        public override string ToString() {
            return _name + ": " + Raw;
        }
    }

    /// <summary>
    /// An ordered list of headers looked up by name without regard to case.
    /// </summary>
    [Serializable]
    public sealed class MailHeaderCollection : IEnumerable {
        private readonly ArrayList _list = new ArrayList();

        public int Count {
            get { return _list.Count; }
        }

        public MailHeader this[int index] {
            get { return (MailHeader)_list[index]; }
        }

        /// <summary>
        /// Gets the first header of the name, or null; setting replaces it (or adds one), and
        /// setting null removes every header of the name.
        /// </summary>
        public MailHeader this[string name] {
            get {
                int i = IndexOf(name);
                return i < 0 ? null : (MailHeader)_list[i];
            }
            set {
                if (value == null) {
                    Remove(name);
                    return;
                }
                int i = IndexOf(name);
                if (i < 0) {
                    _list.Add(value);
                } else {
                    _list[i] = value;
                }
            }
        }

        public void Add(MailHeader header) {
            if (header == null) {
                throw new ArgumentNullException("header");
            }
            _list.Add(header);
        }

        public void Add(string name, string value) {
            Add(new MailHeader(name, value));
        }

        public void RemoveAt(int index) {
            _list.RemoveAt(index);
        }

        /// <summary>
        /// Removes every header of the name.
        /// </summary>
        public void Remove(string name) {
            for (int i = _list.Count - 1; i >= 0; i--) {
                if (string.Compare(((MailHeader)_list[i]).Name, name, StringComparison.OrdinalIgnoreCase) == 0) {
                    _list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Gets the raw value of the first header of the name, or null.
        /// </summary>
        public string GetRaw(string name) {
            MailHeader header = this[name];
            return header == null ? null : header.Raw;
        }

        public IEnumerator GetEnumerator() {
            return _list.GetEnumerator();
        }

        private int IndexOf(string name) {
            for (int i = 0; i < _list.Count; i++) {
                if (string.Compare(((MailHeader)_list[i]).Name, name, StringComparison.OrdinalIgnoreCase) == 0) {
                    return i;
                }
            }
            return -1;
        }
    }
}
