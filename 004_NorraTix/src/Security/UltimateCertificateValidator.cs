/*
 * Bridges a TLS handshake's server certificate check to the client's CertificateReceived event.
 * Validate packs the certificate, chain and policy errors into event args, calls the handler with
 * the owner as sender, and returns the args' Accept as the handshake's verdict.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security
{
    /// <summary>
    /// Puts the server certificate a TLS handshake receives before the client's CertificateReceived
    /// event. Validate has the shape of RemoteCertificateValidationCallback.
    /// </summary>
    internal class UltimateCertificateValidator
    {
        private readonly object _owner;
        private readonly CertificateReceivedEventHandler _handler;

        public UltimateCertificateValidator(object owner, CertificateReceivedEventHandler handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            X509Certificate2 certificate2 = certificate as X509Certificate2;
            // A certificate of the base type is rebuilt from its raw bytes so the args always
            // carry an X509Certificate2; a null certificate stays null and is passed on as null.
            if (certificate2 == null && certificate != null)
                certificate2 = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            CertificateReceivedEventArgs e = new CertificateReceivedEventArgs(certificate2, chain, errors);
            if (_handler != null)
                _handler(_owner, e);
            return e.Accept;
        }
    }
}
