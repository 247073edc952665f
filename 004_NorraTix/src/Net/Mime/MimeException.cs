/*
 * Carries a MimeExceptionStatus beside the message, so code inside the library can tell kinds of
 * MIME parse or operation failure apart. Both constructors and the Status property are internal.
 */
using System;

namespace NorraTix.Net.Mime {
    /// <summary>
    /// Reports MIME parse and operation errors.
    /// </summary>
    [Serializable]
    public class MimeException : Exception {
        private readonly MimeExceptionStatus _status;

        internal MimeException(string message, MimeExceptionStatus status)
            : base(message) {
            _status = status;
        }

        internal MimeException(string message, MimeExceptionStatus status, Exception innerException)
            : base(message, innerException) {
            _status = status;
        }

        internal MimeExceptionStatus Status {
            get { return _status; }
        }
    }
}
