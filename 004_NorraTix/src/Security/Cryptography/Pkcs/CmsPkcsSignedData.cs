using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using NorraTix.Security.Certificates;
using X509Certificate = NorraTix.Security.Certificates.X509Certificate;

namespace NorraTix.Security.Cryptography.Pkcs
{
    /// <summary>
    /// CMS signed data (application/pkcs7-signature or signed-data pkcs7-mime) over the
    /// framework's SignedCms.
    /// </summary>
    internal class CmsPkcsSignedData
    {
        private const string EmailProtection = "1.3.6.1.5.5.7.3.4";
        private readonly SignedCms _cms;

        private CmsPkcsSignedData(SignedCms cms)
        {
            _cms = cms;
        }

        public CmsPkcsSignerInfoCollection SignerInfos
        {
            get { return new CmsPkcsSignerInfoCollection(_cms.SignerInfos); }
        }

        /// <summary>
        /// Gets the signed content: the detached content given, or the content the data carries.
        /// </summary>
        public byte[] Content
        {
            get { return _cms.ContentInfo.Content; }
        }

        public byte[] Encode()
        {
            return _cms.Encode();
        }

        /// <summary>
        /// Reads encoded signed data; detachedContent is the signed part of a multipart/signed
        /// message, or null when the data carries its content.
        /// </summary>
        public static CmsPkcsSignedData Decode(byte[] encoded, byte[] detachedContent)
        {
            SignedCms cms = detachedContent == null ? new SignedCms() : new SignedCms(new ContentInfo(detachedContent), true);
            cms.Decode(encoded);
            return new CmsPkcsSignedData(cms);
        }

        /// <summary>
        /// Signs the content with each signer's certificate, whose private key the search finds.
        /// </summary>
        public static CmsPkcsSignedData Sign(byte[] content, bool detached, HashAlgorithmType digest, X509Certificate[] signers, ICertificateSearch search,
            bool silent, bool checkUsage, bool encryptionKeyPreference, bool smimeCapabilities)
        {
            SignedCms cms = new SignedCms(new ContentInfo(content), detached);
            foreach (X509Certificate signer in signers)
            {
                X509Certificate2 certificate = search.Find(new SubjectId(signer.Certificate), true);
                if (certificate == null)
                    throw new CryptographicException("No certificate with a private key was found for the signer " + signer.Certificate.Subject + ".");
                if (checkUsage && !IsValidForSigning(certificate))
                    throw new CryptographicException("The certificate of " + certificate.Subject + " is not valid for signing e-mail.");
                CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
                cmsSigner.DigestAlgorithm = new Oid(ToDigestOid(digest));
                cmsSigner.IncludeOption = X509IncludeOption.ExcludeRoot;
                cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
                if (smimeCapabilities)
                    cmsSigner.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.15", EncodeCapabilities()));
                if (encryptionKeyPreference)
                    cmsSigner.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.11", EncodeKeyPreference(certificate)));
                cms.ComputeSignature(cmsSigner, silent);
            }
            return new CmsPkcsSignedData(cms);
        }

        /// <summary>
        /// Checks every signature and, unless verifySignatureOnly, the chain of every signer's
        /// certificate.
        /// </summary>
        public SignatureCertificateValidationResult Verify(bool verifySignatureOnly, CertificateValidationSettings options, ICertificateSearch search, bool checkUsage)
        {
            SignatureCertificateVerificationStatus status = SignatureCertificateVerificationStatus.Valid;
            CertificateVerificationStatus validation = CertificateVerificationStatus.Valid;
            foreach (SignerInfo signer in _cms.SignerInfos)
            {
                X509Certificate2 certificate = signer.Certificate;
                if (certificate == null && search != null)
                    certificate = search.Find(new SubjectId(signer.SignerIdentifier), false);
                if (certificate == null)
                {
                    status |= SignatureCertificateVerificationStatus.CertificateNotAvailable;
                    continue;
                }
                try
                {
                    signer.CheckSignature(new X509Certificate2Collection(certificate), true);
                }
                catch (CryptographicException)
                {
                    status |= SignatureCertificateVerificationStatus.SignatureNotValid;
                }
                if (verifySignatureOnly)
                    continue;
                using (X509Chain chain = options.CreateChain())
                {
                    chain.ChainPolicy.ExtraStore.AddRange(_cms.Certificates);
                    if (checkUsage)
                        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(EmailProtection));
                    if (!chain.Build(certificate))
                    {
                        status |= SignatureCertificateVerificationStatus.CertificateNotValid;
                        foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                            validation |= (CertificateVerificationStatus)chainStatus.Status;
                    }
                }
            }
            return new SignatureCertificateValidationResult(status, validation);
        }

        private static string ToDigestOid(HashAlgorithmType digest)
        {
            switch (digest)
            {
                case HashAlgorithmType.Md5:
                    return "1.2.840.113549.2.5";
                case HashAlgorithmType.Sha1:
                    return "1.3.14.3.2.26";
                case HashAlgorithmType.Sha256:
                    return "2.16.840.1.101.3.4.2.1";
                case HashAlgorithmType.Sha384:
                    return "2.16.840.1.101.3.4.2.2";
                case HashAlgorithmType.Sha512:
                    return "2.16.840.1.101.3.4.2.3";
                default:
                    throw new ArgumentException("Invalid hash algorithm.", "digest");
            }
        }

        /// <summary>
        /// A key usage, when present, must allow signatures; extended key usages, when present,
        /// must include e-mail protection.
        /// </summary>
        private static bool IsValidForSigning(X509Certificate2 certificate)
        {
            foreach (X509Extension extension in certificate.Extensions)
            {
                X509KeyUsageExtension usage = extension as X509KeyUsageExtension;
                if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
                    return false;
                X509EnhancedKeyUsageExtension enhanced = extension as X509EnhancedKeyUsageExtension;
                if (enhanced != null && enhanced.EnhancedKeyUsages[EmailProtection] == null && enhanced.EnhancedKeyUsages["2.5.29.37.0"] == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// SMIMECapabilities (RFC 8551): the content encryptions this library offers, 3DES, RC2
        /// with 128-bit keys and DES.
        /// </summary>
        private static byte[] EncodeCapabilities()
        {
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
        /// SMIMEEncryptionKeyPreference (RFC 8551): the signer's own certificate, by issuer and
        /// serial number.
        /// </summary>
        private static byte[] EncodeKeyPreference(X509Certificate2 certificate)
        {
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
