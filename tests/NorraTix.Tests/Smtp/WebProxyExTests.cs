/*
 * Checks WebProxyEx.IsBypassed: bypass entries match host names without regard to case, with '*'
 * and '?' wildcards and an optional port, and local hosts are bypassed only once
 * BypassProxyOnLocal is set.
 */
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests.Smtp {
    /// <summary>Which hosts the mail clients reach without the proxy they are given.</summary>
    public class WebProxyExTests {
        [Fact]
        public void BypassListMatchesWildcardsAndPortsIgnoringCase() {
            var proxy = new WebProxyEx(WebProxyType.Socks5, "127.0.0.1", 1080);
            proxy.BypassList = new[] { "*.internal.test", "mail?.example.test", "smtp.example.test:587" };

            Assert.True(proxy.IsBypassed("a.b.INTERNAL.test", 25));
            // '*.internal.test' needs something before the dot, so the bare domain does not match.
            Assert.False(proxy.IsBypassed("internal.test", 25));
            Assert.True(proxy.IsBypassed("mail1.example.test", 25));
            // '?' stands for exactly one character, so the two digits of 'mail12' fail to match.
            Assert.False(proxy.IsBypassed("mail12.example.test", 25));
            Assert.True(proxy.IsBypassed("smtp.example.test", 587));
            Assert.False(proxy.IsBypassed("smtp.example.test", 25));
            Assert.Equal("Socks5 127.0.0.1:1080", proxy.ToString());
        }

        [Fact]
        public void LocalHostsAreBypassedOnlyWhenAsked() {
            var proxy = new WebProxyEx(WebProxyType.HttpConnect, "127.0.0.1", 8080);
            Assert.False(proxy.IsBypassed("127.0.0.1", 25));

            proxy.BypassProxyOnLocal = true;
            Assert.True(proxy.IsBypassed("127.0.0.1", 25));
            // A host name without dots counts as local, while a dotted name does not.
            Assert.True(proxy.IsBypassed("mailhost", 25));
            Assert.False(proxy.IsBypassed("mail.example.test", 25));
        }
    }
}
