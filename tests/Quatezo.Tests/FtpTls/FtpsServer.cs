/*
 * Runs the Python TLS FTP server for tests. It makes a temporary root and a self-signed
 * certificate, starts the script from the source folder, and reads its first output line "PORT n"
 * to learn the listening port. Dispose kills the process and deletes the directory. The static
 * helpers Start, Stop, FreePorts and MakeCertificate are also used to run the proxy daemons.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Quatezo.Tests.FtpTls
{
	/// <summary>
	/// pyftpdlib with TLS on 127.0.0.1 (ftps_server.py), over a temporary root with a self-signed
	/// certificate made by openssl. User "test", password "secret".
	/// </summary>
	internal sealed class FtpsServer : IDisposable
	{
		public const string User = "test";
		public const string Password = "secret";

		private readonly Process process;
		public readonly string Dir;
		public readonly string Root;
		public readonly int Port;

		/// <summary>
		/// Options are appended after the root and certificate paths and passed to the script
		/// unchanged.
		/// </summary>
		public FtpsServer(params string[] options)
		{
			Dir = Directory.CreateTempSubdirectory("quatezo-ftps-").FullName;
			Root = Path.Combine(Dir, "root");
			Directory.CreateDirectory(Root);
			string cert = MakeCertificate(Dir, "server", "localhost");
			var args = new List<string> { Path.Combine(SourceDir(), "ftps_server.py"), Root, cert };
			args.AddRange(options);
			process = Start("/usr/bin/python3", args);
			// Waits up to 15 seconds for the first line; null means a timeout or closed output.
			string line = ReadLine(process, 15000);
			if (line == null || !line.StartsWith("PORT "))
			{
				// Standard error is read only after the process has exited, so reading it cannot
				// block on a live server.
				string error = process.HasExited ? process.StandardError.ReadToEnd() : "";
				Dispose();
				throw new InvalidOperationException("FTPS server did not start: " + line + " " + error);
			}
			// "PORT " is five characters, so "PORT 2121" gives 2121.
			Port = int.Parse(line.Substring(5));
		}

		/// <summary>
		/// Writes NAME.pem (key and certificate) for a self-signed certificate and returns its path.
		/// </summary>
		public static string MakeCertificate(string dir, string name, string commonName)
		{
			string key = Path.Combine(dir, name + ".key"), crt = Path.Combine(dir, name + ".crt");
			// Writes the private key and the certificate to separate files for the given common
			// name.
			using (Process openssl = Start("openssl", new[] { "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", crt, "-days", "2", "-subj", "/CN=" + commonName }))
			{
				// Both output streams are drained before waiting for exit.
				openssl.StandardOutput.ReadToEnd();
				openssl.StandardError.ReadToEnd();
				if (!openssl.WaitForExit(30000) || openssl.ExitCode != 0)
					throw new InvalidOperationException("openssl failed");
			}
			string pem = Path.Combine(dir, name + ".pem");
			// The key and the certificate are joined into one PEM file, key first.
			File.WriteAllText(pem, File.ReadAllText(key) + File.ReadAllText(crt));
			return pem;
		}

		public static Process Start(string file, IEnumerable<string> args)
		{
			// ArgumentList passes each argument as given, so paths with spaces need no quoting.
			var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
			foreach (string a in args)
				info.ArgumentList.Add(a);
			return Process.Start(info);
		}

		public static string ReadLine(Process p, int timeoutMs)
		{
			Task<string> line = p.StandardOutput.ReadLineAsync();
			// On timeout null is returned and the pending read is left running.
			return line.Wait(timeoutMs) ? line.Result : null;
		}

		/// <summary>
		/// Ports that are free on 127.0.0.1 right now.
		/// </summary>
		public static int[] FreePorts(int count)
		{
			// All listeners stay open together so that the system hands out distinct ports; they
			// are closed before returning, leaving the ports free for the caller.
			var listeners = new List<TcpListener>();
			for (int i = 0; i < count; i++)
			{
				var l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();
				listeners.Add(l);
			}
			int[] ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
			listeners.ForEach(l => l.Stop());
			return ports;
		}

		/// <summary>
		/// CallerFilePath supplies the compile-time path of the calling source file, so the script
		/// is found beside the sources rather than the build output.
		/// </summary>
		public static string SourceDir([CallerFilePath] string path = null)
		{
			return Path.GetDirectoryName(path);
		}

		public static void Stop(Process p)
		{
			try
			{
				if (!p.HasExited)
				{
					// Kill(true) also ends child processes; the InvalidOperationException catch
					// covers a process that is already gone.
					p.Kill(true);
					p.WaitForExit(5000);
				}
			}
			catch (InvalidOperationException)
			{
			}
			p.Dispose();
		}

		public void Dispose()
		{
			Stop(process);
			try
			{
				Directory.Delete(Dir, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
