using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpBulkTransferTests(FtpServerFixture server) : IDisposable
{
    private readonly string local = Directory.CreateTempSubdirectory("quatezo-ftp-tree-").FullName;

    public void Dispose() => Directory.Delete(local, true);

    private static string[] Tree(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/') + "=" + File.ReadAllText(f))
            .OrderBy(s => s, StringComparer.Ordinal).ToArray();

    [Fact]
    public void UploadFilesThenDownloadFiles_CopyTheTree()
    {
        string dir = server.NewFolder("bulk1");
        string src = Path.Combine(local, "src");
        Directory.CreateDirectory(Path.Combine(src, "d1", "d2"));
        File.WriteAllText(Path.Combine(src, "top.txt"), "top");
        File.WriteAllText(Path.Combine(src, "d1", "mid.txt"), "mid");
        File.WriteAllText(Path.Combine(src, "d1", "d2", "deep.txt"), "deep");
        using var ftp = server.Login();

        ftp.UploadFiles(src, dir, new TransferOptions(true, true, true, (SearchCondition)null, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip));
        Assert.Equal(Tree(src), Tree(server.Local(dir)));

        string back = Path.Combine(local, "back");
        Directory.CreateDirectory(back);
        ftp.DownloadFiles(dir, back, new TransferOptions(true, true, true, (SearchCondition)null, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip));
        Assert.Equal(Tree(src), Tree(back));
    }

    [Fact]
    public void DownloadFiles_WithPattern_TakesOnlyMatches()
    {
        string dir = server.NewFolder("bulk2");
        File.WriteAllText(server.Local(dir + "/a.txt"), "a");
        File.WriteAllText(server.Local(dir + "/b.dat"), "b");
        using var ftp = server.Login();

        ftp.DownloadFiles(dir, local, "*.txt");
        Assert.Equal(new[] { "a.txt=a" }, Tree(local));
    }

    [Fact]
    public void DownloadFiles_OnWorkerThreads_UseConnectedClones()
    {
        string dir = server.NewFolder("bulk3");
        for (int i = 0; i < 4; i++)
            File.WriteAllText(server.Local(dir + "/f" + i + ".txt"), "file " + i);
        using var ftp = server.Login();

        ftp.DownloadFiles(dir, local, 2, true);
        Assert.Equal(Enumerable.Range(0, 4).Select(i => "f" + i + ".txt=file " + i), Tree(local));
        Assert.True(ftp.IsConnected);
    }
}
