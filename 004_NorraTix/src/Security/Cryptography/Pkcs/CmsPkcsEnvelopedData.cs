using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using NorraTix.Security.Certificates;
using X509Certificate = NorraTix.Security.Certificates.X509Certificate;

namespace NorraTix.Security.Cryptography.Pkcs
{
    /// <summary>
    /// CMS enveloped data (enveloped-data pkcs7-mime) over the framework's EnvelopedCms.
    /// </summary>
    internal class CmsPkcsEnvelopedData
    {
        private readonly EnvelopedCms _cms;
        private readonly X509Certificate[] _recipients;
        private ICertificateSearch _search;

        private CmsPkcsEnvelopedData(EnvelopedCms cms, X509Certificate[] recipients, ICertificateSearch search)
        {
            _cms = cms;
            _recipients = recipients;
            _search = search;
        }

        /// <summary>
        /// Gets or sets the search for the recipients' certificates and private keys.
        /// </summary>
        public ICertificateSearch CertificateSearch
        {
            get { return _search; }
            set { _search = value; }
        }

        public CmsPkcsRecipientInfoCollection RecipientInfos
        {
            get { return new CmsPkcsRecipientInfoCollection(_cms.RecipientInfos, _recipients, _search); }
        }

        public CmsPkcsAlgorithmIdentifier ContentEncryptionAlgorithm
        {
            get { return new CmsPkcsAlgorithmIdentifier(_cms.ContentEncryptionAlgorithm.Oid); }
        }

        /// <summary>
        /// Gets a value telling whether the search finds a private key of any recipient.
        /// </summary>
        public bool HasPrivateKey
        {
            get { return FindKey(out _) != null; }
        }

        /// <summary>
        /// Gets the content: after Decrypt the plain content, before it the encrypted bytes.
        /// </summary>
        public byte[] Content
        {
            get { return _cms.ContentInfo.Content; }
        }

        public byte[] Encode()
        {
            return _cms.Encode();
        }

        public static CmsPkcsEnvelopedData Decode(byte[] encoded, ICertificateSearch search)
        {
            EnvelopedCms cms = new EnvelopedCms();
            cms.Decode(encoded);
            return new CmsPkcsEnvelopedData(cms, null, search);
        }

        /// <summary>
        /// Encrypts the content to each recipient with the content encryption named by its OID.
        /// </summary>
        public static CmsPkcsEnvelopedData Encrypt(byte[] content, string contentEncryptionOid, X509Certificate[] recipients, ICertificateSearch search)
        {
            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(content), new AlgorithmIdentifier(new Oid(contentEncryptionOid)));
            CmsRecipientCollection list = new CmsRecipientCollection();
            foreach (X509Certificate recipient in recipients)
                list.Add(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipient.Certificate));
            cms.Encrypt(list);
            return new CmsPkcsEnvelopedData(cms, recipients, search);
        }

        /// <summary>
        /// Decrypts with the first recipient whose private key the search finds, and returns
        /// the plain content.
        /// </summary>
        public byte[] Decrypt()
        {
            RecipientInfo recipient;
            X509Certificate2 certificate = FindKey(out recipient);
            if (certificate == null)
                throw new CryptographicException("No certificate with a private key was found for any recipient of the message.");
            _cms.Decrypt(recipient, new X509Certificate2Collection(certificate));
            return _cms.ContentInfo.Content;
        }

        private X509Certificate2 FindKey(out RecipientInfo recipient)
        {
            ICertificateSearch search = _search ?? CertificateSearching.Default;
            foreach (RecipientInfo info in _cms.RecipientInfos)
            {
                X509Certificate2 certificate = search.Find(new SubjectId(info.RecipientIdentifier), true);
                if (certificate != null)
                {
                    recipient = info;
                    return certificate;
                }
            }
            recipient = null;
            return null;
        }
    }

    /// <summary>
    /// An algorithm by its object identifier.
    /// </summary>
    internal class CmsPkcsAlgorithmIdentifier
    {
        private readonly Oid _objectId;

        internal CmsPkcsAlgorithmIdentifier(Oid objectId)
        {
            _objectId = objectId;
        }

        public Oid ObjectId
        {
            get { return _objectId; }
        }
    }
}
