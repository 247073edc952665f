/*
 * Wraps certificates as raw bytes, loading the platform object only when needed. It reads the
 * e-mail addresses a certificate names, builds certificate chains into a flag result, and finds
 * candidate certificates in the current user's personal store. X509Certificate keeps only its byte
 * array across serialization and rebuilds the platform object on demand.
 * CertificateValidationSettings.Validate turns X509Chain status entries into
 * CertificateVerificationStatus by a direct cast. This is why that enum reuses the
 * X509ChainStatusFlags values. CertificateSearching.Default hands out a StoreSearch that reads the
 * store on each FindCertificates call.
 */
using System;
using System.Collections;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security.Certificates {
    /// <summary>
    /// The digest used to sign. Sha1 and Sha1Hash are one algorithm under two names.
    /// </summary>
    public enum HashAlgorithmType {
        /// <summary>
        /// Sha1 and Sha1Hash share the value 1, so they compare equal and a switch can name only
        /// one of them.
        /// </summary>
        Sha1 = 1,
        Sha1Hash = 1,
        MD5 = 2,
        Sha256 = 3,
        Sha384 = 4,
        Sha512 = 5
    }

    /// <summary>
    /// Chain validation result flags; the values are those of X509ChainStatusFlags.
    /// </summary>
    [Flags]
    internal enum CertificateVerificationStatus {
        /// <summary>
        /// Each value equals the matching X509ChainStatusFlags bit, so a cast keeps its meaning.
        /// Chain bits not named here survive the cast as unnamed bits.
        /// </summary>
        Valid = 0,
        TimeNotValid = 0x1,
        Revoked = 0x4,
        SignatureNotValid = 0x8,
        NotValidForUsage = 0x10,
        UntrustedRoot = 0x20,
        RevocationStatusUnknown = 0x40,
        PartialChain = 0x10000
    }

    /// <summary>
    /// A certificate, over the platform's X509Certificate2.
    /// </summary>
    [Serializable]
    internal sealed class X509Certificate {
        /// <summary>
        /// Only the raw bytes are serialized; the platform object below is rebuilt from them by
        /// Certificate2 after deserialization.
        /// </summary>
        private readonly byte[] _data;
        [NonSerialized]
        private X509Certificate2 _certificate;

        public X509Certificate(byte[] data) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            _data = data;
        }

        /// <summary>
        /// The certificate must not be null, because its RawData is read at once. Keeping the given
        /// object saves Certificate2 from loading the bytes again.
        /// </summary>
        internal X509Certificate(X509Certificate2 certificate) {
            _data = certificate.RawData;
            _certificate = certificate;
        }

        internal X509Certificate2 Certificate2 {
            get {
                // The bytes are loaded once, on first access, and then cached. Bytes that are not
                // a certificate therefore fail here, not in the public constructor.
                if (_certificate == null) {
                    _certificate = X509CertificateLoader.LoadCertificate(_data);
                }
                return _certificate;
            }
        }

        /// <summary>
        /// Returns the e-mail addresses of the subject (E=) and of the subject alternative name
        /// (rfc822Name entries).
        /// </summary>
        public string[] GetEmails() {
            ArrayList emails = new ArrayList();
            // Passing false reads the subject name rather than the issuer. An empty result means
            // no address and is skipped.
            string subject = Certificate2.GetNameInfo(X509NameType.EmailName, false);
            if (!string.IsNullOrEmpty(subject)) {
                emails.Add(subject);
            }
            foreach (X509Extension extension in Certificate2.Extensions) {
                if (extension.Oid == null || extension.Oid.Value != "2.5.29.17") {
                    continue;
                }
                // The extension value is a GeneralNames SEQUENCE, and ReadSequence steps inside
                // it. A malformed encoding throws out of GetEmails.
                AsnReader names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                // rfc822Name is the GeneralName choice [1], an implicitly tagged IA5String, so it
                // is read with this tag.
                Asn1Tag rfc822 = new Asn1Tag(TagClass.ContextSpecific, 1);
                while (names.HasData) {
                    if (names.PeekTag().HasSameClassAndValue(rfc822)) {
                        string email = names.ReadCharacterString(UniversalTagNumber.IA5String, rfc822);
                        if (!emails.Contains(email)) {
                            emails.Add(email);
                        }
                    } else {
                        // Other name choices, such as dNSName [2], are skipped whole so the loop
                        // moves to the next element.
                        names.ReadEncodedValue();
                    }
                }
            }
            // The subject address comes first, then the alternative-name addresses in encoded
            // order; the result is an empty array when there are none.
            return (string[])emails.ToArray(typeof(string));
        }
    }

    /// <summary>
    /// Chain policy used when signer certificates are validated.
    /// </summary>
    internal sealed class CertificateValidationSettings {
        /// <summary>
        /// Revocation is not checked, and no chain verification rule is relaxed.
        /// </summary>
        private X509RevocationMode _revocationMode = X509RevocationMode.NoCheck;
        private X509VerificationFlags _flags = X509VerificationFlags.NoFlag;

        public static CertificateValidationSettings Default {
            // Each access builds a new instance with these defaults.
            get { return new CertificateValidationSettings(); }
        }

        /// <summary>
        /// Builds the chain of a certificate and returns its status flags.
        /// </summary>
        internal CertificateVerificationStatus Validate(X509Certificate2 certificate, X509Certificate2Collection extra) {
            // The chain is disposed once its flags have been read.
            using (X509Chain chain = new X509Chain()) {
                chain.ChainPolicy.RevocationMode = _revocationMode;
                chain.ChainPolicy.VerificationFlags = _flags;
                if (extra != null) {
                    // Extra certificates, for example ones carried in a message, let the chain
                    // find intermediates that are not in any store.
                    chain.ChainPolicy.ExtraStore.AddRange(extra);
                }
                // A chain that builds returns Valid (0) at once, without reading ChainStatus.
                if (chain.Build(certificate)) {
                    return CertificateVerificationStatus.Valid;
                }
                X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
                // All status entries are ORed together. For example, an expired certificate (0x1)
                // under an untrusted root (0x20) gives 0x21, that is TimeNotValid | UntrustedRoot.
                foreach (X509ChainStatus status in chain.ChainStatus) {
                    flags |= status.Status;
                }
                return (CertificateVerificationStatus)flags;
            }
        }
    }

    /// <summary>
    /// Finds the certificates (with their private keys where there are any) used to decrypt and
    /// to verify messages.
    /// </summary>
    internal interface ICertificateSearch {
        X509Certificate2Collection FindCertificates();
    }

    internal static class CertificateSearching {
        /// <summary>
        /// The current user's personal certificate store.
        /// </summary>
        public static ICertificateSearch Default {
            // Each access returns a new search over CurrentUser\My.
            get { return new StoreSearch(StoreName.My, StoreLocation.CurrentUser); }
        }

        private sealed class StoreSearch : ICertificateSearch {
            private readonly StoreName _name;
            private readonly StoreLocation _location;

            public StoreSearch(StoreName name, StoreLocation location) {
                _name = name;
                _location = location;
            }

            public X509Certificate2Collection FindCertificates() {
                try {
                    using (X509Store store = new X509Store(_name, _location)) {
                        // OpenExistingOnly never creates the store; a missing store throws
                        // CryptographicException instead.
                        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                        // The collection is returned from inside the using block, before the store
                        // is disposed.
                        return store.Certificates;
                    }
                }
                catch (CryptographicException) {
                    // A store that cannot be opened reads as holding no certificates, instead of
                    // raising an error.
                    return new X509Certificate2Collection();
                }
            }
        }
    }
}
