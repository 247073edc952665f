using System;
using System.Globalization;
using System.Text;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mime {
    /// <summary>
    /// An RFC 5322 lexer over one header value. It skips comments and folding whitespace (CFWS).
    /// </summary>
    internal class MailHeaderParser {
        private readonly string _text;
        private int _position;
        /// <summary>
        /// True when the value is a quoted mailbox field, whose double quotes stay literal.
        /// </summary>
        internal bool _quoted;

        public MailHeaderParser(string text) : this(text, false) {
        }

        public MailHeaderParser(string text, bool quoted) {
            if (text == null) {
                throw new ArgumentNullException("text");
            }
            _text = text;
            _quoted = quoted;
        }

        public bool Eof {
            get { return _position >= _text.Length; }
        }

        /// <summary>
        /// The character at the position, or '\0' at the end.
        /// </summary>
        public char Current {
            get { return Eof ? '\0' : _text[_position]; }
        }

        public int Position {
            get { return _position; }
            set { _position = value; }
        }

        internal string Remaining {
            get { return Eof ? "" : _text.Substring(_position); }
        }

        internal string Substring(int start, int length) {
            return _text.Substring(start, length);
        }

        public char ReadChar() {
            if (Eof) {
                throw Error("Unexpected end of header value.");
            }
            return _text[_position++];
        }

        public void ReadExpected(char c) {
            if (Current != c || Eof) {
                throw Error(string.Format(CultureInfo.InvariantCulture, "'{0}' expected at position {1}.", c, _position));
            }
            _position++;
        }

        public void SkipUntilExpected(char c) {
            while (!Eof && Current != c) {
                _position++;
            }
            ReadExpected(c);
        }

        public void SkipFWS() {
            while (!Eof && IsWhitespace(Current)) {
                _position++;
            }
        }

        public void SkipCFWS(params char[] alsoSkip) {
            while (!Eof) {
                char c = Current;
                if (IsWhitespace(c)) {
                    _position++;
                } else if (c == '(') {
                    ReadComment();
                } else if (alsoSkip != null && Array.IndexOf(alsoSkip, c) >= 0) {
                    _position++;
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads a comment with its parentheses; comments nest and '\' quotes the next character.
        /// </summary>
        public string ReadComment() {
            int start = _position;
            ReadExpected('(');
            int depth = 1;
            while (depth > 0) {
                char c = ReadChar();
                if (c == '\\') {
                    ReadChar();
                } else if (c == '(') {
                    depth++;
                } else if (c == ')') {
                    depth--;
                }
            }
            return _text.Substring(start, _position - start);
        }

        /// <summary>
        /// Reads atoms joined by dots: atext *("." atext).
        /// </summary>
        public string ReadDotAtom() {
            int start = _position;
            while (!Eof && (IsAtomCharacter(Current) || Current == '.')) {
                _position++;
            }
            return _text.Substring(start, _position - start);
        }

        /// <summary>
        /// Reads a quoted string and returns its content without the quotes and escapes.
        /// </summary>
        public string ReadQuotedString() {
            ReadExpected('"');
            StringBuilder sb = new StringBuilder();
            while (true) {
                char c = ReadChar();
                if (c == '"') {
                    return sb.ToString();
                }
                if (c == '\\') {
                    c = ReadChar();
                } else if (c == '\r' || c == '\n') {
                    continue;
                }
                sb.Append(c);
            }
        }

        /// <summary>
        /// Reads one word of a phrase: a quoted string, an encoded-word, or a run of token
        /// characters.
        /// </summary>
        public AtomMime ReadToken() {
            if (Current == '"' && !_quoted) {
                return new AtomMime(ReadQuotedString(), false);
            }
            int start = _position;
            if (Current == '=' && _position + 1 < _text.Length && _text[_position + 1] == '?') {
                int end = AtomMime.FindEncodedWordEnd(_text, _position);
                if (end > 0) {
                    _position = end;
                    return AtomMime.Parse(new BaseAtom(_text.Substring(start, end - start)));
                }
            }
            while (!Eof && Current != '"' && IsTokenCharacter(Current)) {
                _position++;
            }
            if (_position == start) {
                _position++;
            }
            return AtomMime.Parse(new BaseAtom(_text.Substring(start, _position - start)));
        }

        internal MimeException Error(string message) {
            return new MimeException(message, MimeExceptionStatus.HeaderParserError);
        }

        private static bool IsWhitespace(char c) {
            return c == ' ' || c == '\t' || c == '\r' || c == '\n';
        }

        /// <summary>
        /// RFC 5322 atext: letters, digits and !#$%&amp;'*+-/=?^_`{|}~; other non-ASCII characters
        /// count as atext too.
        /// </summary>
        public static bool IsAtomCharacter(char c) {
            if (c >= 128) {
                return true;
            }
            if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') {
                return true;
            }
            return "!#$%&'*+-/=?^_`{|}~".IndexOf(c) >= 0;
        }

        /// <summary>
        /// Characters that start a phrase word: atext and the double quote of a quoted string.
        /// </summary>
        public static bool IsTokenCharacter(char c) {
            return IsAtomCharacter(c) || c == '"';
        }
    }

    internal static class MailHeaderUtil {
        /// <summary>
        /// Returns the value of a hex digit byte, or -1 if the byte is not one.
        /// </summary>
        public static int DecodeHexDigit(byte b) {
            if (b >= '0' && b <= '9') {
                return b - '0';
            }
            if (b >= 'A' && b <= 'F') {
                return b - 'A' + 10;
            }
            if (b >= 'a' && b <= 'f') {
                return b - 'a' + 10;
            }
            return -1;
        }
    }
}
