using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Ftp;

public class FtpListingParserTests
{
    [Fact]
    public void ListingLines_OfSeveralDialects_AreParsed()
    {
        FtpFileInfo unix = FtpFileInfo.Parse(null, "drwxr-xr-x   2 user group     4096 Jan 15  2019 my dir");
        Assert.True(unix.IsDirectory);
        Assert.Equal("my dir", unix.Name);
        Assert.Equal(FtpFileOs.Unix, unix.System);

        FtpFileInfo dos = FtpFileInfo.Parse(null, "01-15-19  03:04PM                 1234 report.txt");
        Assert.Equal(FtpFileOs.Dos, dos.System);
        Assert.Equal(1234, dos.Length);
        Assert.True(dos.IsFile);

        FtpFileInfo mlsd = FtpFileInfo.Parse(null, "type=dir;modify=20200101000000; sub", FtpListingCommand.Mlsd);
        Assert.True(mlsd.IsDirectory);
        Assert.Equal("sub", mlsd.Name);
        Assert.Null(FtpFileInfo.Parse(null, "type=cdir;modify=20200101000000; .", FtpListingCommand.Mlsd));

        // Fractional seconds are allowed in an MLSD modify fact; sizes of 2 GiB and more in EPLF.
        FtpFileInfo fraction = FtpFileInfo.Parse(null, "type=file;size=5;modify=20200102030405.123; f", FtpListingCommand.Mlsd);
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, 123, DateTimeKind.Utc).ToLocalTime(), fraction.LastWriteTime);
        Assert.Equal(3000000000, FtpFileInfo.Parse(null, "+i8388621.48594,m825718503,r,s3000000000,\tbig.iso").Length);
        // A DOS directory line that ends before the usual gap after <DIR> does not throw.
        Assert.Null(Record.Exception(() => FtpFileInfo.Parse(null, "01-15-19  03:04PM       <DIR>  sub")));

        // The in-memory listing writer (internal) keeps a last line that it held back, here an
        // unknown server's name with a ';'.
        var collection = new FtpFileInfoCollection();
        Type writerType = typeof(FtpFileInfo).Assembly.GetType("Quatezo.Net.FtpFileInfoCollectionWriter")!;
        var writer = (Stream)Activator.CreateInstance(writerType, collection, FtpListingCommand.List)!;
        writer.Write(System.Text.Encoding.ASCII.GetBytes("a.txt\r\nb.txt;1\r\n"));
        writer.Close();
        writerType.GetMethod("GetCollection")!.Invoke(writer, null);
        Assert.Equal(new[] { "a.txt", "b.txt;1" }, collection.Select(f => f.Name));
    }
}
