using System.Net;
using Quatezo.Net;
using Quatezo.Tests.FtpTls;
using Xunit;

namespace Quatezo.Tests.FtpProxy
{
	/// <summary>
	/// A caller hands the proxy to the connection through FtpWebRequest.Proxy.
	/// </summary>
	public class FtpProxyTests
	{
		private static readonly byte[] Content = Enumerable.Range(0, 50000).Select(i => (byte)(i * 13)).ToArray();

		private static WebRequest Request(FtpsServer server, Quatezo.Net.FtpProxy proxy)
		{
			WebRequest request = Quatezo.Net.FtpWebRequest.Creator.Create(new Uri("ftp://127.0.0.1:" + server.Port + "/a.bin"));
			request.Credentials = new NetworkCredential(FtpsServer.User, FtpsServer.Password);
			request.Timeout = 15000;
			request.Proxy = proxy;
			return request;
		}

		private static void Download(FtpsServer server, Quatezo.Net.FtpProxy proxy)
		{
			var downloaded = new MemoryStream();
			using (WebResponse response = Request(server, proxy).GetResponse())
				response.GetResponseStream().CopyTo(downloaded);
			Assert.Equal(Content, downloaded.ToArray());
		}

		/// <summary>
		/// The FtpException the connection failed with.
		/// </summary>
		private static FtpException Refused(FtpsServer server, Quatezo.Net.FtpProxy proxy)
		{
			var ex = Assert.Throws<WebException>(() => Request(server, proxy).GetResponse());
			return Assert.IsType<FtpException>(ex.InnerException);
		}

		[Fact]
		public void HttpConnect_ControlAndPassiveDataGoThroughTinyproxy()
		{
			int[] passive = FtpsServer.FreePorts(3);
			using var server = new FtpsServer("--passive-ports", string.Join(",", passive));
			File.WriteAllBytes(Path.Combine(server.Root, "a.bin"), Content);
			using var proxy = ProxyServer.TinyProxy("proxyuser proxypass", passive.Append(server.Port).ToArray());

			Download(server, new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = proxy.Port, UserName = "proxyuser", Password = "proxypass" });

			string log = proxy.Log();
			Assert.Contains("CONNECT 127.0.0.1:" + server.Port + " ", log);
			Assert.True(passive.Count(p => log.Contains("CONNECT 127.0.0.1:" + p + " ")) >= 1, log);
		}

		[Fact]
		public void UserProxy_TargetGoesInUserName()
		{
			using var server = new FtpsServer();
			File.WriteAllBytes(Path.Combine(server.Root, "a.bin"), Content);
			using var proxy = ProxyServer.FtpProxyDaemon();

			Download(server, new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.User, Server = "127.0.0.1", Port = proxy.Port });

			Assert.Contains("'USER test' dest 127.0.0.1:" + server.Port, proxy.Log());
		}

		[Fact]
		public void UnreachableOrRefusingProxy_FailsWithProxySocketException()
		{
			using var server = new FtpsServer();
			FtpException unreachable = Refused(server, new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = FtpsServer.FreePorts(1)[0] });
			Assert.Equal(FtpExceptionStatus.ConnectionFailed, unreachable.Status);
			Assert.Equal(ProxySocketExceptionStatus.ConnectionFailed, Assert.IsType<ProxySocketException>(unreachable.InnerException).Status);

			// tinyproxy allows CONNECT to another port only; then it wants credentials.
			using (var proxy = ProxyServer.TinyProxy(null, server.Port + 1))
			{
				var inner = Assert.IsType<ProxySocketException>(Refused(server, new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = proxy.Port }).InnerException);
				Assert.Equal(ProxySocketExceptionStatus.ProtocolError, inner.Status);
				Assert.Contains("403", inner.Message);
			}
			using (var proxy = ProxyServer.TinyProxy("proxyuser proxypass", server.Port))
				Assert.Contains("407", Refused(server, new Quatezo.Net.FtpProxy { ProxyType = FtpProxyType.HttpConnect, Server = "127.0.0.1", Port = proxy.Port }).InnerException.Message);
		}
	}
}
