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
    }
}
