using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security
{
    /// <summary>
    /// Data of the CertificateReceived event: the server certificate, the faults the platform found
    /// in it, and whether to accept it (initially true only if there are none).
    /// </summary>
    public class CertificateReceivedEventArgs : EventArgs
    {
        private readonly X509Certificate2 _serverCertificate;
        private readonly SslPolicyErrors _policyErrors;
        private bool _accept;

        internal CertificateReceivedEventArgs(X509Certificate2 serverCertificate, SslPolicyErrors policyErrors)
        {
            _serverCertificate = serverCertificate;
            _policyErrors = policyErrors;
            _accept = policyErrors == SslPolicyErrors.None;
        }

        /// <summary>Gets the certificate the server presented.</summary>
        public X509Certificate2 ServerCertificate
        {
            get { return _serverCertificate; }
        }

        /// <summary>Gets the faults found in the certificate: name mismatch, chain errors, none sent.</summary>
        public SslPolicyErrors PolicyErrors
        {
            get { return _policyErrors; }
        }

        /// <summary>Gets or sets whether the connection goes on with this certificate.</summary>
        public bool Accept
        {
            get { return _accept; }
            set { _accept = value; }
        }
    }

    public delegate void CertificateReceivedEventHandler(object sender, CertificateReceivedEventArgs e);

    /// <summary>
    /// Data of the CertificateRequired event: the issuers the server accepts, and the client
    /// certificate (with its private key) to present, if any.
    /// </summary>
    public class CertificateRequiredEventArgs : EventArgs
    {
        private readonly string[] _acceptableIssuers;
        private X509Certificate2 _certificate;

        internal CertificateRequiredEventArgs(string[] acceptableIssuers)
        {
            _acceptableIssuers = acceptableIssuers ?? new string[0];
        }

        /// <summary>Gets the distinguished names of the issuers the server accepts.</summary>
        public string[] AcceptableIssuers
        {
            get { return _acceptableIssuers; }
        }

        /// <summary>Gets or sets the client certificate to present; null presents none.</summary>
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }
    }

    public delegate void CertificateRequiredEventHandler(object sender, CertificateRequiredEventArgs e);

    /// <summary>Decides on a server certificate during the TLS handshake by raising CertificateReceived.</summary>
    internal class UltimateCertificateValidator
    {
        private readonly object _owner;
        private readonly CertificateReceivedEventHandler _handler;

        public UltimateCertificateValidator(object owner, CertificateReceivedEventHandler handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public bool Validate(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            X509Certificate2 certificate2 = certificate as X509Certificate2;
            if (certificate2 == null && certificate != null)
            {
                certificate2 = new X509Certificate2(certificate);
            }
            CertificateReceivedEventArgs e = new CertificateReceivedEventArgs(certificate2, errors);
            if (_handler != null)
            {
                _handler(_owner, e);
            }
            return e.Accept;
        }
    }

    /// <summary>Supplies the client certificate during the TLS handshake by raising CertificateRequired.</summary>
    internal class UltimateCertificateProvider
    {
        private readonly object _owner;
        private readonly CertificateRequiredEventHandler _handler;

        public UltimateCertificateProvider(object owner, CertificateRequiredEventHandler handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public X509Certificate2 Select(string[] acceptableIssuers)
        {
            CertificateRequiredEventArgs e = new CertificateRequiredEventArgs(acceptableIssuers);
            if (_handler != null)
            {
                _handler(_owner, e);
            }
            return e.Certificate;
        }
    }
}
