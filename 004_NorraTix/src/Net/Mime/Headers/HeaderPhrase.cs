using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NorraTix.Net.Mime.Headers {
    /// <summary>
    /// The raw text of one token as it stands in the header.
    /// </summary>
    internal class BaseAtom {
        private readonly string _raw;

        public BaseAtom(string raw) {
            _raw = raw == null ? "" : raw;
        }

        public string Raw {
            get { return _raw; }
        }

        public override string ToString() {
            return _raw;
        }
    }

    /// <summary>
    /// A token, decoded from an RFC 2047 encoded-word when it is one.
    /// </summary>
    internal class AtomMime {
        private readonly string _text;
        private readonly bool _encoded;

        internal AtomMime(string text, bool encoded) {
            _text = text;
            _encoded = encoded;
        }

        /// <summary>
        /// True when the token was an encoded-word.
        /// </summary>
        public bool Encoded {
            get { return _encoded; }
        }

        public static AtomMime Parse(BaseAtom atom) {
            string raw = atom.Raw;
            string decoded = EncodedWord.TryDecode(raw);
            if (decoded != null) {
                return new AtomMime(decoded, true);
            }
            return new AtomMime(raw, false);
        }

        /// <summary>
        /// Returns the index just past the encoded-word that starts at start, or -1.
        /// </summary>
        internal static int FindEncodedWordEnd(string text, int start) {
            Match m = EncodedWord.Pattern.Match(text, start);
            if (m.Success && m.Index == start) {
                return start + m.Length;
            }
            return -1;
        }

        public override string ToString() {
            return _text;
        }
    }

    /// <summary>
    /// A display-name phrase, kept as decoded text. Encode quotes it, or writes RFC 2047
    /// encoded-words when it is not plain ASCII.
    /// </summary>
    [Serializable]
    internal class HeaderPhrase : IMailHeader {
        private readonly StringBuilder _text = new StringBuilder();
        private bool _lastEncoded;

        public HeaderPhrase() {
        }

        public HeaderPhrase(string text) {
            if (text != null) {
                _text.Append(text);
            }
        }

        public int Length {
            get { return _text.Length; }
        }

        /// <summary>
        /// Appends a word. The space is left out between two encoded-words (RFC 2047, 6.2).
        /// </summary>
        public void Add(AtomMime word, bool precededBySpace) {
            if (precededBySpace && _text.Length > 0 && !(word.Encoded && _lastEncoded)) {
                _text.Append(' ');
            }
            _text.Append(word.ToString());
            _lastEncoded = word.Encoded;
        }

        public IMailHeader Clone() {
            return new HeaderPhrase(_text.ToString());
        }

        public void Encode(TextWriter writer) {
            Encode(writer, false);
        }

        /// <summary>
        /// Writes the phrase; when structured, text with specials goes out as a quoted string.
        /// </summary>
        public void Encode(TextWriter writer, bool structured) {
            EncodedWord.Write(writer, _text.ToString(), structured);
        }

        public override string ToString() {
            return _text.ToString();
        }
    }

    /// <summary>
    /// RFC 2047 encoded-words: decoding of tokens and unstructured text, and encoding of text
    /// that is not plain ASCII.
    /// </summary>
    internal static class EncodedWord {
        internal static readonly Regex Pattern = new Regex(@"=\?([^?\s]+)\?([bBqQ])\?([^?\s]*)\?=", RegexOptions.CultureInvariant);
        private const string Specials = "()<>[]:;@\\,.\"";
        private static bool _registered;

        /// <summary>
        /// Returns the encoding of a MIME charset name, or null when the platform has none.
        /// </summary>
        internal static Encoding GetEncoding(string charset) {
            if (!_registered) {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                _registered = true;
            }
            if (string.IsNullOrEmpty(charset)) {
                return null;
            }
            int star = charset.IndexOf('*');
            if (star >= 0) {
                charset = charset.Substring(0, star);
            }
            try {
                return Encoding.GetEncoding(charset.Trim('"', ' '));
            }
            catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// Decodes a whole encoded-word; null when raw is not one or its charset is unknown.
        /// </summary>
        internal static string TryDecode(string raw) {
            Match m = Pattern.Match(raw);
            if (!m.Success || m.Index != 0 || m.Length != raw.Length) {
                return null;
            }
            return Decode(m);
        }

        private static string Decode(Match m) {
            Encoding encoding = GetEncoding(m.Groups[1].Value);
            if (encoding == null) {
                return null;
            }
            string text = m.Groups[3].Value;
            byte[] bytes;
            if (m.Groups[2].Value == "B" || m.Groups[2].Value == "b") {
                try {
                    string t = text.TrimEnd('=');
                    bytes = Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4));
                }
                catch (FormatException) {
                    return null;
                }
            } else {
                MemoryStream ms = new MemoryStream();
                for (int i = 0; i < text.Length; i++) {
                    char c = text[i];
                    if (c == '_') {
                        ms.WriteByte(32);
                    } else if (c == '=' && i + 2 < text.Length
                        && MailHeaderUtil.DecodeHexDigit((byte)text[i + 1]) >= 0 && MailHeaderUtil.DecodeHexDigit((byte)text[i + 2]) >= 0) {
                        ms.WriteByte((byte)(MailHeaderUtil.DecodeHexDigit((byte)text[i + 1]) * 16 + MailHeaderUtil.DecodeHexDigit((byte)text[i + 2])));
                        i += 2;
                    } else {
                        ms.WriteByte((byte)c);
                    }
                }
                bytes = ms.ToArray();
            }
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// Decodes the encoded-words inside unstructured text; whitespace between two adjacent
        /// encoded-words is dropped.
        /// </summary>
        internal static string DecodeText(string raw) {
            if (raw.IndexOf("=?", StringComparison.Ordinal) < 0) {
                return raw;
            }
            StringBuilder sb = new StringBuilder();
            int last = 0;
            bool lastEncoded = false;
            foreach (Match m in Pattern.Matches(raw)) {
                string between = raw.Substring(last, m.Index - last);
                string decoded = Decode(m);
                if (decoded == null) {
                    sb.Append(between).Append(m.Value);
                    lastEncoded = false;
                } else {
                    if (!(lastEncoded && between.Trim().Length == 0)) {
                        sb.Append(between);
                    }
                    sb.Append(decoded);
                    lastEncoded = true;
                }
                last = m.Index + m.Length;
            }
            sb.Append(raw.Substring(last));
            return sb.ToString();
        }

        private static bool IsPlainAscii(string text) {
            foreach (char c in text) {
                if (c >= 127 || c < 32 && c != '\t') {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes text as header words: spaces go out as single characters so the header writer
        /// can fold there.
        /// </summary>
        internal static void Write(TextWriter writer, string text, bool structured) {
            if (text.Length == 0) {
                if (structured) {
                    writer.Write("\"\"");
                }
                return;
            }
            if (IsPlainAscii(text)) {
                if (structured && (text.IndexOfAny(Specials.ToCharArray()) >= 0 || text.Trim() != text || text.IndexOf("  ", StringComparison.Ordinal) >= 0)) {
                    writer.Write("\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                    return;
                }
                string[] words = text.Split(' ');
                for (int i = 0; i < words.Length; i++) {
                    if (i > 0) {
                        writer.Write(' ');
                    }
                    writer.Write(words[i]);
                }
                return;
            }
            IHeaderWriter hw = writer as IHeaderWriter;
            Encoding encoding = hw == null || hw.DefaultEncoding == null ? Encoding.UTF8 : hw.DefaultEncoding;
            // Multi-byte charsets other than UTF-8 cannot be cut into words safely, and a charset
            // that cannot carry the text would lose characters.
            if (!encoding.IsSingleByte && encoding.CodePage != Encoding.UTF8.CodePage || encoding.GetString(encoding.GetBytes(text)) != text) {
                encoding = Encoding.UTF8;
            }
            string prefix = "=?" + encoding.WebName + "?B?";
            // 75 characters per encoded-word (RFC 2047, 2): the base64 text gets what is left.
            int maxBytes = (75 - prefix.Length - 2) / 4 * 3;
            int start = 0;
            bool first = true;
            while (start < text.Length) {
                int len = 1;
                while (start + len < text.Length) {
                    int next = len + (char.IsHighSurrogate(text[start + len]) ? 2 : 1);
                    if (start + next > text.Length || encoding.GetByteCount(text.Substring(start, next)) > maxBytes) {
                        break;
                    }
                    len = next;
                }
                if (char.IsHighSurrogate(text[start + len - 1]) && start + len < text.Length) {
                    len++;
                }
                if (!first) {
                    writer.Write(' ');
                }
                writer.Write(prefix + Convert.ToBase64String(encoding.GetBytes(text.Substring(start, len))) + "?=");
                first = false;
                start += len;
            }
        }
    }
}
