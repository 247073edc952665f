using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using NorraTix.Security.Cryptography.Pkcs;

namespace NorraTix.Security.Certificates
{
    /// <summary>
    /// Finds the certificate of a signer or recipient, with its private key when asked.
    /// </summary>
    internal interface ICertificateSearch
    {
        X509Certificate2 Find(SubjectId subject, bool needPrivateKey);
    }

    /// <summary>
    /// The certificate searches on offer.
    /// </summary>
    internal static class CertificateSearching
    {
        private static readonly ICertificateSearch _default = new StoreCertificateSearch();

        /// <summary>
        /// Searches the current user's personal store, then the machine's; other people's
        /// certificates too when no private key is needed.
        /// </summary>
        public static ICertificateSearch Default
        {
            get { return _default; }
        }

        private class StoreCertificateSearch : ICertificateSearch
        {
            public X509Certificate2 Find(SubjectId subject, bool needPrivateKey)
            {
                X509Certificate2 found = Find(subject, needPrivateKey, StoreName.My, StoreLocation.CurrentUser);
                if (found == null)
                    found = Find(subject, needPrivateKey, StoreName.My, StoreLocation.LocalMachine);
                if (found == null && !needPrivateKey)
                    found = Find(subject, false, StoreName.AddressBook, StoreLocation.CurrentUser);
                return found;
            }

            private static X509Certificate2 Find(SubjectId subject, bool needPrivateKey, StoreName name, StoreLocation location)
            {
                X509Store store = new X509Store(name, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                }
                catch (CryptographicException)
                {
                    // A store this platform does not have, or that does not exist yet.
                    return null;
                }
                try
                {
                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        if (subject.Matches(certificate) && (!needPrivateKey || certificate.HasPrivateKey))
                            return certificate;
                    }
                    return null;
                }
                finally
                {
                    store.Close();
                }
            }
        }
    }
}
