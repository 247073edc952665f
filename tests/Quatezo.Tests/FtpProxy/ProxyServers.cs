/*
 * Starts a proxy daemon for a test. Each instance writes a config into its own temporary
 * directory, launches the program through FtpsServer.Start and waits until the chosen port accepts
 * connections. Log reads what the daemon has written so far, and Dispose stops the process and
 * removes the directory.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Quatezo.Tests.FtpTls;

namespace Quatezo.Tests.FtpProxy
{
	/// <summary>
	/// A proxy daemon on 127.0.0.1 with a config of our own, logging to Dir/proxy.log.
	/// </summary>
	internal sealed class ProxyServer : IDisposable
	{
		private readonly Process process;
		public readonly string Dir;
		public readonly int Port;

		/// <summary>
		/// config receives the port and directory and returns the file text; args receives the
		/// config path. If the port never opens, the instance is disposed before rethrowing, since
		/// the caller never receives it.
		/// </summary>
		private ProxyServer(string file, Func<int, string, string> config, Func<string, string[]> args)
		{
			Dir = Directory.CreateTempSubdirectory("quatezo-proxy-").FullName;
			// The port is free when chosen and then released, for the daemon to bind.
			Port = FtpsServer.FreePorts(1)[0];
			string conf = Path.Combine(Dir, "proxy.conf");
			File.WriteAllText(conf, config(Port, Dir));
			process = FtpsServer.Start(file, args(conf));
			try
			{
				WaitForPort(Port);
			}
			catch (InvalidOperationException)
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// tinyproxy that allows CONNECT to the given ports only, with "user password" for Basic
		/// authentication if not null.
		/// </summary>
		public static ProxyServer TinyProxy(string basicAuth, params int[] connectPorts)
		{
			// A BasicAuth line is written only when credentials are given, and one ConnectPort
			// line per port limits CONNECT to those ports.
			return new ProxyServer("/usr/bin/tinyproxy", (port, dir) =>
				"Port " + port + "\nListen 127.0.0.1\nTimeout 60\nLogFile \"" + Path.Combine(dir, "proxy.log") + "\"\nLogLevel Connect\nMaxClients 20\nAllow 127.0.0.1\n"
				+ (basicAuth != null ? "BasicAuth " + basicAuth + "\n" : "")
				+ string.Concat(connectPorts.Select(p => "ConnectPort " + p + "\n")),
				conf => new[] { "-d", "-c", conf });
		}

		/// <summary>
		/// ftp-proxy that takes the target from "USER user@host:port".
		/// </summary>
		public static ProxyServer FtpProxyDaemon()
		{
			return new ProxyServer("/usr/sbin/ftp-proxy", (port, dir) =>
				"[-Global-]\nDestinationAddress 127.0.0.1\nAllowMagicUser yes\nListen 127.0.0.1\nPort " + port + "\nServerType standalone\n"
				+ "LogDestination " + Path.Combine(dir, "proxy.log") + "\nPidFile " + Path.Combine(dir, "proxy.pid") + "\n",
				conf => new[] { "-d", "-n", "-f", conf });
		}

		public string Log()
		{
			string path = Path.Combine(Dir, "proxy.log");
			// FileShare.ReadWrite lets the log be read while the daemon still holds it open for
			// writing.
			using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Polls up to 100 times with a 50 ms pause, about five seconds plus connect attempts,
		/// before giving up.
		/// </summary>
		private static void WaitForPort(int port)
		{
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (var c = new TcpClient())
					{
						c.Connect("127.0.0.1", port);
						return;
					}
				}
				catch (SocketException)
				{
					Thread.Sleep(50);
				}
			}
			throw new InvalidOperationException("proxy did not start on port " + port);
		}

		public void Dispose()
		{
			FtpsServer.Stop(process);
			// A failed directory delete is ignored so that disposal does not throw.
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
