/*
 * Prepares and runs one sshd for the test classes in the "sshd" collection. The constructor
 * creates the user, password, host and client keys, authorized key file and banner. It then picks
 * a port, writes a config, launches sshd and polls until the port accepts a connection, throwing
 * with sshd's own output if it never does. Tests make directories and files on the local disk,
 * which the server sees at the same paths, and Chown hands them to the test user so the SFTP
 * session may change them. Connect gives a password-authenticated client, and Dispose stops sshd
 * and removes what the fixture created.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests.Sftp;

/// <summary>
/// Debian's sshd in the foreground on 127.0.0.1 and a free port, with its own config, host key,
/// banner and test user (password and ed25519 key). Needs root, as in CI.
/// </summary>
public sealed class SshdFixture : IDisposable
{
    public const string User = "quatezosftp";
    public const string Password = "Secret-123";
    public const string BannerText = "Quatezo test banner";

    /// <summary>
    /// Collects sshd's standard error lines for the startup failure message.
    /// </summary>
    private readonly Process _sshd;
    private readonly System.Text.StringBuilder _log = new();
    /// <summary>
    /// Remote directories to delete in Dispose, guarded by a lock on the list.
    /// </summary>
    private readonly List<string> _remoteDirs = new();

    /// <summary>
    /// Holds the host and client keys, sshd_config, pid file, banner and local test directories.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("quatezo-sshd-").FullName;
    public int Port { get; }
    public string Home => "/home/" + User;
    public string ClientKey => Path.Combine(Dir, "client_ed25519");
    // Each fixture has its own key file, so runs side by side do not replace each other's key.
    private string AuthorizedKeys => Home + "/.ssh/authorized_keys-" + Path.GetFileName(Dir);

    public SshdFixture()
    {
        // sshd will not start without its privilege separation directory.
        Directory.CreateDirectory("/run/sshd");
        // A non-zero exit from id means the user is missing; check is off so that this case
        // returns instead of throwing.
        if (Run("id", "-u " + User, false) != 0)
            Run("useradd", "-m " + User);
        // The password is set on every run, so an existing user also gets the known value.
        Run("sh", "-c \"echo '" + User + ":" + Password + "' | chpasswd\"");
        Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + Path.Combine(Dir, "host_ed25519"));
        Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + ClientKey);
        // The .ssh folder gets mode 700 and is owned by the user, so sshd's ownership and mode
        // checks accept the key file inside.
        Run("install", "-d -m 700 -o " + User + " -g " + User + " " + Home + "/.ssh");
        Run("install", "-m 600 -o " + User + " -g " + User + " " + ClientKey + ".pub " + AuthorizedKeys);
        File.WriteAllText(Path.Combine(Dir, "banner"), BannerText + "\n");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 makes the system choose a free port; the listener is stopped so that sshd
        // can bind it.
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string config = Path.Combine(Dir, "sshd_config");
        // The trailing empty item ends the config with a newline.
        File.WriteAllText(config, string.Join("\n",
            "ListenAddress 127.0.0.1",
            "Port " + Port,
            "HostKey " + Path.Combine(Dir, "host_ed25519"),
            "PidFile " + Path.Combine(Dir, "sshd.pid"),
            "UsePAM no",
            "PasswordAuthentication yes",
            "AuthorizedKeysFile " + AuthorizedKeys,
            "AllowUsers " + User,
            "Banner " + Path.Combine(Dir, "banner"),
            "Subsystem sftp internal-sftp", ""));

        // -D keeps sshd in the foreground so the started process is the server itself and Kill
        // stops it; -e sends its log to standard error, and -f names the config.
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + config)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        // The handler runs on another thread, so appends are locked.
        _sshd.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
        _sshd.BeginErrorReadLine();
        // Standard output is read too, so a full pipe cannot block sshd.
        _sshd.BeginOutputReadLine();
        // Up to 100 tries 50 ms apart, about five seconds; the first successful connect ends the
        // constructor, and an exited sshd ends the loop at once.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                if (_sshd.HasExited)
                    break;
                Thread.Sleep(50);
            }
        }
        throw new InvalidOperationException("sshd did not start on port " + Port + ": " + _log);
    }

    /// <summary>
    /// Waits up to 20 seconds; with check false it returns the exit code instead of throwing on
    /// failure.
    /// </summary>
    public static int Run(string file, string arguments, bool check = true)
    {
        var p = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.WaitForExit(20000);
        if (check && p.ExitCode != 0)
            throw new InvalidOperationException(file + " " + arguments + ": " + p.StandardError.ReadToEnd());
        return p.ExitCode;
    }

    /// <summary>A fresh directory in the test user's home; its path is the same on the server and here.</summary>
    public string NewRemoteDir()
    {
        // Eight hex digits of a new GUID name the directory.
        string dir = Path.Combine(Home, "d-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        // The directory was created as root, so it is given to the test user.
        Chown(dir);
        lock (_remoteDirs) _remoteDirs.Add(dir);
        return dir;
    }

    /// <summary>A fresh local directory, removed with the fixture.</summary>
    public string NewLocalDir() => Directory.CreateDirectory(Path.Combine(Dir, "local-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>Writes a file on the server's disk that the test user owns.</summary>
    public string ServerFile(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // Chowns the parent recursively, taking in the new file and any newly made folder.
        Chown(Path.GetDirectoryName(path)!);
        return path;
    }

    public static void Chown(string path) => Run("chown", "-R " + User + ":" + User + " " + path);

    public Quatezo.Net.Sftp Connect()
    {
        var sftp = new Quatezo.Net.Sftp();
        sftp.Connect("127.0.0.1", Port);
        sftp.Authenticate(User, Password);
        return sftp;
    }

    public void Dispose()
    {
        // The InvalidOperationException catch keeps cleanup going if the process calls fail.
        try { _sshd.Kill(); _sshd.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
        // Only this fixture's key file is removed; the .ssh folder stays.
        File.Delete(AuthorizedKeys);
        foreach (string d in _remoteDirs)
            try { Directory.Delete(d, true); } catch (IOException) { }
    }
}

/// <summary>
/// Ties the "sshd" name to SshdFixture, so the classes in that collection share one instance and
/// one server.
/// </summary>
[CollectionDefinition("sshd")]
public class SshdCollection : ICollectionFixture<SshdFixture>
{
}
