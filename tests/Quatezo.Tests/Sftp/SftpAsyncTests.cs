/*
 * Runs against the sshd shared by the "sshd" collection. One test uploads through BeginUploadFile
 * and takes the byte count from EndUploadFile inside the completed event. The other reflects into
 * the library to run its internal method-table check.
 */
using Xunit;

namespace Quatezo.Tests.Sftp;

[Collection("sshd")]
public class SftpAsyncTests(SshdFixture server)
{
    [Fact]
    public void BeginUploadFile_CompletesAndEndReturnsTheLength()
    {
        string dir = server.NewRemoteDir();
        string local = Path.Combine(server.NewLocalDir(), "a.txt");
        File.WriteAllText(local, "async!");
        using var sftp = server.Connect();
        long length = -1;
        using var done = new ManualResetEventSlim();
        sftp.UploadFileCompleted += (s, e) => { length = sftp.EndUploadFile(e.AsyncResult); done.Set(); };

        sftp.BeginUploadFile(local, dir + "/a.txt");

        Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
        // "async!" is six ASCII bytes.
        Assert.Equal(6, length);
        // The server shares this machine's disk, so the remote path is read directly.
        Assert.Equal("async!", File.ReadAllText(dir + "/a.txt"));
    }

    [Fact]
    public void SftpMethods_FindsEveryMethodItNames()
    {
        // Both types are internal to the library (and the build makes no InternalsVisibleTo).
        var assembly = typeof(Quatezo.Net.Sftp).Assembly;
        var validate = assembly.GetType("MethodsValidator")!.GetMethod("Validate")!;
        // An empty string from the validator is the passing result.
        Assert.Equal("", validate.Invoke(null, new object[] { assembly.GetType("SftpMethods")! }));
    }
}
