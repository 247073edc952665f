/*
 * Exercises the Ftp client's single-command operations against the shared server: creating,
 * deleting and renaming checked through the server's local folder, relative paths under a changed
 * current directory, setting a file time, raw commands with ReadResponse and Flush, and non-ASCII
 * names.
 */
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpCommandTests(FtpServerFixture server)
{
    [Fact]
    public void DirectoriesFilesAndRename()
    {
        string dir = server.NewFolder("cmd1");
        File.WriteAllText(server.Local(dir + "/old.txt"), "x");
        File.WriteAllText(server.Local(dir + "/gone.txt"), "x");
        using var ftp = server.Login();

        ftp.CreateDirectory(dir + "/made");
        Assert.True(Directory.Exists(server.Local(dir + "/made")));
        ftp.DeleteDirectory(dir + "/made");
        Assert.False(Directory.Exists(server.Local(dir + "/made")));

        ftp.Rename(dir + "/old.txt", dir + "/new.txt");
        Assert.True(File.Exists(server.Local(dir + "/new.txt")));
        Assert.False(File.Exists(server.Local(dir + "/old.txt")));

        ftp.DeleteFile(dir + "/gone.txt");
        Assert.False(File.Exists(server.Local(dir + "/gone.txt")));

        // The file is gone after the first delete, so a second delete fails and the exception
        // carries the server's 550 reply.
        var ex = Assert.Throws<FtpException>(() => ftp.DeleteFile(dir + "/gone.txt"));
        Assert.Equal(550, ex.Response.Code);
    }

    [Fact]
    public void CurrentDirectory_RelativePathsFollowIt()
    {
        string dir = server.NewFolder("cmd2");
        using var ftp = server.Login();

        ftp.SetCurrentDirectory(dir);
        Assert.Equal(dir, ftp.GetCurrentDirectory());
        ftp.CreateDirectory("rel");
        Assert.True(Directory.Exists(server.Local(dir + "/rel")));
        ftp.SetCurrentDirectory("rel");
        Assert.Equal(dir + "/rel", ftp.GetCurrentDirectory());
        ftp.SetCurrentDirectory("..");
        Assert.Equal(dir, ftp.GetCurrentDirectory());
        // A failed directory change leaves the current directory as it was.
        Assert.Throws<FtpException>(() => ftp.SetCurrentDirectory("missing"));
        Assert.Equal(dir, ftp.GetCurrentDirectory());
    }

    [Fact]
    public void SetLastWriteTime_UsesMfmt()
    {
        string dir = server.NewFolder("cmd3");
        File.WriteAllText(server.Local(dir + "/t.txt"), "x");
        using var ftp = server.Login();
        var commands = new List<string>();
        // The event carries replies as well, so entries without a Command are skipped.
        ftp.CommandResponse += (_, e) => { if (e.Command != null) commands.Add(e.Command); };

        var when = new DateTime(2019, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // The time is passed as local time, yet the MFMT argument holds the UTC digits, and the
        // value read back converts to the same UTC time.
        ftp.SetLastWriteTime(dir + "/t.txt", when.ToLocalTime());
        Assert.Equal(when, File.GetLastWriteTimeUtc(server.Local(dir + "/t.txt")));
        Assert.Contains(commands, c => c.StartsWith("MFMT 20190304050607 "));
        Assert.Equal(when, ftp.GetLastWriteTime(dir + "/t.txt").ToUniversalTime());
    }

    [Fact]
    public void SendCommandReadResponseAndKeepAlive()
    {
        using var ftp = server.Login();
        var responses = new List<string>();
        ftp.CommandResponse += (_, e) => { if (e.Response != null) responses.Add(e.Response); };

        ftp.SendCommand("SYST");
        FtpResponse reply = ftp.ReadResponse();
        Assert.Equal(215, reply.Code);
        Assert.Contains("UNIX", reply.InfoText);

        ftp.SendCommand("CWD /");
        // ReplyClass is the first digit of the reply code, 2 for a completed command.
        Assert.Equal(2, ftp.ReadResponse().ReplyClass);

        // Flush reads a reply that is waiting, and returns null when none is.
        ftp.SendCommand("NOOP");
        Assert.Equal(200, ftp.Flush(2).Code);
        Assert.Null(ftp.Flush(0));

        ftp.KeepAlive();
        // responses[^1] is the last reply seen, so KeepAlive sent a command the server answered
        // with 200.
        Assert.StartsWith("200", responses[^1]);
        // KeepAlive leaves the current directory at '/', where the earlier CWD put it.
        Assert.Equal("/", ftp.GetCurrentDirectory());
    }

    [Fact]
    public void NonAsciiNames_TravelAsUtf8()
    {
        string dir = server.NewFolder("cmd5");
        using var ftp = server.Login();

        // Umlauts, 'ß' and 'ñ' must survive both ways: the file appears under that exact local
        // name, and the listing returns the same name.
        ftp.UploadFile(new MemoryStream("x"u8.ToArray()), dir + "/grüße ñ.txt");
        Assert.True(File.Exists(server.Local(dir + "/grüße ñ.txt")));
        Assert.Equal("grüße ñ.txt", Assert.Single(ftp.ListDirectory(dir).Cast<Quatezo.IO.IFileInfo>()).Name);
    }
}
