/*
 * Supporting types for the SMTP client. They include a cached set of reflected SmtpClient methods,
 * a connection-state value, and the SMTP exception with its status, server response and rejected
 * recipients. They also include progress event data and the rejected-recipient types.
 * RejectedRecipientList.RejectedRecipient has the SmtpRejectedRecipientEventHandler signature: it
 * marks each event as ignored and records the recipient together with its server response. Its
 * Rejected array has the same element type that an SmtpException can carry.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using NorraTix.Net.Sspi;
using NorraTix.Net.Mime;
using NorraTix.Security.Cryptography;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// Looks up public SmtpClient overloads once, in the static constructor, by exact parameter
    /// types. Type.GetMethod returns null when no public method matches, so any of these fields can
    /// be null.
    /// </summary>
    internal static class SmtpClientMethodList {
        static SmtpClientMethodList() {
            System.Type t = typeof(SmtpClient);
            ConnectBasic = t.GetMethod("Connect", new System.Type[] { typeof(string), typeof(int) });
            ConnectSecure = t.GetMethod("Connect", new System.Type[] { typeof(string), typeof(int), typeof(SecurityMode) });
            Disconnect = typeof(SmtpClient).GetMethod("Disconnect", System.Type.EmptyTypes);
            // KeepAlive is bound to the parameterless Noop method, not to a method of that name.
            KeepAlive = typeof(SmtpClient).GetMethod("Noop", System.Type.EmptyTypes);
            // The three login fields select different Authenticate overloads: Login takes name,
            // password and method; LoginGssApi takes the SSPI method plus three strings; Login1
            // takes the method alone.
            Login = t.GetMethod("Authenticate", new System.Type[] { typeof(string), typeof(string), typeof(MailClientAuthenticationMethod) });
            LoginGssApi = t.GetMethod("Authenticate", new System.Type[] { typeof(NorraTix.Net.Sspi.SspiAuthenticationMethod), typeof(string), typeof(string), typeof(string) });
            Login1 = t.GetMethod("Authenticate", new System.Type[] { typeof(MailClientAuthenticationMethod) });
            ReadResponse = typeof(SmtpClient).GetMethod("ReadResponse", System.Type.EmptyTypes);
            SendCommand = t.GetMethod("SendCommand", new System.Type[] { typeof(string) });
            SendMailMessage = t.GetMethod("Send", new System.Type[] { typeof(MailMessage) });
            SendMailMessageLong = t.GetMethod("Send", new System.Type[] { typeof(MailMessage), typeof(string), typeof(string) });
            SendPath = t.GetMethod("Send", new System.Type[] { typeof(string) });
            SendStream = t.GetMethod("Send", new System.Type[] { typeof(System.IO.Stream) });
        }

        public static readonly System.Reflection.MethodInfo ConnectBasic;
        public static readonly System.Reflection.MethodInfo ConnectSecure;
        public static readonly System.Reflection.MethodInfo Disconnect;
        public static readonly System.Reflection.MethodInfo KeepAlive;
        public static readonly System.Reflection.MethodInfo Login;
        public static readonly System.Reflection.MethodInfo LoginGssApi;
        public static readonly System.Reflection.MethodInfo Login1;
        public static readonly System.Reflection.MethodInfo ReadResponse;
        public static readonly System.Reflection.MethodInfo SendCommand;
        public static readonly System.Reflection.MethodInfo SendMailMessage;
        public static readonly System.Reflection.MethodInfo SendMailMessageLong;
        public static readonly System.Reflection.MethodInfo SendPath;
        public static readonly System.Reflection.MethodInfo SendStream;
    }

    [Serializable]
    internal class SmtpConnectionState {
        private readonly bool _connected;
        private readonly int _errorCode;

        /// <summary>
        /// Shared value for a healthy connection: connected is true and the socket error code is 0.
        /// </summary>
        internal static readonly SmtpConnectionState OK = new SmtpConnectionState(true, 0);

        internal SmtpConnectionState(bool connected, int errorCode) {
            this._connected = connected;
            this._errorCode = errorCode;
        }

        public bool Connection {
            get {
                return this._connected;
            }
        }

        public int SocketErrorCode {
            get {
                return this._errorCode;
            }
        }
    }

    /// <summary>
    /// Exception thrown when an SMTP operation fails.
    /// </summary>
    [Serializable]
    public class SmtpException : System.Exception {
        /// <summary>
        /// This stays null unless the rejected-recipient constructor, the copy constructor or
        /// deserialization sets it. RejectedRecipients never hands it out directly.
        /// </summary>
        private readonly RejectedRecipient[] _rejected;
        private readonly SmtpResponse _response;
        private readonly MailClientExceptionStatus _status;

        internal SmtpException()
            : this("Unclassifiable SMTP error.", null, MailClientExceptionStatus.UnknownError) {
        }

        internal SmtpException(SmtpResponse response)
            : base((response == null) ? "" : (response.Description.Trim(new char[] { ' ', '.' }) + " (" + response.Code + ").")) {
            if (response == null) {
                throw new ArgumentNullException("response");
            }
            this._response = response;
            // Only this constructor produces ProtocolError, because the general constructor maps
            // that status to UnknownError.
            this._status = MailClientExceptionStatus.ProtocolError;
        }

        internal SmtpException(SmtpException e)
            : base(e.Message, e) {
            this._status = e._status;
            this._response = e._response;
            this._rejected = e._rejected;
        }

        internal SmtpException(string message)
            : this(message, null, MailClientExceptionStatus.UnknownError) {
        }

        internal SmtpException(string message, MailClientExceptionStatus status)
            : this(message, null, status) {
        }

        internal SmtpException(string message, MailClientExceptionStatus status, RejectedRecipient[] rejected)
            : this(message, null, status) {
            this._rejected = rejected;
        }

        internal SmtpException(string message, System.Exception innerException)
            : this(message, innerException, MailClientExceptionStatus.UnknownError) {
        }

        internal SmtpException(string message, System.Exception innerException, MailClientExceptionStatus status)
            : base(message, innerException) {
            // ProtocolError is kept for exceptions built from a server response, so passing it
            // here yields UnknownError instead.
            if (status == MailClientExceptionStatus.ProtocolError) {
                this._status = MailClientExceptionStatus.UnknownError;
            } else {
                this._status = status;
            }
        }

        internal SmtpException(System.Net.Sockets.SocketException innerException, MailClientExceptionStatus status)
            : this(ProxySocketException.GetSocketExceptionMessage(innerException), innerException, status) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpException"/> class. 
        /// </summary>
        protected SmtpException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }
            // The keys status, response and rejected must match the ones written by GetObjectData.
            this._status = (MailClientExceptionStatus)info.GetValue("status", typeof(MailClientExceptionStatus));
            this._response = (SmtpResponse)info.GetValue("response", typeof(SmtpResponse));
            this._rejected = (RejectedRecipient[])info.GetValue("rejected", typeof(RejectedRecipient[]));
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }
            // Base data is written first, so the standard exception fields are stored alongside
            // the three values added here.
            base.GetObjectData(info, context);
            info.AddValue("status", this._status);
            info.AddValue("response", this._response);
            info.AddValue("rejected", this._rejected);
        }

        /// <summary>
        /// Gets rejected recipients.
        /// </summary>
        public RejectedRecipient[] RejectedRecipients {
            get {
                // A null or empty list returns a new empty array, so callers never receive null.
                if ((this._rejected == null) || (this._rejected.Length == 0)) {
                    return new RejectedRecipient[0];
                }
                // Array.Clone makes a shallow copy, so callers can reorder or replace entries
                // without changing the stored list.
                return (RejectedRecipient[])this._rejected.Clone();
            }
        }

        /// <summary>
        /// Gets server response.
        /// </summary>
        public SmtpResponse Response {
            get {
                return this._response;
            }
        }

        /// <summary>
        /// Gets exception classification.
        /// </summary>
        public MailClientExceptionStatus Status {
            get {
                return this._status;
            }
        }
    }

    /// <summary>
    /// Arguments passed along with <see cref="SmtpClient.Progress">SmtpClient.Progress</see> event.
    /// </summary>
    [Serializable]
    public class SmtpProgressEventArgs : EventArgs {
        private readonly long _dataLength;
        private readonly int _bytesSinceLastEvent;
        private readonly long _bytesTransferred;
        private readonly MailClientTransferState _state;

        internal SmtpProgressEventArgs(MailClientTransferState state, long dataLength, long bytesTransferred, int bytesSinceLastEvent) {
            this._dataLength = dataLength;
            this._state = state;
            // For state None, both byte counters stay zero whatever values are passed; only the
            // data length and the state are kept.
            if (state != MailClientTransferState.None) {
                this._bytesTransferred = bytesTransferred;
                this._bytesSinceLastEvent = bytesSinceLastEvent;
            }
        }

        /// <summary>
        /// Gets number of bytes handled in last notification event.
        /// </summary>
        public long LastBytesTransferred {
            get {
                return this._bytesSinceLastEvent;
            }
        }
        /// <summary>
        /// Gets total number of bytes handled in current operation.
        /// </summary>
        public long BytesTransferred {
            get {
                return this._bytesTransferred;
            }
        }
        /// <summary>
        /// Gets current operation state.
        /// </summary>
        public MailClientTransferState State {
            get {
                return this._state;
            }
        }

        /// <summary>
        /// Gets total amount of bytes in current operation.
        /// </summary>
        public long DataLength {
            get {
                return this._dataLength;
            }
        }

        /// <summary>
        /// Gets progress encoded as a floating point value (0 to 100).
        /// </summary>
        public float Percentage {
            get {
                // A positive length is required to avoid dividing by zero. For example, 512 of
                // 2048 bytes gives 25, and a transferred count above the length is clamped to 100.
                if (this._dataLength > 0) {
                    float progress = this._bytesTransferred * 100f / this._dataLength;
                    return (progress > 100) ? 100 : progress;
                }
                return 0;
            }
        }
    }

    /// <summary>
    /// Collects rejected recipients in the order they arrive; a recipient rejected twice is kept as
    /// two entries.
    /// </summary>
    internal class RejectedRecipientList {
        private readonly ArrayList _rejected = new ArrayList();


        /// <summary>
        /// Records a failure raised locally; the RejectedRecipient constructor turns the exception
        /// into a synthetic 550 response.
        /// </summary>
        public void Add(string recipient, System.Exception error) {
            this._rejected.Add(new RejectedRecipient(recipient, error));
        }

        /// <summary>
        /// Matches the SmtpRejectedRecipientEventHandler signature, so it can be attached to that
        /// event. It marks the event as ignored and records the recipient together with the
        /// server's response.
        /// </summary>
        public void RejectedRecipient(object sender, SmtpRejectedRecipientEventArgs e) {
            e.Ignore = true;
            this._rejected.Add(new RejectedRecipient(e.RejectedRecipient, e.Response));
        }

        public RejectedRecipient[] Rejected {
            get {
                // ToArray with the element type builds a new typed array on each call.
                return (RejectedRecipient[])this._rejected.ToArray(typeof(RejectedRecipient));
            }
        }
    }

    /// <summary>
    /// Structure describing a rejected recipient. Contains the recipient address and the reject error (exception).
    /// </summary>
    [Serializable]
    public class RejectedRecipient {
        private readonly string _address;

        private readonly System.Exception _problem;
        /// <summary>
        /// Both constructors set _response, but only the exception constructor sets _problem.
        /// </summary>
        private readonly SmtpResponse _response;

        /// <summary>
        /// Used for server rejections: the response is kept as given and no exception is stored.
        /// </summary>
        internal RejectedRecipient(string address, SmtpResponse response) {
            this._address = address;
            this._response = response;
        }

        internal RejectedRecipient(string address, System.Exception error) {
            this._address = address;
            // Builds a response with code 550 and the exception message as its description, so a
            // locally raised failure is stored in the same form as a server rejection.
            this._response = new SmtpResponse(550, error.Message, "550 Error generated by NorraTix Mail.");
            this._problem = error;
        }

        /// <summary>
        /// Gets address of the rejected recipient.
        /// </summary>
        public string Address {
            get {
                return this._address;
            }
        }
    }

    /// <summary>
    /// Event argument with information about the error delivering a message to a recipient.
    /// </summary>
    [Serializable]
    public class SmtpRejectedRecipientEventArgs : System.EventArgs {
        private bool _ignore;
        private readonly string _rejectedRecipient;
        private readonly SmtpResponse _response;

        /// <summary>
        /// The code that raises the event supplies the initial ignore value, and handlers may
        /// change it through Ignore.
        /// </summary>
        internal SmtpRejectedRecipientEventArgs(string recipient, SmtpResponse response, bool ignore) {
            this._rejectedRecipient = recipient;
            this._response = response;
            this._ignore = ignore;
        }

        /// <summary>
        /// Gets or sets flag determining whether to accept failure for the recipient and continue with delivery of the message.
        /// </summary>
        public bool Ignore {
            get {
                return this._ignore;
            }
            set {
                this._ignore = value;
            }
        }

        /// <summary>
        /// Gets rejected recipient.
        /// </summary>
        public string RejectedRecipient {
            get {
                return this._rejectedRecipient;
            }
        }

        /// <summary>
        /// RejectedRecipientList.RejectedRecipient reads this property. Because it is internal,
        /// handlers outside the assembly see only the recipient and Ignore.
        /// </summary>
        internal SmtpResponse Response {
            get {
                return this._response;
            }
        }
    }

    /// <summary>
    /// Defines delegate of event handler for SMTP progress events.
    /// </summary>
    public delegate void SmtpProgressEventHandler(object sender, SmtpProgressEventArgs e);

    /// <summary>
    /// Defines delegate of event handler for rejected recipient events.
    /// </summary>
    public delegate void SmtpRejectedRecipientEventHandler(object sender, SmtpRejectedRecipientEventArgs e);
}
