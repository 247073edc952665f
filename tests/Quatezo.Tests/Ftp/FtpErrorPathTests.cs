/*
 * Checks that failed operations against the shared server raise exceptions without spoiling the
 * session, that a client that never connected refuses commands, that connecting to a closed port
 * leaves it disconnected, and that active mode transfers work through PORT.
 */
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpErrorPathTests(FtpServerFixture server)
{
    [Fact]
    public void FailedTransfers_LeaveTheConnectionUsable()
    {
        string dir = server.NewFolder("err1");
        using var ftp = server.Login();

        var ex = Assert.Throws<FtpException>(() => ftp.DownloadFile(dir + "/missing.bin", new MemoryStream()));
        Assert.Equal(550, ex.Response.Code);
        Assert.Throws<FtpException>(() => ftp.UploadFile(new MemoryStream(new byte[10]), dir + "/nodir/x.bin"));
        Assert.Throws<FtpException>(() => ftp.ListDirectory(dir + "/nodir"));

        // After three failures the same session still uploads, so none of them broke the
        // connection.
        ftp.UploadFile(new MemoryStream("ok"u8.ToArray()), dir + "/ok.txt");
        Assert.Equal("ok", File.ReadAllText(server.Local(dir + "/ok.txt")));
    }

    [Fact]
    public void Commands_WhenNotConnected_AreRefused()
    {
        using var ftp = new Quatezo.Net.Ftp();
        Assert.Throws<InvalidOperationException>(() => ftp.ListDirectory());
        Assert.Throws<InvalidOperationException>(() => ftp.GetCurrentDirectory());
        // ThrowsAny accepts any exception type, since only the failure itself and the unconnected
        // state matter here.
        var ex = Assert.ThrowsAny<Exception>(() => ftp.Connect(server.Host, FreeClosedPort()));
        Assert.False(ftp.IsConnected);
    }

    /// <summary>
    /// Starting and stopping a listener on port 0 yields a port that was just free and now has
    /// nobody listening, so a connection to it is refused.
    /// </summary>
    private static int FreeClosedPort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void ActiveMode_TransfersThroughPort()
    {
        string dir = server.NewFolder("err3");
        File.WriteAllText(server.Local(dir + "/a.txt"), "active");
        using var ftp = server.Login();
        // Passive = false selects active mode, where the client sends PORT and the server connects
        // back to it for data.
        ftp.Passive = false;
        var commands = new List<string>();
        ftp.CommandResponse += (_, e) => { if (e.Command != null) commands.Add(e.Command); };

        var ms = new MemoryStream();
        ftp.DownloadFile(dir + "/a.txt", ms);
        Assert.Equal("active", System.Text.Encoding.ASCII.GetString(ms.ToArray()));
        ftp.UploadFile(new MemoryStream("up"u8.ToArray()), dir + "/b.txt");
        Assert.Equal("up", File.ReadAllText(server.Local(dir + "/b.txt")));
        // PORT gives the address as comma-separated bytes, so 127,0,0,1 is the loopback address,
        // followed by the port bytes.
        Assert.Contains(commands, c => c.StartsWith("PORT 127,0,0,1,"));
    }
}
