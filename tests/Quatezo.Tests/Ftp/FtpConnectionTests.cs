/*
 * Checks the Ftp client's connection life cycle against the shared server: the State property and
 * StateChanged events through connect, login and disconnect, the masking of the password in
 * CommandResponse, and recovery from a rejected login.
 */
using Xunit;
using Quatezo.IO;
using Quatezo.Net;
using FtpClient = Quatezo.Net.Ftp;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpConnectionTests(FtpServerFixture server)
{
    [Fact]
    public void ConnectAuthenticateDisconnect_StateFollows()
    {
        using var ftp = new FtpClient { Timeout = 15000 };
        var states = new List<RemoteFileSystemState>();
        // Handlers are attached before Connect so that the first state, Connecting, is recorded.
        ftp.StateChanged += (_, e) => states.Add(e.State);
        Assert.False(ftp.IsConnected);
        Assert.Equal(RemoteFileSystemState.Disconnected, ftp.State);

        var commands = new List<string>();
        ftp.CommandResponse += (_, e) => { if (e.Command != null) commands.Add(e.Command); };
        // Connect alone puts the client in Ready, before Authenticate is called.
        ftp.Connect(server.Host, server.Port);
        Assert.True(ftp.IsConnected);
        Assert.Equal(RemoteFileSystemState.Ready, ftp.State);
        ftp.Authenticate(FtpServerFixture.User, FtpServerFixture.Password);
        // '/' is where the login lands, the root the server serves.
        Assert.Equal("/", ftp.GetCurrentDirectory());
        // The password never reaches the CommandResponse event.
        Assert.Contains("PASS ********", commands);
        Assert.DoesNotContain(commands, c => c.Contains(FtpServerFixture.Password));

        ftp.Disconnect();
        Assert.False(ftp.IsConnected);
        Assert.Equal(RemoteFileSystemState.Disconnected, ftp.State);
        Assert.Equal(RemoteFileSystemState.Connecting, states[0]);
        Assert.Contains(RemoteFileSystemState.Sending, states);
        Assert.Equal(RemoteFileSystemState.Disconnected, states[^1]);
    }

    [Fact]
    public void WrongPassword_ThrowsFtpExceptionWithReply()
    {
        using var ftp = new FtpClient { Timeout = 15000 };
        ftp.Connect(server.Host, server.Port);
        var ex = Assert.Throws<FtpException>(() => ftp.Authenticate(FtpServerFixture.User, "wrong"));
        Assert.Equal(FtpExceptionStatus.ProtocolError, ex.Status);
        Assert.Equal(530, ex.Response.Code);
        // The connection stays usable for another attempt.
        ftp.Authenticate(FtpServerFixture.User, FtpServerFixture.Password);
        Assert.Equal("/", ftp.GetCurrentDirectory());
    }
}
