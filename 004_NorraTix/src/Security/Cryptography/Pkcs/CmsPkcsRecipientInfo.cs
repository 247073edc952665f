using System.Collections;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using NorraTix.Security.Certificates;
using X509Certificate = NorraTix.Security.Certificates.X509Certificate;

namespace NorraTix.Security.Cryptography.Pkcs
{
    /// <summary>
    /// One recipient of an encrypted message, with the certificate when it is known.
    /// </summary>
    internal class CmsPkcsRecipientInfo
    {
        private readonly SubjectId _identifier;
        private readonly X509Certificate _certificate;

        internal CmsPkcsRecipientInfo(RecipientInfo info, X509Certificate certificate)
        {
            _identifier = new SubjectId(info.RecipientIdentifier);
            _certificate = certificate;
        }

        public SubjectId RecipientIdentifier
        {
            get { return _identifier; }
        }

        /// <summary>
        /// Gets the recipient's certificate: the one encrypted to, or the one the search found;
        /// null when neither.
        /// </summary>
        public X509Certificate X509Certificate
        {
            get { return _certificate; }
        }
    }

    /// <summary>
    /// The recipients of an encrypted message.
    /// </summary>
    internal class CmsPkcsRecipientInfoCollection : IEnumerable
    {
        private readonly ArrayList _list = new ArrayList();

        internal CmsPkcsRecipientInfoCollection(RecipientInfoCollection infos, X509Certificate[] known, ICertificateSearch search)
        {
            foreach (RecipientInfo info in infos)
            {
                SubjectId id = new SubjectId(info.RecipientIdentifier);
                X509Certificate certificate = null;
                if (known != null)
                {
                    foreach (X509Certificate candidate in known)
                    {
                        if (id.Matches(candidate.Certificate))
                        {
                            certificate = candidate;
                            break;
                        }
                    }
                }
                if (certificate == null && search != null)
                {
                    X509Certificate2 found = search.Find(id, false);
                    if (found != null)
                        certificate = new X509Certificate(found);
                }
                _list.Add(new CmsPkcsRecipientInfo(info, certificate));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }
}
