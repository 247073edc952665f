#pragma warning disable SYSLIB0050 // the serialization constructor is the way in under test
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorraTix.Net.Mail;
using NorraTix.Security.Certificates;
using Xunit;

namespace NorraTix.Tests
{
    // S/MIME is reached only through a MailMessage, and the licence check refuses every public
    // constructor of it (LicenseTests). These tests close the other ways in.
    public class SmimeLicenceTests
    {
        private static X509Certificate2 CreateCertificate()
        {
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=Signer, E=a@example.org", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        [Fact]
        public void SmimeWithoutAMessageSignsEncryptsAndValidatesNothing()
        {
            using X509Certificate2 certificate = CreateCertificate();
            Assert.Equal("message", Assert.Throws<ArgumentNullException>(() => Smime.Sign(null, certificate)).ParamName);
            Assert.Equal("message", Assert.Throws<ArgumentNullException>(() => Smime.Sign(null, HashAlgorithmType.Sha1Hash, certificate)).ParamName);
            Assert.Equal("message", Assert.Throws<ArgumentNullException>(() => Smime.Encrypt(null, certificate)).ParamName);
            Assert.Equal("message", Assert.Throws<ArgumentNullException>(() => Smime.Encrypt(null, MessageEncryptionAlgorithm.Des, certificate)).ParamName);
            Assert.Equal("message", Assert.Throws<ArgumentNullException>(() => Smime.Decrypt(null)).ParamName);
            Assert.Equal("message", Assert.Throws<ArgumentNullException>(() => Smime.Validate(null)).ParamName);
        }

        // The serialization constructor has no licence check, but a subclass cannot finish it: the
        // settings and state it reads first are of types a caller cannot name.
        private class DerivedMessage : MailMessage
        {
            public DerivedMessage(SerializationInfo info) : base(info, new StreamingContext()) { }
        }

        private static SerializationInfo Filled(object options)
        {
            SerializationInfo info = new SerializationInfo(typeof(MailMessage), new FormatterConverter());
            info.AddValue("options", options);
            info.AddValue("defaultEncoding", Encoding.UTF8);
            info.AddValue("report", false);
            info.AddValue("silent", true);
            foreach (string name in new[] { "raw", "headers", "attachments", "views", "resources", "signed", "enveloped", "recipients", "signers" })
                info.AddValue(name, null);
            info.AddValue("state", 0);
            info.AddValue("previousState", 0);
            return info;
        }

        [Fact]
        public void TheSerializationConstructorYieldsNoMessage()
        {
            Assert.Throws<ArgumentNullException>(() => new DerivedMessage(null));
            Assert.Throws<SerializationException>(() => new DerivedMessage(new SerializationInfo(typeof(MailMessage), new FormatterConverter())));
            Assert.Throws<NullReferenceException>(() => new DerivedMessage(Filled(null)));
            Assert.Throws<InvalidCastException>(() => new DerivedMessage(Filled(0)));
        }
    }
}
