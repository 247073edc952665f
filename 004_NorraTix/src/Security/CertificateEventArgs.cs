using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security
{
    /// <summary>
    /// Represents the method that handles the CertificateReceived event.
    /// </summary>
    public delegate void CertificateReceivedEventHandler(object sender, CertificateReceivedEventArgs e);

    /// <summary>
    /// Represents the method that handles the CertificateRequired event.
    /// </summary>
    public delegate void CertificateRequiredEventHandler(object sender, CertificateRequiredEventArgs e);

    /// <summary>
    /// Provides data for the CertificateReceived event: the server's certificate, its chain and
    /// what the check found. Accept starts true when the check found nothing.
    /// </summary>
    public class CertificateReceivedEventArgs : EventArgs
    {
        private readonly X509Certificate2 _certificate;
        private readonly X509Chain _chain;
        private readonly SslPolicyErrors _errors;
        private bool _accept;

        internal CertificateReceivedEventArgs(X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            _certificate = certificate;
            _chain = chain;
            _errors = errors;
            _accept = errors == SslPolicyErrors.None;
        }

        /// <summary>Gets the server's certificate.</summary>
        public X509Certificate2 ServerCertificate { get { return _certificate; } }

        /// <summary>Gets the chain built for the server's certificate.</summary>
        public X509Chain CertificateChain { get { return _chain; } }

        /// <summary>Gets what the check of the certificate found.</summary>
        public SslPolicyErrors PolicyErrors { get { return _errors; } }

        /// <summary>Gets or sets a value telling whether the certificate is accepted.</summary>
        public bool Accept
        {
            get { return _accept; }
            set { _accept = value; }
        }
    }

    /// <summary>
    /// Provides data for the CertificateRequired event: the issuers the server accepts. A handler
    /// answers by setting Certificate.
    /// </summary>
    public class CertificateRequiredEventArgs : EventArgs
    {
        private readonly string[] _issuers;
        private X509Certificate2 _certificate;

        internal CertificateRequiredEventArgs(string[] acceptableIssuers)
        {
            _issuers = acceptableIssuers;
        }

        /// <summary>Gets the distinguished names of the issuers the server accepts.</summary>
        public string[] AcceptableIssuers { get { return _issuers; } }

        /// <summary>Gets or sets the client certificate to send; null sends none.</summary>
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }
    }
}
