using System.Net;
using System.Text;
using Quatezo.Tests.Ftp;
using Xunit;
using QuatezoFtpWebRequest = Quatezo.Net.FtpWebRequest;

namespace Quatezo.Tests.FtpWeb;

/// <summary>
/// The WebRequest route: the creator registered for "ftp://" (longer than .NET's own "ftp:", so it
/// wins) makes WebRequest.Create give a Quatezo FtpWebRequest.
/// </summary>
[Collection(FtpServerCollection.Name)]
public class FtpWebRequestTests
{
    private readonly FtpServerFixture server;

    /// <summary>
    /// Runs once before the first test of the class, so every request made here already goes to the
    /// registered creator.
    /// </summary>
    static FtpWebRequestTests()
    {
        WebRequest.RegisterPrefix("ftp://", QuatezoFtpWebRequest.Creator);
    }

    public FtpWebRequestTests(FtpServerFixture server) => this.server = server;

    private WebRequest Create(string remotePath)
    {
        // The path is appended as given; building the URI escapes the space in "read me.txt".
        WebRequest request = WebRequest.Create("ftp://" + server.Host + ":" + server.Port + remotePath);
        request.Credentials = new NetworkCredential(FtpServerFixture.User, FtpServerFixture.Password);
        request.Timeout = 15000;
        return request;
    }

    private static string ReadAll(WebResponse response)
    {
        // Disposes both the response and the reader once the body is read.
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return reader.ReadToEnd();
    }

    [Fact]
    public void GetResponse_DownloadsTheFile()
    {
        string dir = server.NewFolder("web1");
        File.WriteAllText(server.Local(dir + "/read me.txt"), "hello over ftp");

        // The URI carries the name escaped ("read%20me.txt"); the server gets it unescaped.
        WebRequest request = Create(dir + "/read me.txt");

        Assert.IsType<QuatezoFtpWebRequest>(request);
        Assert.Equal("hello over ftp", ReadAll(request.GetResponse()));
    }

    [Fact]
    public void GetRequestStream_UploadsTheBytes()
    {
        string dir = server.NewFolder("web2");
        // Mixed line endings and a NUL must arrive byte for byte, which a text-mode transfer would
        // alter.
        byte[] data = Encoding.ASCII.GetBytes("line 1\r\nline 2\n\0\xff");
        WebRequest request = Create(dir + "/up.bin");
        request.Method = "STOR";

        using (Stream stream = request.GetRequestStream())
            stream.Write(data, 0, data.Length);
        // Getting and closing the response after the stream is written completes the upload.
        request.GetResponse().Close();

        Assert.Equal(data, File.ReadAllBytes(server.Local(dir + "/up.bin")));
    }

    [Fact]
    public void BeginGetResponse_DownloadsAsynchronously()
    {
        string dir = server.NewFolder("web3");
        File.WriteAllText(server.Local(dir + "/b.txt"), "async body");
        WebRequest request = Create(dir + "/b.txt");
        var called = new ManualResetEventSlim();

        // The callback only signals the event; "state" must come back as AsyncState.
        IAsyncResult asyncResult = request.BeginGetResponse(_ => called.Set(), "state");

        Assert.True(called.Wait(15000));
        Assert.Equal("state", asyncResult.AsyncState);
        Assert.Equal("async body", ReadAll(request.EndGetResponse(asyncResult)));
    }

    [Fact]
    public void BeginGetRequestStream_UploadsAsynchronously()
    {
        string dir = server.NewFolder("web4");
        WebRequest request = Create(dir + "/async.txt");
        // PUT, like STOR, makes the request an upload.
        request.Method = "PUT";

        // No callback is given; EndGetRequestStream waits for the stream.
        IAsyncResult asyncResult = request.BeginGetRequestStream(null, null);
        using (Stream stream = request.EndGetRequestStream(asyncResult))
            stream.Write(Encoding.ASCII.GetBytes("sent later"));

        Assert.Equal("sent later", File.ReadAllText(server.Local(dir + "/async.txt")));
    }

    [Fact]
    public void MissingFile_FailsWithTheServerReply_SyncAndAsync()
    {
        // The missing file yields ProtocolError with the FtpException carrying code 550, both
        // synchronously and asynchronously.
        WebException sync = Assert.Throws<WebException>(() => Create("/missing.txt").GetResponse());
        WebRequest request = Create("/missing.txt");
        IAsyncResult asyncResult = request.BeginGetResponse(null, null);
        WebException async = Assert.Throws<WebException>(() => request.EndGetResponse(asyncResult));

        foreach (WebException e in new[] { sync, async })
        {
            Assert.Equal(WebExceptionStatus.ProtocolError, e.Status);
            Assert.Equal(550, Assert.IsType<Quatezo.Net.FtpException>(e.InnerException).Response.Code);
        }
    }

    [Fact]
    public void WrongMethodForTheCall_IsRefused()
    {
        WebRequest download = Create("/none.txt");
        WebRequest upload = Create("/none.txt");
        upload.Method = "PUT";

        // A request with the default method cannot open a request stream, an upload cannot begin a
        // response, and setting DELE throws ArgumentException.
        Assert.Throws<ProtocolViolationException>(() => download.GetRequestStream());
        Assert.Throws<ProtocolViolationException>(() => download.BeginGetRequestStream(null, null));
        Assert.Throws<ProtocolViolationException>(() => upload.BeginGetResponse(null, null));
        Assert.Throws<ArgumentException>(() => download.Method = "DELE");
    }
}
