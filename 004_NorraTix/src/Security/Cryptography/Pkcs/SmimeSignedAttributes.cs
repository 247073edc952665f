using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security.Cryptography.Pkcs {
    /// <summary>
    /// The S/MIME signed attributes a signature carries (RFC 8551 2.5), and the check that a
    /// certificate may sign e-mail.
    /// </summary>
    internal static class SmimeSignedAttributes {
        private const string EmailProtection = "1.3.6.1.5.5.7.3.4";

        /// <summary>
        /// Adds the signing time, and unless disabled the SMIMECapabilities attribute and the
        /// SMIMEEncryptionKeyPreference attribute naming the signer's certificate.
        /// </summary>
        public static void Add(CmsSigner signer, X509Certificate2 certificate, bool capabilities, bool encryptionKeyPreference) {
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            if (capabilities) {
                signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.15", EncodeCapabilities()));
            }
            if (encryptionKeyPreference) {
                signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.11", EncodeKeyPreference(certificate)));
            }
        }

        /// <summary>
        /// A key usage, when present, must allow signatures; extended key usages, when present,
        /// must include e-mail protection.
        /// </summary>
        public static bool IsValidForSigning(X509Certificate2 certificate) {
            foreach (X509Extension extension in certificate.Extensions) {
                X509KeyUsageExtension usage = extension as X509KeyUsageExtension;
                if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0) {
                    return false;
                }
                X509EnhancedKeyUsageExtension enhanced = extension as X509EnhancedKeyUsageExtension;
                if (enhanced != null && enhanced.EnhancedKeyUsages[EmailProtection] == null && enhanced.EnhancedKeyUsages["2.5.29.37.0"] == null) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The content encryptions this library offers, strongest first: 3DES, RC2 with 128-bit
        /// keys, DES.
        /// </summary>
        private static byte[] EncodeCapabilities() {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            writer.PushSequence();
            writer.PushSequence();
            writer.WriteObjectIdentifier("1.2.840.113549.3.7");
            writer.PopSequence();
            writer.PushSequence();
            writer.WriteObjectIdentifier("1.2.840.113549.3.2");
            writer.WriteInteger(128);
            writer.PopSequence();
            writer.PushSequence();
            writer.WriteObjectIdentifier("1.3.14.3.2.7");
            writer.PopSequence();
            writer.PopSequence();
            return writer.Encode();
        }

        /// <summary>
        /// The issuerAndSerialNumber choice, [0] implicit, of the certificate.
        /// </summary>
        private static byte[] EncodeKeyPreference(X509Certificate2 certificate) {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            Asn1Tag tag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
            writer.PushSequence(tag);
            writer.WriteEncodedValue(certificate.IssuerName.RawData);
            writer.WriteInteger(certificate.SerialNumberBytes.Span);
            writer.PopSequence(tag);
            return writer.Encode();
        }
    }
}
