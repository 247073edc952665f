/*
 * Exercises the Begin/End asynchronous pattern of DiskFileSystem. One test starts a listing and
 * blocks on a ManualResetEventSlim until the completed-event handler has called End and stored the
 * names. The other test checks how End reports a worker's failure and which IAsyncResult objects
 * it accepts.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.IO;

public class AsyncTests
{
    [Fact]
    public void BeginListDirectory_CompletesAndRaisesCompletedEvent()
    {
        using var tmp = new TempFolder();
        tmp.Write("one.txt", "1");
        tmp.Write("two.txt", "2");
        var fs = new DiskFileSystem();
        string[] names = null;
        using var done = new ManualResetEventSlim();
        fs.ListDirectoryCompleted += (s, e) =>
        {
            // End runs inside the handler, and done is set only after names is assigned, so once
            // Wait returns true the main thread reads a filled array.
            names = fs.EndListDirectory(e.AsyncResult).Cast<IFileInfo>().Select(f => f.Name).ToArray();
            done.Set();
        };

        fs.BeginListDirectory(tmp.Path);

        Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(new[] { "one.txt", "two.txt" }, names);
    }

    [Fact]
    public void EndMethod_ReportsWorkerErrorOnceAndRejectsForeignResult()
    {
        using var tmp = new TempFolder();
        var fs = new DiskFileSystem();

        IAsyncResult ar = fs.BeginGetFileLength(tmp.Combine("missing.bin"), null, null);
        // End does not rethrow the worker's missing-file error as it is: it wraps it once, with
        // AsyncCallError status and the original exception as inner.
        var x = Assert.Throws<FileOperationException>(() => fs.EndGetFileLength(ar));
        Assert.Equal(FileOperationExceptionStatus.AsyncCallError, x.Status);
        Assert.IsType<FileNotFoundException>(x.InnerException);
        // A result can be ended once; a second End on it throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => fs.EndGetFileLength(ar));

        IAsyncResult other = fs.BeginFileExists(tmp.Combine("missing.bin"), null, null);
        // Another DiskFileSystem rejects the result with ArgumentException, yet the instance that
        // began it can still end it afterwards, giving false for the missing file.
        Assert.Throws<ArgumentException>(() => new DiskFileSystem().EndFileExists(other));
        Assert.False(fs.EndFileExists(other));
    }
}
