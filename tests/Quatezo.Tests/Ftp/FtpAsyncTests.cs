#pragma warning disable CA1416 // File.GetUnixFileMode: the tests run on Linux
using Quatezo.Net;
using Xunit;
using FtpClient = Quatezo.Net.Ftp;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpAsyncTests(FtpServerFixture server)
{
    [Fact]
    public void BeginEndPairs_ReachTheirMethods()
    {
        string dir = server.NewFolder("async1");
        File.WriteAllText(server.Local(dir + "/a.txt"), "abc");
        using var ftp = new FtpClient { Timeout = 15000 };

        ftp.EndConnect(ftp.BeginConnect(server.Host, server.Port, null, null));
        Assert.True(ftp.IsConnected);
        ftp.Authenticate(FtpServerFixture.User, FtpServerFixture.Password);

        ftp.EndAppendFile(ftp.BeginAppendFile(new MemoryStream("def"u8.ToArray()), dir + "/a.txt", null, null));
        Assert.Equal("abcdef", File.ReadAllText(server.Local(dir + "/a.txt")));

        ftp.EndSetFilePermissions(ftp.BeginSetFilePermissions(dir + "/a.txt", FtpFilePermissions.OwnerRead | FtpFilePermissions.OwnerWrite | FtpFilePermissions.GroupRead, null, null));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(server.Local(dir + "/a.txt")));

        ftp.SetCurrentDirectory(dir);
        TimeSpan difference = ftp.EndGetServerTimeDifference(ftp.BeginGetServerTimeDifference(null, null));
        Assert.InRange(difference.TotalSeconds, -2, 2);
        Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(server.Local(dir)).Select(Path.GetFileName));

        var ms = new MemoryStream();
        using (Stream s = ftp.EndGetDownloadStream(ftp.BeginGetDownloadStream(dir + "/a.txt", SeekOrigin.Begin, 3, null, null)))
            s.CopyTo(ms);
        Assert.Equal("def"u8.ToArray(), ms.ToArray());

        ftp.EndDisconnect(ftp.BeginDisconnect(null, null));
        Assert.False(ftp.IsConnected);
    }
}
