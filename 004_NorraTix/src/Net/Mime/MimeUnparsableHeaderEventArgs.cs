/*
 * Describes a header that failed to parse: its name, raw text, the parse exception, a severity and
 * a status. Event handlers can set Ignore, or supply a replacement header with SetHeaderValue. The
 * internal Value property then exposes that replacement to the parser.
 */
using System;

using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mime
{
    [Serializable]
    internal class MimeUnparsableHeaderEventArgs : EventArgs
    {
        private readonly MimeException _error;
        private bool _ignore;
        private readonly string _name;
        private readonly string _raw;
        private readonly MimeUnparsableHeaderSeverity _severity;
        private readonly MimeUnparsableHeaderStatus _status;
        private IMailHeader _value;

        internal MimeUnparsableHeaderEventArgs(string name, string raw, MimeException error, MimeUnparsableHeaderSeverity severity, MimeUnparsableHeaderStatus status)
        {
            _name = name;
            _raw = raw;
            _error = error;
            _severity = severity;
            _status = status;
        }

        /// <summary>
        /// Stores a clone of the supplied header, so later changes to the caller's object do not
        /// affect it, and sets Ignore to true. A null value throws ArgumentNullException.
        /// </summary>
        public void SetHeaderValue(IMailHeader value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            _value = value.Clone();
            _ignore = true;
        }

        public MimeException Error
        {
            get
            {
                return _error;
            }
        }

        /// <summary>
        /// SetHeaderValue sets this to true. A handler can also set it directly without giving a
        /// replacement.
        /// </summary>
        public bool Ignore
        {
            get
            {
                return _ignore;
            }
            set
            {
                _ignore = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string Raw
        {
            get
            {
                return _raw;
            }
        }

        public MimeUnparsableHeaderSeverity Severity
        {
            get
            {
                return _severity;
            }
        }

        public MimeUnparsableHeaderStatus Status
        {
            get
            {
                return _status;
            }
        }

        /// <summary>
        /// Remains null unless SetHeaderValue has been called.
        /// </summary>
        internal IMailHeader Value
        {
            get
            {
                return _value;
            }
        }
    }
}
