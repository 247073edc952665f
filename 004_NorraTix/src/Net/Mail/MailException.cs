using System;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// Reports that a message cannot be changed or used in its present state.
    /// </summary>
    [Serializable]
    public class MailException : Exception {
        private readonly MailExceptionStatus _status;

        public MailException(string message)
            : this(message, MailExceptionStatus.GeneralFailure) {
        }

        public MailException(string message, Exception innerException)
            : base(message, innerException) {
            _status = MailExceptionStatus.GeneralFailure;
        }

        internal MailException(string message, MailExceptionStatus status)
            : base(message) {
            _status = status;
        }

        /// <summary>
        /// Gets the kind of failure.
        /// </summary>
        public MailExceptionStatus Status {
            get { return _status; }
        }
    }
}
