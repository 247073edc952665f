/*
 * Wraps the platform's SignedCms and EnvelopedCms in small library types. The alias makes
 * X509Certificate mean the library's certificate wrapper throughout. Signer and recipient
 * collections are built fresh from the CMS object on every property access. For enveloped data,
 * each recipient identifier is matched against an optional set of known certificates, which
 * attaches a certificate to the recipient and answers whether a matching private key is at hand.
 * Digest algorithms convert between OID strings, HashAlgorithmType and S/MIME micalg names. The
 * last types hold the flag results of checking a signature and its certificate.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using NorraTix.Security.Certificates;
using X509Certificate = NorraTix.Security.Certificates.X509Certificate;

namespace NorraTix.Security.Cryptography.Pkcs {
    /// <summary>
    /// Identifies a signer or recipient: issuer and serial number, or subject key identifier.
    /// </summary>
    [Serializable]
    internal sealed class SubjectId {
        private readonly SubjectIdentifierType _type;
        private readonly string _value;

        /// <summary>
        /// The display value depends on the identifier kind. For issuer and serial, issuer "CN=Test
        /// CA" with serial "0A1B" gives "CN=Test CA/0A1B". Any other value goes through
        /// Convert.ToString, which yields "" for null.
        /// </summary>
        internal SubjectId(SubjectIdentifier identifier) {
            _type = identifier.Type;
            // The nullable cast yields null rather than throwing when Value is some other type,
            // such as the key identifier string.
            X509IssuerSerial? serial = identifier.Value as X509IssuerSerial?;
            _value = serial.HasValue ? serial.Value.IssuerName + "/" + serial.Value.SerialNumber : Convert.ToString(identifier.Value);
        }

        public SubjectIdentifierType Type {
            get { return _type; }
        }

        public override string ToString() {
            return _value;
        }

        /// <summary>
        /// True when the certificate is the one this identifier names.
        /// </summary>
        internal static bool Matches(SubjectIdentifier identifier, X509Certificate2 certificate) {
            // Serial numbers are hex strings, so they compare ignoring case. The issuer must match
            // the certificate's distinguished-name string exactly, so the same name written
            // another way does not match.
            if (identifier.Type == SubjectIdentifierType.IssuerAndSerialNumber) {
                X509IssuerSerial serial = (X509IssuerSerial)identifier.Value;
                return string.Equals(serial.SerialNumber, certificate.SerialNumber, StringComparison.OrdinalIgnoreCase)
                    && certificate.IssuerName.Name == serial.IssuerName;
            }
            if (identifier.Type == SubjectIdentifierType.SubjectKeyIdentifier) {
                // Only the first subject key identifier extension counts: the method returns on it
                // whether it matches or not.
                foreach (X509Extension extension in certificate.Extensions) {
                    X509SubjectKeyIdentifierExtension ski = extension as X509SubjectKeyIdentifierExtension;
                    if (ski != null) {
                        return string.Equals(ski.SubjectKeyIdentifier, (string)identifier.Value, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            // Other identifier kinds, and certificates without a subject key identifier extension,
            // never match.
            return false;
        }
    }

    internal sealed class CmsPkcsSignerInfo {
        private readonly SignerInfo _info;

        internal CmsPkcsSignerInfo(SignerInfo info) {
            _info = info;
        }

        public SubjectId SignerIdentifier {
            // A new SubjectId is built on each access.
            get { return new SubjectId(_info.SignerIdentifier); }
        }

        /// <summary>
        /// The signer's certificate when the message carries it, else null.
        /// </summary>
        public X509Certificate X509Certificate {
            // A new wrapper is built on each access around the certificate the platform found for
            // this signer.
            get { return _info.Certificate == null ? null : new X509Certificate(_info.Certificate); }
        }

        public HashAlgorithmType ToDigestAlgorithm() {
            // Maps the digest OID to the enum; for example, "2.16.840.1.101.3.4.2.1" gives Sha256.
            switch (_info.DigestAlgorithm.Value) {
                case "1.3.14.3.2.26": return HashAlgorithmType.Sha1;
                case "1.2.840.113549.2.5": return HashAlgorithmType.MD5;
                case "2.16.840.1.101.3.4.2.1": return HashAlgorithmType.Sha256;
                case "2.16.840.1.101.3.4.2.2": return HashAlgorithmType.Sha384;
                case "2.16.840.1.101.3.4.2.3": return HashAlgorithmType.Sha512;
                // An unknown OID gives all bits set (-1), which matches no named member. ToOid
                // throws on it, and ToMicAlg turns it into "sha1".
                default: return (HashAlgorithmType)~0;
            }
        }

        /// <summary>
        /// Inverse of ToDigestAlgorithm. Sha1Hash has Sha1's value, so it takes the first case.
        /// </summary>
        internal static string ToOid(HashAlgorithmType algorithm) {
            switch (algorithm) {
                case HashAlgorithmType.Sha1: return "1.3.14.3.2.26";
                case HashAlgorithmType.MD5: return "1.2.840.113549.2.5";
                case HashAlgorithmType.Sha256: return "2.16.840.1.101.3.4.2.1";
                case HashAlgorithmType.Sha384: return "2.16.840.1.101.3.4.2.2";
                case HashAlgorithmType.Sha512: return "2.16.840.1.101.3.4.2.3";
                // Any value outside the five named digests ends here, including the -1 from an
                // unknown OID.
                default: throw new PlatformNotSupportedException("This platform does not support the specified hash algorithm.");
            }
        }

        /// <summary>
        /// The micalg parameter name of a digest (RFC 5751, 3.4.3.2).
        /// </summary>
        internal static string ToMicAlg(HashAlgorithmType algorithm) {
            // Sha1 has no case of its own: it falls to the default along with every unlisted
            // value.
            switch (algorithm) {
                case HashAlgorithmType.MD5: return "md5";
                case HashAlgorithmType.Sha256: return "sha-256";
                case HashAlgorithmType.Sha384: return "sha-384";
                case HashAlgorithmType.Sha512: return "sha-512";
                default: return "sha1";
            }
        }
    }

    internal sealed class CmsPkcsSignerInfoCollection : IEnumerable {
        private readonly ArrayList _list = new ArrayList();

        /// <summary>
        /// The signers are wrapped once, when the collection is built; SignerInfos builds a new
        /// collection on each access.
        /// </summary>
        internal CmsPkcsSignerInfoCollection(SignerInfoCollection infos) {
            foreach (SignerInfo info in infos) {
                _list.Add(new CmsPkcsSignerInfo(info));
            }
        }

        public int Count {
            get { return _list.Count; }
        }

        public IEnumerator GetEnumerator() {
            return _list.GetEnumerator();
        }
    }

    internal sealed class CmsPkcsRecipientInfo {
        private readonly RecipientInfo _info;
        private readonly X509Certificate _certificate;

        internal CmsPkcsRecipientInfo(RecipientInfo info, X509Certificate certificate) {
            _info = info;
            _certificate = certificate;
        }

        public SubjectId RecipientIdentifier {
            get { return new SubjectId(_info.RecipientIdentifier); }
        }

        /// <summary>
        /// The recipient's certificate when it is known (given to encrypt, or found), else null.
        /// </summary>
        public X509Certificate X509Certificate {
            get { return _certificate; }
        }
    }

    internal sealed class CmsPkcsRecipientInfoCollection : IEnumerable {
        private readonly ArrayList _list = new ArrayList();

        /// <summary>
        /// Each recipient gets the first known certificate that matches its identifier, or null
        /// when none matches or no set was given. The work grows with recipients times known
        /// certificates.
        /// </summary>
        internal CmsPkcsRecipientInfoCollection(RecipientInfoCollection infos, X509Certificate2Collection known) {
            foreach (RecipientInfo info in infos) {
                X509Certificate certificate = null;
                if (known != null) {
                    foreach (X509Certificate2 candidate in known) {
                        if (SubjectId.Matches(info.RecipientIdentifier, candidate)) {
                            certificate = new X509Certificate(candidate);
                            break;
                        }
                    }
                }
                // Recipients are kept even without a certificate, so Count always equals the
                // number of recipients in the message.
                _list.Add(new CmsPkcsRecipientInfo(info, certificate));
            }
        }

        public int Count {
            get { return _list.Count; }
        }

        public IEnumerator GetEnumerator() {
            return _list.GetEnumerator();
        }
    }

    /// <summary>
    /// A CMS algorithm identifier; ObjectId is its OID.
    /// </summary>
    internal sealed class CmsAlgorithmIdentifier {
        private readonly Oid _oid;

        internal CmsAlgorithmIdentifier(Oid oid) {
            _oid = oid;
        }

        public Oid ObjectId {
            get { return _oid; }
        }
    }

    /// <summary>
    /// CMS signed-data (PKCS #7), over SignedCms.
    /// </summary>
    internal sealed class CmsPkcsSignedData {
        private readonly SignedCms _cms;

        internal CmsPkcsSignedData(SignedCms cms) {
            _cms = cms;
        }

        internal SignedCms Cms {
            get { return _cms; }
        }

        public CmsPkcsSignerInfoCollection SignerInfos {
            // Builds a new collection over the current signers on every access.
            get { return new CmsPkcsSignerInfoCollection(_cms.SignerInfos); }
        }
    }

    /// <summary>
    /// CMS enveloped-data (PKCS #7), over EnvelopedCms.
    /// </summary>
    internal sealed class CmsPkcsEnvelopedData {
        private readonly EnvelopedCms _cms;
        private readonly X509Certificate2Collection _known;

        internal CmsPkcsEnvelopedData(EnvelopedCms cms, X509Certificate2Collection known) {
            _cms = cms;
            _known = known;
        }

        internal EnvelopedCms Cms {
            get { return _cms; }
        }

        public CmsPkcsRecipientInfoCollection RecipientInfos {
            // Each access reruns the matching of recipients against the known certificates.
            get { return new CmsPkcsRecipientInfoCollection(_cms.RecipientInfos, _known); }
        }

        public CmsAlgorithmIdentifier ContentEncryptionAlgorithm {
            // Wraps the OID of the algorithm that encrypted the content.
            get { return new CmsAlgorithmIdentifier(_cms.ContentEncryptionAlgorithm.Oid); }
        }

        /// <summary>
        /// True when a known certificate with a private key matches one of the recipients.
        /// </summary>
        public bool HasPrivateKey {
            // No set of known certificates means no private key.
            get {
                if (_known == null) {
                    return false;
                }
                foreach (RecipientInfo info in _cms.RecipientInfos) {
                    foreach (X509Certificate2 candidate in _known) {
                        // This check is stricter than RecipientInfos: a known certificate that
                        // matches but lacks its private key is still attached there, yet does not
                        // make this true.
                        if (candidate.HasPrivateKey && SubjectId.Matches(info.RecipientIdentifier, candidate)) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// These bits describe the signature check and are separate from CertificateVerificationStatus.
    /// For example, a bad signature with an invalid certificate is 0x3.
    /// </summary>
    [Flags]
    internal enum SignatureCertificateVerificationStatus {
        Valid = 0,
        SignatureNotValid = 0x1,
        CertificateNotValid = 0x2,
        CertificateNotAvailable = 0x4
    }

    /// <summary>
    /// The outcome of verifying the signatures of a signed entity.
    /// </summary>
    internal sealed class SignatureCertificateValidationResult {
        /// <summary>
        /// The overall signature outcome flags.
        /// </summary>
        private readonly SignatureCertificateVerificationStatus _status;
        /// <summary>
        /// Chain detail flags, of the type CertificateValidationSettings.Validate returns.
        /// </summary>
        private readonly CertificateVerificationStatus _validationStatus;

        internal SignatureCertificateValidationResult(SignatureCertificateVerificationStatus status, CertificateVerificationStatus validationStatus) {
            _status = status;
            _validationStatus = validationStatus;
        }

        public SignatureCertificateVerificationStatus Status {
            get { return _status; }
        }

        public CertificateVerificationStatus ValidationStatus {
            get { return _validationStatus; }
        }
    }
}
