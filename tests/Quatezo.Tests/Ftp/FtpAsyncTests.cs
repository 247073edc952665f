/*
 * Runs the Ftp client's Begin/End methods against the shared FTP server fixture and checks each
 * result through the server's local folder. One test pairs each Begin directly with its End.
 * Another lets the Completed events call End on the worker thread and signal the test thread. A
 * third holds a transfer inside a Progress handler so that Cancel lands mid-transfer. The last
 * calls the library's internal ValidateMethods by reflection.
 */
#pragma warning disable CA1416 // File.GetUnixFileMode: the tests run on Linux
using Quatezo.IO;
using Quatezo.Net;
using Xunit;
using FtpClient = Quatezo.Net.Ftp;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpAsyncTests(FtpServerFixture server)
{
    [Fact]
    public void BeginEndPairs_ReachTheirMethods()
    {
        string dir = server.NewFolder("async1");
        File.WriteAllText(server.Local(dir + "/a.txt"), "abc");
        using var ftp = new FtpClient { Timeout = 15000 };

        // With null callback and state and End called at once, each pair acts synchronously, since
        // End waits for its operation to finish.
        ftp.EndConnect(ftp.BeginConnect(server.Host, server.Port, null, null));
        Assert.True(ftp.IsConnected);
        ftp.Authenticate(FtpServerFixture.User, FtpServerFixture.Password);

        // Appending 'def' to a file holding 'abc' must give 'abcdef', which shows the data went to
        // the end rather than replacing the file.
        ftp.EndAppendFile(ftp.BeginAppendFile(new MemoryStream("def"u8.ToArray()), dir + "/a.txt", null, null));
        Assert.Equal("abcdef", File.ReadAllText(server.Local(dir + "/a.txt")));

        ftp.EndSetFilePermissions(ftp.BeginSetFilePermissions(dir + "/a.txt", FtpFilePermissions.OwnerRead | FtpFilePermissions.OwnerWrite | FtpFilePermissions.GroupRead, null, null));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(server.Local(dir + "/a.txt")));

        ftp.EndSendCommand(ftp.BeginSendCommand("NOOP", null, null));
        // EndSendCommand leaves the NOOP reply unread, so ReadResponse picks it up afterwards.
        Assert.Equal(200, ftp.ReadResponse().Code);

        ftp.SetCurrentDirectory(dir);
        TimeSpan difference = ftp.EndGetServerTimeDifference(ftp.BeginGetServerTimeDifference(null, null));
        // Client and server run on the same machine, so the difference should be near zero; two
        // seconds allow for rounding and delay.
        Assert.InRange(difference.TotalSeconds, -2, 2);
        Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(server.Local(dir)).Select(Path.GetFileName));

        var ms = new MemoryStream();
        // Starting at offset 3 from the beginning of 'abcdef' skips 'abc', so only 'def' arrives.
        using (Stream s = ftp.EndGetDownloadStream(ftp.BeginGetDownloadStream(dir + "/a.txt", SeekOrigin.Begin, 3, null, null)))
            s.CopyTo(ms);
        Assert.Equal("def"u8.ToArray(), ms.ToArray());

        ftp.EndDisconnect(ftp.BeginDisconnect(null, null));
        Assert.False(ftp.IsConnected);
    }

    [Fact]
    public void CompletedEvents_CarryTheirResults_AndASecondEndIsRefused()
    {
        string dir = server.NewFolder("async2");
        byte[] data = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(server.Local(dir + "/d.bin"), data);
        string local = Path.Combine(server.Root, "async2-d.bin");
        using var ftp = new FtpClient { Timeout = 15000 };
        using var done = new AutoResetEvent(false);
        long downloaded = -1, appended = -1;
        Exception error = null;
        // The events run on the worker thread: an End that throws there fails the test, not the test host.
        void End(Action end)
        {
            try { end(); } catch (Exception x) { error = x; }
            done.Set();
        }
        // Handlers are attached before BeginConnect so the first completion cannot be missed;
        // these Begin calls take no callback, so the handlers are the only place End runs.
        ftp.ConnectCompleted += (s, e) => End(() => ftp.EndConnect(e.AsyncResult));
        ftp.DownloadFileCompleted += (s, e) => End(() => downloaded = ftp.EndDownloadFile(e.AsyncResult));
        ftp.AppendFileCompleted += (s, e) => End(() => appended = ftp.EndAppendFile(e.AsyncResult));

        IAsyncResult connect = ftp.BeginConnect(server.Host, server.Port);
        // One AutoResetEvent serves all three steps: each WaitOne consumes one Set, so the steps
        // must run strictly one after another.
        Assert.True(done.WaitOne(15000));
        Assert.Null(error);
        Assert.True(ftp.IsConnected);
        ftp.Authenticate(FtpServerFixture.User, FtpServerFixture.Password);

        IAsyncResult download = ftp.BeginDownloadFile(dir + "/d.bin", local);
        Assert.True(done.WaitOne(15000));
        Assert.Null(error);
        Assert.Equal(data.Length, downloaded);
        Assert.Equal(data, File.ReadAllBytes(local));

        ftp.BeginAppendFile(new MemoryStream("xyz"u8.ToArray()), dir + "/d.bin");
        Assert.True(done.WaitOne(15000));
        Assert.Null(error);
        Assert.Equal(3, appended);
        Assert.Equal(data.Length + 3, new FileInfo(server.Local(dir + "/d.bin")).Length);

        // The text is the library's own (internal) constant, formatted with the method name.
        string once = (string)typeof(FtpClient).Assembly.GetType("Quatezo.IO.StringsNoLoc")!
            .GetField("EndCalledMoreThanOnce")!.GetRawConstantValue()!;
        // connect and download were already ended inside the handlers, so these second End calls
        // must throw with the message formatted for their method.
        Assert.Equal(string.Format(once, "Connect"), Assert.Throws<InvalidOperationException>(() => ftp.EndConnect(connect)).Message);
        Assert.Equal(string.Format(once, "DownloadFile"), Assert.Throws<InvalidOperationException>(() => ftp.EndDownloadFile(download)).Message);
    }

    [Fact]
    public void Cancel_StopsTransfersInProgress_AndTheConnectionStaysUsable()
    {
        string dir = server.NewFolder("async3");
        // 16 << 20 bytes is 16 MiB of zeros, large enough that the transfer is still running when
        // Cancel is called.
        File.WriteAllBytes(server.Local(dir + "/big.bin"), new byte[16 << 20]);
        string local = Path.Combine(server.Root, "async3-big.bin");
        using var ftp = server.Login();
        TransferState holdAt = TransferState.None;
        using var held = new ManualResetEventSlim();
        using var cancelled = new ManualResetEventSlim();
        ftp.Progress += (s, e) =>
        {
            // The handler blocks only once per phase: at the first Progress event in the awaited
            // state, while held is still unset.
            if (e.State != holdAt || held.IsSet)
                return;
            // Hold the transfer at its first block until the test thread has called Cancel.
            held.Set();
            // Blocking inside Progress stalls the transfer, so Cancel arrives while data is still
            // moving; the 15-second limit keeps a failing test from hanging.
            cancelled.Wait(15000);
        };
        void CancelWhenHeld()
        {
            Assert.True(held.Wait(15000));
            ftp.Cancel();
            cancelled.Set();
        }

        holdAt = TransferState.Receiving;
        IAsyncResult download = ftp.BeginDownloadFile(dir + "/big.bin", local, null, null);
        CancelWhenHeld();
        var x = Assert.Throws<FileOperationException>(() => ftp.EndDownloadFile(download));
        Assert.Equal(FileOperationExceptionStatus.OperationCancelled, x.Status);
        // The local file is neither empty nor complete, which shows the download started and was
        // cut short.
        Assert.InRange(new FileInfo(local).Length, 1, (16 << 20) - 1);

        // Both events must be reset before the upload, or the handler would find held already set
        // and never block.
        held.Reset();
        cancelled.Reset();
        holdAt = TransferState.Sending;
        IAsyncResult append = ftp.BeginAppendFile(new MemoryStream(new byte[16 << 20]), dir + "/up.bin", null, null);
        CancelWhenHeld();
        x = Assert.Throws<FileOperationException>(() => ftp.EndAppendFile(append));
        Assert.Equal(FileOperationExceptionStatus.OperationCancelled, x.Status);
        Assert.InRange(new FileInfo(server.Local(dir + "/up.bin")).Length, 1, (16 << 20) - 1);

        // The cancel applied to those transfers only: the next one runs whole on the same connection.
        holdAt = TransferState.None;
        Assert.Equal(16L << 20, ftp.DownloadFile(dir + "/big.bin", local));
    }

    [Fact]
    public void ValidateMethods_FindsEveryMethodOfTheList()
    {
        // Ftp's Begin/End pairs inherited from FileSystem run the methods of the internal
        // FileSystemMethods list; FileSystem.ValidateMethods is the library's own check of it.
        var validate = typeof(FileSystem).GetMethod("ValidateMethods", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // An empty string from ValidateMethods means it found nothing to report.
        Assert.Equal("", validate.Invoke(null, null));
    }
}
