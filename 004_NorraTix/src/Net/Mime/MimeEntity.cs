/*
 * Models a MIME part tree and moves it between bytes and objects. Load reads all the input, Reset
 * clears the tree, and Parse splits off the header block before ParseBody handles the rest.
 * ParseBody either splits a multipart body into child entities or decodes a leaf body, and it
 * parses message/rfc822 and CMS payloads into an inner entity. Children come from CreateChild,
 * which passes on settings, encoding, handler and certificate search. Writing goes through
 * BuildList, whose item list MimeStreamBuilder turns into bytes. For S/MIME, PrepareSignedContent
 * or EnvelopContent must store content in the pending fields before Sign or Encrypt runs.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorraTix.Net.Mail;
using NorraTix.Net.Mime.Headers;
using NorraTix.Security.Certificates;
using NorraTix.Security.Cryptography.Pkcs;
using X509Certificate = NorraTix.Security.Certificates.X509Certificate;

namespace NorraTix.Net.Mime {
    /// <summary>
    /// Options for parsing and saving MIME entities.
    /// </summary>
    [Flags]
    internal enum MimeEntitySettings {
        None = 0,
        /// <summary>
        /// Makes GetHeaderValue read an unparsable header as null instead of throwing.
        /// </summary>
        IgnoreUnparsableHeaders = 0x1,
        /// <summary>
        /// Also covers errors while decoding application/pkcs7-mime content in ParseCms.
        /// </summary>
        IgnoreUnparsableSignatures = 0x2,
        /// <summary>
        /// With either of these two flags, Parse keeps the body bytes still transfer-encoded in
        /// _rawBody, and BuildList writes them back unchanged.
        /// </summary>
        DoNotParseMimeTree = 0x4,
        OnlyParseHeaders = 0x8,
        IgnoreInvalidTnefMessages = 0x10,
        /// <summary>
        /// Checked only for the top-level entity in BuildList.
        /// </summary>
        DoNotWriteBcc = 0x20,
        /// <summary>
        /// Lets Sign use a certificate that SmimeSignedAttributes.IsValidForSigning rejects.
        /// </summary>
        SkipCertificateUsageCheck = 0x40,
        /// <summary>
        /// These two flags are inverted and passed as booleans to SmimeSignedAttributes.Add.
        /// </summary>
        DisableEncryptionKeyPreference = 0x80,
        DisableSMimeCapabilitiesAttribute = 0x100
    }

    /// <summary>
    /// The ordered child parts of a multipart entity.
    /// </summary>
    [Serializable]
    internal sealed class MimeEntityCollection : IEnumerable {
        private readonly ArrayList _list = new ArrayList();

        public int Count {
            get { return _list.Count; }
        }

        public MimeEntity this[int index] {
            get { return (MimeEntity)_list[index]; }
        }

        public int Add(MimeEntity entity) {
            if (entity == null) {
                throw new ArgumentNullException("entity");
            }
            // Returns the index at which the entity was added.
            return _list.Add(entity);
        }

        public void RemoveAt(int index) {
            _list.RemoveAt(index);
        }

        public void Clear() {
            _list.Clear();
        }

        public IEnumerator GetEnumerator() {
            return _list.GetEnumerator();
        }
    }

    /// <summary>
    /// A MIME part: a header collection plus a body, a list of sub-parts, or an inner message
    /// (message/rfc822, signed or enveloped content). The body is kept decoded and encoded again
    /// by its Content-Transfer-Encoding when written.
    /// </summary>
    [Serializable]
    internal class MimeEntity {
        private MailHeaderCollection _headers = new MailHeaderCollection();
        /// <summary>
        /// Decoded body bytes. ContentBytes reads these first.
        /// </summary>
        private BodyStream _body;
        /// <summary>
        /// The body still in its transfer encoding, set only when settings stop body parsing.
        /// ContentBytes decodes it on every read.
        /// </summary>
        private byte[] _rawBody;
        private MimeEntityCollection _entities = new MimeEntityCollection();
        /// <summary>
        /// For a parsed multipart/signed entity, or one built by detached Sign, this is the same
        /// object as the first entry of _entities, not a copy.
        /// </summary>
        private MimeEntity _contentMessage;
        private MimeEntityType _type = MimeEntityType.Body;
        private string _preamble;
        private string _epilogue;
        private MimeEntitySettings _settings;
        private Encoding _defaultEncoding;
        [NonSerialized]
        internal MimeUnparsableHeaderEventHandler _unparsableHeader;

        // S/MIME
        private byte[] _signedContent;
        [NonSerialized]
        private CmsPkcsSignedData _signedData;
        [NonSerialized]
        private CmsPkcsEnvelopedData _encryptedData;
        private bool _silent;
        [NonSerialized]
        private ICertificateSearch _search;
        /// <summary>
        /// Written by PrepareSignedContent and EnvelopContent and read by Sign and Encrypt. Content
        /// and certificates are shared, so whichever of the two calls ran last decides what Sign or
        /// Encrypt uses.
        /// </summary>
        private MimeEntity _pendingContent;
        private MimeSignedContentType _pendingKind;
        private HashAlgorithmType _pendingDigest;
        private X509Certificate[] _pendingCertificates;
        private string _pendingOid;

        public MimeEntity() {
        }

        #region Properties

        public MailHeaderCollection Headers {
            get { return _headers; }
        }

        public MimeEntityCollection Entities {
            get { return _entities; }
        }

        public MimeEntityType MimeEntityType {
            get { return _type; }
        }

        /// <summary>
        /// True for a multipart entity whose parts are listed in Entities, parsed or being built.
        /// A parsed multipart/signed entity is Signed instead and shows its content through
        /// ContentMessage; a multipart body left unparsed (or without boundary) is no multipart.
        /// </summary>
        public bool IsMultipart {
            get {
                return _type == MimeEntityType.Multipart || _type == MimeEntityType.Body && _rawBody == null && _body == null
                    && ContentType.MediaType.StartsWith("multipart/", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Gets the Content-Type; text/plain when the header is missing or cannot be parsed.
        /// </summary>
        public ContentType ContentType {
            get {
                ContentType type = GetHeaderValue("Content-Type") as ContentType;
                // The text/plain default is a new object on each read, so changes to it are lost
                // unless it is assigned back.
                return type == null ? new ContentType("text/plain") : type;
            }
            set {
                if (value == null) {
                    _headers.Remove("Content-Type");
                } else {
                    // The indexer setter replaces the first Content-Type header in place, or
                    // appends one if none exists.
                    _headers["Content-Type"] = new MailHeader("Content-Type", value);
                }
            }
        }

        public ContentDisposition ContentDisposition {
            // Null both when the header is missing and when it cannot be parsed, because
            // GetHeaderValue always swallows errors for this name.
            get { return GetHeaderValue("Content-Disposition") as ContentDisposition; }
        }

        public MimeEntitySettings Settings {
            get { return _settings; }
            set { _settings = value; }
        }

        public Encoding DefaultEncoding {
            get { return _defaultEncoding; }
            set { _defaultEncoding = value; }
        }

        public string Preamble {
            get { return _preamble; }
            set { _preamble = value; }
        }

        public string Epilogue {
            get { return _epilogue; }
            set { _epilogue = value; }
        }

        /// <summary>
        /// The inner entity of message/rfc822, signed or (once decrypted) enveloped content;
        /// otherwise null.
        /// </summary>
        public MimeEntity ContentMessage {
            get { return _contentMessage; }
        }

        public CmsPkcsSignedData SignedData {
            get { return _signedData; }
        }

        public CmsPkcsEnvelopedData EncryptedData {
            get { return _encryptedData; }
        }

        public bool CryptographicServiceProviderSilent {
            get { return _silent; }
            set { _silent = value; }
        }

        public ICertificateSearch CertificateSearch {
            get { return _search; }
            set {
                _search = value;
                if (_encryptedData != null) {
                    // The enveloped data is rebuilt so that its certificate set follows the new
                    // search.
                    _encryptedData = new CmsPkcsEnvelopedData(_encryptedData.Cms, FindCertificates());
                }
            }
        }

        /// <summary>
        /// Gets or sets the Content-Transfer-Encoding; a missing header reads as 7bit.
        /// </summary>
        public TransferEncoding EntityTransferEncoding {
            get {
                string value = _headers.GetRaw("Content-Transfer-Encoding");
                if (value == null) {
                    return TransferEncoding.SevenBit;
                }
                // Matching ignores case and surrounding space, so " Base64" reads as Base64, while
                // a name outside the five known ones reads as Unknown.
                switch (value.Trim().ToLowerInvariant()) {
                    case "base64": return TransferEncoding.Base64;
                    case "quoted-printable": return TransferEncoding.QuotedPrintable;
                    case "7bit": return TransferEncoding.SevenBit;
                    case "8bit": return TransferEncoding.EightBit;
                    case "binary": return TransferEncoding.Binary;
                    default: return TransferEncoding.Unknown;
                }
            }
            set {
                string name;
                switch (value) {
                    case TransferEncoding.Base64: name = "base64"; break;
                    case TransferEncoding.QuotedPrintable: name = "quoted-printable"; break;
                    case TransferEncoding.SevenBit: name = "7bit"; break;
                    case TransferEncoding.EightBit: name = "8bit"; break;
                    case TransferEncoding.Binary: name = "binary"; break;
                    // Unknown, or any other value, cannot be written back as a header.
                    default: throw new ArgumentOutOfRangeException("value");
                }
                _headers["Content-Transfer-Encoding"] = new MailHeader("Content-Transfer-Encoding", name);
            }
        }

        /// <summary>
        /// Gets the decoded text of the body, or of the first text part of a multipart entity.
        /// </summary>
        public string ContentText {
            get {
                if (IsMultipart || _type == MimeEntityType.Signed || _type == MimeEntityType.Message) {
                    MimeEntity text = FindText(this);
                    // If FindText returned this entity, calling its ContentText would come back
                    // into this branch. That case, and the case of no text part, both yield "".
                    return text == null || text == this ? "" : text.ContentText;
                }
                byte[] bytes = ContentBytes;
                // A missing or unknown charset falls back to DefaultEncoding, and then to UTF-8.
                Encoding encoding = EncodedWord.GetEncoding(ContentType.CharSet);
                if (encoding == null) {
                    encoding = _defaultEncoding == null ? Encoding.UTF8 : _defaultEncoding;
                }
                return encoding.GetString(bytes);
            }
        }

        /// <summary>
        /// Gets the decoded body bytes of a leaf entity.
        /// </summary>
        internal byte[] ContentBytes {
            get {
                if (_body != null) {
                    return _body.ToArray();
                }
                if (_rawBody != null) {
                    return Decode(_rawBody, 0, _rawBody.Length);
                }
                return new byte[0];
            }
        }

        #endregion

        #region Header values

        /// <summary>
        /// Returns the parsed value of the first header of the name, or null when it is missing.
        /// A value that cannot be parsed raises UnparsableHeader; it reads as null when the
        /// settings or a handler ignore it, and throws otherwise.
        /// </summary>
        internal object GetHeaderValue(string name) {
            MailHeader header = _headers[name];
            if (header == null) {
                return null;
            }
            try {
                return header.Value;
            }
            catch (MimeException e) {
                // Content-Type and Content-Disposition failures always read as null, so the
                // ContentType getter falls back to text/plain. The name is compared exactly as the
                // caller passed it.
                if ((_settings & MimeEntitySettings.IgnoreUnparsableHeaders) != 0 || name == "Content-Type" || name == "Content-Disposition") {
                    return null;
                }
                MimeUnparsableHeaderEventHandler handler = _unparsableHeader;
                if (handler != null) {
                    MimeUnparsableHeaderEventArgs args = new MimeUnparsableHeaderEventArgs(header.Name, header.Raw, e, MimeUnparsableHeaderSeverity.Error, MimeUnparsableHeaderStatus.UnableToParse);
                    handler(this, args);
                    // A handler can set Ignore and supply its own Value to use in place of the
                    // parsed one.
                    if (args.Ignore) {
                        return args.Value;
                    }
                }
                // A bare throw rethrows the original MimeException with its stack intact.
                throw;
            }
        }

        private static MimeEntity FindText(MimeEntity entity) {
            if (entity._type == MimeEntityType.Signed || entity._type == MimeEntityType.Message) {
                return entity._contentMessage == null ? null : FindText(entity._contentMessage);
            }
            if (entity.IsMultipart) {
                foreach (MimeEntity part in entity._entities) {
                    MimeEntity text = FindText(part);
                    if (text != null) {
                        return text;
                    }
                }
                return null;
            }
            return entity.ContentType.MediaType.StartsWith("text/", StringComparison.Ordinal) ? entity : null;
        }

        #endregion

        #region Loading

        public void Load(Stream input) {
            if (input == null) {
                throw new ArgumentNullException("input");
            }
            // The whole input is copied before Reset runs, so a failing read leaves the previous
            // content in place.
            MemoryStream ms = new MemoryStream();
            input.CopyTo(ms);
            byte[] data = ms.ToArray();
            Reset();
            // top is true here, so ParseBody may drop the final CRLF of a leaf body.
            Parse(data, 0, data.Length, true);
        }

        public void Load(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                Load(stream);
            }
        }

        /// <summary>
        /// Settings, default encoding, handler, certificate search, the silent flag and the pending
        /// S/MIME fields are not cleared, so they carry over to the next Load.
        /// </summary>
        private void Reset() {
            _headers = new MailHeaderCollection();
            _entities = new MimeEntityCollection();
            _body = null;
            _rawBody = null;
            _contentMessage = null;
            _type = MimeEntityType.Body;
            _preamble = null;
            _epilogue = null;
            _signedContent = null;
            _signedData = null;
            _encryptedData = null;
        }

        private MimeEntity CreateChild(MimeEntity child) {
            // The two flags that stop body parsing are removed, so an entity created below this
            // one always parses its own body.
            child._settings = _settings & ~(MimeEntitySettings.DoNotParseMimeTree | MimeEntitySettings.OnlyParseHeaders);
            child._defaultEncoding = _defaultEncoding;
            child._unparsableHeader = _unparsableHeader;
            child._silent = _silent;
            child._search = _search;
            return child;
        }

        private static int LineEnd(byte[] data, int pos, int end) {
            // Returns the index of the next LF, or end when there is none, so the last line may
            // end without a line break.
            int i = Array.IndexOf(data, (byte)10, pos, end - pos);
            return i < 0 ? end : i;
        }

        private string DecodeHeaderText(byte[] data, int start, int count) {
            try {
                // The UTF8Encoding built with throwOnInvalidBytes throws on invalid sequences,
                // which triggers the fallback. For example, a lone 0xE9 byte is invalid UTF-8 and
                // becomes 'é' in Latin-1.
                return new UTF8Encoding(false, true).GetString(data, start, count);
            }
            catch (DecoderFallbackException) {
                return (_defaultEncoding == null ? Encoding.Latin1 : _defaultEncoding).GetString(data, start, count);
            }
        }

        /// <summary>
        /// Parses the header block and the body between start and end.
        /// </summary>
        internal void Parse(byte[] data, int start, int end, bool top) {
            int pos = start;
            string name = null;
            StringBuilder value = null;
            while (pos < end) {
                int lineEnd = LineEnd(data, pos, end);
                int next = lineEnd < end ? lineEnd + 1 : end;
                int count = lineEnd - pos;
                // A CR just before the LF is dropped, so both CRLF and bare LF line endings work.
                if (count > 0 && data[pos + count - 1] == 13) {
                    count--;
                }
                // The first empty line ends the header block. pos moves past it, so the body
                // starts on the following line.
                if (count == 0) {
                    pos = next;
                    break;
                }
                string line = DecodeHeaderText(data, pos, count);
                pos = next;
                // A folded line is appended with its leading whitespace. "Subject: a" followed by
                // " b" becomes " a b", trimmed to "a b" when the header is flushed.
                if ((line[0] == ' ' || line[0] == '\t') && name != null) {
                    value.Append(line);
                    continue;
                }
                if (name != null) {
                    // A new unfolded line completes the pending header, so a header is added only
                    // once all its continuation lines are collected.
                    _headers.Add(new MailHeader(name, value.ToString().Trim()));
                    name = null;
                }
                int colon = line.IndexOf(':');
                // The text before the first colon must be non-empty and contain no inner space. A
                // line such as "From sender 12:00" fails because "From sender 12" has spaces.
                if (colon > 0 && line.Substring(0, colon).Trim().IndexOf(' ') < 0) {
                    name = line.Substring(0, colon).Trim();
                    value = new StringBuilder(line.Substring(colon + 1));
                }
                // Lines that are no header field (an mbox "From " line, garbage) are skipped.
            }
            // Flushes the last header when the data ends without a blank line.
            if (name != null) {
                _headers.Add(new MailHeader(name, value.ToString().Trim()));
            }
            if ((_settings & (MimeEntitySettings.DoNotParseMimeTree | MimeEntitySettings.OnlyParseHeaders)) != 0) {
                // Copies the body undecoded and stops here, so no child entities or inner message
                // are created.
                _rawBody = new byte[end - pos];
                Array.Copy(data, pos, _rawBody, 0, _rawBody.Length);
                return;
            }
            ParseBody(data, pos, end, top);
        }

        private void ParseBody(byte[] data, int start, int end, bool top) {
            ContentType type = ContentType;
            string media = type.MediaType;
            string boundary = type.IntParameters["boundary"];
            // A multipart type without a boundary parameter is treated as an ordinary leaf body.
            if (media.StartsWith("multipart/", StringComparison.Ordinal) && !string.IsNullOrEmpty(boundary)) {
                ParseMultipart(data, start, end, boundary);
                // The signature is parsed only for exactly two parts, and only when AddPart
                // captured the first part's bytes.
                if (media == "multipart/signed" && _entities.Count == 2 && _signedContent != null) {
                    try {
                        // A detached SignedCms is built over the first part's bytes exactly as
                        // they appeared in the input. The second part's decoded bytes are the
                        // encoded signature.
                        SignedCms cms = new SignedCms(new ContentInfo(_signedContent), true);
                        cms.Decode(_entities[1].ContentBytes);
                        _signedData = new CmsPkcsSignedData(cms);
                        // The content message is the first part object itself, and IsMultipart
                        // becomes false once the type is Signed.
                        _contentMessage = _entities[0];
                        _type = MimeEntityType.Signed;
                    }
                    catch (CryptographicException e) {
                        // Without IgnoreUnparsableSignatures the error is wrapped in a
                        // MimeException. With the flag, the entity stays a plain Multipart with
                        // both parts listed.
                        if ((_settings & MimeEntitySettings.IgnoreUnparsableSignatures) == 0) {
                            throw new MimeException("Unable to parse the message signature.", MimeExceptionStatus.MessageParserError, e);
                        }
                    }
                }
                return;
            }
            if (top && end - start >= 2 && data[end - 2] == 13 && data[end - 1] == 10) {
                // The CRLF that ends a message is written again after the body.
                end -= 2;
            }
            byte[] bytes = Decode(data, start, end);
            _body = new BodyStream(bytes);
            if (media == "message/rfc822") {
                // CreateChild returns its argument, so the cast back to MimeMessage always
                // succeeds.
                MimeMessage inner = (MimeMessage)CreateChild(new MimeMessage());
                inner.Parse(bytes, 0, bytes.Length, false);
                _contentMessage = inner;
                _type = MimeEntityType.Message;
                // The body is dropped because the inner message now holds the content. BuildList
                // writes the inner message, and ContentBytes returns an empty array.
                _body = null;
            } else if (media == "application/pkcs7-mime" || media == "application/x-pkcs7-mime") {
                ParseCms(bytes);
            }
        }

        private void ParseCms(byte[] bytes) {
            try {
                // The content-type identifier inside the CMS ContentInfo chooses the branch. Any
                // other value leaves the entity as a plain Body.
                string kind = ContentInfo.GetContentType(bytes).Value;
                if (kind == "1.2.840.113549.1.7.2") {
                    SignedCms cms = new SignedCms();
                    cms.Decode(bytes);
                    _signedData = new CmsPkcsSignedData(cms);
                    byte[] content = cms.ContentInfo.Content;
                    _contentMessage = CreateChild(new MimeEntity());
                    // The encapsulated content is parsed as a MIME entity with its own headers.
                    _contentMessage.Parse(content, 0, content.Length, false);
                    _type = MimeEntityType.Signed;
                } else if (kind == "1.2.840.113549.1.7.3") {
                    EnvelopedCms cms = new EnvelopedCms();
                    cms.Decode(bytes);
                    // Only decoded here. ContentMessage stays null until Decrypt runs.
                    _encryptedData = new CmsPkcsEnvelopedData(cms, FindCertificates());
                    _type = MimeEntityType.Enveloped;
                }
            }
            catch (CryptographicException e) {
                if ((_settings & MimeEntitySettings.IgnoreUnparsableSignatures) == 0) {
                    throw new MimeException("Unable to parse the S/MIME content.", MimeExceptionStatus.MessageParserError, e);
                }
            }
        }

        private static bool StartsWith(byte[] data, int pos, int end, byte[] prefix) {
            // Compares raw bytes only, so any line that begins with the delimiter bytes matches,
            // whatever follows on that line.
            if (end - pos < prefix.Length) {
                return false;
            }
            for (int i = 0; i < prefix.Length; i++) {
                if (data[pos + i] != prefix[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits the body at its boundary lines. The line break before a boundary line belongs to
        /// the boundary, so a part ends just before it.
        /// </summary>
        private void ParseMultipart(byte[] data, int start, int end, string boundary) {
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            _type = MimeEntityType.Multipart;
            int pos = start;
            int partStart = -1;
            bool closed = false;
            while (pos < end) {
                int lineEnd = LineEnd(data, pos, end);
                int next = lineEnd < end ? lineEnd + 1 : end;
                if (StartsWith(data, pos, end, delimiter)) {
                    // The delimiter is closing when two '-' follow it. The bound check makes sure
                    // the second '-' lies inside the data.
                    bool close = pos + delimiter.Length + 1 < end && data[pos + delimiter.Length] == '-' && data[pos + delimiter.Length + 1] == '-';
                    int before = pos;
                    // Steps back over an LF, and a CR before it, so the line break ends up with
                    // the boundary. For "abc\r\n--b" with the part starting at 0, pos is 5, before
                    // becomes 3, and the part is "abc".
                    if (before > start && data[before - 1] == 10) {
                        before--;
                        if (before > start && data[before - 1] == 13) {
                            before--;
                        }
                    }
                    if (partStart < 0) {
                        if (pos > start) {
                            // Text before the first delimiter becomes the preamble, decoded as
                            // Latin-1, which maps each byte to one character.
                            _preamble = Encoding.Latin1.GetString(data, start, before - start);
                        }
                    } else {
                        // Math.Max keeps an empty part from getting a negative length. For
                        // "--b\r\n--b", partStart is 5 and before is 3, so the part is empty.
                        AddPart(data, partStart, Math.Max(partStart, before));
                    }
                    // The part starts on the line after the delimiter, so anything after the
                    // delimiter on that line is ignored.
                    partStart = next;
                    pos = next;
                    if (close) {
                        closed = true;
                        break;
                    }
                    continue;
                }
                pos = next;
            }
            if (closed) {
                if (pos < end) {
                    // Text after the closing delimiter becomes the epilogue, with trailing CR and
                    // LF removed.
                    _epilogue = Encoding.Latin1.GetString(data, pos, end - pos).TrimEnd('\r', '\n');
                }
            } else if (partStart >= 0 && partStart < end) {
                // Without a closing delimiter the last part runs to the end of the data. A last
                // part with no bytes is not added.
                AddPart(data, partStart, end);
            }
        }

        private void AddPart(byte[] data, int start, int end) {
            // Only the first part of multipart/signed is copied byte for byte, before parsing,
            // because the signature covers exactly those bytes.
            if (_entities.Count == 0 && ContentType.MediaType == "multipart/signed") {
                _signedContent = new byte[end - start];
                Array.Copy(data, start, _signedContent, 0, _signedContent.Length);
            }
            MimeEntity part = CreateChild(new MimeEntity());
            part.Parse(data, start, end, false);
            _entities.Add(part);
        }

        /// <summary>
        /// Removes the Content-Transfer-Encoding of a body.
        /// </summary>
        private byte[] Decode(byte[] data, int start, int end) {
            MemoryStream output = new MemoryStream();
            Stream decoder;
            switch (EntityTransferEncoding) {
                case TransferEncoding.Base64:
                    decoder = new Base64Decoder(output);
                    break;
                case TransferEncoding.QuotedPrintable:
                    decoder = new QuotedDecoder(output);
                    break;
                // 7bit, 8bit, binary and unknown encodings are copied unchanged.
                default:
                    decoder = output;
                    break;
            }
            decoder.Write(data, start, end - start);
            // Closing flushes any bytes the decoder still holds. ToArray still works on a closed
            // MemoryStream.
            decoder.Close();
            return output.ToArray();
        }

        #endregion

        #region Content

        /// <summary>
        /// Makes this a leaf entity holding the given bytes, labelled with the media type.
        /// </summary>
        internal void SetContent(byte[] content, ContentType type, TransferEncoding encoding) {
            // Clears parts, inner message and all crypto state so that the entity is a plain leaf.
            // Preamble and epilogue are kept.
            _entities = new MimeEntityCollection();
            _contentMessage = null;
            _rawBody = null;
            _signedContent = null;
            _signedData = null;
            _encryptedData = null;
            _type = MimeEntityType.Body;
            _body = new BodyStream(content);
            // The setters replace any existing Content-Type and Content-Transfer-Encoding headers.
            ContentType = type;
            EntityTransferEncoding = encoding;
        }

        /// <summary>
        /// Makes this a text entity: the charset names the encoding; plain ASCII with short lines
        /// stays 7bit, other text goes out quoted-printable.
        /// </summary>
        internal void SetText(string text, string mediaType, Encoding encoding) {
            if (text == null) {
                throw new ArgumentNullException("text");
            }
            if (encoding == null) {
                encoding = _defaultEncoding == null ? Encoding.UTF8 : _defaultEncoding;
            }
            byte[] bytes = encoding.GetBytes(text);
            bool sevenBit = true;
            int line = 0;
            foreach (byte b in bytes) {
                // The counter restarts at each LF, so it measures the current line's length in
                // bytes, CR included.
                line = b == 10 ? 0 : line + 1;
                // Any byte of 128 or above, any NUL, or a line longer than 998 bytes rules out
                // 7bit. For example, "é" in UTF-8 gives two bytes above 127.
                if (b >= 128 || b == 0 || line > 998) {
                    sevenBit = false;
                    break;
                }
            }
            ContentType type = new ContentType(mediaType);
            // WebName is the charset label, for example "utf-8" for UTF8Encoding.
            type.IntParameters["charset"] = encoding.WebName;
            // When the text is not 7bit, base64 is chosen if EncodingUtil.ContainsBinaryBytes
            // reports true for the encoding, and quoted-printable otherwise.
            TransferEncoding transfer = sevenBit ? TransferEncoding.SevenBit : EncodingUtil.ContainsBinaryBytes(encoding) ? TransferEncoding.Base64 : TransferEncoding.QuotedPrintable;
            SetContent(bytes, type, transfer);
        }

        #endregion

        #region Writing

        /// <summary>
        /// Gives every multipart entity in the tree a boundary.
        /// </summary>
        public void UpdateBoundaries() {
            // A Signed entity with parts is a built or parsed multipart/signed, which IsMultipart
            // excludes, so it is named here separately.
            if (IsMultipart || _type == MimeEntityType.Signed && _entities.Count > 0) {
                ContentType type = ContentType;
                if (string.IsNullOrEmpty(type.IntParameters["boundary"])) {
                    // Example of the form: "----=_NextPart_" followed by 32 hex digits. An
                    // existing boundary is never replaced.
                    type.IntParameters["boundary"] = "----=_NextPart_" + Guid.NewGuid().ToString("N");
                    // Assigning back stores the value as the Content-Type header, even when the
                    // getter had built it fresh.
                    ContentType = type;
                }
                foreach (MimeEntity part in _entities) {
                    part.UpdateBoundaries();
                }
            }
            // The first part of a Signed entity is already reached through _entities, so only
            // message/rfc822 content is followed here.
            if (_contentMessage != null && _type == MimeEntityType.Message) {
                _contentMessage.UpdateBoundaries();
            }
        }

        /// <summary>
        /// Lists the items MimeStreamBuilder writes: null is a CRLF, a string a line, a MailHeader
        /// a header, a MimeEntity its body, a byte array raw bytes.
        /// </summary>
        public void BuildList(ArrayList items, bool top, bool signed) {
            // MIME-Version is added only at the top level, and only when it is missing.
            if (top && _headers["MIME-Version"] == null) {
                items.Add(new MailHeader("MIME-Version", "1.0"));
            }
            foreach (MailHeader header in _headers) {
                if (top && (_settings & MimeEntitySettings.DoNotWriteBcc) != 0 && string.Compare(header.Name, "Bcc", StringComparison.OrdinalIgnoreCase) == 0) {
                    continue;
                }
                // Address-list headers that ended up with no entries are left out, since an empty
                // value would be written.
                if (header.IsEmptyList) {
                    continue;
                }
                items.Add(header);
            }
            // The null item is the blank line that separates headers from the body.
            items.Add(null);
            if (_rawBody != null) {
                // A body kept raw is written exactly as read, still in its transfer encoding.
                items.Add(_rawBody);
            } else if (_entities.Count > 0 && (IsMultipart || _type == MimeEntityType.Signed)) {
                string boundary = "--" + ContentType.IntParameters["boundary"];
                if (_preamble != null) {
                    items.Add(_preamble);
                }
                for (int i = 0; i < _entities.Count; i++) {
                    items.Add(boundary);
                    // The first part of signed content is written from the stored bytes, with a
                    // CRLF added, so the output matches the signature byte for byte.
                    if (i == 0 && _signedContent != null) {
                        items.Add(_signedContent);
                        items.Add(null);
                    } else {
                        _entities[i].BuildList(items, false, signed);
                    }
                }
                // The closing delimiter is always written, even when the parsed input had none.
                items.Add(boundary + "--");
                if (_epilogue != null) {
                    items.Add(_epilogue);
                }
            } else if (_type == MimeEntityType.Message && _contentMessage != null) {
                // The inner message's headers and body follow this entity's blank line directly.
                _contentMessage.BuildList(items, false, signed);
            } else {
                items.Add(this);
            }
        }

        /// <summary>
        /// Writes the body encoded by its Content-Transfer-Encoding.
        /// </summary>
        public void WriteBodyTo(Stream output) {
            byte[] content = ContentBytes;
            // An empty body writes nothing, not even an encoder's output.
            if (content.Length == 0) {
                return;
            }
            MemoryStream encoded = new MemoryStream();
            Stream encoder;
            switch (EntityTransferEncoding) {
                case TransferEncoding.Base64:
                    encoder = new Base64Encoder(encoded);
                    break;
                case TransferEncoding.QuotedPrintable:
                    encoder = new QuotedEncoder(encoded, !ContentType.MediaType.StartsWith("text/", StringComparison.Ordinal), true);
                    break;
                default:
                    // Any encoding other than base64 and quoted-printable writes the bytes
                    // unchanged.
                    output.Write(content, 0, content.Length);
                    return;
            }
            encoder.Write(content, 0, content.Length);
            encoder.Close();
            byte[] bytes = encoded.ToArray();
            output.Write(bytes, 0, bytes.Length);
        }

        internal byte[] ToBytes(bool top) {
            MemoryStream output = new MemoryStream();
            WriteTo(output, top);
            return output.ToArray();
        }

        private void WriteTo(Stream output, bool top) {
            MimeStreamBuilder builder = new MimeStreamBuilder(this, top, false, _defaultEncoding);
            byte[] buffer = new byte[8192];
            int n;
            // Copies in 8 KB chunks until the builder's Read returns 0.
            while ((n = builder.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, n);
            }
        }

        public void Save(Stream output) {
            if (output == null) {
                throw new ArgumentNullException("output");
            }
            WriteTo(output, true);
        }

        public void Save(string path) {
            // FileMode.Create truncates an existing file.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                Save(stream);
            }
        }

        #endregion

        #region Copies

        /// <summary>
        /// Returns a deep copy of the same type; bodies are shared until one side writes.
        /// </summary>
        public MimeEntity Clone() {
            // Creates an instance of the runtime type, so every subclass needs a public
            // parameterless constructor.
            MimeEntity clone = (MimeEntity)Activator.CreateInstance(GetType());
            CopyTo(clone);
            return clone;
        }

        /// <summary>
        /// Returns the same content as a MimeMessage.
        /// </summary>
        public MimeMessage ToMessage() {
            MimeMessage message = new MimeMessage();
            CopyTo(message);
            return message;
        }

        protected virtual void CopyTo(MimeEntity target) {
            target._headers = new MailHeaderCollection();
            foreach (MailHeader header in _headers) {
                target._headers.Add(header.Clone());
            }
            target._body = _body == null ? null : _body.Clone();
            // The raw body array is shared with the clone.
            target._rawBody = _rawBody;
            target._entities = new MimeEntityCollection();
            foreach (MimeEntity part in _entities) {
                target._entities.Add(part.Clone());
            }
            // For signed entities with parts, the clone's content message is its own first part,
            // not a separate copy. This keeps the same sharing as in the source.
            target._contentMessage = _contentMessage == null ? null : _type == MimeEntityType.Signed && _entities.Count > 0 ? target._entities[0] : _contentMessage.Clone();
            target._type = _type;
            target._preamble = _preamble;
            target._epilogue = _epilogue;
            target._settings = _settings;
            target._defaultEncoding = _defaultEncoding;
            target._unparsableHeader = _unparsableHeader;
            // The signed bytes and CMS objects are shared with the clone, not copied.
            target._signedContent = _signedContent;
            target._signedData = _signedData;
            target._encryptedData = _encryptedData;
            target._silent = _silent;
            target._search = _search;
        }

        #endregion

        #region S/MIME

        private X509Certificate2Collection FindCertificates() {
            // Without a certificate search the result is an empty collection, so callers never see
            // null.
            return _search == null ? new X509Certificate2Collection() : _search.FindCertificates();
        }

        private X509Certificate2 FindPrivateKey(X509Certificate certificate) {
            X509Certificate2 public2 = certificate.Certificate2;
            // A certificate that already carries its private key is used directly. Otherwise a
            // search result with the same thumbprint and a private key must exist, or a
            // MimeException is thrown.
            if (public2.HasPrivateKey) {
                return public2;
            }
            foreach (X509Certificate2 candidate in FindCertificates()) {
                if (candidate.HasPrivateKey && candidate.Thumbprint == public2.Thumbprint) {
                    return candidate;
                }
            }
            throw new MimeException("The private key of the signer certificate was not found.", MimeExceptionStatus.OperationError);
        }

        /// <summary>
        /// The content as a part, without the line break the writer puts after a body: that one
        /// belongs to the boundary (or the end) that follows.
        /// </summary>
        private static byte[] CmsContent(MimeEntity content) {
            // Serialized with top false, so no MIME-Version header is added.
            byte[] bytes = content.ToBytes(false);
            // Example: bytes ending "body\r\n" become "body", which is what a reader sees between
            // the part's start and the next boundary.
            if (bytes.Length >= 2 && bytes[bytes.Length - 2] == 13 && bytes[bytes.Length - 1] == 10) {
                Array.Resize(ref bytes, bytes.Length - 2);
            }
            return bytes;
        }

        public void PrepareSignedContent(MimeEntity content, MimeSignedContentType kind, HashAlgorithmType digest, X509Certificate[] signers) {
            // Only stores the arguments. Nothing is signed until Sign runs.
            _pendingContent = content;
            _pendingKind = kind;
            _pendingDigest = digest;
            _pendingCertificates = signers;
        }

        public void EnvelopContent(MimeEntity content, string contentEncryptionOid, X509Certificate[] recipients) {
            _pendingContent = content;
            // This overwrites _pendingContent and _pendingCertificates, which PrepareSignedContent
            // also sets.
            _pendingOid = contentEncryptionOid;
            _pendingCertificates = recipients;
        }

        /// <summary>
        /// Signs the prepared content: detached as multipart/signed, or enveloped as
        /// application/pkcs7-mime signed-data.
        /// </summary>
        public void Sign() {
            if (_pendingContent == null || _pendingKind == MimeSignedContentType.None) {
                throw new MimeException("No content has been prepared for signing.", MimeExceptionStatus.OperationError);
            }
            MimeEntity content = _pendingContent;
            byte[] bytes = CmsContent(content);
            bool detached = _pendingKind == MimeSignedContentType.Detached;
            // When detached is true, the content is left out of the encoded CMS and travels as the
            // first MIME part.
            SignedCms cms = new SignedCms(new ContentInfo(bytes), detached);
            foreach (X509Certificate certificate in _pendingCertificates) {
                X509Certificate2 key = FindPrivateKey(certificate);
                if ((_settings & MimeEntitySettings.SkipCertificateUsageCheck) == 0 && !SmimeSignedAttributes.IsValidForSigning(key)) {
                    throw new MimeException("The signer certificate is not valid for signing e-mail.", MimeExceptionStatus.OperationError);
                }
                CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, key);
                signer.DigestAlgorithm = new Oid(CmsPkcsSignerInfo.ToOid(_pendingDigest));
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                SmimeSignedAttributes.Add(signer, key, (_settings & MimeEntitySettings.DisableSMimeCapabilitiesAttribute) == 0, (_settings & MimeEntitySettings.DisableEncryptionKeyPreference) == 0);
                // Each pass adds one SignerInfo. The silent flag is passed as
                // SignedCms.ComputeSignature's silent argument.
                cms.ComputeSignature(signer, _silent);
            }
            byte[] signature = cms.Encode();
            // These headers are removed before the entity is rebuilt as a container, so the
            // content's old description does not stay on the outer entity.
            _headers.Remove("Content-Type");
            _headers.Remove("Content-Transfer-Encoding");
            _headers.Remove("Content-Disposition");
            if (detached) {
                ContentType type = new ContentType("multipart/signed");
                type.IntParameters["protocol"] = "application/pkcs7-signature";
                type.IntParameters["micalg"] = CmsPkcsSignerInfo.ToMicAlg(_pendingDigest);
                MimeEntity part = new MimeEntity();
                part.SetContent(signature, new ContentType("application/pkcs7-signature; name=smime.p7s"), TransferEncoding.Base64);
                part.Headers.Add("Content-Disposition", "attachment; filename=smime.p7s");
                // SetContent runs before the parts are added because it replaces _entities. The
                // Content-Transfer-Encoding it writes and the empty body are then removed, so the
                // entity becomes a multipart container.
                SetContent(new byte[0], type, TransferEncoding.SevenBit);
                _headers.Remove("Content-Transfer-Encoding");
                _body = null;
                _entities.Add(content);
                _entities.Add(part);
                // Keeping the exact signed bytes makes BuildList write the first part as it was
                // signed.
                _signedContent = bytes;
                _contentMessage = content;
            } else {
                // The signature data embeds the content, so this entity's body is the CMS blob
                // alone.
                SetContent(signature, new ContentType("application/pkcs7-mime; smime-type=signed-data; name=smime.p7m"), TransferEncoding.Base64);
                _headers.Add("Content-Disposition", "attachment; filename=smime.p7m");
                _contentMessage = content;
            }
            _signedData = new CmsPkcsSignedData(cms);
            _type = MimeEntityType.Signed;
            _pendingContent = null;
        }

        /// <summary>
        /// Encrypts the enveloped content to its recipients as application/pkcs7-mime
        /// enveloped-data.
        /// </summary>
        public void Encrypt() {
            if (_pendingContent == null || _pendingOid == null) {
                throw new MimeException("No content has been prepared for encryption.", MimeExceptionStatus.OperationError);
            }
            byte[] bytes = CmsContent(_pendingContent);
            // The content encryption algorithm is the OID string the caller passed to
            // EnvelopContent.
            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(bytes), new AlgorithmIdentifier(new Oid(_pendingOid)));
            CmsRecipientCollection recipients = new CmsRecipientCollection();
            X509Certificate2Collection known = new X509Certificate2Collection();
            foreach (X509Certificate certificate in _pendingCertificates) {
                // Each recipient is identified by issuer and serial number. The same certificates
                // are kept for the EncryptedData view.
                recipients.Add(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, certificate.Certificate2));
                known.Add(certificate.Certificate2);
            }
            cms.Encrypt(recipients);
            byte[] encoded = cms.Encode();
            _headers.Remove("Content-Type");
            _headers.Remove("Content-Disposition");
            SetContent(encoded, new ContentType("application/pkcs7-mime; smime-type=enveloped-data; name=smime.p7m"), TransferEncoding.Base64);
            _headers.Add("Content-Disposition", "attachment; filename=smime.p7m");
            // The just-encoded blob is decoded again, so EncryptedData reflects the bytes that
            // will be written.
            EnvelopedCms decoded = new EnvelopedCms();
            decoded.Decode(encoded);
            known.AddRange(FindCertificates());
            _encryptedData = new CmsPkcsEnvelopedData(decoded, known);
            _type = MimeEntityType.Enveloped;
            _pendingContent = null;
            _pendingOid = null;
        }

        /// <summary>
        /// Decrypts enveloped content with a private key found by CertificateSearch (or the
        /// user's store); the content becomes ContentMessage.
        /// </summary>
        public void Decrypt() {
            if (_type != MimeEntityType.Enveloped) {
                throw new MimeException("The entity is not encrypted.", MimeExceptionStatus.OperationError);
            }
            EnvelopedCms cms = new EnvelopedCms();
            // ContentBytes removes the base64 transfer encoding to give the encoded CMS.
            cms.Decode(ContentBytes);
            try {
                // The search results are passed as an extra certificate store for finding a
                // matching private key.
                cms.Decrypt(FindCertificates());
            }
            catch (CryptographicException e) {
                throw new MimeException("Unable to decrypt the message: " + e.Message, MimeExceptionStatus.OperationError, e);
            }
            byte[] content = cms.ContentInfo.Content;
            MimeEntity inner = CreateChild(new MimeEntity());
            inner.Parse(content, 0, content.Length, false);
            // The type stays Enveloped. Only ContentMessage changes, to the parsed plaintext
            // entity.
            _contentMessage = inner;
        }

        /// <summary>
        /// Checks every signature, and unless verifySignatureOnly the signer certificate chains.
        /// </summary>
        public SignatureCertificateValidationResult VerifySignatures(bool verifySignatureOnly, CertificateValidationSettings options) {
            if (_type != MimeEntityType.Signed || _signedData == null) {
                throw new MimeException("The entity is not signed.", MimeExceptionStatus.OperationError);
            }
            SignedCms cms;
            // Detached signatures are checked against the stored first-part bytes. Enveloping ones
            // decode the body, which embeds the content.
            if (_signedContent != null) {
                cms = new SignedCms(new ContentInfo(_signedContent), true);
                cms.Decode(_entities[1].ContentBytes);
            } else {
                cms = new SignedCms();
                cms.Decode(ContentBytes);
            }
            SignatureCertificateVerificationStatus status = SignatureCertificateVerificationStatus.Valid;
            CertificateVerificationStatus validation = CertificateVerificationStatus.Valid;
            X509Certificate2Collection known = FindCertificates();
            foreach (SignerInfo info in cms.SignerInfos) {
                // Uses the certificate embedded in the CMS, and otherwise the first search result
                // matching the signer identifier.
                X509Certificate2 certificate = info.Certificate;
                if (certificate == null) {
                    foreach (X509Certificate2 candidate in known) {
                        if (SubjectId.Matches(info.SignerIdentifier, candidate)) {
                            certificate = candidate;
                            break;
                        }
                    }
                }
                if (certificate == null) {
                    // Flags add up across signers, so the result reports every kind of failure
                    // that occurred.
                    status |= SignatureCertificateVerificationStatus.CertificateNotAvailable;
                    continue;
                }
                try {
                    // The second argument makes CheckSignature check only the signature, and the
                    // chain is validated separately below.
                    info.CheckSignature(new X509Certificate2Collection(certificate), true);
                }
                catch (CryptographicException) {
                    status |= SignatureCertificateVerificationStatus.SignatureNotValid;
                    continue;
                }
                if (!verifySignatureOnly) {
                    // The certificates carried in the CMS are given to chain validation as extra
                    // certificates.
                    CertificateVerificationStatus chain = (options == null ? CertificateValidationSettings.Default : options).Validate(certificate, cms.Certificates);
                    if (chain != CertificateVerificationStatus.Valid) {
                        status |= SignatureCertificateVerificationStatus.CertificateNotValid;
                        // The chain status of each failing signer is OR-ed together.
                        validation |= chain;
                    }
                }
            }
            return new SignatureCertificateValidationResult(status, validation);
        }

        #endregion
    }
}
