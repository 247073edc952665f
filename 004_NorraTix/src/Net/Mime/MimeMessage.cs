using System;
using NorraTix.Net.Mail;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mime {
    /// <summary>
    /// A top-level RFC 5322 message: typed access to the standard headers over a MimeEntity.
    /// </summary>
    [Serializable]
    internal class MimeMessage : MimeEntity {
        private string _envelopeId;

        public MimeMessage() {
        }

        /// <summary>
        /// Occurs when a header value cannot be parsed.
        /// </summary>
        public event MimeUnparsableHeaderEventHandler UnparsableHeader {
            add { _unparsableHeader += value; }
            remove { _unparsableHeader -= value; }
        }

        /// <summary>
        /// The SMTP envelope id (DSN ENVID), carried beside the headers.
        /// </summary>
        public string EnvelopeId {
            get { return _envelopeId; }
            set { _envelopeId = value; }
        }

        public MailAddressCollection From {
            get { return GetList<MailAddressCollection>("From"); }
            set { SetValue("From", value); }
        }

        public MailAddressCollection To {
            get { return GetList<MailAddressCollection>("To"); }
            set { SetValue("To", value); }
        }

        public MailAddressCollection Cc {
            get { return GetList<MailAddressCollection>("Cc"); }
            set { SetValue("Cc", value); }
        }

        public MailAddressCollection Bcc {
            get { return GetList<MailAddressCollection>("Bcc"); }
            set { SetValue("Bcc", value); }
        }

        public MailAddressCollection ReplyTo {
            get { return GetList<MailAddressCollection>("Reply-To"); }
            set { SetValue("Reply-To", value); }
        }

        public MessageIdentifierCollection InReplyTo {
            get { return GetList<MessageIdentifierCollection>("In-Reply-To"); }
            set { SetValue("In-Reply-To", value); }
        }

        /// <summary>
        /// Gets or sets the Sender; null when there is none.
        /// </summary>
        public MailAddress Sender {
            get { return GetHeaderValue("Sender") as MailAddress; }
            set { SetValue("Sender", value); }
        }

        /// <summary>
        /// Gets or sets the decoded Subject; "" when there is none.
        /// </summary>
        public string Subject {
            get {
                object value = GetHeaderValue("Subject");
                return value == null ? "" : value.ToString();
            }
            set { SetValue("Subject", value == null ? null : new MailHeaderUnstructured(value)); }
        }

        /// <summary>
        /// Gets or sets the Date; null when there is none.
        /// </summary>
        public MailDateTime Date {
            get { return GetHeaderValue("Date") as MailDateTime; }
            set { SetValue("Date", value); }
        }

        public MessageIdentifier MessageId {
            get { return GetHeaderValue("Message-ID") as MessageIdentifier; }
            set { SetValue("Message-ID", value); }
        }

        /// <summary>
        /// Makes the message a text/plain message with the given body.
        /// </summary>
        public void LoadContentFromText(string body) {
            SetText(body, "text/plain", null);
        }

        /// <summary>
        /// Returns the list value of a header; a missing one is added empty, so that changes made
        /// to the returned list are kept (empty lists are not written). An unparsable header that
        /// is ignored stays as it is and reads as an empty list.
        /// </summary>
        private T GetList<T>(string name) where T : MailHeaderValueCollection, new() {
            T list = GetHeaderValue(name) as T;
            if (list == null) {
                list = new T();
                if (Headers[name] == null) {
                    Headers[name] = new MailHeader(name, list);
                }
            }
            return list;
        }

        private void SetValue(string name, IMailHeader value) {
            if (value == null) {
                Headers.Remove(name);
            } else {
                Headers[name] = new MailHeader(name, value);
            }
        }

        protected override void CopyTo(MimeEntity target) {
            base.CopyTo(target);
            MimeMessage message = target as MimeMessage;
            if (message != null) {
                message._envelopeId = _envelopeId;
            }
        }
    }
}
