/*
 * Covers connecting and logging in to the local sshd: password and key login, and the events
 * raised along the way. It also covers failures from a wrong password, a rejected host key, a
 * server that speaks FTP and a port with nothing listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Sftp;

[Collection("sshd")]
public class SftpConnectTests(SshdFixture server)
{
    [Fact]
    public void PasswordLogin_RaisesHostKeyAndBannerAndReachesHome()
    {
        using var sftp = new Quatezo.Net.Sftp();
        HostKeyVerifyingEventArgs hostKey = null;
        string banner = null;
        // The handlers only store what the events deliver; the asserts come after login.
        sftp.HostKeyVerifying += (s, e) => hostKey = e;
        sftp.Banner += (s, e) => banner = e.Banner;

        sftp.Connect("127.0.0.1", server.Port);
        sftp.Authenticate(SshdFixture.User, SshdFixture.Password);

        // A .pub file holds the algorithm, the base64 key blob and a comment, separated by spaces,
        // so the second field is the raw host key.
        string expected = File.ReadAllText(Path.Combine(server.Dir, "host_ed25519.pub")).Split(' ')[1];
        Assert.Equal("ssh-ed25519", hostKey.HostKeyAlgorithm);
        Assert.Equal(Convert.FromBase64String(expected), hostKey.HostKey);
        // Trim drops the newline that the fixture writes after the banner text.
        Assert.Equal(SshdFixture.BannerText, banner.Trim());
        Assert.Equal(server.Home, sftp.GetCurrentDirectory());
        Assert.True(sftp.IsConnected);
        sftp.Disconnect();
        Assert.False(sftp.IsConnected);
    }

    [Fact]
    public void PrivateKeyLogin_ListsTheUsersHome()
    {
        using var sftp = new Quatezo.Net.Sftp();
        sftp.Connect("127.0.0.1", server.Port);
        sftp.Authenticate(SshdFixture.User, null, server.ClientKey, null);

        Assert.Contains(".ssh", sftp.ListName(server.Home));
    }

    [Fact]
    public void WrongPasswordAndRejectedHostKey_FailWithSshException()
    {
        using var sftp = new Quatezo.Net.Sftp();
        sftp.Connect("127.0.0.1", server.Port);
        var wrong = Assert.Throws<SshException>(() => sftp.Authenticate(SshdFixture.User, "wrong"));
        Assert.Equal(SshExceptionStatus.OperationFailed, wrong.Status);

        using var other = new Quatezo.Net.Sftp();
        // A refused key is reported from Authenticate, not Connect, and with ConnectFailure status
        // rather than OperationFailed.
        other.HostKeyVerifying += (s, e) => e.Accept = false;
        other.Connect("127.0.0.1", server.Port);
        var rejected = Assert.Throws<SshException>(() => other.Authenticate(SshdFixture.User, SshdFixture.Password));
        Assert.Equal(SshExceptionStatus.ConnectFailure, rejected.Status);
    }

    [Fact]
    public void Connect_RefusesAnFtpServerAndAClosedPort()
    {
        // Port 0 lets the system pick a free port for a fake server that sends an FTP greeting;
        // the sleep keeps the socket open while the client reads it.
        var ftp = new TcpListener(IPAddress.Loopback, 0);
        ftp.Start();
        int port = ((IPEndPoint)ftp.LocalEndpoint).Port;
        var greeter = Task.Run(() =>
        {
            using var client = ftp.AcceptTcpClient();
            client.GetStream().Write(Encoding.ASCII.GetBytes("220 FTP ready\r\n"));
            Thread.Sleep(500);
        });
        using var sftp = new Quatezo.Net.Sftp();
        var x = Assert.Throws<SshException>(() => sftp.Connect("127.0.0.1", port));
        Assert.Equal(SshExceptionStatus.ConnectFailure, x.Status);
        Assert.Contains("FTP", x.Message);
        // The greeter must finish before Stop so that the port is then closed for the second
        // attempt.
        greeter.Wait(5000);
        ftp.Stop();

        var closed = Assert.Throws<SshException>(() => sftp.Connect("127.0.0.1", port));
        Assert.Equal(SshExceptionStatus.ConnectFailure, closed.Status);
        // The same instance is reused after a failed connect and stays Disconnected.
        Assert.Equal(Quatezo.IO.RemoteFileSystemState.Disconnected, sftp.State);
    }
}
