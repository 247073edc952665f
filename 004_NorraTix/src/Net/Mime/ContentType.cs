/*
 * Models Content-Type and Content-Disposition values, which share a parameter collection. Parsing
 * reads the leading value from a MailHeaderParser; HeaderParameterCollection.Parse then consumes
 * the remaining name=value pairs and decodes encoded-words in values. Encoding writes the value
 * back, and HeaderParameterCollection.Encode chooses token, quoted or encoded-word form for each
 * parameter. Cloning gives the copy its own parameter collection. IntParameters exposes the live
 * collection, so changes made through it appear in the next Encode.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mime {
    /// <summary>
    /// Ordered, case-insensitive parameters of a Content-Type or Content-Disposition value; a
    /// missing name reads as null.
    /// </summary>
    [Serializable]
    internal sealed class HeaderParameterCollection : IEnumerable {
        /// <summary>
        /// Keeps insertion order and the spelling each name was first set with; lookups go through
        /// _values, which ignores case.
        /// </summary>
        private readonly ArrayList _names = new ArrayList();
        private readonly Hashtable _values = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public int Count {
            get { return _names.Count; }
        }

        public string this[string name] {
            get { return (string)_values[name]; }
            // Setting null removes the parameter. Setting an existing name in another case
            // replaces only the value and keeps the first spelling and position, so "Name" then
            // "NAME" leaves one entry called "Name".
            set {
                if (value == null) {
                    Remove(name);
                    return;
                }
                if (!_values.ContainsKey(name)) {
                    _names.Add(name);
                }
                _values[name] = value;
            }
        }

        public void Remove(string name) {
            // The indexer keeps at most one entry per name, ignoring case, so the scan stops at
            // the first match; removing an absent name changes nothing.
            for (int i = 0; i < _names.Count; i++) {
                if (string.Compare((string)_names[i], name, StringComparison.OrdinalIgnoreCase) == 0) {
                    _names.RemoveAt(i);
                    break;
                }
            }
            _values.Remove(name);
        }

        /// <summary>
        /// Enumerates the parameter names.
        /// </summary>
        public IEnumerator GetEnumerator() {
            return _names.GetEnumerator();
        }

        /// <summary>
        /// The copy is a separate collection, so adding or removing entries there leaves this one
        /// unchanged.
        /// </summary>
        internal HeaderParameterCollection Clone() {
            HeaderParameterCollection clone = new HeaderParameterCollection();
            foreach (string name in _names) {
                clone[name] = this[name];
            }
            return clone;
        }

        /// <summary>
        /// Reads "; name=value" pairs up to the end.
        /// </summary>
        internal void Parse(MailHeaderParser reader) {
            // Each pass reads one parameter. A piece with no '=', as in "; flag;", is skipped, and
            // a repeated name overwrites the earlier value but keeps its first position.
            while (true) {
                reader.SkipCFWS(';');
                if (reader.Eof) {
                    break;
                }
                int start = reader.Position;
                while (!reader.Eof && reader.Current != '=' && reader.Current != ';') {
                    reader.ReadChar();
                }
                string name = reader.Substring(start, reader.Position - start).Trim();
                if (reader.Eof || reader.Current == ';') {
                    continue;
                }
                reader.ReadChar();
                reader.SkipCFWS();
                string value;
                // A quoted value is read whole, including any ';' inside it; an unquoted value
                // runs to the next ';' and is trimmed.
                if (reader.Current == '"') {
                    value = reader.ReadQuotedString();
                } else {
                    start = reader.Position;
                    while (!reader.Eof && reader.Current != ';') {
                        reader.ReadChar();
                    }
                    value = reader.Substring(start, reader.Position - start).Trim();
                }
                // Encoded-words inside the value are decoded here, so the stored text is plain and
                // Encode re-encodes it when needed.
                this[name] = EncodedWord.DecodeText(value);
            }
        }

        /// <summary>
        /// Writes "; name=value" for each parameter; values that are not tokens are quoted, and
        /// non-ASCII values go out as encoded-words inside the quotes.
        /// </summary>
        internal void Encode(TextWriter writer) {
            foreach (string name in _names) {
                string value = this[name];
                writer.Write(";");
                writer.Write(' ');
                // A token must be non-empty and contain no space, control, non-ASCII or special
                // character; ascii fails only on control or non-ASCII characters, so a tab also
                // forces encoded-words.
                bool token = value.Length > 0;
                bool ascii = true;
                foreach (char c in value) {
                    if (c >= 127 || c < 32) {
                        ascii = false;
                    }
                    if (c <= 32 || c >= 127 || "()<>@,;:\\\"/[]?=".IndexOf(c) >= 0) {
                        token = false;
                    }
                }
                // "report.pdf" is written bare; "my file.pdf" is quoted, with backslashes and
                // quotes escaped; an empty value comes out as name="".
                if (token) {
                    writer.Write(name + "=" + value);
                } else if (ascii) {
                    writer.Write(name + "=\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                } else {
                    StringWriter encoded = new StringWriter(CultureInfo.InvariantCulture);
                    EncodedWord.Write(encoded, value, false);
                    writer.Write(name + "=\"" + encoded.ToString() + "\"");
                }
            }
        }
    }

    /// <summary>
    /// The Content-Type header value: a media type and its parameters.
    /// </summary>
    [Serializable]
    public sealed class ContentType : IMailHeader {
        /// <summary>
        /// Lower case and of the form type/subtype once built, since every construction path sets
        /// it through ReadMediaType.
        /// </summary>
        private string _mediaType;
        private HeaderParameterCollection _parameters = new HeaderParameterCollection();

        /// <summary>
        /// Creates a content type from a media type, which may carry parameters.
        /// </summary>
        public ContentType(string mediaType) {
            if (mediaType == null) {
                throw new ArgumentNullException("mediaType");
            }
            // Parameters may follow in the same string: "Text/HTML; charset=utf-8" gives media
            // type text/html and charset utf-8.
            MailHeaderParser reader = new MailHeaderParser(mediaType);
            _mediaType = ReadMediaType(reader);
            _parameters.Parse(reader);
        }

        /// <summary>
        /// Used by Parse and Clone, which set the fields themselves.
        /// </summary>
        private ContentType() {
        }

        /// <summary>
        /// Gets the media type in lower case, e.g. "text/plain".
        /// </summary>
        public string MediaType {
            get { return _mediaType; }
        }

        internal HeaderParameterCollection IntParameters {
            get { return _parameters; }
        }

        /// <summary>
        /// Gets the charset parameter, or null.
        /// </summary>
        public string CharSet {
            get { return _parameters["charset"]; }
        }

        /// <summary>
        /// Gets the name parameter, or null.
        /// </summary>
        public string Name {
            get { return _parameters["name"]; }
        }

        private static string ReadMediaType(MailHeaderParser reader) {
            reader.SkipCFWS();
            StringBuilder sb = new StringBuilder();
            // The media type ends at ';', a comment, a space or a tab. It is lower-cased and must
            // have a slash that is neither first nor last, so "text", "text/" and "/plain" throw a
            // MimeException.
            while (!reader.Eof && reader.Current != ';' && reader.Current != '(' && reader.Current != ' ' && reader.Current != '\t') {
                sb.Append(reader.ReadChar());
            }
            string media = sb.ToString().ToLowerInvariant();
            int slash = media.IndexOf('/');
            if (slash <= 0 || slash == media.Length - 1) {
                throw new MimeException("Invalid media type: " + media, MimeExceptionStatus.HeaderParserError);
            }
            return media;
        }

        internal static IMailHeader Parse(MailHeaderParser reader) {
            ContentType type = new ContentType();
            type._mediaType = ReadMediaType(reader);
            type._parameters.Parse(reader);
            return type;
        }

        IMailHeader IMailHeader.Clone() {
            ContentType clone = new ContentType();
            clone._mediaType = _mediaType;
            clone._parameters = _parameters.Clone();
            return clone;
        }

        /// <summary>
        /// Writes the media type bare and then each parameter in insertion order.
        /// </summary>
        void IMailHeader.Encode(TextWriter writer) {
            writer.Write(_mediaType);
            _parameters.Encode(writer);
        }

        /// <summary>
        /// Gives the value without the header name, for example text/plain; charset=utf-8.
        /// </summary>
        public override string ToString() {
            StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
            ((IMailHeader)this).Encode(writer);
            return writer.ToString();
        }
    }

    /// <summary>
    /// The Content-Disposition header value: "inline" or "attachment" and its parameters.
    /// </summary>
    [Serializable]
    public sealed class ContentDisposition : IMailHeader {
        private string _disposition;
        private HeaderParameterCollection _parameters = new HeaderParameterCollection();

        /// <summary>
        /// Lower-cases the value as given; unlike ContentType, nothing checks its form.
        /// </summary>
        internal ContentDisposition(string disposition) {
            _disposition = disposition.ToLowerInvariant();
        }

        /// <summary>
        /// Gets the disposition type in lower case.
        /// </summary>
        public string Disposition {
            get { return _disposition; }
        }

        /// <summary>
        /// Gets the filename parameter, or null.
        /// </summary>
        public string FileName {
            get { return _parameters["filename"]; }
        }

        internal HeaderParameterCollection IntParameters {
            get { return _parameters; }
        }

        /// <summary>
        /// The type is read up to ';', a space, a tab or a comment, without validation, so an empty
        /// header yields an empty disposition.
        /// </summary>
        internal static IMailHeader Parse(MailHeaderParser reader) {
            reader.SkipCFWS();
            StringBuilder sb = new StringBuilder();
            while (!reader.Eof && reader.Current != ';' && reader.Current != ' ' && reader.Current != '\t' && reader.Current != '(') {
                sb.Append(reader.ReadChar());
            }
            ContentDisposition value = new ContentDisposition(sb.ToString());
            value._parameters.Parse(reader);
            return value;
        }

        IMailHeader IMailHeader.Clone() {
            // The stored disposition is already lower case, so the constructor leaves it
            // unchanged.
            ContentDisposition clone = new ContentDisposition(_disposition);
            clone._parameters = _parameters.Clone();
            return clone;
        }

        void IMailHeader.Encode(TextWriter writer) {
            writer.Write(_disposition);
            _parameters.Encode(writer);
        }

        public override string ToString() {
            StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
            ((IMailHeader)this).Encode(writer);
            return writer.ToString();
        }
    }
}
