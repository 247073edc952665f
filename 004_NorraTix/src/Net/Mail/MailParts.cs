/*
 * Wraps MimeEntity objects as the attachments, body views and linked resources of a message, each
 * kind kept in its own ArrayList-backed collection. Every collection has a read-only flag, set
 * through its internal ReadOnly property, that Add and Insert check through
 * MailPartList.CheckWritable. Once the flag is set they throw a MailException with status
 * ReadOnlyMessage. Clone on each collection copies every entity and the flag, so the copy can be
 * changed without touching the original.
 */
using System;
using System.Collections;
using System.Text;
using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// A file attached to a message.
    /// </summary>
    [Serializable]
    public class Attachment {
        private readonly MimeEntity _entity;

        internal Attachment(MimeEntity entity, AttachmentCollection owner) {
            _entity = entity;
        }

        /// <summary>
        /// Attaches a whole message as message/rfc822.
        /// </summary>
        internal Attachment(MailMessage message) {
            // The whole message is serialized to bytes. If no byte is 128 or above, FindIndex
            // gives -1 and the part is marked 7bit; otherwise it is marked 8bit.
            byte[] bytes = message.ToByteArray();
            bool sevenBit = Array.FindIndex(bytes, b => b >= 128) < 0;
            _entity = new MimeEntity();
            _entity.SetContent(bytes, new ContentType(MessageTypeNames.Rfc822), sevenBit ? TransferEncoding.SevenBit : TransferEncoding.EightBit);
        }

        /// <summary>
        /// Gets the file name, from Content-Disposition or else from the Content-Type name.
        /// </summary>
        public string FileName {
            get {
                // The Content-Disposition filename wins. The Content-Type name is used only when
                // there is no disposition header or the header has no filename.
                ContentDisposition disposition = _entity.ContentDisposition;
                string name = disposition == null ? null : disposition.FileName;
                return name != null ? name : _entity.ContentType.Name;
            }
        }

        public ContentType ContentType {
            get { return _entity.ContentType; }
        }

        /// <summary>
        /// Gets the decoded content.
        /// </summary>
        public byte[] GetContent() {
            return _entity.ContentBytes;
        }

        internal MimeEntity Entity {
            get { return _entity; }
        }

        /// <summary>
        /// A base64 part of the given media type, with Content-Disposition attachment and the file
        /// name in both headers.
        /// </summary>
        internal static MimeEntity CreatePart(byte[] content, string mediaType, string fileName) {
            // The file name goes into Content-Type as name and into Content-Disposition as
            // filename.
            ContentType type = new ContentType(mediaType);
            type.IntParameters["name"] = fileName;
            MimeEntity part = new MimeEntity();
            part.SetContent(content, type, TransferEncoding.Base64);
            // The disposition header is added first, and the next line then sets its filename
            // parameter through the ContentDisposition property.
            part.Headers.Add(new MailHeader("Content-Disposition", "attachment"));
            part.ContentDisposition.IntParameters["filename"] = fileName;
            return part;
        }

        /// <summary>
        /// Gives a separate copy of the entity, from which AttachmentCollection.Clone builds the
        /// copy's attachments.
        /// </summary>
        internal MimeEntity GetMimeEntityClone() {
            return _entity.Clone();
        }
    }

    /// <summary>
    /// The attachments of a message; read-only once the message is signed or encrypted.
    /// </summary>
    [Serializable]
    public class AttachmentCollection : IEnumerable {
        private readonly ArrayList _items = new ArrayList();
        private MailMessage _parent;
        private bool _readOnly;

        internal MailMessage Parent {
            get { return _parent; }
            set { _parent = value; }
        }

        internal bool ReadOnly {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        /// <summary>
        /// Returns the live list, not a copy; the read-only flag is checked only by Add.
        /// </summary>
        internal ArrayList Items {
            get { return _items; }
        }

        public int Count {
            get { return _items.Count; }
        }

        public Attachment this[int index] {
            get { return (Attachment)_items[index]; }
        }

        /// <summary>
        /// Null is rejected before the read-only check; the result is the index of the new
        /// attachment.
        /// </summary>
        public int Add(Attachment attachment) {
            if (attachment == null) {
                throw new ArgumentNullException("attachment");
            }
            MailPartList.CheckWritable(_readOnly);
            return _items.Add(attachment);
        }

        public IEnumerator GetEnumerator() {
            return _items.GetEnumerator();
        }

        internal AttachmentCollection Clone() {
            // Each attachment gets a cloned entity, so later changes to the parts of one
            // collection don't reach the other.
            AttachmentCollection clone = new AttachmentCollection();
            foreach (Attachment item in _items) {
                clone._items.Add(new Attachment(item.GetMimeEntityClone(), clone));
            }
            clone._readOnly = _readOnly;
            return clone;
        }
    }

    /// <summary>
    /// One text body view (text/plain or text/html).
    /// </summary>
    [Serializable]
    public class AlternateView {
        private readonly MimeEntity _entity;

        internal AlternateView(MimeEntity entity) {
            _entity = entity;
        }

        /// <summary>
        /// Gets the decoded text.
        /// </summary>
        public string ContentText {
            get { return _entity.ContentText; }
        }

        public ContentType ContentType {
            get { return _entity.ContentType; }
        }

        internal MimeEntity Entity {
            get { return _entity; }
        }

        /// <summary>
        /// Both overloads replace the entity's text and media type; this one passes no encoding to
        /// SetText.
        /// </summary>
        internal void LoadContent(string text, string mediaType) {
            _entity.SetText(text, mediaType, null);
        }

        internal void LoadContent(string text, string mediaType, Encoding encoding) {
            _entity.SetText(text, mediaType, encoding);
        }
    }

    /// <summary>
    /// The body views of a message; read-only once the message is signed or encrypted.
    /// </summary>
    [Serializable]
    public class AlternateViewCollection : IEnumerable {
        private readonly ArrayList _items = new ArrayList();
        private bool _readOnly;

        internal bool ReadOnly {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        internal ArrayList Items {
            get { return _items; }
        }

        public int Count {
            get { return _items.Count; }
        }

        public AlternateView this[int index] {
            get { return (AlternateView)_items[index]; }
        }

        internal int Add(AlternateView view) {
            MailPartList.CheckWritable(_readOnly);
            return _items.Add(view);
        }

        /// <summary>
        /// Checked like Add. The index follows ArrayList.Insert, so an index equal to Count
        /// appends.
        /// </summary>
        internal void Insert(int index, AlternateView view) {
            MailPartList.CheckWritable(_readOnly);
            _items.Insert(index, view);
        }

        public IEnumerator GetEnumerator() {
            return _items.GetEnumerator();
        }

        /// <summary>
        /// Each view wraps a cloned entity, and the read-only flag is carried over.
        /// </summary>
        internal AlternateViewCollection Clone() {
            AlternateViewCollection clone = new AlternateViewCollection();
            foreach (AlternateView item in _items) {
                clone._items.Add(new AlternateView(item.Entity.Clone()));
            }
            clone._readOnly = _readOnly;
            return clone;
        }
    }

    /// <summary>
    /// An inline resource of an HTML body (a part of multipart/related).
    /// </summary>
    [Serializable]
    public class LinkedResource {
        private readonly MimeEntity _entity;

        internal LinkedResource(MimeEntity entity) {
            _entity = entity;
        }

        public ContentType ContentType {
            get { return _entity.ContentType; }
        }

        internal MimeEntity Entity {
            get { return _entity; }
        }
    }

    /// <summary>
    /// The linked resources of a message; read-only once the message is signed or encrypted.
    /// </summary>
    [Serializable]
    public class LinkedResourceCollection : IEnumerable {
        private readonly ArrayList _items = new ArrayList();
        private bool _readOnly;

        internal bool ReadOnly {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        internal ArrayList Items {
            get { return _items; }
        }

        public int Count {
            get { return _items.Count; }
        }

        public LinkedResource this[int index] {
            get { return (LinkedResource)_items[index]; }
        }

        internal int Add(LinkedResource resource) {
            MailPartList.CheckWritable(_readOnly);
            return _items.Add(resource);
        }

        public IEnumerator GetEnumerator() {
            return _items.GetEnumerator();
        }

        /// <summary>
        /// Each resource wraps a cloned entity, and the read-only flag is carried over.
        /// </summary>
        internal LinkedResourceCollection Clone() {
            LinkedResourceCollection clone = new LinkedResourceCollection();
            foreach (LinkedResource item in _items) {
                clone._items.Add(new LinkedResource(item.Entity.Clone()));
            }
            clone._readOnly = _readOnly;
            return clone;
        }
    }

    /// <summary>
    /// Shared by the three collections, so they all fail with the same message and ReadOnlyMessage
    /// status.
    /// </summary>
    internal static class MailPartList {
        internal static void CheckWritable(bool readOnly) {
            if (readOnly) {
                throw new MailException("The collection is read-only because the message is signed or encrypted.", MailExceptionStatus.ReadOnlyMessage);
            }
        }
    }
}
