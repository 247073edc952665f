using System;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace NorraTix.Net.Mail {
    /// <summary>
    ///     The exception is thrown when an IMAP specific error occured in <see cref="ImapClient" />.
    /// </summary>
    [Serializable]
    public class ImapException : Exception {
        private readonly ImapResponse _response;
        private readonly MailClientExceptionStatus _status;

        /// <summary>
        /// Each constructor sets a status; those without one fall back to UnknownError.
        /// </summary>
        internal ImapException () : this ("Unclassifiable IMAP error.", null, MailClientExceptionStatus.UnknownError) {
        }

        internal ImapException (ImapException e)
                : base (e == null ? "" : e.Message, e) {
            // e is dereferenced here, so passing null throws NullReferenceException despite the
            // check in the base call.
            _status = e._status;
            _response = e._response;
        }

        internal ImapException (ImapResponse response)
                : base (response == null
                                ? ""
                                : response.ResponseDescription.Trim (new[] {' ', '.'}) + " (" + response.RawCode + ").") {
            if (response == null) {
                throw new ArgumentNullException ("response");
            }
            _response = response;
            _status = MailClientExceptionStatus.ProtocolError;
        }

        internal ImapException (string message) : this (message, null, MailClientExceptionStatus.UnknownError) {
        }

        internal ImapException (SocketException innerException, MailClientExceptionStatus status)
                : this (ProxySocketException.GetSocketExceptionMessage (innerException), innerException, status) {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="T:ImapException" /> class
        ///     with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        /// <exception cref="T:SerializationException"> The class name is null or
        ///     <see cref="P:Exception.HResult" /> is zero (0). </exception>
        /// <exception cref="T:ArgumentNullException">
        ///     The <paramref
        ///         name="info" />
        ///     parameter is a null reference (<see langword="Nothing" /> in Visual Basic).
        /// </exception>
        protected ImapException (SerializationInfo info, StreamingContext context) : base (info, context) {
            if (info == null) {
                throw new ArgumentNullException ("info");
            }
            // Only the status is restored; the response is not serialized, so it is null after
            // deserialization.
            _status = (MailClientExceptionStatus) info.GetValue ("status", typeof (MailClientExceptionStatus));
        }

        internal ImapException (string message, MailClientExceptionStatus status)
                : this (message, null, status) {
        }


        internal ImapException (string message, Exception innerException)
                : this (message, innerException, MailClientExceptionStatus.UnknownError) {
        }

        internal ImapException (string message, Exception innerException, MailClientExceptionStatus status)
                : base (message, innerException) {
            _status = status;
        }

        /// <summary>
        ///     <para>
        ///         Sets the <see cref="T:SerializationInfo" /> object with the parameter name and additional exception
        ///         information.
        ///     </para>
        /// </summary>
        /// <param name="info">
        ///     The stored <see cref="T:SerializationInfo" /> that holds the serialized object data about the
        ///     exception being thrown.
        /// </param>
        /// <param name="context">The contextual information about the source or destination. </param>
        /// <exception cref="T:System.Security.SecurityException">The caller does not have the required permission. </exception>
        /// <exception cref="T:ArgumentNullException">The <paramref name="info" /> parameter is a null reference (<see langword="Nothing" /> in Visual Basic).</exception>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData (SerializationInfo info, StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException ("info");
            }
            base.GetObjectData (info, context);
            // Key "status" must match the name read in the serialization constructor.
            info.AddValue ("status", _status);
        }

        /// <summary>
        ///     Gets the status of <see cref="ImapClient" /> at the time of the error.  This provides a more specific information
        ///     about the status of the process.
        /// </summary>
        public MailClientExceptionStatus Status {
            get { return _status; }
        }
    }
}
