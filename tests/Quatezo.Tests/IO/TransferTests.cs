/*
 * Exercises the transfer engine between two disk file systems over temporary folders: copying
 * whole trees or named entries, handling files that already exist by skip, overwrite or a confirm
 * handler, moving within one file system, resuming a partial file from offsets, and failing on a
 * missing name. Each test builds its own source and destination TempFolder and attaches handlers
 * to events on the file system objects. It then calls FileSystem.TransferFiles or CopyTo and
 * checks the destination contents on disk. Counts and byte totals are read from the source file
 * system's LastTransferStatistics after the call returns.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.IO;

public class TransferTests
{
    /// <summary>
    /// Builds a three-level source tree holding 5, 5 and 7 bytes of text: a.txt at the root,
    /// d/b.txt and d/e/c.txt; the caller disposes it.
    /// </summary>
    private static TempFolder SourceTree()
    {
        var src = new TempFolder();
        src.Write("a.txt", "alpha");
        src.Write(Path.Combine("d", "b.txt"), "bravo");
        src.Write(Path.Combine("d", "e", "c.txt"), "charlie");
        return src;
    }

    [Fact]
    public void TransferFiles_CopiesTree_SkipsExistingFile_RaisesProgress()
    {
        using var src = SourceTree();
        using var dst = new TempFolder();
        dst.Write("a.txt", "OLD");
        var srcFs = new DiskFileSystem();
        var dstFs = new DiskFileSystem();
        var states = new List<TransferState>();
        // Both handlers append to one list, so each add is locked.
        srcFs.Progress += (s, e) => { lock (states) states.Add(e.State); };
        dstFs.Progress += (s, e) => { lock (states) states.Add(e.State); };

        // Skip on existing files leaves the pre-written a.txt untouched, and the null file list
        // still copies every file under the source folder.
        var options = new TransferOptions(true, true, true, null, FileExistsResolveAction.Skip, SymlinksResolveAction.Skip);
        FileSystem.TransferFiles(srcFs, src.Path, (IFileInfo[])null, dstFs, dst.Path, options);

        Assert.Equal("OLD", dst.Read("a.txt"));
        Assert.Equal("bravo", dst.Read(Path.Combine("d", "b.txt")));
        Assert.Equal("charlie", dst.Read(Path.Combine("d", "e", "c.txt")));
        // These counts are read from the source side: b.txt and c.txt were copied and a.txt was
        // skipped.
        Assert.Equal(2, srcFs.LastTransferStatistics.FilesTransferred);
        Assert.Equal(1, srcFs.LastTransferStatistics.FilesSkipped);
        // Bytes transferred are 5 for bravo plus 7 for charlie, giving 12; the total of 17 adds
        // the 5 bytes of the skipped alpha.
        Assert.Equal(12, srcFs.LastTransferStatistics.BytesTransferred);
        Assert.Equal(17, srcFs.LastTransferStatistics.TotalBytes);
        Assert.Contains(TransferState.BuildingDirectoryStructure, states);
        Assert.Contains(TransferState.StartDownloadFile, states);
        Assert.Contains(TransferState.Downloading, states);
        Assert.Contains(TransferState.FileUploaded, states);

        // Running the same transfer again with OverwriteAll replaces the file the first run
        // skipped.
        options = new TransferOptions(true, true, true, null, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip);
        FileSystem.TransferFiles(srcFs, src.Path, (IFileInfo[])null, dstFs, dst.Path, options);
        Assert.Equal("alpha", dst.Read("a.txt"));
    }

    [Fact]
    public void Progress_RemainingTime_IsEstimatedWhenTheRateWasNotReadFirst()
    {
        using var src = new TempFolder();
        using var dst = new TempFolder();
        // A 1 MiB file of zeros gives the copy enough data to raise several Downloading reports.
        File.WriteAllBytes(src.Combine("big.bin"), new byte[1 << 20]);
        var srcFs = new DiskFileSystem();
        TimeSpan longest = TimeSpan.Zero;
        srcFs.Progress += (s, e) =>
        {
            if (e.State != TransferState.Downloading) return;
            if (e.RemainingTime > longest) longest = e.RemainingTime;
            // Sleeping 60 ms in each report lets real time pass between reports so an estimate can
            // form; the handler never reads a rate before reading RemainingTime.
            Thread.Sleep(60);
        };

        FileSystem.TransferFiles(srcFs, src.Path, (IFileInfo[])null, new DiskFileSystem(), dst.Path, new TransferOptions());

        Assert.True(longest > TimeSpan.Zero);
    }

    [Fact]
    public void TransferFiles_ConfirmAsksHandler_WhoseAnswerDecides()
    {
        using var src = SourceTree();
        using var dst = new TempFolder();
        dst.Write("a.txt", "OLD");
        dst.Write(Path.Combine("d", "b.txt"), "OLD");
        var srcFs = new DiskFileSystem();
        var dstFs = new DiskFileSystem();
        var asked = new List<string>();
        // The handler is on the source file system and decides per file: overwrite a.txt and skip
        // anything else; c.txt has no clash, so the handler is not asked about it.
        srcFs.TransferConfirm += (s, e) =>
        {
            Assert.Equal(TransferConfirmReason.FileAlreadyExists, e.ConfirmReason);
            asked.Add(e.SourceFileInfo.Name);
            e.NextAction = e.SourceFileInfo.Name == "a.txt" ? TransferConfirmNextActions.Overwrite : TransferConfirmNextActions.Skip;
        };

        var options = new TransferOptions(true, true, true, null, FileExistsResolveAction.Confirm, SymlinksResolveAction.Skip);
        FileSystem.TransferFiles(srcFs, src.Path, (IFileInfo[])null, dstFs, dst.Path, options);

        // Sorting before comparing keeps the check independent of the order in which files were
        // visited.
        Assert.Equal(new[] { "a.txt", "b.txt" }, asked.OrderBy(n => n).ToArray());
        Assert.Equal("alpha", dst.Read("a.txt"));
        Assert.Equal("OLD", dst.Read(Path.Combine("d", "b.txt")));
        Assert.Equal("charlie", dst.Read(Path.Combine("d", "e", "c.txt")));
    }

    [Fact]
    public void TransferFiles_NamedFilesAndThreads_CopyOnlyTheNamedEntries()
    {
        using var src = SourceTree();
        using var dst = new TempFolder();
        var srcFs = new DiskFileSystem();
        var dstFs = new DiskFileSystem();
        int threadsCompleted = 0;
        // Interlocked keeps the count correct even if the handler runs on a worker thread.
        srcFs.ThreadsCompleted += (s, e) => Interlocked.Increment(ref threadsCompleted);

        // Only d is named, so a.txt at the root must stay out of the destination; the event is
        // expected exactly once for the whole run.
        FileSystem.TransferFiles(srcFs, src.Path, new[] { "d" }, dstFs, dst.Path, new TransferOptions(), 2, true);

        Assert.Equal(1, threadsCompleted);
        Assert.False(File.Exists(dst.Combine("a.txt")));
        Assert.Equal("bravo", dst.Read(Path.Combine("d", "b.txt")));
        Assert.Equal("charlie", dst.Read(Path.Combine("d", "e", "c.txt")));
    }

    [Fact]
    public void TransferFiles_DestinationWorkingInItsCurrentFolder_CreatesEachFolderInItsParent()
    {
        using var src = new TempFolder();
        using var dst = new TempFolder();
        src.Write("a.txt", "a");
        Directory.CreateDirectory(src.Combine("s1", "t"));
        Directory.CreateDirectory(src.Combine("s2", "t"));
        // With ChangeDirectoryBeforeFileOperation the destination works relative to its current
        // folder; two sibling trees, each with a child t, check that each folder is created under
        // its own parent.
        var dstFs = new DiskFileSystem { ChangeDirectoryBeforeFileOperation = true };
        var options = new TransferOptions(true, true, true, null, FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip);

        FileSystem.TransferFiles(new DiskFileSystem(), src.Path, (IFileInfo[])null, dstFs, dst.Path, options);

        Assert.Equal("a", dst.Read("a.txt"));
        Assert.True(Directory.Exists(dst.Combine("s1", "t")));
        Assert.True(Directory.Exists(dst.Combine("s2", "t")));
    }

    [Fact]
    public void TransferFiles_MoveWithinOneFileSystem_RenamesAndRemovesEmptiedFolders()
    {
        using var src = SourceTree();
        using var dst = new TempFolder();
        var fs = new DiskFileSystem();
        // MoveFiles turns the copy into a move, and the same file system object serves as both
        // source and destination.
        var options = new TransferOptions(true, true) { MoveFiles = true };

        FileSystem.TransferFiles(fs, src.Path, new[] { "d" }, fs, dst.Path, options);

        Assert.Equal("charlie", dst.Read(Path.Combine("d", "e", "c.txt")));
        // After the move, the emptied d folder is gone from the source, while the unnamed a.txt
        // stays.
        Assert.False(Directory.Exists(src.Combine("d")));
        Assert.True(File.Exists(src.Combine("a.txt")));
    }

    [Fact]
    public void TransferFiles_DiskToDiskWithSetFileDateTime_KeepsTheSourceTime()
    {
        using var src = SourceTree();
        using var dst = new TempFolder();
        var time = new DateTime(2001, 2, 3, 4, 5, 6);
        // A fixed past timestamp can be told apart from the time of the copy itself.
        File.SetLastWriteTime(src.Combine("d", "e", "c.txt"), time);

        FileSystem.TransferFiles(new DiskFileSystem(), src.Path, (IFileInfo[])null, new DiskFileSystem(), dst.Path, new TransferOptions { SetFileDateTime = true });

        Assert.Equal(time, File.GetLastWriteTime(dst.Combine("d", "e", "c.txt")));
    }

    [Fact]
    public void CopyTo_WithOffsets_ResumesAPartialFile()
    {
        using var src = new TempFolder();
        using var dst = new TempFolder();
        src.Write("f.bin", "0123456789");
        dst.Write("f.bin", "0123");
        var srcFs = new DiskFileSystem();
        var dstFs = new DiskFileSystem();
        IFileInfo source = srcFs.GetFileInfo(src.Combine("f.bin"));
        IFileInfo dest = dstFs.GetFileInfo(dst.Combine("f.bin"));

        // Both offsets are 4: reading starts after '0123' in the source, and writing continues
        // after the 4 bytes already in the destination.
        long copied = srcFs.CopyTo(source, dstFs, dest, 4, 4);

        // 10 source bytes minus offset 4 leaves 6 to copy, '456789', which completes the file.
        Assert.Equal(6, copied);
        Assert.Equal("0123456789", dst.Read("f.bin"));
    }

    [Fact]
    public void TransferFiles_MissingNamedFile_ThrowsFileOperationException()
    {
        using var src = SourceTree();
        using var dst = new TempFolder();
        var fs = new DiskFileSystem();

        var x = Assert.Throws<FileOperationException>(() =>
            FileSystem.TransferFiles(fs, src.Path, new[] { "nothere.txt" }, new DiskFileSystem(), dst.Path, new TransferOptions()));

        Assert.Equal(FileOperationExceptionStatus.FileOrDirectoryNotFound, x.Status);
        // The destination must still be empty after the failed call.
        Assert.Empty(Directory.EnumerateFileSystemEntries(dst.Path));
        // A directory name made only of whitespace is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => fs.CreateDirectory(" "));
    }
}
