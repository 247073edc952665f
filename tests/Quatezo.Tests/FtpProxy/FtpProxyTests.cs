/*
 * Runs FTP sessions through real proxy daemons to a plain FtpsServer. ListAndDownload proves the
 * session works end to end, and the proxy's log shows that the connections were routed through it.
 * The last test covers failures: no proxy listening, a proxy that refuses the target port, and a
 * proxy that wants credentials. Each failure must surface as an FtpException wrapping a
 * ProxySocketException or a message with the proxy's HTTP status.
 */
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Tests.FtpTls;
using Xunit;
using FtpClient = Quatezo.Net.Ftp;

namespace Quatezo.Tests.FtpProxy
{
	public class FtpProxyTests
	{
		/// <summary>
		/// 50,000 bytes whose values cycle as i * 13 wraps in the byte cast.
		/// </summary>
		private static readonly byte[] Content = Enumerable.Range(0, 50000).Select(i => (byte)(i * 13)).ToArray();

		/// <summary>
		/// Logs in, lists the root and downloads a.bin; the checks run after both transfers, then
		/// the session is closed.
		/// </summary>
		private static void ListAndDownload(FtpClient ftp, FtpsServer server)
		{
			ftp.Authenticate(FtpsServer.User, FtpsServer.Password);
			var names = ftp.ListDirectory().Cast<IFileInfo>().Select(f => f.Name).ToList();
			var downloaded = new MemoryStream();
			ftp.DownloadFile("a.bin", downloaded);
			Assert.Equal(new[] { "a.bin" }, names);
			Assert.Equal(Content, downloaded.ToArray());
			ftp.Disconnect();
		}

		[Fact]
		public void HttpConnect_ControlAndPassiveDataGoThroughTinyproxy()
		{
			// The three passive ports are fixed in advance so that the proxy can be limited to
			// exactly these plus the control port; any data connection must then pass through one
			// of them.
			int[] passive = FtpsServer.FreePorts(3);
			using var server = new FtpsServer("--passive-ports", string.Join(",", passive));
			File.WriteAllBytes(Path.Combine(server.Root, "a.bin"), Content);
			using var proxy = ProxyServer.TinyProxy("proxyuser proxypass", passive.Append(server.Port).ToArray());
			using var ftp = new FtpClient { Timeout = 15000 };
			ftp.Proxy = new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = proxy.Port, UserName = "proxyuser", Password = "proxypass" };

			ftp.Connect("127.0.0.1", server.Port, SecurityMode.None);
			ListAndDownload(ftp, server);

			string log = proxy.Log();
			Assert.Contains("CONNECT 127.0.0.1:" + server.Port + " ", log);
			// At least one CONNECT to a passive port proves the data channel also went through the
			// proxy; the log is the failure message.
			Assert.True(passive.Count(p => log.Contains("CONNECT 127.0.0.1:" + p + " ")) >= 1, log);
		}

		[Fact]
		public void UserProxy_TargetGoesInUserName()
		{
			using var server = new FtpsServer();
			File.WriteAllBytes(Path.Combine(server.Root, "a.bin"), Content);
			using var proxy = ProxyServer.FtpProxyDaemon();
			using var ftp = new FtpClient { Timeout = 15000 };
			ftp.Proxy = new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.User, Server = "127.0.0.1", Port = proxy.Port };

			ftp.Connect("127.0.0.1", server.Port, SecurityMode.None);
			ListAndDownload(ftp, server);

			// The proxy log shows the plain user name together with the destination it took from
			// the login.
			Assert.Contains("'USER test' dest 127.0.0.1:" + server.Port, proxy.Log());
		}

		[Fact]
		public void UnreachableOrRefusingProxy_FailsWithProxySocketException()
		{
			using var server = new FtpsServer();
			using (var ftp = new FtpClient { Timeout = 15000 })
			{
				// Nothing listens on a port that was just free, so the connection fails and both
				// exception levels report ConnectionFailed.
				ftp.Proxy = new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = FtpsServer.FreePorts(1)[0] };
				var ex = Assert.Throws<FtpException>(() => ftp.Connect("127.0.0.1", server.Port, SecurityMode.None));
				Assert.Equal(FtpExceptionStatus.ConnectionFailed, ex.Status);
				Assert.Equal(ProxySocketExceptionStatus.ConnectionFailed, Assert.IsType<ProxySocketException>(ex.InnerException).Status);
			}

			// tinyproxy allows CONNECT to another port only; then it wants credentials.
			using (var proxy = ProxyServer.TinyProxy(null, server.Port + 1))
			using (var ftp = new FtpClient { Timeout = 15000 })
			{
				// The proxy allows CONNECT only to server.Port + 1, so the request for server.Port
				// is refused with 403 and reported as ProtocolError.
				ftp.Proxy = new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = proxy.Port };
				var ex = Assert.Throws<FtpException>(() => ftp.Connect("127.0.0.1", server.Port, SecurityMode.None));
				var inner = Assert.IsType<ProxySocketException>(ex.InnerException);
				Assert.Equal(ProxySocketExceptionStatus.ProtocolError, inner.Status);
				Assert.Contains("403", inner.Message);
			}
			using (var proxy = ProxyServer.TinyProxy("proxyuser proxypass", server.Port))
			using (var ftp = new FtpClient { Timeout = 15000 })
			{
				// The proxy requires Basic credentials and none are set, so it answers 407.
				ftp.Proxy = new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = proxy.Port };
				var ex = Assert.Throws<FtpException>(() => ftp.Connect("127.0.0.1", server.Port, SecurityMode.None));
				Assert.Contains("407", ex.InnerException.Message);
			}
		}
	}
}
