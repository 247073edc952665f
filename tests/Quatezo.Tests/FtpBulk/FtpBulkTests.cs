/*
 * Tests whole-tree operations of the FTP client: uploads, downloads, threaded runs, server-side
 * moves and synchronization. Each test builds files on the local disk or on the server's disk
 * through server.Local, runs one operation, then compares directory snapshots made by Tree. Every
 * test uses its own temporary local directory and a fresh server folder. The threaded test also
 * counts the ThreadCompleted and ThreadsCompleted events and collects any exceptions they report.
 */
using Quatezo.IO;
using Quatezo.Tests.Ftp;
using Xunit;

namespace Quatezo.Tests.FtpBulk;

/// <summary>
/// Directory transfers, threaded transfers, moves and synchronization of Ftp against pyftpdlib.
/// </summary>
[Collection(FtpServerCollection.Name)]
public class FtpBulkTests(FtpServerFixture server) : IDisposable
{
    /// <summary>
    /// A new directory is made for each test instance and deleted recursively in Dispose.
    /// </summary>
    private readonly string local = Directory.CreateTempSubdirectory("quatezo-ftp-bulk-").FullName;

    public void Dispose() => Directory.Delete(local, true);

    /// <summary>
    /// Creates any missing parent folders first, so a nested path can be written in one call.
    /// </summary>
    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Flattens a tree into "relative path=content" strings sorted ordinally, so two trees are
    /// equal only when they hold the same files with the same text, whatever the enumeration order.
    /// </summary>
    private static string[] Tree(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f) + "=" + File.ReadAllText(f))
            .OrderBy(s => s, StringComparer.Ordinal).ToArray();

    [Fact]
    public void UploadFilesThenDownloadFiles_CopyTheTree()
    {
        string dir = server.NewFolder("bulk1");
        string src = Path.Combine(local, "src");
        Write(Path.Combine(src, "top.txt"), "top");
        Write(Path.Combine(src, "d1", "mid.txt"), "mid");
        Write(Path.Combine(src, "d1", "d2", "deep.txt"), "deep");
        using var ftp = server.Login();

        // No search condition is given, so every file in the tree is sent.
        ftp.UploadFiles(src, dir, new TransferOptions(true, true, true, (SearchCondition)null, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip));
        // The contents of src land directly in dir, not in a src subfolder, because the relative
        // paths match.
        Assert.Equal(Tree(src), Tree(server.Local(dir)));

        string back = Path.Combine(local, "back");
        Directory.CreateDirectory(back);
        ftp.DownloadFiles(dir, back, new TransferOptions(true, true, true, (SearchCondition)null, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip));
        Assert.Equal(Tree(src), Tree(back));
    }

    [Fact]
    public void DownloadDirectory_FiltersAndSkipsExisting_UploadDirectory_Overwrites()
    {
        string dir = server.NewFolder("bulkdir");
        Write(server.Local(dir + "/tree/a.txt"), "A");
        Write(server.Local(dir + "/tree/b.log"), "B");
        Write(server.Local(dir + "/tree/sub/c.txt"), "C");
        Write(server.Local(dir + "/tree/sub/deep/d.txt"), "D");
        Write(Path.Combine(local, "tree", "a.txt"), "old");
        using var ftp = server.Login();

        // The "*.txt" filter drops b.log, and Skip keeps the existing local a.txt as "old". Unlike
        // DownloadFiles, the "tree" folder itself is created under local.
        ftp.DownloadDirectory(dir + "/tree", local, new TransferOptions(true, true, true, new NameSearchCondition("*.txt"), FileExistsResolveAction.Skip, SymlinksResolveAction.Skip));
        Assert.Equal(new[] { "tree/a.txt=old", "tree/sub/c.txt=C", "tree/sub/deep/d.txt=D" }, Tree(local));

        File.WriteAllText(Path.Combine(local, "tree", "sub", "c.txt"), "new C");
        Write(Path.Combine(local, "tree", "sub", "e.bin"), "E");
        // The filter keeps e.bin off the server, OverwriteAll replaces a.txt with "old" and c.txt
        // with "new C", and b.log stays because the upload deletes nothing.
        ftp.UploadDirectory(Path.Combine(local, "tree"), dir, new TransferOptions(true, true, true, new NameSearchCondition("*.txt"), FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip));
        Assert.Equal(new[] { "tree/a.txt=old", "tree/b.log=B", "tree/sub/c.txt=new C", "tree/sub/deep/d.txt=D" }, Tree(server.Local(dir)));
    }

    [Fact]
    public void ThreadedOverloads_MoveTheTreeAndReportTheThreads()
    {
        string dir = server.NewFolder("bulkthreads");
        Write(server.Local(dir + "/tree/a.txt"), "A");
        Write(server.Local(dir + "/tree/sub/c.txt"), "C");
        Write(server.Local(dir + "/tree/sub/deep/d.txt"), "D");
        Write(server.Local(dir + "/tree/sub2/e.txt"), "E");
        using var ftp = server.Login();
        int threadCompleted = 0, threadsCompleted = 0;
        var errors = new List<Exception>();
        // The handlers can run on worker threads, so the counters use Interlocked and the error
        // list is locked.
        ftp.ThreadCompleted += (s, e) => { Interlocked.Increment(ref threadCompleted); if (e.LastException != null) lock (errors) errors.Add(e.LastException); };
        ftp.ThreadsCompleted += (s, e) => Interlocked.Increment(ref threadsCompleted);

        // The call with 3 threads returns 3 pairs, as the assertion checks.
        var pairs = ftp.DownloadDirectory(dir + "/tree", local, new TransferOptions(), 3, true);
        Assert.Equal(3, pairs.Length);
        Assert.Equal(Tree(server.Local(dir)), Tree(local));

        ftp.UploadDirectory(Path.Combine(local, "tree"), dir + "/copy", new TransferOptions(), 2, true);
        Assert.Equal(Tree(local), Tree(server.Local(dir + "/copy")));

        Assert.Empty(errors);
        // The download used 3 threads and the upload 2, giving 5 ThreadCompleted events; each call
        // raises ThreadsCompleted once, giving 2.
        Assert.Equal(5, threadCompleted);
        Assert.Equal(2, threadsCompleted);
    }

    [Fact]
    public void MoveFiles_MovesTheTreeOnTheServer()
    {
        string dir = server.NewFolder("bulkmove");
        Write(server.Local(dir + "/from/a.txt"), "A");
        Write(server.Local(dir + "/from/sub/c.txt"), "C");
        Directory.CreateDirectory(server.Local(dir + "/to"));
        using var ftp = server.Login();

        // The contents of "from" move into the existing "to" folder.
        ftp.MoveFiles(dir + "/from", dir + "/to");

        Assert.Equal(new[] { "a.txt=A", "sub/c.txt=C" }, Tree(server.Local(dir + "/to")));
        // The "from" folder must still exist, or Directory.GetFiles would throw; it is left empty.
        Assert.Empty(Tree(server.Local(dir + "/from")));
    }

    [Fact]
    public void Synchronize_MakesTheServerFolderLikeTheLocalOne()
    {
        string dir = server.NewFolder("bulksync");
        Write(Path.Combine(local, "a.txt"), "A");
        Write(Path.Combine(local, "sub", "c.txt"), "C");
        Write(server.Local(dir + "/a.txt"), "stale");
        Write(server.Local(dir + "/extra.txt"), "X");
        using var ftp = server.Login();
        // Comparing by content makes the remote "stale" a.txt differ from the local "A".
        var options = new SyncOptions { Comparer = new FileContentComparer() };

        // Afterwards a.txt is replaced, sub/c.txt is added and extra.txt is removed, so the server
        // folder matches the local one.
        FileSystem.Synchronize(DiskFileSystem.Default, ftp, local, dir, true, options);

        Assert.Equal(Tree(local), Tree(server.Local(dir)));
    }
}
