/*
 * Checks file metadata over SFTP against the server's disk. It covers filtered listings and their
 * counts, the Listing skip hook, and existence and length queries. It also covers setting times
 * and permissions on one file or on a filtered tree, the clock difference, and how symlinks are
 * reported and followed.
 */
using Quatezo.IO;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Sftp;

[Collection("sshd")]
public class SftpInfoTests(SshdFixture server)
{
    [Fact]
    public void ListDirectory_FiltersWithSearchConditionAndKeepsUnfilteredCount()
    {
        string dir = server.NewRemoteDir();
        server.ServerFile(Path.Combine(dir, "a.txt"), "aaa");
        server.ServerFile(Path.Combine(dir, "b.log"), "b");
        // ServerFile also creates the sub directory, so the listing holds two files and one
        // directory.
        server.ServerFile(Path.Combine(dir, "sub", "c.txt"), "c");
        using var sftp = server.Connect();

        IFileInfoCollection txt = sftp.ListDirectory(dir, new NameSearchCondition("*.txt"));
        Assert.Equal(new[] { "a.txt" }, txt.Cast<IFileInfo>().Select(f => f.Name));
        // The three entries are a.txt, b.log and sub, counted before the name filter.
        Assert.Equal(3, txt.UnfilteredCount);
        // Length is 3, the size of "aaa".
        Assert.Equal(3, txt.Cast<SftpFileInfo>().Single().Length);

        // Passing true keeps sub, although it does not match *.txt.
        var withDirs = sftp.ListDirectory(dir, new NameSearchCondition("*.txt"), true).Cast<SftpFileInfo>();
        Assert.Equal(new[] { "a.txt", "sub" }, withDirs.Select(f => f.Name).OrderBy(n => n));
        Assert.True(withDirs.Single(f => f.Name == "sub").IsDirectory);

        // Skip set in Listing drops b.log from ListName, which has no other filter and so still
        // lists sub.
        sftp.Listing += (s, e) => e.Skip = e.File.Name == "b.log";
        Assert.Equal(new[] { "a.txt", "sub" }, sftp.ListName(dir).OrderBy(n => n));
    }

    [Fact]
    public void FileInfoAndExistence_ReflectTheServerDisk()
    {
        string dir = server.NewRemoteDir();
        string file = server.ServerFile(Path.Combine(dir, "ten.txt"), "0123456789");
        using var sftp = server.Connect();

        IFileInfo info = sftp.GetFileInfo(file);
        Assert.Equal(file, info.FullName);
        Assert.Equal(10, info.Length);
        Assert.True(info.IsFile);
        // A missing path gives null here, while GetFileLength for the same path throws, as checked
        // at the end.
        Assert.Null(sftp.GetFileInfo(dir + "/missing"));
        Assert.Equal(10, sftp.GetFileLength(file));
        Assert.True(sftp.FileExists(file));
        // FileExists is false for a directory, and DirectoryExists is false for a file.
        Assert.False(sftp.FileExists(dir));
        Assert.True(sftp.DirectoryExists(dir));
        Assert.False(sftp.DirectoryExists(file));
        Assert.False(sftp.FileExists(dir + "/missing"));
        Assert.Throws<FileOperationException>(() => sftp.GetFileLength(dir + "/missing"));
    }

    [Fact]
    public void SetLastWriteTimeAndSetFileAttributes_ChangeTheServerFile()
    {
        string dir = server.NewRemoteDir();
        string file = server.ServerFile(Path.Combine(dir, "f.txt"), "x");
        using var sftp = server.Connect();

        var when = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        sftp.SetLastWriteTime(file, when);
        Assert.Equal(when, File.GetLastWriteTimeUtc(file));
        // GetLastWriteTime is converted to UTC before it is compared with the UTC value that was
        // set.
        Assert.Equal(when, sftp.GetLastWriteTime(file).ToUniversalTime());

        var attributes = new Quatezo.Net.SftpFileAttributes();
        attributes.FilePermissions = SftpFilePermissions.OwnerRead | SftpFilePermissions.OwnerWrite | SftpFilePermissions.GroupRead;
        sftp.SetFileAttributes(file, attributes);
        // Only the permissions were set, 0640 in octal, and the write time from before is
        // unchanged.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(file));
        Assert.Equal(when, File.GetLastWriteTimeUtc(file));

        // Recursive form: only matching entries change, subdirectories are entered.
        string deep = server.ServerFile(Path.Combine(dir, "sub", "deep.txt"), "d");
        string other = server.ServerFile(Path.Combine(dir, "sub", "other.log"), "o");
        var executable = new Quatezo.Net.SftpFileAttributes();
        executable.FilePermissions = SftpFilePermissions.OwnerRead | SftpFilePermissions.OwnerWrite | SftpFilePermissions.OwnerExecute;
        sftp.SetMultipleFilesAttributes(dir, executable, true, new NameSearchCondition("*.txt"));
        // deep.txt under sub matches *.txt and becomes 0700; other.log keeps 0644, its mode as
        // written.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(deep));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead, File.GetUnixFileMode(other));

        // Server and test share one clock.
        Assert.InRange(sftp.GetServerTimeDifference().TotalSeconds, -3, 3);
    }

    [Fact]
    public void GetSymlinkPath_GivesTheTargetAndGetFileInfoFollowsTheLink()
    {
        string dir = server.NewRemoteDir();
        string target = server.ServerFile(Path.Combine(dir, "target.txt"), "12345");
        // The link stores the relative name target.txt.
        File.CreateSymbolicLink(Path.Combine(dir, "link"), "target.txt");
        using var sftp = server.Connect();

        // The target comes back as the absolute path of target.txt.
        Assert.Equal(target, sftp.GetSymlinkPath(dir + "/link"));
        var listed = sftp.ListDirectory(dir).Cast<SftpFileInfo>().Single(f => f.Name == "link");
        // A listing reports the link itself, not its target.
        Assert.True(listed.IsSymlink);
        IFileInfo followed = sftp.GetFileInfo(dir + "/link");
        // The followed info keeps the link's path but the target's length of five bytes.
        Assert.Equal(dir + "/link", followed.FullName);
        Assert.Equal(5, followed.Length);
    }
}
