using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace NorraTix.Security.Certificates
{
    /// <summary>
    /// A certificate as the mail classes hold it: its DER form over the framework's certificate.
    /// </summary>
    internal class X509Certificate
    {
        private readonly X509Certificate2 _certificate;

        public X509Certificate(byte[] data)
        {
            _certificate = X509CertificateLoader.LoadCertificate(data);
        }

        internal X509Certificate(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        internal X509Certificate2 Certificate
        {
            get { return _certificate; }
        }

        /// <summary>
        /// Gets the e-mail addresses of the subject: the E= parts of its name and the rfc822Name
        /// entries of its alternative names.
        /// </summary>
        public string[] GetEmails()
        {
            List<string> emails = new List<string>();
            foreach (X500RelativeDistinguishedName rdn in _certificate.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "1.2.840.113549.1.9.1")
                    emails.Add(rdn.GetSingleElementValue());
            }
            Asn1Tag rfc822Name = new Asn1Tag(TagClass.ContextSpecific, 1);
            foreach (X509Extension extension in _certificate.Extensions)
            {
                if (extension.Oid.Value != "2.5.29.17")
                    continue;
                AsnReader names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                while (names.HasData)
                {
                    if (names.PeekTag() == rfc822Name)
                        emails.Add(names.ReadCharacterString(UniversalTagNumber.IA5String, rfc822Name));
                    else
                        names.ReadEncodedValue();
                }
            }
            return emails.ToArray();
        }
    }
}
