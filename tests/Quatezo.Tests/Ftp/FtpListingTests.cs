/*
 * Tests directory listing and file metadata queries of the FTP client against a server fixture
 * shared by the collection. Each test first builds its own small tree through MakeTree under its
 * own folder name, then logs in and checks the names, types, sizes, times and paths read back from
 * listings. One test also starts a separate server with "--no-mlst" to check that GetFileInfo
 * still tells a directory from a missing path. The last test hooks the Listing event to skip one
 * entry and then to cancel a listing.
 */
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpListingTests(FtpServerFixture server)
{
    private string MakeTree(string name)
    {
        string dir = server.NewFolder(name);
        // The 1234 zero bytes give the Length that later asserts expect for a.txt.
        File.WriteAllBytes(server.Local(dir + "/a.txt"), new byte[1234]);
        // "hello" is 5 ASCII bytes, the value GetFileLength must return for b.log.
        File.WriteAllText(server.Local(dir + "/b.log"), "hello");
        Directory.CreateDirectory(server.Local(dir + "/sub"));
        // A fixed UTC time, compared after ToUniversalTime because the client's LastWriteTime is
        // not assumed to be in UTC.
        File.SetLastWriteTimeUtc(server.Local(dir + "/a.txt"), new DateTime(2020, 5, 17, 10, 20, 30, DateTimeKind.Utc));
        return dir;
    }

    [Fact]
    public void ListDirectory_ParsesEntries()
    {
        string dir = MakeTree("list1");
        using var ftp = server.Login();

        var all = (FtpFileInfoCollection)ftp.ListDirectory(dir);
        // Sorted before comparing, so the order the server lists entries in does not matter.
        Assert.Equal(new[] { "a.txt", "b.log", "sub" }, all.Select(f => f.Name).OrderBy(n => n));
        FtpFileInfo a = all["a.txt"];
        Assert.True(a.IsFile);
        Assert.Equal(1234, a.Length);
        Assert.Equal(new DateTime(2020, 5, 17, 10, 20, 30, DateTimeKind.Utc), a.LastWriteTime.ToUniversalTime());
        // FullName joins the listed directory and the entry name with a slash.
        Assert.Equal(dir + "/a.txt", a.FullName);
        // FEAT announced MLST, so the listing came from MLSD.
        Assert.Equal(FtpFileOs.Mlsd, a.System);
        Assert.True(all["sub"].IsDirectory);
    }

    [Fact]
    public void ListDirectory_CurrentDirectoryWithCondition()
    {
        string dir = MakeTree("list2");
        using var ftp = server.Login();
        ftp.SetCurrentDirectory(dir);

        var txt = ftp.ListDirectory(new NameSearchCondition("*.txt"));
        // With no path, the listing covers the current directory set just above; only a.txt
        // matches the pattern.
        Assert.Equal("a.txt", Assert.Single(txt.Cast<IFileInfo>()).Name);
        // alwaysIncludeDirectories keeps directories that fail the condition.
        var withDirs = ftp.ListDirectory(new NameSearchCondition("*.txt"), true);
        Assert.Equal(new[] { "a.txt", "sub" }, withDirs.Cast<IFileInfo>().Select(f => f.Name).OrderBy(n => n));
    }

    [Fact]
    public void ListNameAndListRawName_ReturnServerLines()
    {
        string dir = MakeTree("list3");
        using var ftp = server.Login();

        // Any directory part is stripped, so the check holds whether the server returns bare names
        // or paths.
        Assert.Equal(new[] { "a.txt", "b.log", "sub" }, ftp.ListName(dir).Select(Path.GetFileName).OrderBy(n => n));
        string[] raw = ftp.ListRawName(dir);
        Assert.Equal(3, raw.Length);
        // Raw lines keep the server's ls-style format, with the name last, the permission string
        // first and the size as a separate field.
        string rawA = Assert.Single(raw, l => l.EndsWith(" a.txt"));
        Assert.StartsWith("-rw", rawA);
        Assert.Contains(" 1234 ", rawA);
    }

    [Fact]
    public void FileInfoAndExistence()
    {
        string dir = MakeTree("list4");
        using var ftp = server.Login();

        IFileInfo info = ftp.GetFileInfo(dir + "/a.txt");
        Assert.True(info.IsFile);
        Assert.Equal(1234, info.Length);
        Assert.True(ftp.GetFileInfo(dir + "/sub").IsDirectory);
        Assert.Null(ftp.GetFileInfo(dir + "/missing"));

        Assert.True(ftp.FileExists(dir + "/b.log"));
        // FileExists is false for a directory, and DirectoryExists below is false for a file.
        Assert.False(ftp.FileExists(dir + "/sub"));
        Assert.False(ftp.FileExists(dir + "/missing"));
        Assert.True(ftp.DirectoryExists(dir + "/sub"));
        Assert.False(ftp.DirectoryExists(dir + "/b.log"));
        Assert.False(ftp.DirectoryExists(dir + "/missing"));

        Assert.Equal(5, ftp.GetFileLength(dir + "/b.log"));
        Assert.Equal(new DateTime(2020, 5, 17, 10, 20, 30, DateTimeKind.Utc), ftp.GetLastWriteTime(dir + "/a.txt").ToUniversalTime());

        // Without MLST, and with MDTM and SIZE that answer for files only, a listing decides.
        using var noMlst = new FtpTls.FtpsServer("--no-mlst");
        Directory.CreateDirectory(Path.Combine(noMlst.Root, "sub"));
        using var old = new Quatezo.Net.Ftp { Timeout = 15000 };
        old.Connect("127.0.0.1", noMlst.Port);
        old.Authenticate(FtpTls.FtpsServer.User, FtpTls.FtpsServer.Password);
        Assert.True(old.GetFileInfo("/sub").IsDirectory);
        Assert.Null(old.GetFileInfo("/missing"));
    }

    [Fact]
    public void ListingEvent_SkipsAndCancels()
    {
        string dir = MakeTree("list5");
        using var ftp = server.Login();

        FtpListingEventHandler skip = (_, e) => { if (e.Item?.Name == "b.log") e.Skip = true; };
        ftp.Listing += skip;
        var names = ftp.ListDirectory(dir).Cast<IFileInfo>().Select(f => f.Name).OrderBy(n => n);
        Assert.Equal(new[] { "a.txt", "sub" }, names);
        ftp.Listing -= skip;

        ftp.Listing += (_, e) => e.Cancel = true;
        // Cancelling while the first entry is reported keeps that entry and stops the rest, so
        // exactly one remains.
        Assert.Single(ftp.ListDirectory(dir).Cast<IFileInfo>());
    }
}
