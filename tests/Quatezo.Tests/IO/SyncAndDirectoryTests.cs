/*
 * Tests FileSystem.Synchronize and the directory helpers of DiskFileSystem on real temporary
 * folders. The sync tests fill a source and a destination with overlapping files, run Synchronize,
 * then check both the resulting disk contents and the applying, applied and skipped events raised
 * on the destination file system. One sync test runs two instances that change directory before
 * listing and file operations, checking that the master side is left as it was. The remaining
 * tests check size sums with and without recursion and a name pattern, and deletion with a
 * condition.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.IO;

public class SyncAndDirectoryTests
{
    [Fact]
    public void Synchronize_BringsDestinationInLine_AndRaisesSyncEvents()
    {
        using var src = new TempFolder();
        using var dst = new TempFolder();
        src.Write("same.txt", "same");
        src.Write("changed.txt", "new content");
        src.Write("added.txt", "added");
        src.Write(Path.Combine("sub", "deep.txt"), "deep");
        dst.Write("same.txt", "same");
        dst.Write("changed.txt", "old content");
        dst.Write("extra.txt", "extra");
        dst.Write(Path.Combine("gone", "x.txt"), "x");
        var srcFs = new DiskFileSystem();
        var dstFs = new DiskFileSystem();
        var applied = new List<string>();
        var applying = 0;
        dstFs.SyncApplyingChange += (s, e) => applying++;
        // A delete has no new file, so the name comes from the old one, for example
        // "Delete:extra.txt".
        dstFs.SyncAppliedChange += (s, e) => applied.Add(e.ChangeType + ":" + (e.NewFile ?? e.OldFile).Name);

        // FileContentComparer compares contents, so same.txt, equal on both sides, yields no
        // change while changed.txt yields an Update; with the flag true, extra.txt and the folder
        // gone are removed.
        FileSystem.Synchronize(srcFs, dstFs, src.Path, dst.Path, true, new SyncOptions { Comparer = FileSystem.FileContentComparer });

        Assert.Equal("new content", dst.Read("changed.txt"));
        Assert.Equal("added", dst.Read("added.txt"));
        Assert.Equal("deep", dst.Read(Path.Combine("sub", "deep.txt")));
        Assert.False(File.Exists(dst.Combine("extra.txt")));
        Assert.False(Directory.Exists(dst.Combine("gone")));
        Assert.Contains("Update:changed.txt", applied);
        Assert.Contains("Create:added.txt", applied);
        Assert.Contains("Create:deep.txt", applied);
        Assert.Contains("Delete:extra.txt", applied);
        // Files inside a removed folder are reported one by one, so x.txt shows up as its own
        // Delete.
        Assert.Contains("Delete:x.txt", applied);
        Assert.DoesNotContain(applied, a => a.EndsWith(":same.txt"));
        // Equal counts mean every applied change was preceded by an applying event.
        Assert.Equal(applied.Count, applying);
    }

    [Fact]
    public void Synchronize_SkippedChange_LeavesFileAndRaisesSkipped()
    {
        using var src = new TempFolder();
        using var dst = new TempFolder();
        dst.Write("keep.txt", "keep");
        dst.Write(Path.Combine("gone", "x.txt"), "x");
        var srcFs = new DiskFileSystem();
        var dstFs = new DiskFileSystem();
        var skipped = new List<SyncChangeType>();
        // The folder's delete goes ahead; the skip of the file inside it keeps both.
        dstFs.SyncApplyingChange += (s, e) => e.SkipChange = (e.NewFile ?? e.CurrentFile).Name != "gone";
        dstFs.SyncSkippedChange += (s, e) => skipped.Add(e.ChangeType);

        FileSystem.Synchronize(srcFs, dstFs, src.Path, dst.Path, true, new SyncOptions());

        Assert.Equal("keep", dst.Read("keep.txt"));
        Assert.Equal("x", dst.Read(Path.Combine("gone", "x.txt")));
        // The two skipped deletes are keep.txt and gone/x.txt; the folder's own delete is not
        // skipped, so it is not listed.
        Assert.Equal(new[] { SyncChangeType.Delete, SyncChangeType.Delete }, skipped);
    }

    [Fact]
    public void Synchronize_TwoInstancesChangingDirectory_LeavesMasterAndFillsMirror()
    {
        using var master = new TempFolder();
        using var mirror = new TempFolder();
        master.Write(Path.Combine("both", "m_only.txt"), "master");
        mirror.Write(Path.Combine("both", "x.txt"), "x");
        var a = new DiskFileSystem { ChangeDirectoryBeforeListing = true, ChangeDirectoryBeforeFileOperation = true };
        var b = new DiskFileSystem { ChangeDirectoryBeforeListing = true, ChangeDirectoryBeforeFileOperation = true };

        FileSystem.Synchronize(a, b, master.Path, mirror.Path, true, new SyncOptions());

        // The master still holds its file, so syncing only wrote to the mirror.
        Assert.Equal("master", master.Read(Path.Combine("both", "m_only.txt")));
        Assert.Equal("master", mirror.Read(Path.Combine("both", "m_only.txt")));
        // The mirror's extra file in the shared folder is removed even though both instances
        // change directory.
        Assert.False(File.Exists(mirror.Combine("both", "x.txt")));
    }

    [Fact]
    public void GetDirectorySize_SumsFilesRecursivelyAndByCondition()
    {
        using var tmp = new TempFolder();
        tmp.Write("a.txt", new string('a', 10));
        tmp.Write("b.log", new string('b', 20));
        tmp.Write(Path.Combine("s", "c.txt"), new string('c', 30));
        var fs = new DiskFileSystem();

        // 10 + 20 + 30 = 60 bytes when the subfolder is included.
        Assert.Equal(60, fs.GetDirectorySize(tmp.Path));
        // Without recursion only a.txt and b.log count: 10 + 20 = 30.
        Assert.Equal(30, fs.GetDirectorySize(tmp.Path, false));
        // The pattern keeps a.txt and s/c.txt: 10 + 30 = 40.
        Assert.Equal(40, fs.GetDirectorySize(tmp.Path, true, "*.txt"));
    }

    [Fact]
    public void DeleteDirectory_WithCondition_KeepsUnmatchedFilesAndTheirFolders()
    {
        using var tmp = new TempFolder();
        string root = tmp.Combine("root");
        tmp.Write(Path.Combine("root", "keep.dat"), "k");
        tmp.Write(Path.Combine("root", "a.tmp"), "t");
        tmp.Write(Path.Combine("root", "only", "x.tmp"), "t");
        tmp.Write(Path.Combine("root", "mixed", "y.tmp"), "t");
        tmp.Write(Path.Combine("root", "mixed", "keep.dat"), "k");
        var fs = new DiskFileSystem();

        // Only files matching *.tmp are deleted; a folder goes only once it holds no kept file.
        fs.DeleteDirectory(root, true, new NameSearchCondition("*.tmp"));

        Assert.True(File.Exists(Path.Combine(root, "keep.dat")));
        Assert.False(File.Exists(Path.Combine(root, "a.tmp")));
        // only contained nothing but a .tmp file, so the folder itself is removed, while mixed
        // survives with keep.dat.
        Assert.False(Directory.Exists(Path.Combine(root, "only")));
        Assert.False(File.Exists(Path.Combine(root, "mixed", "y.tmp")));
        Assert.True(File.Exists(Path.Combine(root, "mixed", "keep.dat")));

        // With no condition the whole tree, root included, is deleted.
        fs.DeleteDirectory(root, true);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void DeleteDirectory_MissingFolder_Throws()
    {
        using var tmp = new TempFolder();
        var fs = new DiskFileSystem();

        // A missing folder raises DirectoryNotFoundException rather than being ignored.
        Assert.Throws<DirectoryNotFoundException>(() => fs.DeleteDirectory(tmp.Combine("missing"), true));
    }
}
