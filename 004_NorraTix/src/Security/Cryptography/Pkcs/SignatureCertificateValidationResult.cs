using System;

using NorraTix.Security.Certificates;

namespace NorraTix.Security.Cryptography.Pkcs
{
    /// <summary>
    /// What the check of a signed message's signatures found; Valid when nothing.
    /// </summary>
    [Flags]
    internal enum SignatureCertificateVerificationStatus
    {
        Valid = 0,
        SignatureNotValid = 1,
        CertificateNotValid = 2,
        CertificateNotAvailable = 4
    }

    /// <summary>
    /// The outcome of checking all signatures of a signed message and their certificates.
    /// </summary>
    internal class SignatureCertificateValidationResult
    {
        private readonly SignatureCertificateVerificationStatus _status;
        private readonly CertificateVerificationStatus _validationStatus;

        internal SignatureCertificateValidationResult(SignatureCertificateVerificationStatus status, CertificateVerificationStatus validationStatus)
        {
            _status = status;
            _validationStatus = validationStatus;
        }

        public SignatureCertificateVerificationStatus Status
        {
            get { return _status; }
        }

        public CertificateVerificationStatus ValidationStatus
        {
            get { return _validationStatus; }
        }
    }
}
