/*
 * Covers multi-file operations over SFTP: downloading and uploading whole directory trees, and
 * copying and moving files picked by a name mask or named in a list. Results are checked both on
 * the server's disk and locally.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.Sftp;

[Collection("sshd")]
public class SftpTreeTests(SshdFixture server)
{
    private string LocalDir() => server.NewLocalDir();

    [Fact]
    public void DownloadDirectory_CopiesTheTreeAndFollowsLinks()
    {
        string dir = server.NewRemoteDir();
        server.ServerFile(Path.Combine(dir, "tree", "a.txt"), "a");
        server.ServerFile(Path.Combine(dir, "tree", "sub", "b.txt"), "bb");
        // The link is relative and points at a.txt in the same folder.
        File.CreateSymbolicLink(Path.Combine(dir, "tree", "link.txt"), "a.txt");
        string local = LocalDir();
        using var sftp = server.Connect();

        var errors = new System.Collections.Concurrent.ConcurrentBag<Exception>();
        // The event is raised from worker threads, so errors are gathered in a ConcurrentBag and
        // checked after the call returns.
        sftp.ThreadCompleted += (s, e) => { if (e.LastException != null) errors.Add(e.LastException); };
        // Two worker threads: the engine clones the Sftp and connects the clones itself.
        sftp.DownloadDirectory(dir + "/tree", local, new TransferOptions { SymlinksResolveAction = SymlinksResolveAction.FollowLink }, 2, true);

        Assert.Empty(errors);
        // The source folder name, tree, is recreated inside the local target along with its
        // subfolders.
        Assert.Equal("a", File.ReadAllText(Path.Combine(local, "tree", "a.txt")));
        Assert.Equal("bb", File.ReadAllText(Path.Combine(local, "tree", "sub", "b.txt")));

        // A link named in the list is looked up with GetFileInfo, which gives the target's data.
        string linkCopy = LocalDir();
        sftp.DownloadFiles(dir + "/tree", new[] { "link.txt" }, linkCopy, new TransferOptions());
        // The copy holds the target's content, not a link.
        Assert.Equal("a", File.ReadAllText(Path.Combine(linkCopy, "link.txt")));
    }

    [Fact]
    public void UploadDirectory_CopiesTheTree()
    {
        string dir = server.NewRemoteDir();
        string local = LocalDir();
        Directory.CreateDirectory(Path.Combine(local, "up", "sub"));
        File.WriteAllText(Path.Combine(local, "up", "a.txt"), "a");
        File.WriteAllText(Path.Combine(local, "up", "sub", "b.txt"), "bb");
        using var sftp = server.Connect();

        // This upload uses one thread and creates up under the remote directory.
        sftp.UploadDirectory(Path.Combine(local, "up"), dir, true, 1, true);

        Assert.Equal("a", File.ReadAllText(dir + "/up/a.txt"));
        Assert.Equal("bb", File.ReadAllText(dir + "/up/sub/b.txt"));
    }

    [Fact]
    public void FilesWithPattern_DownloadUploadAndMoveOnlyMatches()
    {
        string dir = server.NewRemoteDir();
        server.ServerFile(Path.Combine(dir, "src", "one.txt"), "1");
        server.ServerFile(Path.Combine(dir, "src", "two.log"), "2");
        Directory.CreateDirectory(dir + "/moved");
        Directory.CreateDirectory(dir + "/up");
        // The two target folders were made here as root, so they are handed to the test user
        // before the session writes into them.
        SshdFixture.Chown(dir);
        string local = LocalDir();
        File.WriteAllText(Path.Combine(local, "x.txt"), "x");
        File.WriteAllText(Path.Combine(local, "y.log"), "y");
        using var sftp = server.Connect();

        // Only two.log matches, so one.txt is not downloaded.
        sftp.DownloadFiles(dir + "/src", local, "*.log");
        Assert.Equal("2", File.ReadAllText(Path.Combine(local, "two.log")));
        Assert.False(File.Exists(Path.Combine(local, "one.txt")));

        sftp.UploadFiles(local, dir + "/up", "*.txt");
        // The mask leaves out y.log.
        Assert.Equal(new[] { "x.txt" }, Directory.GetFiles(dir + "/up").Select(Path.GetFileName));

        // Moving by mask takes one.txt and leaves two.log in src.
        sftp.MoveFiles(dir + "/src", dir + "/moved", "*.txt");
        Assert.Equal("1", File.ReadAllText(dir + "/moved/one.txt"));
        Assert.False(File.Exists(dir + "/src/one.txt"));
        Assert.True(File.Exists(dir + "/src/two.log"));

        // The list form moves the named file without any mask.
        sftp.MoveFiles(dir + "/src", new[] { "two.log" }, dir + "/moved", new TransferOptions());
        Assert.Equal("2", File.ReadAllText(dir + "/moved/two.log"));
        Assert.False(File.Exists(dir + "/src/two.log"));
    }
}
