using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FtpClient = Quatezo.Net.Ftp;

namespace Quatezo.Tests.Ftp;

/// <summary>
/// A pyftpdlib FTP server (Debian's python3-pyftpdlib) on 127.0.0.1 and a free port, serving a
/// temporary root folder to one user. Shared by the FTP tests through <see cref="FtpServerCollection"/>.
/// </summary>
public sealed class FtpServerFixture : IDisposable
{
    public const string User = "tester";
    public const string Password = "pa55word";

    private readonly Process process;

    public string Host => "127.0.0.1";
    public int Port { get; }

    /// <summary>The server's root folder on the local disk.</summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("quatezo-ftp-").FullName;

    public FtpServerFixture()
    {
        Port = FreePort();
        var start = new ProcessStartInfo("/usr/bin/python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string arg in new[] { "-m", "pyftpdlib", "-i", Host, "-p", Port.ToString(), "-w", "-d", Root, "-u", User, "-P", Password })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            WaitForServer();
        }
        catch (Exception)
        {
            Dispose();
            throw;
        }
    }

    /// <summary>A new Ftp object connected and logged in.</summary>
    public FtpClient Login()
    {
        var ftp = new FtpClient { Timeout = 15000 };
        ftp.Connect(Host, Port);
        ftp.Authenticate(User, Password);
        return ftp;
    }

    /// <summary>Creates an empty folder under the root for one test and returns its remote path.</summary>
    public string NewFolder(string name)
    {
        Directory.CreateDirectory(Path.Combine(Root, name));
        return "/" + name;
    }

    /// <summary>The local path of a remote path under the root.</summary>
    public string Local(string remotePath) => Path.Combine(Root, remotePath.TrimStart('/'));

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void WaitForServer()
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
                throw new InvalidOperationException("pyftpdlib exited with code " + process.ExitCode);
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        throw new TimeoutException("pyftpdlib did not start on port " + Port);
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        finally
        {
            process.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}

[CollectionDefinition(Name)]
public sealed class FtpServerCollection : ICollectionFixture<FtpServerFixture>
{
    public const string Name = "pyftpdlib server";
}
