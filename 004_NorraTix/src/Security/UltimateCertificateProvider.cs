using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security
{
    /// <summary>
    /// Asks the client's CertificateRequired event for a client certificate when a TLS handshake
    /// needs one. Select has the shape of LocalCertificateSelectionCallback.
    /// </summary>
    internal class UltimateCertificateProvider
    {
        private readonly object _owner;
        private readonly CertificateRequiredEventHandler _handler;

        public UltimateCertificateProvider(object owner, CertificateRequiredEventHandler handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public X509Certificate Select(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            CertificateRequiredEventArgs e = new CertificateRequiredEventArgs(acceptableIssuers);
            if (_handler != null)
                _handler(_owner, e);
            return e.Certificate;
        }
    }
}
