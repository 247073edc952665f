/*
 * Produces the bytes of a MIME entity on demand. The constructor updates boundaries and flattens
 * the entity into a list of items. Read first takes bytes already waiting in a QStream buffer, and
 * when it needs more it converts the next list item to bytes and appends them to that buffer.
 * Headers go through a folding text writer that holds back spaces and tabs, so that it can choose
 * between writing them and starting a continuation line.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Globalization;

using NorraTix.Net.Mail;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mime
{
    internal class MimeStreamBuilder
    {
        private readonly QStream _buffer;
        private readonly Encoding _defaultEncoding;

        private int _index;

        private readonly ArrayList _list;

        public MimeStreamBuilder(MimeEntity entity, bool top, bool signed, Encoding defaultEncoding)
        {
            // Boundaries are updated before BuildList, so the flattened items carry the current
            // boundary values.
            entity.UpdateBoundaries();

            _list = new ArrayList();
            entity.BuildList(_list, top, signed);

            _buffer = new QStream();
            _defaultEncoding = defaultEncoding;
        }

        /// <summary>
        /// Returns fewer than count bytes only after every list item has been written out and the
        /// buffer is drained.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int sum = 0;
            while (count > 0)
            {
                int bytes = _buffer.Read(buffer, offset, count);
                sum += bytes;
                offset += bytes;
                count -= bytes;
                if (count > 0 && !ReadNext())
                {
                    break;
                }
            }
            return sum;
        }

        /// <summary>
        /// Items are handled by type: null gives a bare CR LF, a string gives the text plus CR LF,
        /// a MailHeader is folded through HeaderWriter, a MimeEntity gives its body plus CR LF, a
        /// byte array is copied as is, and anything else throws MimeException.
        /// </summary>
        private bool ReadNext()
        {
            if (_index >= _list.Count)
            {
                return false;
            }

            object item = _list[_index];
            _index++;

            if (item == null)
            {
                _buffer.Write(CRLF, 0, CRLF.Length);
                return true;
            }

            string str = item as string;
            if (str != null)
            {
                // Strings and header text are encoded with Encoding.Default, not with the
                // _defaultEncoding passed in.
                byte[] bytes = Encoding.Default.GetBytes(str);
                _buffer.Write(bytes, 0, bytes.Length);
                _buffer.Write(CRLF, 0, CRLF.Length);
                return true;
            }

            MailHeader header = item as MailHeader;
            if (header != null)
            {
                // A new writer for each header starts the column count at 0.
                HeaderWriter writer = new HeaderWriter(_buffer, _defaultEncoding);
                header.Encode(writer);
                return true;
            }

            MimeEntity entity = item as MimeEntity;
            if (entity != null)
            {
                entity.WriteBodyTo(_buffer);
                _buffer.Write(CRLF, 0, CRLF.Length);
                return true;
            }

            byte[] bytesx = item as byte[];
            if (bytesx == null)
            {
                throw new MimeException("Unknown message item encountered.", MimeExceptionStatus.UnspecifiedError);
            }
            _buffer.Write(bytesx, 0, bytesx.Length);
            return true;
        }

        private static readonly byte[] CRLF = new byte[] { 13, 10 };

        /// <summary>
        /// Folds header text. A space or tab is not written right away but is kept in _lastSpace
        /// until the next text arrives.
        /// </summary>
        private class HeaderWriter : TextWriter, IHeaderWriter
        {
            private int _column;
            private readonly Encoding _defaultEncoding;

            private readonly Stream _inner;
            private byte _lastSpace;

            /// <summary>
            /// The third byte is a slot that is rewritten before each use: a tab makes CR LF TAB
            /// for a fold, or the pending space or tab is written alone from index 2.
            /// </summary>
            private readonly byte[] CRLF = new byte[] { 13, 10, 0 };

            public HeaderWriter(Stream inner, Encoding defaultEncoding) : base(CultureInfo.InvariantCulture)
            {
                _inner = inner;
                _defaultEncoding = defaultEncoding;
            }

            /// <summary>
            /// Does nothing, so closing this writer leaves the shared QStream open.
            /// </summary>
            public override void Close()
            {
            }

            public override void Write(char c)
            {
                switch (c)
                {
                    case '\t':
                        _lastSpace = 9;
                        break;

                    case '\n':
                        // An explicit newline always becomes CR LF plus a tab, which starts a
                        // continuation line at column 1.
                        CRLF[2] = 9;
                        _inner.Write(CRLF, 0, 3);
                        _column = 1;
                        break;

                    case ' ':
                        // Several spaces or tabs in a row leave only the last one pending.
                        _lastSpace = 32;
                        break;

                    default:
                        // Other characters go through Write(string), so any pending whitespace and
                        // the column count are handled.
                        Write(c.ToString());
                        break;
                }
            }

            public override void Write(string val)
            {
                if (_lastSpace == 0x20 || _lastSpace == 0x09)
                {
                    // For example, at column 70 with a space pending, an 8-character string gives
                    // 78, which is more than 76. A fold is written and the column ends at 9. A
                    // 5-character string instead writes the space and ends at column 76.
                    if (_column + val.Length > MaxLineLength)
                    {
                        CRLF[2] = 9;
                        _inner.Write(CRLF, 0, 3);
                        _column = 1;
                    }
                    else
                    {
                        CRLF[2] = _lastSpace;
                        _inner.Write(CRLF, 2, 1);
                        _column++;
                    }
                    _lastSpace = 0;
                }
                // The column counts characters, not encoded bytes.
                _column += val.Length;
                byte[] bytes = Encoding.Default.GetBytes(val);
                _inner.Write(bytes, 0, bytes.Length);
            }

            public int Column
            {
                get
                {
                    return _column;
                }
            }

            public Encoding DefaultEncoding
            {
                get
                {
                    return _defaultEncoding;
                }
            }

            public override Encoding Encoding
            {
                get
                {
                    return Encoding.Default;
                }
            }

            public int MaxLineLength
            {
                get
                {
                    // 0x4c is 76, the greatest column a string may reach after a pending space
                    // before a fold is written.
                    return 0x4c;
                }
            }
        }
    }
}
