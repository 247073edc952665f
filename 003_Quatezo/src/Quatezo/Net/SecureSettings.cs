using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Quatezo.Security;

namespace Quatezo.Net
{
	/// <summary>
	/// Protocol versions allowed for TLS/SSL. Default leaves the choice to the system. SSL 2.0
	/// and SSL 3.0 are not available on this platform; those flags are ignored.
	/// </summary>
	[Flags]
	public enum CustomSecuritySuites
	{
		Default = 0,
		Ssl2 = 1,
		Ssl3 = 2,
		Tls10 = 4,
		Tls11 = 8,
		Tls12 = 16,
		Tls13 = 32
	}

	/// <summary>
	/// AUTH command used for explicit security: AUTH SSL, AUTH TLS, or AUTH TLS falling back to
	/// AUTH SSL.
	/// </summary>
	[Flags]
	public enum SslAuthMode
	{
		Ssl = 1,
		Tls = 2,
		Auto = Ssl | Tls
	}

	/// <summary>
	/// Server-specific workarounds. With either one, closing a data connection does not send
	/// the TLS close_notify alert, because these servers do not expect it.
	/// </summary>
	[Flags]
	public enum SecureOptions
	{
		None = 0,
		ServUWorkaround = 1,
		VsFtpdWorkaround = 2
	}

	/// <summary>
	/// Settings for a TLS/SSL connection.
	/// </summary>
	public class SecureSettings
	{
		private string targetHost;
		private SecureOptions options;
		private CustomSecuritySuites protocols;
		private CertificateRequiredEventRelay certificateRequiredHandler;
		private CertificateReceivedEventRelay certificateReceivedHandler;

		/// <summary>
		/// Name the server certificate must be issued to; it is also sent as the server name
		/// (SNI). When null or empty, the certificate's name is not checked.
		/// </summary>
		public string TargetHost
		{
			get
			{
				return targetHost;
			}
			set
			{
				targetHost = value;
			}
		}

		public SecureOptions Options
		{
			get
			{
				return options;
			}
			set
			{
				options = value;
			}
		}

		public CustomSecuritySuites Protocols
		{
			get
			{
				return protocols;
			}
			set
			{
				protocols = value;
			}
		}

		/// <summary>
		/// Receives the server's request for a client certificate. Without it, no certificate is
		/// sent.
		/// </summary>
		public CertificateRequiredEventRelay CertificateRequiredHandler
		{
			get
			{
				return certificateRequiredHandler;
			}
			set
			{
				certificateRequiredHandler = value;
			}
		}

		/// <summary>
		/// Decides whether the server certificate is accepted. Without it, only a certificate
		/// that passes validation is accepted.
		/// </summary>
		public CertificateReceivedEventRelay CertificateReceivedHandler
		{
			get
			{
				return certificateReceivedHandler;
			}
			set
			{
				certificateReceivedHandler = value;
			}
		}

		public SecureSettings Clone()
		{
			return (SecureSettings)MemberwiseClone();
		}

		internal SslProtocols GetSslProtocols()
		{
			SslProtocols result = SslProtocols.None;
#pragma warning disable SYSLIB0039
			if ((protocols & CustomSecuritySuites.Tls10) != 0)
				result |= SslProtocols.Tls;
			if ((protocols & CustomSecuritySuites.Tls11) != 0)
				result |= SslProtocols.Tls11;
#pragma warning restore SYSLIB0039
			if ((protocols & CustomSecuritySuites.Tls12) != 0)
				result |= SslProtocols.Tls12;
			if ((protocols & CustomSecuritySuites.Tls13) != 0)
				result |= SslProtocols.Tls13;
			return result;
		}
	}

	/// <summary>
	/// The negotiated TLS session of a connection.
	/// </summary>
	public class SslSession
	{
		private readonly X509Certificate clientCertificate;

		internal SslSession(X509Certificate clientCertificate)
		{
			this.clientCertificate = clientCertificate;
		}

		/// <summary>
		/// The certificate this side sent to the server, or null.
		/// </summary>
		public X509Certificate ClientCertificate
		{
			get
			{
				return clientCertificate;
			}
		}
	}

	/// <summary>
	/// Security information of the control connection that data connections are checked against.
	/// </summary>
	public class ControlSecurityInfo
	{
		private bool sessionResumed;

		/// <summary>
		/// Whether data connections resume the control connection's TLS session. The platform's
		/// TLS layer does not report resumption, so this stays false.
		/// </summary>
		public bool SessionResumed
		{
			get
			{
				return sessionResumed;
			}
		}
	}
}
