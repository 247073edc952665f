/*
 * Exercises the FTP client's TLS support against a local FtpsServer started with per-test options.
 * The tests cover explicit and implicit TLS, clearing the command channel, active-mode data
 * connections, server certificate acceptance and rejection through CertificateReceived, and client
 * certificates supplied through CertificateRequired. They also check the errors a plain or
 * mismatched connection produces. Each test owns its server process, which is disposed at the end
 * of the test.
 */
using System.Security.Cryptography.X509Certificates;
using Quatezo.IO;
using Quatezo.Net;
using Quatezo.Security;
using Xunit;
using FtpClient = Quatezo.Net.Ftp;

namespace Quatezo.Tests.FtpTls
{
	public class FtpTlsTests
	{
		/// <summary>
		/// 70,000 bytes whose values cycle as i * 7 wraps in the byte cast.
		/// </summary>
		private static readonly byte[] Content = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();

		/// <summary>
		/// Accepts any server certificate, which the self-signed test certificate needs; the caller
		/// owns and disposes the returned client.
		/// </summary>
		private static FtpClient Connect(FtpsServer server, SecurityMode mode)
		{
			var ftp = new FtpClient { Timeout = 15000 };
			ftp.CertificateReceived += (sender, e) => e.Accept = true;
			ftp.Connect("127.0.0.1", server.Port, mode);
			return ftp;
		}

		// The server refuses PASV without PROT P, so the listing and download prove the data
		// channel was protected.
		[Fact]
		public void ExplicitTls_ListsAndDownloadsOverProtectedDataChannel()
		{
			using var server = new FtpsServer("--require-tls");
			File.WriteAllBytes(Path.Combine(server.Root, "a.bin"), Content);
			using var ftp = Connect(server, SecurityMode.Explicit);
			ftp.Authenticate(FtpsServer.User, FtpsServer.Password);

			var names = ftp.ListDirectory().Cast<IFileInfo>().Select(f => f.Name).ToList();
			var downloaded = new MemoryStream();
			ftp.DownloadFile("a.bin", downloaded);

			Assert.Equal(new[] { "a.bin" }, names);
			Assert.Equal(Content, downloaded.ToArray());
			ftp.Disconnect();
		}

		// After CCC the commands go in plain text (the server would not read TLS records any
		// more), while the data channel stays protected (the server requires it).
		[Fact]
		public void ClearCommandChannel_ControlGoesPlainDataStaysProtected()
		{
			using var server = new FtpsServer("--require-tls");
			File.WriteAllBytes(Path.Combine(server.Root, "a.bin"), Content);
			using var ftp = Connect(server, SecurityMode.Explicit);
			ftp.Authenticate(FtpsServer.User, FtpsServer.Password);

			// Issued after login, so the download and then the directory query run with a plain
			// control channel.
			ftp.ClearCommandChannel();
			var downloaded = new MemoryStream();
			ftp.DownloadFile("a.bin", downloaded);

			Assert.Equal("/", ftp.GetCurrentDirectory());
			Assert.Equal(Content, downloaded.ToArray());
			ftp.Disconnect();
		}

		[Fact]
		public void ImplicitTls_Uploads()
		{
			using var server = new FtpsServer("--implicit", "--require-tls");
			using var ftp = Connect(server, SecurityMode.Implicit);
			ftp.Authenticate(FtpsServer.User, FtpsServer.Password);

			ftp.UploadFile(new MemoryStream(Content), "up.bin");

			Assert.Equal(Content, File.ReadAllBytes(Path.Combine(server.Root, "up.bin")));
			ftp.Disconnect();
		}

		// Active mode: the server connects to our listening socket, then TLS starts on the
		// accepted connection.
		[Fact]
		public void ActiveMode_ProtectedDataChannelOnAcceptedConnection()
		{
			using var server = new FtpsServer("--require-tls");
			using var ftp = Connect(server, SecurityMode.Explicit);
			// Set before any transfer, so both the upload and the download use active data
			// connections.
			ftp.Passive = false;
			ftp.Authenticate(FtpsServer.User, FtpsServer.Password);

			ftp.UploadFile(new MemoryStream(Content), "active.bin");
			var downloaded = new MemoryStream();
			ftp.DownloadFile("active.bin", downloaded);

			Assert.Equal(Content, File.ReadAllBytes(Path.Combine(server.Root, "active.bin")));
			Assert.Equal(Content, downloaded.ToArray());
		}

		[Fact]
		public void ServerCertificate_RejectedEndsConnection_AcceptedLetsSessionGoOn()
		{
			using var server = new FtpsServer();

			// Self-signed and no handler: rejected.
			using (var ftp = new FtpClient { Timeout = 15000 })
			{
				// With no CertificateReceived handler the self-signed certificate is rejected, and
				// the client is left disconnected.
				var ex = Assert.Throws<SecureSocketException>(() => ftp.Connect("127.0.0.1", server.Port, SecurityMode.Explicit));
				Assert.Contains("rejected", ex.Message);
				Assert.False(ftp.IsConnected);
			}

			// The handler sees the server's certificate and rejects it.
			using (var ftp = new FtpClient { Timeout = 15000 })
			{
				object sender = null;
				X509Certificate2 certificate = null;
				// Records the sender and the certificate before refusing, to check what the event
				// passes.
				ftp.CertificateReceived += (s, e) => { sender = s; certificate = e.ServerCertificate; e.Accept = false; };
				Assert.Throws<SecureSocketException>(() => ftp.Connect("127.0.0.1", server.Port, SecurityMode.Explicit));
				Assert.Same(ftp, sender);
				// Matches the common name MakeCertificate gave the server certificate.
				Assert.Equal("CN=localhost", certificate.Subject);
				Assert.False(ftp.IsConnected);
			}

			// Accepted: the session goes on.
			using (var ftp = Connect(server, SecurityMode.Explicit))
			{
				ftp.Authenticate(FtpsServer.User, FtpsServer.Password);
				Assert.Equal("/", ftp.GetCurrentDirectory());
			}
		}

		[Fact]
		public void ClientCertificate_HandedInThroughCertificateRequired()
		{
			string dir = Directory.CreateTempSubdirectory("quatezo-client-").FullName;
			// The client's own self-signed certificate is handed to the server as its trusted
			// authority.
			string clientPem = FtpsServer.MakeCertificate(dir, "client", "quatezo-client");
			using var server = new FtpsServer("--client-ca", clientPem);
			var clientCertificate = X509Certificate2.CreateFromPemFile(clientPem);
			Directory.Delete(dir, true);

			// Without a certificate the server ends the session.
			using (var refused = new FtpClient { Timeout = 15000 })
			{
				refused.CertificateReceived += (s, e) => e.Accept = true;
				// The refusal may come at Connect or at Authenticate, so both run inside
				// Record.Exception, and either exception type is accepted.
				var ex = Record.Exception(() => { refused.Connect("127.0.0.1", server.Port, SecurityMode.Explicit); refused.Authenticate(FtpsServer.User, FtpsServer.Password); });
				Assert.True(ex is FtpException || ex is SecureSocketException, ex.ToString());
				Assert.False(refused.IsConnected);
			}

			using var ftp = new FtpClient { Timeout = 15000 };
			ftp.CertificateReceived += (s, e) => e.Accept = true;
			// Supplies the client certificate when the server asks for one during the handshake.
			ftp.CertificateRequired += (s, e) => e.Certificate = clientCertificate;
			ftp.Connect("127.0.0.1", server.Port, SecurityMode.Explicit);
			ftp.Authenticate(FtpsServer.User, FtpsServer.Password);

			Assert.Equal("/", ftp.GetCurrentDirectory());
		}

		[Fact]
		public void PlainConnect_ToServerRequiringTls_IsRefusedWithServerReply()
		{
			using var server = new FtpsServer("--require-tls");
			using var ftp = new FtpClient { Timeout = 15000 };
			ftp.Connect("127.0.0.1", server.Port, SecurityMode.None);

			// The plain connection itself succeeds; the server's refusal arrives as a 550 reply at
			// login.
			var ex = Assert.Throws<FtpException>(() => ftp.Authenticate(FtpsServer.User, FtpsServer.Password));

			Assert.Equal(550, ex.Response.Code);
			Assert.Contains("SSL/TLS required on the control channel", ex.Message);
		}

		// The text the server sent instead of a TLS handshake is recognised as an FTP reply.
		[Fact]
		public void ImplicitConnect_ToExplicitServer_TellsToUseExplicitMode()
		{
			using var server = new FtpsServer();
			using var ftp = new FtpClient { Timeout = 15000 };

			// The server's plain-text greeting is reported as InvalidResponse with a hint to use
			// explicit mode.
			var ex = Assert.Throws<FtpException>(() => ftp.Connect("127.0.0.1", server.Port, SecurityMode.Implicit));

			Assert.Equal(FtpExceptionStatus.InvalidResponse, ex.Status);
			Assert.Contains("Please use Explicit security mode instead.", ex.Message);
		}
	}
}
