using System;
using System.Net;

namespace Quatezo.Net
{
	/// <summary>
	/// Kind of proxy the FTP connection goes through.
	/// </summary>
	public enum FtpProxyType
	{
		/// <summary>
		/// Direct connection.
		/// </summary>
		None = 0,
		/// <summary>
		/// FTP proxy that is told the target with "SITE host" before login.
		/// </summary>
		Site,
		/// <summary>
		/// FTP proxy that takes the target in the user name: "USER user@host".
		/// </summary>
		User,
		/// <summary>
		/// FTP proxy that is told the target with "OPEN host" before login.
		/// </summary>
		Open,
		/// <summary>
		/// HTTP proxy that tunnels the control and passive data connections with CONNECT.
		/// </summary>
		HttpConnect
	}

	/// <summary>
	/// Proxy settings of an FTP connection.
	/// </summary>
	public class FtpProxy : IWebProxy
	{
		private FtpProxyType proxyType;
		private string server;
		private int port = 21;
		private string userName;
		private string password;

		public FtpProxy()
		{
		}

		public FtpProxyType ProxyType
		{
			get
			{
				return proxyType;
			}
			set
			{
				proxyType = value;
			}
		}

		/// <summary>
		/// Host name or address of the proxy server.
		/// </summary>
		public string Server
		{
			get
			{
				return server;
			}
			set
			{
				server = value;
			}
		}

		public int Port
		{
			get
			{
				return port;
			}
			set
			{
				if (value < 1 || value > 65535)
					throw new ArgumentOutOfRangeException("value", value, "Port is out of range of valid values.");
				port = value;
			}
		}

		public string UserName
		{
			get
			{
				return userName;
			}
			set
			{
				userName = value;
			}
		}

		public string Password
		{
			get
			{
				return password;
			}
			set
			{
				password = value;
			}
		}

		/// <summary>
		/// True when connections to the given host go directly, that is when no proxy is set.
		/// </summary>
		public bool IsBypassed(string host, int port)
		{
			return proxyType == FtpProxyType.None || string.IsNullOrEmpty(server);
		}

		public FtpProxy Clone()
		{
			return (FtpProxy)MemberwiseClone();
		}

		/// <summary>
		/// Creates the socket for a control connection (controlSocket is null) or for a data
		/// connection. Only HTTP CONNECT proxies tunnel sockets; with an FTP-level proxy the
		/// control connection goes to the proxy server, which the caller connects to.
		/// </summary>
		public SocketBase CreateSocket(SocketBase controlSocket)
		{
			if (proxyType == FtpProxyType.HttpConnect && !string.IsNullOrEmpty(server))
			{
				return new PlainSocket(Clone());
			}
			return new PlainSocket();
		}

		public override string ToString()
		{
			if (proxyType == FtpProxyType.None)
			{
				return "None";
			}
			return string.Format("{0} {1}:{2}", proxyType, server, port);
		}

		#region IWebProxy
		ICredentials IWebProxy.Credentials
		{
			get
			{
				if (userName == null)
				{
					return null;
				}
				return new NetworkCredential(userName, password);
			}
			set
			{
				NetworkCredential credential = value as NetworkCredential;
				userName = (credential != null) ? credential.UserName : null;
				password = (credential != null) ? credential.Password : null;
			}
		}

		Uri IWebProxy.GetProxy(Uri destination)
		{
			if (IsBypassed(destination.Host, destination.Port))
			{
				return destination;
			}
			return new UriBuilder((proxyType == FtpProxyType.HttpConnect) ? "http" : "ftp", server, port).Uri;
		}

		bool IWebProxy.IsBypassed(Uri host)
		{
			return IsBypassed(host.Host, host.Port);
		}
		#endregion
	}
}
