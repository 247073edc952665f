using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security.Certificates
{
    /// <summary>
    /// How a signer's certificate chain is checked: trust and time; revocation is not looked up.
    /// </summary>
    internal class CertificateValidationSettings
    {
        private readonly X509RevocationMode _revocationMode = X509RevocationMode.NoCheck;

        public static CertificateValidationSettings Default
        {
            get { return new CertificateValidationSettings(); }
        }

        internal X509Chain CreateChain()
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = _revocationMode;
            return chain;
        }
    }
}
