/*
 * Tests single-file transfers of the FTP client against the shared server fixture. Each test makes
 * a fresh remote folder with server.NewFolder and uses server.Local to reach the same file on the
 * server's disk. That lets it seed a file before a download, or read the result back after an
 * upload, and compare bytes. The transfers cover whole files, offsets, appends, slices, unique
 * names and stream-based transfers. Several tests issue a second command after a transfer to show
 * that the control connection is left ready for more.
 */
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Ftp;

[Collection(FtpServerCollection.Name)]
public class FtpTransferTests(FtpServerFixture server) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary local
    /// directory, which Dispose deletes recursively.
    /// </summary>
    private readonly string local = Directory.CreateTempSubdirectory("quatezo-ftp-local-").FullName;

    /// <summary>
    /// The same seed always gives the same bytes, so a failure repeats, and random content makes a
    /// shifted offset show up as a mismatch.
    /// </summary>
    private static byte[] Data(int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    public void Dispose() => Directory.Delete(local, true);

    [Fact]
    public void DownloadFile_ToPathAndStream_WithOffset()
    {
        string dir = server.NewFolder("down1");
        byte[] data = Data(200_000, 1);
        File.WriteAllBytes(server.Local(dir + "/f.bin"), data);
        using var ftp = server.Login();

        string path = Path.Combine(local, "f.bin");
        // The return value is the number of bytes transferred, here the whole 200,000.
        Assert.Equal(data.Length, ftp.DownloadFile(dir + "/f.bin", path));
        Assert.Equal(data, File.ReadAllBytes(path));

        var ms = new MemoryStream();
        // Starting at remote offset 150,000 of 200,000 leaves 50,000 bytes, which must equal
        // data[150_000..].
        Assert.Equal(data.Length - 150_000, ftp.DownloadFile(dir + "/f.bin", ms, 150_000));
        Assert.Equal(data[150_000..], ms.ToArray());

        // Resume: remote offset and local offset continue a partial copy.
        string part = Path.Combine(local, "part.bin");
        File.WriteAllBytes(part, data[..1000]);
        // The file already holds the first 1000 bytes; copying from byte 1000 of the remote file
        // to position 1000 of the local one writes the remaining 199,000, so the file matches
        // data.
        ftp.DownloadFile(dir + "/f.bin", part, 1000, 1000);
        Assert.Equal(data, File.ReadAllBytes(part));
    }

    [Fact]
    public void DownloadFile_WithOffset_ThenListDirectory()
    {
        string dir = server.NewFolder("down4");
        File.WriteAllText(server.Local(dir + "/r.txt"), "0123456789");
        using var ftp = server.Login();

        var ms = new MemoryStream();
        // Offset 4 into "0123456789" skips "0123" and leaves "456789".
        ftp.DownloadFile(dir + "/r.txt", ms, 4);
        Assert.Equal("456789"u8.ToArray(), ms.ToArray());
        // The transfer cleared the server's offset, so no REST 0 (refused in ASCII mode) precedes the listing.
        Assert.Equal("r.txt", Assert.Single(ftp.ListDirectory(dir).Cast<Quatezo.IO.IFileInfo>()).Name);
    }

    [Fact]
    public void GetDownloadStream_ReadsFromOffset_ThenConnectionIsReady()
    {
        string dir = server.NewFolder("down2");
        byte[] data = Data(70_000, 2);
        File.WriteAllBytes(server.Local(dir + "/s.bin"), data);
        using var ftp = server.Login();

        var ms = new MemoryStream();
        // The stream starts at byte 100 and is disposed before the next command, which ends the
        // transfer.
        using (Stream s = ftp.GetDownloadStream(dir + "/s.bin", SeekOrigin.Begin, 100))
            s.CopyTo(ms);
        Assert.Equal(data[100..], ms.ToArray());
        // The size query runs after the download stream is closed, so it passing shows the
        // connection accepts commands again.
        Assert.Equal(data.Length, ftp.GetFileLength(dir + "/s.bin"));
    }

    [Fact]
    public void UploadFile_FromPathAndStream_AndAppend()
    {
        string dir = server.NewFolder("up1");
        byte[] data = Data(150_000, 3);
        string path = Path.Combine(local, "u.bin");
        File.WriteAllBytes(path, data);
        using var ftp = server.Login();

        Assert.Equal(data.Length, ftp.UploadFile(path, dir + "/u.bin"));
        Assert.Equal(data, File.ReadAllBytes(server.Local(dir + "/u.bin")));

        // A stream upload returns the bytes sent, 3 for "abc".
        Assert.Equal(3, ftp.UploadFile(new MemoryStream("abc"u8.ToArray()), dir + "/s.txt"));
        Assert.Equal("abc", File.ReadAllText(server.Local(dir + "/s.txt")));

        // After both appends the file is "abc", then "def", then the last 2 of the 150,000 data
        // bytes (from offset 149,998).
        ftp.AppendFile(new MemoryStream("def"u8.ToArray()), dir + "/s.txt", -1);
        ftp.AppendFile(path, dir + "/s.txt", 149_998, -1);
        Assert.Equal("abcdef"u8.ToArray().Concat(data[149_998..]), File.ReadAllBytes(server.Local(dir + "/s.txt")));

        // A local offset and a length send a slice of the file.
        ftp.UploadFile(path, dir + "/slice.bin", 10, 0, 20);
        // Local offset 10 with length 20 sends bytes 10 to 29, which is data[10..30].
        Assert.Equal(data[10..30], File.ReadAllBytes(server.Local(dir + "/slice.bin")));
    }

    [Fact]
    public void UploadUniqueFile_ReturnsTheNameTheServerChose()
    {
        string dir = server.NewFolder("up2");
        using var ftp = server.Login();
        // UploadUniqueFile takes no remote path, so the file lands in the current directory set
        // here.
        ftp.SetCurrentDirectory(dir);

        string name = ftp.UploadUniqueFile(new MemoryStream("unique"u8.ToArray()));
        Assert.False(string.IsNullOrEmpty(name));
        // Only the last segment of the returned name is used, so the file is found under the
        // folder's disk path whether or not the reply includes a directory.
        Assert.Equal("unique", File.ReadAllText(Path.Combine(server.Local(dir), Path.GetFileName(name))));
    }

    [Fact]
    public void GetUploadStream_WritesFile()
    {
        string dir = server.NewFolder("up3");
        byte[] data = Data(100_000, 4);
        using var ftp = server.Login();

        // The upload finishes when the stream is disposed, so the file is checked only after the
        // using block.
        using (Stream s = ftp.GetUploadStream(dir + "/w.bin"))
            s.Write(data, 0, data.Length);
        Assert.Equal(data, File.ReadAllBytes(server.Local(dir + "/w.bin")));

        // SeekOrigin.End with offset 0 writes after the existing content, giving data followed by
        // its first 10 bytes.
        using (Stream s = ftp.GetUploadStream(dir + "/w.bin", SeekOrigin.End, 0))
            s.Write(data, 0, 10);
        Assert.Equal(data.Concat(data[..10]), File.ReadAllBytes(server.Local(dir + "/w.bin")));
    }

    [Fact]
    public void GetDownloadStream_ClosedEarly_AbortsAndConnectionStaysUsable()
    {
        string dir = server.NewFolder("down3");
        // At 20,000,000 bytes, most of the file is still unsent when the stream is closed after
        // 1000 bytes.
        byte[] data = Data(20_000_000, 5);
        File.WriteAllBytes(server.Local(dir + "/big.bin"), data);
        using var ftp = server.Login();

        var commands = new List<string>();
        // Records each command sent; events with a null Command are skipped.
        ftp.CommandResponse += (_, e) => { if (e.Command != null) commands.Add(e.Command); };
        var head = new byte[1000];
        using (Stream s = ftp.GetDownloadStream(dir + "/big.bin"))
            s.ReadExactly(head);
        Assert.Equal(data[..1000], head);
        // Closing the stream before the end made the client send ABOR.
        Assert.Contains("ABOR", commands);

        Assert.Equal(data.Length, ftp.GetFileLength(dir + "/big.bin"));
        var ms = new MemoryStream();
        // Reading the last 1000 bytes from offset 19,999,000 shows that full transfers still work
        // after the abort.
        ftp.DownloadFile(dir + "/big.bin", ms, 19_999_000);
        Assert.Equal(data[19_999_000..], ms.ToArray());
    }
}
