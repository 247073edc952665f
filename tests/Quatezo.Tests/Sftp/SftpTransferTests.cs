/*
 * Checks byte-exact transfers between local files or streams and server files. It covers whole
 * copies and partial copies with source and target offsets. It also covers resumed transfers that
 * add only the missing tail, and remote streams opened at an offset.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.Sftp;

[Collection("sshd")]
public class SftpTransferTests(SshdFixture server)
{
    private string Local(string name, string content)
    {
        string path = Path.Combine(server.NewLocalDir(), name);
        // A null content leaves the path unwritten, as a fresh download target.
        if (content != null)
            File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void DownloadFile_ToPathAndStreamWithOffsets()
    {
        string dir = server.NewRemoteDir();
        string remote = server.ServerFile(Path.Combine(dir, "ten.txt"), "0123456789");
        using var sftp = server.Connect();

        string local = Local("ten.txt", null);
        Assert.Equal(10, sftp.DownloadFile(remote, local));
        Assert.Equal("0123456789", File.ReadAllText(local));

        string patched = Local("p.txt", "abcdefghij");
        // The remote bytes from offset 6, "6789", are written at local offset 2 over "cdef"; the
        // rest of the local file stays, giving "ab6789ghij".
        Assert.Equal(4, sftp.DownloadFile(remote, patched, 6, 2));
        Assert.Equal("ab6789ghij", File.ReadAllText(patched));

        var ms = new MemoryStream();
        // From remote offset 7 only "789" is left, three bytes.
        Assert.Equal(3, sftp.DownloadFile(remote, ms, 7));
        Assert.Equal("789", System.Text.Encoding.ASCII.GetString(ms.ToArray()));
    }

    [Fact]
    public void UploadFile_FromPathAndStreamWithOffsets()
    {
        string dir = server.NewRemoteDir();
        using var sftp = server.Connect();

        string local = Local("up.txt", "0123456789");
        Assert.Equal(10, sftp.UploadFile(local, dir + "/up.txt"));
        Assert.Equal("0123456789", File.ReadAllText(dir + "/up.txt"));

        // Three local bytes from offset 5, "567", land at remote offset 1; the remote file is not
        // truncated, giving "0567456789".
        Assert.Equal(3, sftp.UploadFile(local, dir + "/up.txt", 5, 1, 3));
        Assert.Equal("0567456789", File.ReadAllText(dir + "/up.txt"));

        var source = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("abcdef"));
        Assert.Equal(6, sftp.UploadFile(source, dir + "/s.txt"));
        source.Position = 2;
        // The upload starts at the stream's position 2, so "cd" replaces "ef" at remote offset 4.
        Assert.Equal(2, sftp.UploadFile(source, dir + "/s.txt", 4, 2));
        Assert.Equal("abcdcd", File.ReadAllText(dir + "/s.txt"));
    }

    [Fact]
    public void Resume_CompletesPartialFilesOnBothSides()
    {
        string dir = server.NewRemoteDir();
        server.ServerFile(Path.Combine(dir, "partial.txt"), "0123");
        server.ServerFile(Path.Combine(dir, "partial2.txt"), "abc");
        server.ServerFile(Path.Combine(dir, "whole.txt"), "0123456789");
        using var sftp = server.Connect();

        // The remote file already holds four bytes, so only the last six are sent.
        Assert.Equal(6, sftp.ResumeUploadFile(Local("l.txt", "0123456789"), dir + "/partial.txt"));
        Assert.Equal("0123456789", File.ReadAllText(dir + "/partial.txt"));

        // Three of the six bytes exist remotely, so three are sent.
        Assert.Equal(3, sftp.ResumeUploadFile(new MemoryStream(System.Text.Encoding.ASCII.GetBytes("abcdef")), dir + "/partial2.txt"));
        Assert.Equal("abcdef", File.ReadAllText(dir + "/partial2.txt"));

        string local = Local("d.txt", "0123");
        // The local file has four bytes, so the remaining six of ten are downloaded.
        Assert.Equal(6, sftp.ResumeDownloadFile(dir + "/whole.txt", local));
        Assert.Equal("0123456789", File.ReadAllText(local));
    }

    [Fact]
    public void Streams_ReadAndWriteAtOffsets()
    {
        string dir = server.NewRemoteDir();
        string remote = server.ServerFile(Path.Combine(dir, "s.txt"), "0123456789");
        using var sftp = server.Connect();

        using (var read = sftp.GetStreamForReading(remote, 3))
        {
            // Length is the whole file's size even though reading starts at offset 3.
            Assert.Equal(10, read.Length);
            Assert.Equal("3456789", new StreamReader(read).ReadToEnd());
        }
        using (var write = sftp.GetStreamForWriting(remote, 8))
            write.Write("XY"u8);
        Assert.Equal("01234567XY", File.ReadAllText(remote));
        // Writing to a missing path creates the file.
        using (var write = sftp.GetStreamForWriting(dir + "/new.txt", 0))
            write.Write("new"u8);
        Assert.Equal("new", File.ReadAllText(dir + "/new.txt"));
    }
}
