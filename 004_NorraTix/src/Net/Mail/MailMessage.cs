using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Permissions;
using NorraTix.Net.Mime;
using NorraTix.Net.Mime.Headers;
using NorraTix.Licensing.Mail;
using NorraTix.Security.Certificates;
using NorraTix.Security.Cryptography;
using NorraTix.Security.Cryptography.Pkcs;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// This class is an instance of a mail message, which represents an e-mail message that 
    /// is sent from sender to one or more recipients.
    /// </summary>
    /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
    /// <seealso cref="T:NorraTix.Net.Mime.MimeEntitySettings"/>
    /// <seealso cref="T:NorraTix.Net.Mime.MimeEntity"/>
    /// <seealso cref="T:NorraTix.Net.Mime.MimeMessage"/>
    /// <seealso cref="P:NorraTix.Net.Mail.MailMessage.AlternateViews"/>
    /// <seealso cref="T:NorraTix.Net.Mail.AlternateView"/>
    /// <seealso cref="P:NorraTix.Net.Mail.MailMessage.LinkedResources"/>
    /// <seealso cref="T:NorraTix.Net.Mail.LinkedResource"/>
    /// <seealso cref="P:NorraTix.Net.Mail.MailMessage.Attachments"/>
    /// <seealso cref="T:NorraTix.Net.Mail.Attachment"/>
    [Serializable]
    public class MailMessage: ISerializable {
        /// <summary>
        /// Specifies the various states that a message can be in.
        /// </summary>
        private enum State {
            /// <summary>
            /// Specifies that the message is plain (unencrypted and unsigned).
            /// </summary>
            [UltimateEntity]
            Plain,
            /// <summary>
            /// Specifies that the message is encrypted but unsigned.
            /// </summary>
            [UltimateEntity]
            Encrypted,
            /// <summary>
            /// Specifies that the message is signed but unencrypted. 
            /// </summary>
            [UltimateEntity]
            Signed,
            /// <summary>
            /// Specifies that the message is encrypted and signed (in that order).
            /// </summary>
            [UltimateEntity]
            EncryptedSigned,
            /// <summary>
            /// Specifies that the message is signed and encrypted (in that order).
            /// </summary>
            [UltimateEntity]
            SignedEncrypted,
            /// <summary>
            /// Specifies that the message is signed, encrypted and signed again (in that order).
            /// </summary>
            [UltimateEntity]
            SignedEncryptedSigned
        }

        #region Fields

        /// <summary>
        /// Handlers are not serialized and do not survive a round trip.
        /// </summary>
        [NonSerialized]
        private MimeUnparsableHeaderEventHandler _unparsableHeader;
        private AttachmentCollection _attachments = null;
        private Encoding _defaultEncoding = null;
        private MimeEntity _enveloped = null;
        private ICertificateSearch _search = null;
        private MimeMessage _headers = null;
        private MimeEntitySettings _options;
        /// <summary>
        /// The outermost signed or enveloped entity, written out as it stands whenever the state is
        /// not Plain. It is null when the held content no longer matches a signature.
        /// </summary>
        private MimeEntity _outer = null;
        /// <summary>
        /// Read by DecryptMessage to tell whether a signature wrapped the envelope.
        /// </summary>
        private State _previousState = State.Plain;
        /// <summary>
        /// Non-null only when a multipart body was loaded without its parts being parsed.
        /// </summary>
        private MimeEntity _raw = null;
        private SubjectInfoCollection _recipients = null;
        private bool _report = false;
        private LinkedResourceCollection _resources = null;
        private MimeEntity _signed = null;
        private SubjectInfoCollection _signers = null;
        private bool _silent = false;
        private State _state = State.Plain;
        private AlternateViewCollection _views = null;
        /// <summary>
        /// Occurs when the mime entity contains invalid unparsable headers.
        /// </summary>
        /// <seealso cref="T:NorraTix.Net.Mime.MimeUnparsableHeaderEventHandler"/>
        /// <seealso cref="T:NorraTix.Net.Mime.MimeUnparsableHeaderEventArgs"/>
        internal event MimeUnparsableHeaderEventHandler UnparsableHeader {
            // Synchronized accessors lock the instance, so concurrent subscribe and unsubscribe
            // calls do not lose handlers while the delegate is being combined.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _unparsableHeader += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _unparsableHeader -= value;
            }
        }
        #endregion


        #region Constructors
        /// <overloads>
        /// <summary>
        /// Initializes a new instance of the <see cref="T:NorraTix.Net.Mail.MailMessage"/> class.
        /// </summary>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        /// </overloads>
        /// <summary>
        /// Initializes a new instance of the MailMessage class.
        /// </summary>
        /// <exception cref="T:System.PlatformNotSupportedException">
        /// Mail components are not supported and the Internet services are not available 
        /// with this platform.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// Ultimate Mail component is not available with this Ultimate edition.
        /// </exception>
        public MailMessage() {
            // The check runs before any field is set, so a failing check leaves no half-built
            // message.
            UltimateLicenseManager.ValidateLicense();
            // By default the cryptographic service provider shows no user interface.
            _silent = true;
            _search = CertificateSearching.Default;
            _recipients = new SubjectInfoCollection();
            _signers = new SubjectInfoCollection();
            _headers = new MimeMessage();
            _attachments = new AttachmentCollection();
            // Attachments refer back to their parent message. Clone sets this again so a clone's
            // attachments point to the clone.
            _attachments.Parent = this;
            _views = new AlternateViewCollection();
            _resources = new LinkedResourceCollection();
            // Every new message gets its own Message-ID and the current local time as Date; Load
            // and Clone replace both.
            _headers.MessageId = new MessageIdentifier();
            _headers.Date = new MailDateTime(DateTime.Now);
        }

        /// <summary>
        /// Initializes a new instance of the MailMessage class from a file.
        /// </summary>
        /// <param name="fileName">The name of a file containing the serialized MailMessage.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// fileName is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// fileName is (Empty) (Empty ("")).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// fileName contains the name of an invalid file.
        /// </exception>
        /// <exception cref="T:System.Security.SecurityException">
        /// The caller does not have the required permissions to access the file.
        /// </exception>
        /// <exception cref="T:System.IO.FileNotFoundException">
        /// The file specified in fileName was not found.
        /// </exception>
        /// <example>
        /// This method can be used to load the message.
        /// <code>
        /// MailMessage message = new MailMessage();
        /// message.Load(@"c:\test\test.eml");
        /// </code>
        /// </example>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        public MailMessage(string fileName): this() {
            // this() runs first, so the file is parsed with zero settings and the silent flag set
            // to true.
            Load(fileName);
        }

        /// <summary>
        /// Initializes a new instance of the MailMessage class from a stream.
        /// </summary>
        /// <param name="stream">The buffer to read from.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// stream is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// The data in stream does not make up a valid MIME message.
        /// </exception>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error has occurred.
        /// </exception>
        /// <example>
        /// This method can be used to load the message.
        /// <code>
        /// MailMessage message1 = new MailMessage();
        /// Stream stream = new FileStream(@"c:\test\test.eml", FileMode.Open, FileAccess.Read, FileShare.None);
        /// message1.Load(stream);
        /// stream.Close();
        /// </code>
        /// </example>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        public MailMessage(Stream stream): this() {
            Load(stream);
        }

        /// <summary>
        /// Initializes a new instance of the MailMessage class from a MimeMessage.
        /// </summary>
        /// <param name="message">The MimeMessage to read data from.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// message is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        internal MailMessage(MimeMessage message): this() {
            if (message == null) {
                throw new ArgumentNullException("message");
            }

            // Initialize runs with the settings left by this(), where _options is zero. The silent
            // flag and search from message take effect only afterwards, for later operations such
            // as decryption.
            Initialize(message);
            _silent = message.CryptographicServiceProviderSilent;
            _search = message.CertificateSearch;
        }

        /// <summary>
        /// Initializes a new instance of the MailMessage class from serialized data.
        /// </summary>
        /// <param name="info">The SerializationInfo to read the data from.</param>
        /// <param name="context">The source (see StreamingContext) for this deserialization.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// info is a null reference (Nothing in Visual Basic)
        /// </exception>
        protected MailMessage(SerializationInfo info, StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }

            _options = (MimeEntitySettings)info.GetValue("options", typeof(MimeEntitySettings));
            _defaultEncoding = (Encoding)info.GetValue("defaultEncoding", typeof(Encoding));
            _report = info.GetBoolean("report");
            _raw = (MimeEntity)info.GetValue("raw", typeof(MimeEntity));
            _headers = (MimeMessage)info.GetValue("headers", typeof(MimeMessage));
            _attachments = (AttachmentCollection)info.GetValue("attachments", typeof(AttachmentCollection));
            _views = (AlternateViewCollection)info.GetValue("views", typeof(AlternateViewCollection));
            _resources = (LinkedResourceCollection)info.GetValue("resources", typeof(LinkedResourceCollection));
            // The search is not part of the serialized data, so a deserialized message always
            // starts with the default search.
            _search = CertificateSearching.Default;
            _state = (State)info.GetValue("state", typeof(State));
            _previousState = (State)info.GetValue("previousState", typeof(State));
            _signed = (MimeEntity)info.GetValue("signed", typeof(MimeEntity));
            // The outermost entity is the signed one when present, otherwise the enveloped one set
            // below, otherwise null for a plain message.
            _outer = _signed;

            if (_state != State.SignedEncrypted && _state != State.SignedEncryptedSigned) {
                _enveloped = (MimeEntity)info.GetValue("enveloped", typeof(MimeEntity));

                if (_outer == null) {
                    _outer = _enveloped;
                }
            }
            else {
                // The enveloped part is nested inside the signed content
                MimeEntity inner = _signed;

                // For these two states GetObjectData did not write the enveloped entity, because
                // it sits inside the signed one. It is found again by walking down through
                // ContentMessage until an entity carrying EncryptedData appears.
                do {
                    inner = inner.ContentMessage;
                }
                while (inner.EncryptedData == null);

                _enveloped = inner;
                _outer = _signed;
            }

            _recipients = (SubjectInfoCollection)info.GetValue("recipients", typeof(SubjectInfoCollection));
            _signers = (SubjectInfoCollection)info.GetValue("signers", typeof(SubjectInfoCollection));
            _silent = info.GetBoolean("silent");
        }
        #endregion


        #region Methods

        /// <summary>
        /// Adds the header parts to the collection.
        /// </summary>
        private void AddAttachments(MimeEntity part) {
            // Only leaf parts become attachments, and nesting is flattened. A mixed part holding
            // an image and an alternative of two texts yields three attachments.
            if (!part.IsMultipart) {
                _attachments.Add(new Attachment(part, _attachments));
                return;
            }

            for (int i = 0; i < part.Entities.Count; i++) {
                AddAttachments(part.Entities[i]);
            }
        }

        /// <summary>
        /// Adds the related parts to the collection.
        /// </summary>
        private void AddRelated(MimeEntity part) {
            MimeEntity body = null;

            // A related part with no children adds nothing.
            if (part.Entities.Count > 0) {
                for (int i = 0; i < part.Entities.Count; i++) {
                    // The body is the part whose media type equals the related part's type
                    // parameter. Without a match the first part is used, which is where GetViews
                    // places it.
                    if (part.Entities[i].ContentType.MediaType == part.ContentType.IntParameters["type"]) {
                        body = part.Entities[i];
                        break;
                    }
                }
                
                if (body == null) {
                    body = part.Entities[0];
                }

                // See if the body is in multiple parts
                if (body.IsMultipart) {
                    // A multipart body other than alternative, or a non-text single body, is not a
                    // layout this class rebuilds. The whole related part is then flattened into
                    // attachments instead.
                    if (body.ContentType.MediaType != "multipart/alternative") {
                        AddAttachments(part);
                        return;
                    }
                    
                    AddViews(body);    
               
                }
                else {
                    if (body.ContentType.MediaType.StartsWith("text/")) {
                        AddViews(body);
                    }
                    else {
                        AddAttachments(part);
                        return;
                    }
                }

                // Every other part becomes a linked resource unless it is explicitly an attachment
                // with no Content-Location. A part with a Content-Location stays a resource
                // because the body can refer to it by that location.
                for (int i = 0; i < part.Entities.Count; i++) {
                    MimeEntity entity = part.Entities[i];

                    if (entity == body) {
                        continue;
                    }

                    ContentDisposition disposition = entity.ContentDisposition;

                    if (disposition != null && disposition.Disposition == "attachment" && entity.Headers["Content-Location"] == null) {
                        Attachment attachment = new Attachment(entity, _attachments);
                        _attachments.Add(attachment);                        
                    }
                    else {
                        LinkedResource resource = new LinkedResource(entity);
                        _resources.Add(resource);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the view parts to the collection.
        /// </summary>
        private void AddViews(MimeEntity part) {
            if (!part.IsMultipart) {
                // A single non-text part reached as a body is kept as an attachment, so the views
                // hold text only.
                if (part.ContentType.MediaType.StartsWith("text/")) {
                    _views.Add(new AlternateView(part));
                }
                else {
                    _attachments.Add(new Attachment(part, _attachments));
                }
                return;
            }

            // For mixed, signed, report and the specific type, the first part is the body and
            // every later part an attachment. For alternative, each part is another view of the
            // same body. Any other multipart type is flattened into attachments.
            switch (part.ContentType.MediaType) {
                case "multipart/mixed":
                case "multipart/signed":
                case "multipart/report":
                case "multipart/specific":
                    if (part.Entities.Count > 0) {
                        AddViews(part.Entities[0]);
                    }

                    for (int i = 1; i < part.Entities.Count; i++) {
                        AddAttachments(part.Entities[i]);
                    }
                    break;
                case "multipart/alternative":
                    for (int i = 0; i < part.Entities.Count; i++) {
                        AddViews(part.Entities[i]);
                    }
                    break;
                case "multipart/related":
                    AddRelated(part);
                    break;
                default:
                    // Unsupported multipart
                    AddAttachments(part);
                    return;
            }
        }

        /// <summary>
        /// Removes non-content headers from the specified source.
        /// </summary>
        /// <param name="src">The source to remove the headers from.</param>
        private static void ClearNonContentHeader(MimeEntity src) {
            for (int i = 0; i < src.Headers.Count; i++) {
                MailHeader header = src.Headers[i];

                if (!header.Name.ToLower(CultureInfo.InvariantCulture).StartsWith("content-")) {
                    // The i-- after RemoveAt keeps the index on the header that moved into this
                    // slot; without it the following header would be skipped. For example, with
                    // [To, Subject, Content-Type] both To and Subject are removed.
                    src.Headers.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Makes a deep copy of the MailMessage class.
        /// </summary>
        /// <returns>
        /// A deep copy of the MailMessage class.
        /// </returns>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        public MailMessage Clone() {
            // The clone starts as a new message, but its generated Message-ID and Date are
            // replaced when the headers are copied below.
            MailMessage clone = new MailMessage();
            clone._options = _options;
            clone._defaultEncoding = _defaultEncoding;
            clone._report = _report;
            clone._raw = _raw == null ? null : _raw.Clone();
            clone._headers = _headers.ToMessage();
            clone._attachments = _attachments.Clone();
            clone._attachments.Parent = clone;
            clone._views = _views.Clone();
            clone._resources = _resources.Clone();
            clone._state = _state;
            clone._previousState = _previousState;
            
            // The enveloped entity is copied only when it is not nested inside the signed entity,
            // the same condition GetObjectData uses.
            if (_state != State.SignedEncrypted && _state != State.SignedEncryptedSigned && _enveloped != null) {
                clone._enveloped = _enveloped.Clone();
            }
            
            if (_signed != null) {
                clone._signed = _signed;
            }

            // When _outer was this message's enveloped entity, the clone points at its own copy;
            // otherwise it uses the same outer entity as this message.
            clone._outer = _outer == _enveloped && clone._enveloped != null ? clone._enveloped : _outer;

            clone._recipients = _recipients;
            clone._signers = _signers;
            clone._silent = _silent;
            clone._search = _search;

            return clone;
        }

        /// <summary>
        /// Copies headers from a mime entity to another.
        /// </summary>
        /// <param name="src">The source to copy the headers from.</param>
        /// <param name="dst">The destination to copy the headers to.</param>
        /// <param name="skipContentHeaders">If true, content headers will be removed from dst.</param>
        private static void CopyHeaders(MimeEntity src, MimeEntity dst, bool skipContentHeaders) {
            // skipContentHeaders is part of the loop condition, so dst is left untouched when
            // content headers are kept.
            for (int i = 0; skipContentHeaders && i < dst.Headers.Count; i++) {
                MailHeader header = dst.Headers[i];

                if (header.Name.ToLower(CultureInfo.InvariantCulture).StartsWith("content-")) {
                    dst.Headers.RemoveAt(i);
                    i--;
                }
            }

            for (int i = 0; i < src.Headers.Count; i++) {
                MailHeader header = src.Headers[i];
                string name = header.Name.ToLower(CultureInfo.InvariantCulture);
                header = header.Clone();

                // Content headers are set by name, so each replaces any existing header of that
                // name. Other headers are added, so repeated headers such as Received keep every
                // occurrence.
                if (name.StartsWith("content-")) {
                    if (!skipContentHeaders) {
                        dst.Headers[name] = header;
                    }
                }
                else {
                    dst.Headers.Add(header);
                }
            }
        }

        /// <summary>
        /// Builds a reply message with the specified settings.
        /// </summary>
        /// <param name="sender">The sender of the reply message.</param>
        /// <param name="transformation">The transformation.</param>
        /// <returns>A new reply message.</returns>
        internal MailMessage BuildReplyMessage(MailAddress sender, MessageReplyBody transformation) {
            return BuildReplyMessage(sender, transformation, false);
        }

        /// <summary>
        /// Builds a reply message with the specified settings.
        /// </summary>
        /// <param name="sender">The sender of the reply message.</param>
        /// <param name="transformation">The transformation.</param>
        /// <param name="replyToAll">If true, reply message is sent to From, To and ReplyTo addresses of the message. 
        /// If false, then reply is only sent to ReplyTo address or if it is not set, to the From address.</param>
        /// <returns>A new reply message.</returns>
        internal MailMessage BuildReplyMessage(MailAddress sender, MessageReplyBody transformation, bool replyToAll) {
            if (sender == null) {
                throw new ArgumentNullException("sender");
            }

            MailMessage result = new MailMessage();

            switch (transformation) {
                case MessageReplyBody.KeepOriginal:
                    // Only the text and HTML bodies are carried over; attachments and linked
                    // resources are not.
                    if (HasBodyText) {
                        result.BodyText = BodyText;
                    }
                    if (HasBodyHtml) {
                        result.BodyHtml = BodyHtml;
                    }
                    break;
                case MessageReplyBody.Attachment:
                    // The whole original message becomes a single attachment of the reply.
                    result.Attachments.Add(new Attachment(this));
                    break;
                case MessageReplyBody.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("transformation");
            }

            // The reply always gets its own Message-ID. InReplyTo links it to this message only
            // when this message has an id.
            result.IntMessageId = new MessageIdentifier();
            
            if (MessageId != null) {
                result.InReplyTo.Add(MessageId);
            }

            result.From = sender;

            MailAddressCollection to = new MailAddressCollection();  
            
            // For reply-all the order is sender, then Reply-To, then To. The first occurrence of
            // an address is the one kept, so this order decides which display name survives.
            if (replyToAll) {
                // Use complete replyMessage-all behavior as Microsoft Outlook

                // First add sender
                to.AddRange(From);
                
                // Then add all reply-to addresses
                to.AddRange(ReplyToAddresses);

                // Finally add all to addresses (cc addresses are added below)
                to.AddRange(To);
            }
            else if (ReplyToAddresses != null && ReplyToAddresses.Count > 0) {
                to.AddRange(ReplyToAddresses);
            }
            else {
                to.AddRange(From);
            }

            MailAddressCollection cc = new MailAddressCollection();
            cc.AddRange(Cc);
            string email = sender.Address.ToLower(CultureInfo.InvariantCulture);

            // Addresses are compared case-insensitively, and the replying sender is dropped
            // because it goes into From. Example with sender s: to = [a, B, s, A] becomes [a, B].
            for (int i = 0; i < to.Count; i++) {
                int count = 0;
                string dest = to[i].Address.ToLower(CultureInfo.InvariantCulture);
                
                // Remove duplicates
                for (int j = 0; j < to.Count; j++) {
                    string add = to[j].Address.ToLower(CultureInfo.InvariantCulture);

                    // Remove sender, the address will be in the From field
                    // This will also keep any display name in the To collection.
                    if (email == add) {
                        to.RemoveAt(j);
                        j--;
                        continue;
                    }

                    if (dest == add) {
                        // Leave the first occurance, remove all others
                        count++;

                        if (count > 1) {
                            to.RemoveAt(j);
                            j--;
                        }
                    }
                }

                // If the destination address appears in the cc collection, we remove it from there.
                // We leave the one in the To collection.
                // In Microsoft Outlook, when you use ReplyMessage-all, the email recipient appears
                // in the to field, if he appeared in the original message in the cc field also.
                for (int j = 0; j < cc.Count; j++) {
                    string add = cc[j].Address.ToLower(CultureInfo.InvariantCulture);

                    // Remove sender, as it will be in the From field
                    if (email == add) {
                        cc.RemoveAt(j);
                        j--;
                        continue;
                    }

                    // Remove recipients that already appears in the To field
                    if (dest == add) {
                        cc.RemoveAt(j);
                        j--;
                    }
                }
            }

            // Cc is filtered in every case but used only for reply-all; a plain reply has no Cc.
            if (replyToAll) {
                result.Cc = cc;
            }

            result.To = to;
            // "Hello" gives "RE: Hello", and a null or empty subject gives "RE:". An existing
            // prefix is not checked, so "Re: x" gives "RE: Re: x".
            result.Subject = ("RE: " + Subject).Trim();

            return result;
        }

        /// <summary>
        /// Decrypts an encrypted message.
        /// </summary>
        internal void DecryptMessage() {
            if (_enveloped == null) {
                throw new MailException("The message is not encrypted.");
            }

            // Each pass decrypts one envelope and reparses its content. ReadTree sets _enveloped
            // again when the decrypted content is itself enveloped, so nested encryption is
            // unwrapped until no envelope remains. _enveloped and _outer are cleared first so
            // ReadTree records the inner entity instead of treating it as a second, nested
            // envelope.
            do {
                // The collections are unlocked before the reparse so they accept the parts
                // ReadTree adds. ReadTree locks them again itself when the content turns out to be
                // signed or enveloped.
                SetReadOnly(false);
                _enveloped.CertificateSearch = _search;
                _enveloped.Decrypt();

                MimeEntity entity = _enveloped.ContentMessage;
                _enveloped = null;
                _outer = null;
                ReadTree(entity);
            }
            while (_enveloped != null);

            // This switch sees the state left by the last ReadTree. When the decrypted content was
            // signed and no signature was known yet, ReadTree has already set Signed, and no case
            // here applies.
            switch (_state) {
                case State.Encrypted:
                case State.EncryptedSigned:
                    // If a signature is still recorded and it did not wrap the envelope, the
                    // message falls back to Signed with that signed entity as outer and stays
                    // locked. Otherwise it becomes Plain and editable.
                    if (_signed != null && _previousState != State.SignedEncrypted) {
                        _previousState = _state;
                        _state = State.Signed;
                        _outer = _signed;
                        SetReadOnly(true);
                    }
                    else {
                        _previousState = _state;
                        _state = State.Plain;
                        _outer = null;
                        SetReadOnly(false);
                    }
                    break;
                // The signature was made over the encrypted form, which no longer exists, so
                // _outer is cleared. While the state stays Signed, ToMimeMessage and
                // EncryptMessage refuse to proceed until RemoveSignature is called.
                case State.SignedEncrypted:
                    _previousState = _state;
                    _state = State.Signed;
                    _outer = null;
                    SetReadOnly(true);
                    break;
            }
        }

        /// <overloads>
        /// <summary>
        /// Encrypts the message to the specified recipient.
        /// </summary>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        /// </overloads>
        /// <summary>
        /// Encrypts the message to the specified recipient.
        /// </summary>
        /// <remarks>
        /// This method requires the certificate to contain a public key of type RSA or DSA.
        /// <para>
        /// After the message has been encrypted, some members will be read-only 
        /// and might throw a MailException. Affected members are: AlternateViews, 
        /// LinkedResources, Attachments, BodyText and BodyHtml.
        /// </para>
        /// </remarks>
        /// <param name="recipients">The recipients that is able to decrypt the message.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// recipients is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Message is already encrypted.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Cannot save or encrypt the message because the signed content has been modified. Remove the signature first.
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// recipients is an empty collection. 
        /// -or- 
        /// One or more recipients are a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.Recipients"/>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.IsEncrypted"/>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.DecryptMessage"/>
        internal void EncryptMessage(params X509Certificate[] recipients) {
            if (recipients == null) {
                throw new ArgumentNullException("recipients");
            }
            EncryptMessage(MessageEncryptionAlgorithm.TripleDes, recipients);
        }

        /// <summary>
        /// Encrypts the message to the specified recipient.
        /// </summary>
        /// <remarks>
        /// This method requires the certificate to contain a public key of type RSA or DSA.
        /// <para>
        /// After the message has been encrypted, some members will be read-only 
        /// and will throw a MailException.
        /// Affected members are: AlternateViews, LinkedResources, Attachments,
        /// BodyText and BodyHtml.
        /// </para>
        /// </remarks>
        /// <param name="encryptionAlgorithm">The encryption algorithm to use when encrypting the message.</param>
        /// <param name="recipients">The recipients that is able to decrypt the message.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// recipients is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// encryptionAlgorithm is not a valid MessageEncryptionAlgorithm value.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Message is already encrypted.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Cannot save or encrypt the message because the signed content has been modified. Remove the signature first.
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// This platform does not support the GOST encryption algorithm.
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// recipients is an empty collection. 
        /// -or- 
        /// One or more recipients are a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Security.PlatformUnsupportedException">
        /// Currently, of all the implemented MailMessage public methods,
        /// only Load(string), Load(Stream) and MailMessage(MimeMessage) can throw
        /// this exception on platforms where the System.Security.Cryptography.Pkcs
        /// namespace has not been implemented or whenever GOST encryption
        /// algorithm is not available.
        /// </exception>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.Recipients"/>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.IsEncrypted"/>
        /// <seealso cref="P:NorraTix.Net.Mail.MailMessage.EncryptionAlgorithm"/>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.DecryptMessage"/>
        /// <seealso cref="T:NorraTix.Net.Mail.MessageEncryptionAlgorithm"/>
        internal void EncryptMessage(MessageEncryptionAlgorithm encryptionAlgorithm, params X509Certificate[] recipients) {
            string oid;

            // Each algorithm maps to the OID string passed to EnvelopContent, and the
            // EncryptionAlgorithm getter maps the same strings back, so both lists must change
            // together. The algorithm is checked before the recipients, so a bad algorithm
            // combined with null recipients reports the algorithm.
            switch (encryptionAlgorithm) {
                case MessageEncryptionAlgorithm.TripleDes:
                    oid = "1.2.840.113549.3.7";
                    break;
                case MessageEncryptionAlgorithm.Des:
                    oid = "1.3.14.3.2.7";
                    break;
                case MessageEncryptionAlgorithm.Rc2:
                    oid = "1.2.840.113549.3.2";
                    break;
                case MessageEncryptionAlgorithm.Gost2814789:
                    oid = "1.2.643.2.2.21";
                    break;
                default:
                    throw new ArgumentException("Invalid encryption algorithm.", "encryptionAlgorithm");
            }

            if (recipients == null) {
                throw new ArgumentNullException("recipients");
            }

            if (recipients.Length == 0) {
                throw new ArgumentException("One or more recipients have to be specified to be able to encrypt the message.", "recipients");
            }

            // One null certificate rejects the whole call, before any state has changed.
            if (Array.IndexOf(recipients, null, 0, recipients.Length) >= 0) {
                throw new ArgumentException("Null item is present in the collection.", "recipients");
            }

            // Checking both the field and the state rejects a second encryption whether the
            // envelope was created here or found on load.
            if (_enveloped != null || IsEncrypted) {
                throw new MailException("The message has already been encrypted.");
            }

            // A message whose signature no longer has an outer entity, for example after
            // decrypting a message signed over its envelope, cannot be encrypted until the
            // signature is removed.
            if (_signed != null && _outer == null) {
                throw new MailException("Cannot save or encrypt the message because the signed content has been modified. Remove the signature first.");
            }

            _enveloped = new MimeEntity();
            _enveloped.CryptographicServiceProviderSilent = _silent;
            _enveloped.CertificateSearch = _search;

            // When the message is unsigned, the current content is built into one entity,
            // encrypted, and the collections are locked. When it is signed, the existing signed
            // entity becomes the envelope's content, so the signature is kept inside the
            // encryption. In that case the collections are already locked from signing.
            if (_signed == null) {
                MimeEntity part = ToMimeEntity(typeof(MimeEntity), true);
                _enveloped.EnvelopContent(part, oid, recipients);
                _enveloped.Encrypt();
                SetReadOnly(true);
                _previousState = _state;
                _state = State.Encrypted;
            }
            else {
                _enveloped.EnvelopContent(_signed, oid, recipients);
                _enveloped.Encrypt();
                _previousState = _state;
                _state = State.EncryptedSigned;
            }

            // From here on the envelope holds the only copy of the content. The signed entity is
            // inside it, and the collections are emptied so nothing can be edited or saved outside
            // the encryption.
            _signed = null;
            _outer = _enveloped;
            // Recipients are taken from the envelope's RecipientInfos, and signers are reset
            // because no signature is visible from outside.
            _recipients = new SubjectInfoCollection(_enveloped.EncryptedData.RecipientInfos);
            _signers = new SubjectInfoCollection();
            _attachments.Items.Clear();
            _views.Items.Clear();
            _resources.Items.Clear();
        }

        /// <summary>
        /// Finds the first alternate view with the specified media type.
        /// </summary>
        /// <param name="mediaType">The media type to search for.</param>
        /// <returns>Null if no views found, otherwise the alternate view.</returns>
        private AlternateView FindView(string mediaType) {
            for (int i = 0; i < _views.Count; i++) {
                // Only the first view with an exactly matching media type is found, so a second
                // HTML view is never seen by BodyHtml.
                if (_views[i].ContentType.MediaType == mediaType) {
                    return _views[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Populates a SerializationInfo with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The SerializationInfo to populate with data.</param>
        /// <param name="context">The destination (see StreamingContext) for this serialization.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// info is a null reference (Nothing in Visual Basic)
        /// </exception>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) {
            if(info==null){
                throw new ArgumentNullException("info");
            }

            // Every key written here is read back by name in the serialization constructor, so
            // renaming one on either side breaks reading stored messages. The certificate search
            // and the UnparsableHeader handlers are not written, so a deserialized message has the
            // default search and no handlers.
            info.AddValue("options", _options);
            info.AddValue("defaultEncoding", _defaultEncoding);
            info.AddValue("report", _report);
            info.AddValue("raw", _raw);
            info.AddValue("headers", _headers);
            info.AddValue("attachments", _attachments);
            info.AddValue("views", _views);
            info.AddValue("resources", _resources);
            info.AddValue("state", _state);
            info.AddValue("previousState", _previousState);

            // The enveloped entity is written only when it is not nested inside the signed entity.
            // The deserializing constructor rebuilds it by walking the signed content, so the two
            // state conditions must stay identical.
            if (_state != State.SignedEncrypted && _state != State.SignedEncryptedSigned) {
                info.AddValue("enveloped", _enveloped);
            }

            info.AddValue("signed", _signed);
            info.AddValue("recipients", _recipients);
            info.AddValue("signers", _signers);
            info.AddValue("silent", _silent);
        }

        /// <summary>
        /// Gets the text views.
        /// </summary>
        private MimeEntity GetTextViews(Type type, bool root, bool smime) {
            // With no views, an empty entity of the requested type is returned, so callers always
            // get an entity to add or return.
            if (_views.Count == 0) {
                return (MimeEntity)Activator.CreateInstance(type);
            }

            // A single view is returned as it is when signing or encrypting, when nested under
            // another multipart, or when it is plain text. Only a lone non-plain view at the top
            // of a plain message gets wrapped: an HTML-only message saves as multipart/alternative
            // with one part.
            if (_views.Count == 1 && (smime || (!root || _views[0].ContentType.MediaType == "text/plain"))) {
                return GetView(_views[0], type);
            }

            MimeEntity result = (MimeEntity)Activator.CreateInstance(type);
            result.Preamble = "";
            result.ContentType = new ContentType("multipart/alternative");

            for (int i = 0; i < _views.Count; i++) {
                result.Entities.Add(GetView(_views[i], typeof(MimeEntity)));
            }

            return result;
        }

        /// <summary>
        /// Gets the view.
        /// </summary>
        private static MimeEntity GetView(AlternateView view, Type type) {
            // A MimeMessage is needed when the view becomes the root of the saved message;
            // otherwise a MimeEntity is returned.
            if (type == typeof(MimeMessage)) {
                return view.Entity.ToMessage();
            }
            return view.Entity.Clone();
        }

        /// <summary>
        /// Gets the views.
        /// </summary>
        private MimeEntity GetViews(Type type, bool root, bool smime) {
            if (_resources.Count == 0) {
                return GetTextViews(type, root, smime);
            }

            // Passing root false means a single HTML view inside multipart/related is used
            // directly, without an alternative wrapper.
            MimeEntity body = GetTextViews(typeof(MimeEntity), false, smime);
            MimeEntity result = (MimeEntity)Activator.CreateInstance(type);
            result.ContentType = new ContentType("multipart/related");
            // The type parameter names the body's media type, and AddRelated matches on it when
            // loading, so the body is found again. For example, a multipart/alternative body plus
            // two images gives type=multipart/alternative, with the body first of three parts.
            result.ContentType.IntParameters["type"] = body.ContentType.MediaType;
            result.Entities.Add(body);

            for (int i = 0; i < _resources.Count; i++) {
                result.Entities.Add(_resources[i].Entity.Clone());
            }

            return result;
        }

        /// <summary>
        /// Initializes all fields this message uses.
        /// </summary>
        /// <param name="message">The message to read content from.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// message is a null reference (Nothing in Visual Basic).
        /// </exception>
        private void Initialize(MimeMessage message) {
            // Every collection and the header store are replaced, so loading into an existing
            // message discards its previous content, including the Message-ID and Date set by the
            // constructor.
            _headers = new MimeMessage();
            _attachments = new AttachmentCollection();
            _attachments.Parent = this;
            _views = new AlternateViewCollection();
            _resources = new LinkedResourceCollection();
            // Remembered so ToMimeEntity can rebuild a multipart/report on save.
            _report = message.ContentType.MediaType == "multipart/report";
            // Content-* headers are skipped because they describe the loaded body layout, which is
            // produced again from the collections on save.
            CopyHeaders(message, _headers, true);
            _headers.Preamble = message.Preamble;
            _headers.Epilogue = message.Epilogue;
            _headers.EnvelopeId = message.EnvelopeId;
            // The state is reset before ReadTree, so the states ReadTree sets depend on the loaded
            // tree.
            _state = State.Plain;
            ReadTree(message);

            try {
                // TNEF processing runs only when the body was parsed. With DoNotParseMimeTree or
                // OnlyParseHeaders there are no parts to inspect.
                if ((_options & (MimeEntitySettings.DoNotParseMimeTree | MimeEntitySettings.OnlyParseHeaders)) == 0) {
                    TransportNeutralEncapsulationFormatProcessor.Process(this, false);
                }
            }
            catch (Exception e) {
                // Any failure in TNEF processing aborts loading as a MailException. With
                // IgnoreInvalidTnefMessages set, the message keeps what ReadTree read.
                if ((_options & MimeEntitySettings.IgnoreInvalidTnefMessages) == 0) {
                    throw new MailException("Invalid TNEF message.", e);
                }
            }
        }

        /// <overloads>
        /// <summary>
        /// Loads a message from a specified location.
        /// </summary>
        /// <remarks>
        /// This method loads a message from a specified location.
        /// </remarks>
        /// </overloads>
        /// <summary>
        /// Loads a message from a byte array.
        /// </summary>
        /// <param name="data">The byte array to read from.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// data is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// data does not contain a valid MIME message.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mime.MimeEntity"/>
        public void Load(byte[] data) {
            // A read-only stream over the caller's array; a null array throws
            // ArgumentNullException from the MemoryStream constructor.
            MemoryStream output = new MemoryStream(data, false);
            Load(output);
        }

        /// <summary>
        /// Loads a message from a stream.
        /// </summary>
        /// <param name="input">The stream to read from.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// stream is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// The input does not contain a valid MIME message.
        /// </exception>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurred.
        /// </exception>
        public void Load(Stream input) {
            MimeMessage message = new MimeMessage();
            // Settings, encoding, handlers, silent flag and search are set before message.Load so
            // they apply during parsing. Only handlers subscribed at this moment are attached;
            // later subscribers do not reach this parse.
            message.Settings = _options;
            message.DefaultEncoding = _defaultEncoding;
            message.UnparsableHeader += _unparsableHeader;
            message.CryptographicServiceProviderSilent = _silent;
            message.CertificateSearch = _search;
            message.Load(input);
            Initialize(message);
        }

        /// <summary>
        /// Loads a message from a file.
        /// </summary>
        /// <param name="fileName">The file to read from.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// fileName is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// fileName is (Empty) (Empty ("")).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// fileName contains the name of an invalid file.
        /// </exception>
        /// <exception cref="T:System.Security.SecurityException">
        /// The caller does not have the required permissions to access the file.
        /// </exception>
        /// <exception cref="T:System.IO.FileNotFoundException">
        /// The file specified in fileName was not found.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mime.MimeException">
        /// The message was not in a valid MIME format.
        /// </exception>
        public void Load(string fileName) {
            MimeMessage message = new MimeMessage();
            message.Settings = _options;
            message.DefaultEncoding = _defaultEncoding;
            message.UnparsableHeader += _unparsableHeader;
            message.CryptographicServiceProviderSilent = _silent;
            message.CertificateSearch = _search;
            message.Load(fileName);
            Initialize(message);
        }

        /// <summary>
        /// Reads the MimeTree from a MimeEntity.
        /// </summary>
        private void ReadTree(MimeEntity entity) {
            switch (entity.MimeEntityType) {
                case MimeEntityType.Signed:
                    if (_outer == null) {
                        _outer = entity;
                    }
                    if (_signed == null) {
                        _signed = entity;
                        _signers = new SubjectInfoCollection(_signed.SignedData.SignerInfos);
                        _state = State.Signed;
                    }
                    ReadTree(entity.ContentMessage);
                    return;
                case MimeEntityType.Enveloped:
                    if (_outer == null) {
                        _outer = entity;
                    }
                    // Only the first envelope on the path is recorded. A further enveloped entity
                    // falls through to the content handling below like any other part.
                    if (_enveloped == null) {
                        SetReadOnly(true);
                        _enveloped = entity;
                        _recipients = new SubjectInfoCollection(_enveloped.EncryptedData.RecipientInfos);
                        // A signed entity met earlier on the path means the envelope lies inside
                        // the signature, hence SignedEncrypted. Recursion stops here because the
                        // enveloped content cannot be read before DecryptMessage.
                        _state = _state == State.Signed ? State.SignedEncrypted : State.Encrypted;
                        return;
                    }
                    // It is illegal to nest other than signed messages. The enveloped content must be plain.
                    break;
            }

            if (entity.IsMultipart) {
                AddViews(entity);
            }
            else {
                ContentDisposition disposition = entity.ContentDisposition;
                string dispo = disposition == null ? null : disposition.Disposition;
                string media = entity.ContentType.MediaType;

                // A multipart media type on an entity that is not multipart means its parts were
                // not parsed under the load settings. The content is kept whole in _raw, and all
                // three collections are locked because edits to them could not be written back.
                // The body setters throw for the same reason.
                if (media.StartsWith("multipart/")) {
                    _raw = entity.Clone();
                    // Only the Content-* headers stay on the copy. The message headers live in
                    // _headers and are added again on save.
                    ClearNonContentHeader(_raw);
                    _views.ReadOnly = true;
                    _resources.ReadOnly = true;
                    _attachments.ReadOnly = true;
                }
                else {
                    // Text with no disposition or an inline one becomes a body view. Text marked
                    // otherwise, and every non-text leaf, becomes an attachment.
                    if (media.StartsWith("text/") && (dispo == null || dispo == "inline")) {
                        // Uuencoded blocks found in the text come back as separate entities and
                        // become attachments alongside the text view.
                        MimeEntity[] uuEntities = ProcessUu.Decode(entity);
                        _views.Add(new AlternateView(entity));

                        for (int i = 0; i < uuEntities.Length; i++) {
                            _attachments.Add(new Attachment(uuEntities[i], _attachments));
                        }
                    }
                    else {
                        _attachments.Add(new Attachment(entity, _attachments));
                    }
                }
            }

            // A signed message stays read-only after its content is read, since any edit would no
            // longer match the signature.
            if (_signed != null) {
                SetReadOnly(true);
            }
        }

        /// <summary>
        /// Removes the signature from the message.
        /// </summary>
        /// <example>
        /// This example removes the signature as long as it doesn't break 
        /// the modification detecion algorithm.
        /// <code>
        /// MailMessage message = new MailMessage(@"c:\test\signed.eml");
        ///
        /// if (message.IsSigned &amp;&amp; message.ValidateSignatures().ModificationDetected == false) {
        ///  message.RemoveSignature();
        /// }
        /// </code>
        /// </example>
        public void RemoveSignature() {
            if (_signed == null) {
                throw new MailException("The message is not signed.");
            }

            // The previous state is kept for DecryptMessage, which checks it to see whether the
            // signature wrapped the envelope.
            _previousState = _state;

            // When an envelope remains, it becomes the outermost entity again and the collections
            // stay locked. Without one, the message is plain and editable again.
            if (_enveloped != null) {
                _outer = _enveloped;
                _state = State.Encrypted;
            }
            else {
                _outer = null;
                _state = State.Plain;
                SetReadOnly(false);
            }

            _signed = null;
            _signers = new SubjectInfoCollection();
        }

        /// <overloads>
        /// <summary>
        /// Saves the MIME encoded message to the specified stream or file.
        /// </summary>
        /// <remarks>
        /// This method saves the MIME encoded message to the specified stream or file.
        /// </remarks>
        /// </overloads>
        /// <summary>
        /// Saves the MIME encoded message to the specified stream.
        /// </summary>
        /// <param name="output">The stream to save the MIME encoded message to.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// output is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error has occurred.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Message is signed but the content has been modified. Remove signature first.
        /// </exception>
        public void Save(Stream output) {
            MimeEntity toSave = ToMimeMessage();
            toSave.Settings = _options;
            toSave.DefaultEncoding = _defaultEncoding;
            toSave.Save(output);
        }

        /// <summary>
        /// Saves the MIME encoded message to the specified file.
        /// </summary>
        /// <param name="fileName">The file to save the MIME encoded message to.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// fileName is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// fileName is (Empty) (Empty ("")). 
        /// -or- 
        /// fileName contains the name of an invalid file.
        /// </exception>
        /// <exception cref="T:System.Security.SecurityException">
        /// The current process does not have write permission for the specified file.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Message is signed but the content has been modified.
        /// Remove signature first.
        /// </exception>
        public void Save(string fileName) {
            MimeEntity toSave = ToMimeMessage();
            toSave.Settings = _options;
            toSave.DefaultEncoding = _defaultEncoding;
            toSave.Save(fileName);
        }

        /// <summary>
        /// Sets the read-only flag to all collections depending on the value of readOnly.
        /// </summary>
        private void SetReadOnly(bool readOnly) {
            _attachments.ReadOnly = readOnly;
            _views.ReadOnly = readOnly;
            _resources.ReadOnly = readOnly;
        }

        /// <overloads>
        /// <summary>
        /// Signs the message using one or more certificates.
        /// </summary>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        /// </overloads>
        /// <summary>
        /// Signs the message using one or more certificates.
        /// </summary>
        /// <remarks>
        /// This method requires the certificate to contain a private key of type RSA or DSA.
        /// <para>
        /// After the message has been signed, some members will become
        /// read-only and throw a MailException. No member can be changed after 
        /// the message has been signed and attempts to modify the content will 
        /// result in the modification detection algorithm throw a 
        /// MailException, meaning that the signature must be removed
        /// before trying to save the message or read the body text
        /// or body HTML, etc. Affected members are: Bcc, Cc, Attachments, 
        /// BodyHtml, BodyText, From, Headers, LinkedResources, Priority,
        /// ReplyToAddresses, Sender, MessageId, Subject, Date, EnvelopeId,
        /// and To.
        /// </para>
        /// </remarks>
        /// <example>
        /// This example signs a message using one or more signers, and saves the
        /// message afterwards.
        /// <code>
        /// MailMessage message = new MailMessage();
        /// message.To.Add("subscriber@mail.example");
        /// message.BodyText = "Plain text message..";
        /// message.SignMessage(CertificateUtility.FindCertificates("publisher@mail.example")[0]);
        /// message.Save(@"c:\test\signed.eml");
        /// </code>
        /// </example>
        /// <param name="signers">The signers of the message.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// signers is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Message is already signed.
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// signers is an empty collection. 
        /// -or- 
        /// One or more signers are a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.Signers"/>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.IsSigned"/>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.RemoveSignature"/>
        internal void SignMessage(params X509Certificate[] signers) {
            if (signers == null) {
                throw new ArgumentNullException("signers");
            }
            SignMessage(HashAlgorithmType.Sha1Hash, signers);
        }

        /// <summary>
        /// Signs the message using one or more certificates.
        /// </summary>
        /// <remarks>
        /// This method requires the certificate to contain a private key of type RSA or DSA.
        /// <para>
        /// After the message has been signed, some members will become
        /// read-only and throw a MailException. No member can be changed after 
        /// the message has been signed and attempts to modify the content will 
        /// result in the modification detection algorithm throw a 
        /// MailException, meaning that the signature must be removed
        /// before trying to save the message or read the body text
        /// or body HTML, etc. Affected members are: Bcc, Cc, Attachments, 
        /// BodyHtml, BodyText, From, Headers, LinkedResources, Priority,
        /// ReplyToAddresses, Sender, MessageId, Subject, Date, EnvelopeId,
        /// and To.
        /// </para>
        /// </remarks>
        /// <param name="algorithm">The hash algorithm to use when signing the message.</param>
        /// <param name="signers">The signers of the message.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// signers is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Message is already signed.
        /// </exception>
        /// <exception cref="T:System.PlatformNotSupportedException">
        /// This platform does not support the specified hash algorithm.
        /// </exception>
        /// <exception cref="T:System.ArgumentException">
        /// signers is an empty collection. 
        /// -or- 
        /// One or more signers are a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Security.PlatformUnsupportedException">
        /// Currently, of all the implemented MailMessage public methods,
        /// only Load(string), Load(Stream) and MailMessage(MimeMessage) 
        /// can throw this exception on platforms where the 
        /// System.Security.Cryptography.Pkcs namespace has not been implemented.
        /// </exception>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.Signers"/>
        /// <seealso cref="E:NorraTix.Net.Mail.MailMessage.IsSigned"/>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.RemoveSignature"/>
        internal void SignMessage(HashAlgorithmType algorithm, params X509Certificate[] signers) {
            
            if (signers == null) {
                throw new ArgumentNullException("signers");
            }

            if (signers.Length == 0) {
                throw new ArgumentException("One or more signers have to be specified to be able to sign the message.", "signers");
            }

            if (Array.IndexOf(signers, null, 0, signers.Length) >= 0) {
                throw new ArgumentException("Null item is present in the collection.", "signers");
            }

            // IsSigned is false for EncryptedSigned, so that state is checked on its own. The
            // signature inside the envelope still counts as one.
            if (_signed != null || IsSigned || _state == State.EncryptedSigned) {
                throw new MailException("The message has already been signed.");
            }

            _signed = new MimeEntity();
            // Only these three flags from the message settings reach the signing entity; the
            // remaining flags are not passed to it.
            _signed.Settings = _options & (MimeEntitySettings.SkipCertificateUsageCheck | MimeEntitySettings.DisableEncryptionKeyPreference | MimeEntitySettings.DisableSMimeCapabilitiesAttribute);
            _signed.CryptographicServiceProviderSilent = _silent;
            _signed.CertificateSearch = _search;

            // Without an envelope, the current content gets a detached signature and the
            // collections are locked. With an envelope, the enveloped entity itself is wrapped by
            // the signature, giving SignedEncrypted.
            if (_enveloped == null) {
                MimeEntity part = ToMimeEntity(typeof(MimeEntity), true);
                _signed.PrepareSignedContent(part, MimeSignedContentType.Detached, algorithm, signers);
                _signed.Sign();
                SetReadOnly(true);
                _previousState = _state;
                _state = State.Signed;
            }
            else {
                _signed.PrepareSignedContent(_enveloped, MimeSignedContentType.Enveloped, algorithm, signers);
                _signed.Sign();
                _previousState = _state;
                _state = State.SignedEncrypted;
            }

            // In both cases the signature is now the outermost entity, which is what ToMimeMessage
            // writes out.
            _outer = _signed;
            _signers = new SubjectInfoCollection(_signed.SignedData.SignerInfos);
        }

        /// <summary>
        /// Converts the mail message into a byte array.
        /// </summary>
        /// <returns>
        /// An array of bytes which represents the mail message. 
        /// If the mail messeage is null reference (Nothing in Visual Basic) 
        /// or if the mail message does not have any contents, 
        /// the function returns a zero-length array.
        /// </returns>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error has occurred.
        /// </exception>
        public byte[] ToByteArray() {
            // The whole encoded message is built in memory before the array is returned.
            MemoryStream os = new MemoryStream();
            Save(os);
            return os.ToArray();
        }

        /// <summary>
        /// Gets a MimeEntity from the message.
        /// </summary>
        private MimeEntity ToMimeEntity(Type type, bool smime) {
            // A message loaded without parsing its MIME tree is written back from the unparsed
            // copy. Its collections are locked in that case, so there is nothing else to build
            // from.
            if (_raw != null) {
                if (type == typeof(MimeMessage)) {
                    return _raw.ToMessage();
                }
                return _raw.Clone();
            }

            if (_attachments.Count > 0) {
                MimeEntity body = GetViews(typeof(MimeEntity), false, smime);
                MimeEntity result = (MimeEntity)Activator.CreateInstance(type);
                // multipart/report is rebuilt only for a loaded report that still has exactly one
                // view; otherwise the parts go into multipart/mixed. For example, a report with
                // one text view and two attachments stays multipart/report, but adding an HTML
                // view turns it into multipart/mixed.
                if (_report && _views.Count == 1 && _attachments.Count >= 1) {
                    result.ContentType = new ContentType("multipart/report");
                }
                else {
                    result.ContentType = new ContentType("multipart/mixed");
                }
                
                // The body goes first. On load, AddViews reads the first part of mixed and report
                // as the body, so this order lets a saved message read back the same way.
                result.Entities.Add(body);

                for (int i = 0; i < _attachments.Count; i++) {
                    result.Entities.Add(_attachments[i].GetMimeEntityClone());
                }

                return result;
            }

            return GetViews(type, true, smime);
        }

        /// <summary>
        /// Gets a MimeMessage from the message.
        /// </summary>
        internal MimeMessage ToMimeMessage() {
            return ToMimeMessage(true);
        }

        /// <summary>
        /// Gets a MimeMessage from the message.
        /// </summary>
        private MimeMessage ToMimeMessage(bool includeHeaders) {
            MimeMessage result;

            // Look out for encrypt or signed content
            if (_state != State.Plain) {
                if (_outer == null) {
                    throw new MailException("Cannot save or encrypt the message because the signed content has been modified. Remove the signature first.");
                }
                // Only the Content-* headers of the outer entity remain after the next call. From,
                // To and the other message headers are copied from _headers below.
                result = _outer.ToMessage();

                // Make sure all content headers are deleted
                ClearNonContentHeader(result);
            }
            else {
                // A plain message is rebuilt from its views, resources and attachments on every
                // save. Passing smime false lets a lone HTML view at the top be wrapped in
                // multipart/alternative.
                result = (MimeMessage)ToMimeEntity(typeof(MimeMessage), false);
            }

            if (includeHeaders) {
                // skipContentHeaders is false here, so Content-* headers in _headers replace
                // headers of the same name on the result, and all other headers are appended.
                CopyHeaders(_headers, result, false);
                result.EnvelopeId = _headers.EnvelopeId;
                result.Preamble = _headers.Preamble;
                result.Epilogue = _headers.Epilogue;
            }

            result.Settings = _options;
            result.DefaultEncoding = _defaultEncoding;
            
            return result;
        }

        /// <summary>
        /// Validates the signatures by attempting to validate the From: header with the one(s) in the certificate.
        /// </summary>
        /// <returns>
        /// List of the results of signature validation for all signers and other status flags.
        /// </returns>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot validate a message that is not signed.
        /// </exception>
        internal MailSignatureValidationResult ValidateSignatures() {
            return ValidateSignatures(false, CertificateValidationSettings.Default);
        }

        /// <summary>
        /// Validates the signatures by attempting to validate the From: header with the one(s) in the certificate.
        /// </summary>
        /// <returns>
        /// List of the results of signature validation for all signers and other status flags.
        /// </returns>
        /// <param name="verifySignatureOnly">If true, only signature will be verified; otherwise, validate certificate as well.</param>
        /// <param name="options">Optional settings that customize the way certificate validation is performed.</param>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot validate a message that is not signed.
        /// </exception>
        internal MailSignatureValidationResult ValidateSignatures(bool verifySignatureOnly, CertificateValidationSettings options) {
            if (_signed == null) {
                throw new MailException("Cannot validate a message that is not signed.");
            }

            // Set again before verifying so verification uses the message's current certificate
            // search.
            _signed.CertificateSearch = _search;
            SignatureCertificateValidationResult result = _signed.VerifySignatures(verifySignatureOnly, options);
            // Every From address plus the Sender, which goes last. With two From addresses and a
            // Sender the array holds 3, with the Sender at index 2. With neither present it is
            // empty and MissingSender is reported.
            MailAddress[] addresses = new MailAddress[_headers.From.Count + (_headers.Sender == null ? 0 : 1)];
            _headers.From.CopyTo(addresses, 0);
            
            if (_headers.Sender != null) {
                addresses[addresses.Length - 1] = _headers.Sender;
            }

            SignatureStatus status = 0;

            if (addresses.Length == 0) {
                status |= SignatureStatus.MissingSender;
            }

            System.Collections.ArrayList adds = new System.Collections.ArrayList();

            foreach (MailAddress add in addresses) {
                bool match = false;
                
                // An address counts as matched when any signer certificate lists it, compared
                // case-insensitively. Signers without a certificate never match, and unmatched
                // addresses are returned in the result.
                foreach (SubjectInfo cert in _signers) {
                    if (cert.Certificate != null) {
                        foreach (string email in cert.Certificate.GetEmails()) {
                            if (String.Compare(email, add.Address, true, CultureInfo.InvariantCulture) == 0) {
                                match = true;
                                break;
                            }
                        }
                    }
                }

                if (!match) {
                    adds.Add(add.Address);
                }
            }

            return new MailSignatureValidationResult(result, (string[])adds.ToArray(typeof(string)), status);
        }

        /// <summary>
        /// Removes non-text characters from the html specified.
        /// </summary>
        /// <param name="text">The content to remove non-text characters from.</param>
        /// <returns>New string with non-text characters removed.</returns>
        private static string FixText(string text) {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < text.Length; i++) {
                char c = text[i];

                // Remove at least nulls and other control chars
                if (c < ' ' || c == 127) {
                    // Tab is kept and LF becomes CRLF. CR and every other control character,
                    // including DEL, are dropped. Example: "a\r\nb\0" becomes "a\r\nb", and a bare
                    // "a\nb" also becomes "a\r\nb", so line ends come out uniform.
                    switch (c) {
                        case '\t':
                            sb.Append(c);
                            break;
                        case '\n':                            
                            sb.Append("\r\n");
                            break;
                    }
                }
                else {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="P:NorraTix.Net.Mail.MailMessage.AlternateViews"/> that contains views of the message body.
        /// </summary>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// The value passed to the store cannot be assigned because the collection is read-only.
        /// </exception>
        public AlternateViewCollection AlternateViews {
            get {
                return _views;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="T:NorraTix.Net.Mail.Attachment"/> instances.
        /// </summary>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// The value passed to the store cannot be assigned because the collection is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.Attachment"/>
        public AttachmentCollection Attachments {
            get {
                return _attachments;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="P:NorraTix.Net.Mail.MailMessage.Bcc"/> subject information references.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify mime entity when it is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailAddressCollection"/>
        public MailAddressCollection Bcc {
            get {
                return _headers.Bcc;
            }
            set {
                _headers.Bcc = value;
            }
        }

        /// <summary>
        /// Gets or sets the message body as HTML.
        /// </summary>
        /// <value>
        /// The message body as HTML or an empty string ("") if there is no html body (HtmlBody) content.
        /// </value>
        /// <exception cref="T:System.ArgumentException">
        /// The content of the html body could not be loaded.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify contents when the message was loaded without 
        /// parsing MIME tree (DoNotParseMimeTree or OnlyParseHeaders is set)
        /// or Modifying the MIME tree after the message is encrypted or signed.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        public string BodyHtml {
            get {
                AlternateView view = FindView("text/html");
                if (view == null) {
                    return "";
                }
                return view.ContentText;
            }

            set {
                if (_raw != null) {
                    throw new MailException("Modifying message content is not possible for messages loaded without parsing the MIME tree.");
                }

                AlternateView view = FindView("text/html");

                // Null or empty removes the HTML view.
                if (String.IsNullOrEmpty(value)) {
                    if (view != null) {
                        _views.Items.Remove(view);
                    }
                }
                else {
                    if (view == null) {
                        MimeEntity body = new MimeEntity();
                        view = new AlternateView(body);
                        _views.Add(view);
                    }

                    // Normalised before loading, so the stored body has no control characters and
                    // uses CRLF line ends.
                    value = FixText(value);

                    if (_defaultEncoding != null) {
                        view.LoadContent(value, "text/html", _defaultEncoding);
                    }
                    else {
                        view.LoadContent(value, "text/html");
                    }

                    view.Entity.DefaultEncoding = _defaultEncoding;
                }
            }
        }

        /// <summary>
        /// Gets the message body as plain text.
        /// </summary>
        /// <value>
        /// The message body as plain text or an empty string ("") if there is no body text (Body) content.
        /// </value>
        /// <exception cref="T:System.ArgumentException">
        /// The content of the text body could not be loaded.
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify contents when the message was loaded without 
        /// parsing MIME tree (DoNotParseMimeTree or OnlyParseHeaders is set)
        /// or Modifying the MIME tree after the message is encrypted or signed.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailMessage"/>
        public string BodyText {
            get {
                AlternateView view = FindView("text/plain");
                if (view == null) {
                    return "";
                }
                return view.ContentText;
            }

            set {
                if (_raw != null) {
                    throw new MailException("Modifying message content is not possible for messages loaded without parsing the MIME tree.");
                }

                AlternateView view = FindView("text/plain");

                // Only null removes the plain view. An empty string keeps an empty plain view, so
                // HasBodyText stays true.
                if (value == null) {
                    if (view != null) {
                        _views.Items.Remove(view);
                    }
                }
                else {
                    if (view == null) {
                        MimeEntity body = new MimeEntity();
                        view = new AlternateView(body);
                        // Plain text is inserted first while HTML is appended. In
                        // multipart/alternative the last part is the preferred one, so plain must
                        // come before HTML.
                        _views.Insert(0, view);
                    }

                    value = FixText(value);

                    if (_defaultEncoding != null) {
                        view.LoadContent(value, "text/plain", _defaultEncoding);
                    }
                    else {
                        view.LoadContent(value, "text/plain");
                    }
                    view.Entity.DefaultEncoding = _defaultEncoding;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current message is encrypted and can be decrypted.
        /// </summary>
        /// <value>
        /// true if this instance is encrypted and can be decrypted; otherwise, false.
        /// </value>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// Cannot determine whether or not the message is decryptable or not. 
        /// This should never happen.
        /// </exception>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.DecryptMessage"/>
        public bool Decryptable {
            get {
                if (!IsEncrypted || _enveloped == null) {
                    return false;
                }
                if (_enveloped.EncryptedData == null) {
                    throw new MailException("Missing enveloped content info. This should never happen.");
                }
                // The not-encrypted check comes first, so a plain message returns false without
                // touching EncryptedData.
                return _enveloped.EncryptedData.HasPrivateKey;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="P:NorraTix.Net.Mail.MailMessage.Cc"/> subject information references.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify mime entity when it is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailAddressCollection"/>
        public MailAddressCollection Cc {
            get {
                return _headers.Cc;
            }
            set {
                _headers.Cc = value;
            }
        }

        /// <summary>
        /// Gets or sets a base certificate location where certificates and 
        /// certificate revocation lists are searched for.
        /// </summary>
        /// <value>
        /// A bitwise combination of the certificate location flags.
        /// </value>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// value specifies an invalid X509CertificateSearch value, or 
        /// includes X509CertificateSearch.ExcludeUserStore and X509CertificateSearch.ExcludeMachineStore.
        /// </exception>
        /// <seealso cref="E:System.Security.Cryptography.X509Certificates.X509CertificateSearch.CurrentUser"/>
        /// <seealso cref="E:System.Security.Cryptography.X509Certificates.X509CertificateSearch.LocalMachine"/>
        /// <seealso cref="E:System.Security.Cryptography.X509Certificates.X509CertificateSearch.IncludeArchives"/>
        /// <seealso cref="E:System.Security.Cryptography.X509Certificates.X509CertificateSearch.ExcludeUserStore"/>
        /// <seealso cref="E:System.Security.Cryptography.X509Certificates.X509CertificateSearch.ExcludeMachineStore"/>
        internal ICertificateSearch CertificateSearch {
            get {
                return _search;
            }
            set {
                if (_search != value) {
                    _search = value;

                    // Passed to the envelope so Decryptable uses the new search. DecryptMessage
                    // also sets it again before each decryption.
                    if (_enveloped != null) {
                        _enveloped.CertificateSearch = _search;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the date and time the message was sent.
        /// </summary>
        /// <value>
        /// A DateTimeOffset indicating the date and time this message
        /// was sent, or null if no date is available.
        /// </value>
        /// <remarks>
        /// The value of this property reflects the Date header field. If the Date header field is
        /// not set, this property will try to parse a date from the first Received header field. 
        /// If all else fails, it will return null.
        /// <para/>
        /// The Date property requires a new Date header to be inserted into the message if
        /// the Date header does not exist, otherwise the client cannot set this member.
        /// </remarks>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        public MailDateTime Date {
            get {
                MailDateTime dt = _headers.Date;

                // Retry with received headers
                if (dt == null) {
                    string value = _headers.Headers.GetRaw("received");

                    if (value != null) {
                        // A Received field ends with "; date-time", so the text after its last
                        // semicolon is parsed as a date. A parse failure leaves the result null.
                        int i = value.LastIndexOf(';');

                        if (i >= 0) {
                            value = value.Substring(i + 1);
                        }

                        try {
                            MailHeader header = new MailHeader("date", value);
                            dt = header.Value as MailDateTime;
                        }
                        catch {
                            // If all else fails, return null
                        }
                    }
                }

                // Dates more than ten years past the current year are treated as invalid: in a
                // year Y, any year up to Y+10 is returned and Y+11 gives null.
                if (dt != null && dt.UniversalTime.Year <= DateTime.Now.Year + 10) {
                    return dt;
                }

                return null;
            }
            set {
                _headers.Date = value;
            }
        }

        /// <summary>
        /// Gets or sets the character set / code page to use for 
        /// encoding anything that is not already encoded and doesn't
        /// specify an encoding by default.
        /// </summary>
        /// <remarks>
        /// This member corresponds to DefaultEncoding in MimeMessage.
        /// </remarks>
        public Encoding DefaultCharset {
            get { return _defaultEncoding; }
            set {
                _defaultEncoding = value;
            }
        }

        /// <summary>
        /// Gets encryption algorithm used to encrypt the message when the message is encrypted or 
        /// <see cref="F:NorraTix.Net.Mail.MessageEncryptionAlgorithm.None"/> if the message is not encrypted.
        /// </summary>
        /// <value>
        /// A member of the System.Security.Cryptography.X509Certificates.EncryptionAlgorithm
        /// enumeration specifying the encryption algorithm used to encrypt the
        /// message or MessageEncryptionAlgorithm.None if the message is not encrypted 
        /// or MessageEncryptionAlgorithm.Unsupported if the algorithm is not 
        /// recognized or not supported on the current platform.
        /// </value>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.EncryptMessage(NorraTix.Net.Mail.MessageEncryptionAlgorithm,NorraTix.Security.X509Certificate[])"/>
        /// <seealso cref="T:NorraTix.Net.Mail.MessageEncryptionAlgorithm"/>
        public MessageEncryptionAlgorithm EncryptionAlgorithm {
            get {
                if (!IsEncrypted || _enveloped == null) {
                    return MessageEncryptionAlgorithm.None;
                }

                // These strings must match the ones in EncryptMessage. An unknown OID gives
                // Unsupported rather than throwing.
                switch (_enveloped.EncryptedData.ContentEncryptionAlgorithm.ObjectId.Value) {
                    case "1.2.840.113549.3.7": // Triple DES encryption OID
                        return MessageEncryptionAlgorithm.TripleDes;
                    case "1.3.14.3.2.7": // DES CBC Encryption OID
                        return MessageEncryptionAlgorithm.Des;
                    case "1.2.840.113549.3.2": // Rc2 Encryption OID
                        return MessageEncryptionAlgorithm.Rc2;
                    case "1.2.643.2.2.21": // Gost2814789 encryption OID
                        return MessageEncryptionAlgorithm.Gost2814789;
                    default: // No test exists to determine other algorithms
                        break;
                }
                return MessageEncryptionAlgorithm.Unsupported;
            }
        }

        /// <summary>
        /// Gets or sets the envelope id associated with this mail message.
        /// </summary>
        /// <value>
        /// Returns the envelope id of this message as a String.
        /// The value of this property reflects the X-Envelope-Id header field that is added to the mail message header by the SMTP agent.
        /// </value>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        public string EnvelopeId {
            get {
                return _headers.EnvelopeId;
            }
            set {
                _headers.EnvelopeId = value;
            }
        }

        /// <summary>
        /// Gets or sets from address.
        /// </summary>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        public MailAddressCollection From {
            get {
                return _headers.From;
            }
            set {
                _headers.From = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the message has a html body.
        /// </summary>
        /// <value>
        /// true if the message has html content; otherwise, false. 
        /// Returns true even if the html content is empty string ("").
        /// </value>
        public bool HasBodyHtml {
            get {
                return FindView("text/html") != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the message has a body.
        /// </summary>
        /// <value>
        /// true if the message has a body text; otherwise, false. 
        /// Returns true even if the body text is empty string ("").
        /// </value>
        public bool HasBodyText {
            get {
                return FindView("text/plain") != null;
            }
        }

        /// <summary>
        /// Gets the header section of the message.
        /// </summary>
        /// <value>
        /// The message headers that are included in the mail header including 
        /// the optional MIME message header fields.
        /// </value>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        public MailHeaderCollection Headers {
            get {
                return _headers.Headers;
            }
        }

        /// <summary>
        /// Gets an ordered list of message identifiers this mail message is a reply to.
        /// </summary>
        /// <value>
        /// Collection of message identifiers this mail message is a reply to.
        /// </value>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        internal MessageIdentifierCollection InReplyTo {
            get {
                return _headers.InReplyTo;
            }
            set {
                _headers.InReplyTo = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the message is encrypted.
        /// </summary>
        /// <value>
        /// true if the message is encrypted; otherwise, false.
        /// </value>
        public bool IsEncrypted {
            get {
                // EncryptedSigned counts as encrypted but not as signed, and SignedEncryptedSigned
                // counts as neither. SignMessage and EncryptMessage rely on these sets when
                // deciding what is allowed.
                switch (_state) {
                    case State.Encrypted:
                    case State.EncryptedSigned:
                    case State.SignedEncrypted:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the message is signed.
        /// </summary>
        /// <value>
        /// true if the message is signed; otherwise, false.
        /// </value>
        public bool IsSigned {
            get {
                switch (_state) {
                    case State.Signed:
                    case State.SignedEncrypted:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the unique message identifier.
        /// </summary>
        /// <value>
        /// The unique message identifier.
        /// </value>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        internal MessageIdentifier IntMessageId {
            get {
                return (MessageIdentifier)_headers.MessageId.Id;
            }
            set {
                _headers.MessageId = value;
            }
        }

        /// <summary>
        /// Gets or sets message ID.
        /// </summary>
        public string MessageId {
            get {
                return _headers.MessageId.Id;
            }
            set {
                _headers.MessageId = value;
            }
        }

        /// <summary>
        /// Gets or sets the settings to be used when loading and saving the message.
        /// </summary>
        /// <value>
        /// A bitwise combination of the MimeEntitySettings values.
        /// </value>
        internal MimeEntitySettings Options {
            get {
                return _options;
            }
            set {
                _options = value;
            }
        }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MimeEntity"/>
        public MessagePriority Priority {
            get {
                MailHeader header = _headers.Headers["X-Priority"];
                if (header == null) {
                    header = _headers.Headers["Priority"];
                }
                // X-Priority wins over Priority when both are present.
                if (header != null) {
                    string value = header.StringValue.ToLower(CultureInfo.InvariantCulture);
                    // "low" and "non-urgent" are tested before "hi" and "urgent" because
                    // "non-urgent" contains "urgent". "1 (Highest)" matches "hi" and gives High;
                    // "5 (Lowest)" matches "low" and gives Low.
                    if (value.IndexOf("low") >= 0 || value.IndexOf("non-urgent") >= 0) {
                        return MessagePriority.Low;
                    }
                    if (value.IndexOf("hi") >= 0 || value.IndexOf("urgent") >= 0) {
                        return MessagePriority.High;
                    }
                    if (value.IndexOf("med") >= 0) {
                        return MessagePriority.Normal;
                    }
                    // For a bare digit, 0 to 2 gives High and 4 to 9 gives Low; 3, and any other
                    // single character, gives Normal.
                    if (value.Length == 1) {
                        int v = value[0] - '0';
                        if (v >= 0 && v <= 2) {
                            return MessagePriority.High;
                        }
                        if (v >= 4 && v <= 9) {
                            return MessagePriority.Low;
                        }
                    }
                }
                return MessagePriority.Normal;
            }
            set {
                string priority = ((MessagePriority)(3 - ((int)value * 2))).ToString();
                // Both header names are removed so only one priority header remains.
                _headers.Headers.Remove("Priority");
                _headers.Headers.Remove("X-Priority");
                _headers.Headers["X-Priority"] = new MailHeader("X-Priority", priority);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        public bool IsReadOnly {
            get {
                // Any state other than Plain counts as read-only, including Encrypted left behind
                // by RemoveSignature.
                return _state != State.Plain;
            }
        }

        /// <summary>
        /// Gets the recipients of the encrypted message.
        /// </summary>
        /// <value>
        /// A SubjectInfoCollection with information on the recipients of the encrypted message.
        /// </value>
        /// <exception cref="T:System.ArgumentException">
        /// The recipients of the message could not be loaded.
        /// </exception>
        /// <seealso cref="M:NorraTix.Net.Mail.MailMessage.EncryptMessage(NorraTix.Net.Mail.MessageEncryptionAlgorithm,NorraTix.Security.X509Certificate[])"/>
        internal SubjectInfoCollection Recipients {
            get {
                return _recipients;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="P:NorraTix.Net.Mail.MailMessage.ReplyToAddresses"/> subject information references.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailAddressCollection"/>
        public MailAddressCollection ReplyToAddresses {
            get {
                return _headers.ReplyTo;
            }
            set {
                _headers.ReplyTo = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="P:NorraTix.Net.Mail.MailMessage.LinkedResources"/> that provides all of the related resources to use with the AlternateView objects.
        /// </summary>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// The value passed to the store cannot be assigned because the collection is read-only.
        /// </exception>
        public LinkedResourceCollection LinkedResources {
            get {
                return _resources;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="P:NorraTix.Net.Mail.MailMessage.Signers"/> subject information references.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailAddressCollection"/>
        internal SubjectInfoCollection Signers {
            get {
                return _signers;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the cryptographic service provider does not display any user interface.
        /// </summary>
        /// <value>
        /// true if the certificate store does not display any user interface; otherwise, false.
        /// </value>
        public bool CryptographicServiceProviderSilent {
            get { return _silent; }
            set { _silent = value; }
        }

        /// <summary>
        /// Gets or sets subject.
        /// </summary>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        public string Subject {
            get {
                return _headers.Subject;
            }
            set {
                _headers.Subject = value;
            }
        }

        /// <summary>
        /// Gets or sets the sender of the message (from address).
        /// </summary>
        /// <value>
        /// The sender address if the message is from a single 
        /// person, or the representative of the author if the message
        /// is from multiple senders.
        /// </value>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        public MailAddress Sender {
            get {
                return _headers.Sender;
            }
            set {
                _headers.Sender = value;
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="P:NorraTix.Net.Mail.MailMessage.To"/> subject information references.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">
        /// value is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:NorraTix.Net.Mail.MailException">
        /// You cannot modify members when the message is read-only.
        /// </exception>
        /// <seealso cref="T:NorraTix.Net.Mail.MailAddressCollection"/>
        /// <example>
        /// This example demonstrates how to read an email.
        /// <code>
        /// private static void Read(string filePath) {
        ///   Console.WriteLine("Read e-mail from file : " + filePath);
        ///   MailMessage msg = new MailMessage(filePath);
        ///   Console.WriteLine("Encrypted = " + msg.IsEncrypted);
        ///   Console.WriteLine("Signed = " + msg.IsSigned);
        ///   Console.WriteLine("To = " + msg.To.ToString());
        ///   Console.WriteLine("Body :\r\n" + msg.BodyText);
        /// }
        /// </code>
        /// </example>
        public MailAddressCollection To {
            get {
                return _headers.To;
            }
            set {
                _headers.To = value;
            }
        }
        #endregion
    }
}
