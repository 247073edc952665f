/*
 * Checks that each MailMessage constructor form shown here fails at the licence check with an
 * expired-licence status, and that the licence manager reports a negative count of remaining days.
 */
using System.IO;
using NorraTix.Licensing.Mail;
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests {
    public class LicenseTests {
        [Fact]
        public void MailMessageConstructorsAreRefusedByTheLicenceCheck() {
            var plain = Assert.Throws<UltimateLicenseException>(() => new MailMessage());
            Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, plain.Status);
            Assert.Equal("The license has expired.", plain.Message);
            // The file and stream forms are refused before anything is read.
            var file = Assert.Throws<UltimateLicenseException>(() => new MailMessage(Path.Combine(Path.GetTempPath(), "missing-" + System.Guid.NewGuid() + ".eml")));
            Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, file.Status);
            var stream = Assert.Throws<UltimateLicenseException>(() => new MailMessage(new MemoryStream(new byte[] { 1, 2, 3 })));
            Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, stream.Status);
            Assert.True(UltimateLicenseManager.RemainingDays < 0);
        }
    }
}
