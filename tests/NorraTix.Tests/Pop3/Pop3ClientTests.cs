/*
 * Checks that Pop3Client construction fails at the licence check with an expired status, that a
 * null container is refused with ArgumentNullException (so that check runs before the licence
 * check), and that a refused constructor adds nothing to its container.
 */
using System;
using System.ComponentModel;
using NorraTix.Licensing.Mail;
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests.Pop3 {
    public class Pop3ClientTests {
        [Fact]
        public void ConstructorsRefuseAtTheLicenceCheck() {
            var e = Assert.Throws<UltimateLicenseException>(() => new Pop3Client());
            Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, e.Status);

            Assert.Throws<ArgumentNullException>(() => new Pop3Client(null));
            using (var container = new Container()) {
                Assert.Throws<UltimateLicenseException>(() => new Pop3Client(container));
                Assert.Empty(container.Components);
            }
        }
    }
}
