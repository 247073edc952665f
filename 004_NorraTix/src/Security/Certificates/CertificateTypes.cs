using System;

namespace NorraTix.Security.Certificates
{
    /// <summary>
    /// The digest a signature is made with. Sha1 and Sha1Hash are one algorithm.
    /// </summary>
    public enum HashAlgorithmType
    {
        Md5,
        Sha1,
        Sha1Hash = Sha1,
        Sha256,
        Sha384,
        Sha512
    }

    /// <summary>
    /// What a certificate chain check found; the values are those of X509ChainStatusFlags.
    /// </summary>
    [Flags]
    internal enum CertificateVerificationStatus
    {
        Valid = 0,
        TimeNotValid = 0x1,
        Revoked = 0x4,
        SignatureNotValid = 0x8,
        NotValidForUsage = 0x10,
        UntrustedRoot = 0x20,
        RevocationStatusUnknown = 0x40,
        InvalidExtension = 0x100,
        InvalidBasicConstraints = 0x400,
        OfflineRevocation = 0x1000000,
        PartialChain = 0x10000,
    }
}
