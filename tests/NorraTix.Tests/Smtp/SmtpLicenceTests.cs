/*
 * Checks that SmtpClient construction and its static Send of a message file stop at the licence
 * check with an expired status. For Send, the test starts a loopback listener on a port the system
 * picks, points Send at it, and then checks that no connection is queued, which shows the refusal
 * comes before any connect. The temporary message file is deleted and the listener stopped whether
 * or not the assertions pass.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NorraTix.Licensing.Mail;
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests.Smtp {
    /// <summary>
    /// Every way a caller has to send mail with SmtpClient stops at the licence check, and no byte
    /// reaches the server.
    /// </summary>
    public class SmtpLicenceTests {
        /// <summary>
        /// Port 0 lets the system choose a free port; PortOf reads the actual number back from
        /// LocalEndpoint once the listener has started.
        /// </summary>
        private static TcpListener Listen() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int PortOf(TcpListener listener) {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ConstructorsRefuseAtLicenceCheck() {
            var x = Assert.Throws<UltimateLicenseException>(() => new SmtpClient());
            Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, x.Status);
            using (var container = new Container()) {
                Assert.Throws<UltimateLicenseException>(() => new SmtpClient(container));
                Assert.Empty(container.Components);
            }
        }

        [Fact]
        public void StaticSendOfFileRefusesBeforeConnecting() {
            var listener = Listen();
            string path = Path.GetTempFileName();
            try {
                File.WriteAllText(path, "From: a@example.com\r\nTo: b@example.com\r\nSubject: hi\r\n\r\nbody\r\n");
                var x = Assert.Throws<UltimateLicenseException>(() => SmtpClient.Send(path, "127.0.0.1", PortOf(listener)));
                Assert.Equal(UltimateLicenseExceptionStatus.LicenseExpired, x.Status);
                // Pending is true only while a client connection waits to be accepted, so false
                // means Send never reached the socket.
                Assert.False(listener.Pending());
            } finally {
                File.Delete(path);
                listener.Stop();
            }
        }
    }
}
