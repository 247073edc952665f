/*
 * Drives directory and file changes over SFTP and checks each one on the server's disk directly.
 * It also checks the CommandResponse log and how the current directory resolves relative paths.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.Sftp;

[Collection("sshd")]
public class SftpDirectoryTests(SshdFixture server)
{
    [Fact]
    public void CreateRenameDelete_ChangeTheServerDisk()
    {
        string dir = server.NewRemoteDir();
        server.ServerFile(Path.Combine(dir, "old.txt"), "x");
        using var sftp = server.Connect();
        var log = new List<string>();
        // Each event carries either a command or a response, and the log keeps whichever is set.
        sftp.CommandResponse += (s, e) => log.Add(e.Command ?? e.Response);

        sftp.CreateDirectory(dir + "/made");
        // A successful mkdir logs only its command; no response entry appears.
        Assert.Equal(new[] { "SSH_FXP_MKDIR " + dir + "/made" }, log);
        Assert.True(Directory.Exists(dir + "/made"));
        sftp.Rename(dir + "/old.txt", dir + "/made/new.txt");
        Assert.Equal("x", File.ReadAllText(dir + "/made/new.txt"));
        Assert.False(File.Exists(dir + "/old.txt"));
        sftp.DeleteFile(dir + "/made/new.txt");
        Assert.False(File.Exists(dir + "/made/new.txt"));
        sftp.DeleteDirectory(dir + "/made");
        Assert.False(Directory.Exists(dir + "/made"));

        var missing = Assert.Throws<FileOperationException>(() => sftp.DeleteFile(dir + "/nothing"));
        Assert.Equal(FileOperationExceptionStatus.FileOrDirectoryNotFound, missing.Status);
        // The failed delete's response is logged with the same text as the exception message.
        Assert.Equal(missing.Message, log[^1]);
    }

    [Fact]
    public void CurrentDirectory_IsWhereRelativePathsLand()
    {
        string dir = server.NewRemoteDir();
        Directory.CreateDirectory(dir + "/sub");
        // Directories made here belong to root, so ownership goes to the test user before the
        // session writes into sub.
        SshdFixture.Chown(dir);
        using var sftp = server.Connect();

        sftp.SetCurrentDirectory(dir);
        Assert.Equal(dir, sftp.GetCurrentDirectory());
        // A relative name is resolved against the current directory.
        sftp.SetCurrentDirectory("sub");
        Assert.Equal(dir + "/sub", sftp.GetCurrentDirectory());
        sftp.UploadFile(new MemoryStream("rel"u8.ToArray()), "rel.txt");
        Assert.Equal("rel", File.ReadAllText(dir + "/sub/rel.txt"));
        // With no path, ListName lists the current directory.
        Assert.Equal(new[] { "rel.txt" }, sftp.ListName());
    }
}
