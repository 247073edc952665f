using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace NorraTix.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Names the certificate of a signer or recipient: by issuer and serial number, or by subject
    /// key identifier.
    /// </summary>
    [Serializable]
    internal class SubjectId
    {
        private readonly string _issuer;
        private readonly string _serialNumber;
        private readonly string _keyId;

        internal SubjectId(SubjectIdentifier id)
        {
            if (id.Type == SubjectIdentifierType.SubjectKeyIdentifier)
            {
                _keyId = (string)id.Value;
            }
            else if (id.Type == SubjectIdentifierType.IssuerAndSerialNumber)
            {
                X509IssuerSerial issuerSerial = (X509IssuerSerial)id.Value;
                _issuer = issuerSerial.IssuerName;
                _serialNumber = issuerSerial.SerialNumber;
            }
        }

        internal SubjectId(X509Certificate2 certificate)
        {
            _issuer = certificate.Issuer;
            _serialNumber = certificate.SerialNumber;
        }

        internal bool Matches(X509Certificate2 certificate)
        {
            if (_keyId != null)
            {
                X509SubjectKeyIdentifierExtension ski = certificate.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension;
                return ski != null && string.Equals(ski.SubjectKeyIdentifier, _keyId, StringComparison.OrdinalIgnoreCase);
            }
            return _issuer != null && certificate.Issuer == _issuer
                && string.Equals(certificate.SerialNumber, _serialNumber, StringComparison.OrdinalIgnoreCase);
        }
    }
}
