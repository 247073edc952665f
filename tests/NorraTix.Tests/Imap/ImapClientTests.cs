/*
 * Checks that each ImapClient constructor is stopped at the licence check, with status
 * LicenseExpired for the parameterless one.
 */
using System;
using System.ComponentModel;
using NorraTix.Licensing.Mail;
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests.Imap {
    public class ImapClientTests {
        [Fact]
        public void ConstructorsRefuseAtTheLicenceCheck() {
            var e = Assert.Throws<UltimateLicenseException>(() => new ImapClient());
            Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, e.Status);

            // The container is checked first; a refused client is never added to it.
            Assert.Throws<ArgumentNullException>(() => new ImapClient(null));
            using (var container = new Container()) {
                // A real container passes the null check, so this throw comes from the licence
                // check.
                Assert.Throws<UltimateLicenseException>(() => new ImapClient(container));
                Assert.Empty(container.Components);
            }
        }
    }
}
