using System.Collections;
using System.Security.Cryptography.Pkcs;

using NorraTix.Security.Certificates;

namespace NorraTix.Security.Cryptography.Pkcs
{
    /// <summary>
    /// One signer of a signed message: who signed, with which certificate and digest.
    /// </summary>
    internal class CmsPkcsSignerInfo
    {
        private readonly SignerInfo _info;

        internal CmsPkcsSignerInfo(SignerInfo info)
        {
            _info = info;
        }

        public SubjectId SignerIdentifier
        {
            get { return new SubjectId(_info.SignerIdentifier); }
        }

        /// <summary>
        /// Gets the signer's certificate when the message carries it; otherwise null.
        /// </summary>
        public X509Certificate X509Certificate
        {
            get { return _info.Certificate == null ? null : new X509Certificate(_info.Certificate); }
        }

        /// <summary>
        /// Gets the digest of the signature; (HashAlgorithmType)~0 for one this library does not name.
        /// </summary>
        public HashAlgorithmType ToDigestAlgorithm()
        {
            switch (_info.DigestAlgorithm.Value)
            {
                case "1.2.840.113549.2.5":
                    return HashAlgorithmType.Md5;
                case "1.3.14.3.2.26":
                    return HashAlgorithmType.Sha1;
                case "2.16.840.1.101.3.4.2.1":
                    return HashAlgorithmType.Sha256;
                case "2.16.840.1.101.3.4.2.2":
                    return HashAlgorithmType.Sha384;
                case "2.16.840.1.101.3.4.2.3":
                    return HashAlgorithmType.Sha512;
                default:
                    return (HashAlgorithmType)~0;
            }
        }
    }

    /// <summary>
    /// The signers of a signed message.
    /// </summary>
    internal class CmsPkcsSignerInfoCollection : IEnumerable
    {
        private readonly ArrayList _list = new ArrayList();

        internal CmsPkcsSignerInfoCollection(SignerInfoCollection infos)
        {
            foreach (SignerInfo info in infos)
                _list.Add(new CmsPkcsSignerInfo(info));
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }
}
