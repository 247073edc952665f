using System;

namespace Quatezo.Net
{
    /// <summary>
    /// The exception thrown when an SSH connection, authentication or session operation fails.
    /// </summary>
    [Serializable]
    public class SshException : Exception
    {
        private readonly SshExceptionStatus _status;

        /// <summary>
        /// Initializes a new instance with a message and a status.
        /// </summary>
        public SshException(string message, SshExceptionStatus status)
            : base(message)
        {
            _status = status;
        }

        /// <summary>
        /// Initializes a new instance with a message, the inner exception and a status.
        /// </summary>
        public SshException(string message, Exception innerException, SshExceptionStatus status)
            : base(message, innerException)
        {
            _status = status;
        }

        /// <summary>
        /// Gets the error category.
        /// </summary>
        public SshExceptionStatus Status
        {
            get { return _status; }
        }
    }
}
