using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Quatezo.Security
{
	/// <summary>
	/// Asks for the client certificate of a TLS handshake. Set Certificate to the certificate
	/// (with its private key) to send; leave it null to send none. The platform's TLS layer asks
	/// before the handshake starts, so this is raised for every TLS connection, whether or not
	/// the server wants a certificate.
	/// </summary>
	public class CertificateRequiredEventArgs : EventArgs
	{
		private readonly string[] acceptableIssuers;
		private X509Certificate2 certificate;

		public CertificateRequiredEventArgs(string[] acceptableIssuers)
		{
			this.acceptableIssuers = acceptableIssuers;
		}

		/// <summary>
		/// Distinguished names of the issuers the server accepts, when known (often empty,
		/// because the request comes before the server's reply).
		/// </summary>
		public string[] AcceptableIssuers
		{
			get
			{
				return acceptableIssuers;
			}
		}

		public X509Certificate2 Certificate
		{
			get
			{
				return certificate;
			}
			set
			{
				certificate = value;
			}
		}
	}

	public delegate void CertificateRequiredEventHandler(object sender, CertificateRequiredEventArgs e);

	/// <summary>
	/// Raised when the server's certificate has been received. Accept starts as true only when
	/// the certificate passed validation (PolicyErrors is None); a handler can accept a
	/// certificate that failed validation, such as a self-signed one, or reject any certificate.
	/// </summary>
	public class CertificateReceivedEventArgs : EventArgs
	{
		private readonly X509Certificate2 serverCertificate;
		private readonly X509Chain chain;
		private readonly SslPolicyErrors policyErrors;
		private bool accept;

		public CertificateReceivedEventArgs(X509Certificate2 serverCertificate, X509Chain chain, SslPolicyErrors policyErrors)
		{
			this.serverCertificate = serverCertificate;
			this.chain = chain;
			this.policyErrors = policyErrors;
			accept = policyErrors == SslPolicyErrors.None;
		}

		public X509Certificate2 ServerCertificate
		{
			get
			{
				return serverCertificate;
			}
		}

		public X509Chain Chain
		{
			get
			{
				return chain;
			}
		}

		public SslPolicyErrors PolicyErrors
		{
			get
			{
				return policyErrors;
			}
		}

		public bool Accept
		{
			get
			{
				return accept;
			}
			set
			{
				accept = value;
			}
		}
	}

	public delegate void CertificateReceivedEventHandler(object sender, CertificateReceivedEventArgs e);

	/// <summary>
	/// Passes the client-certificate request of a TLS handshake on to a handler, with the given
	/// object as sender.
	/// </summary>
	public class CertificateRequiredEventRelay
	{
		private readonly object sender;
		private readonly CertificateRequiredEventHandler handler;

		public CertificateRequiredEventRelay(object sender, CertificateRequiredEventHandler handler)
		{
			this.sender = sender;
			this.handler = handler;
		}

		internal void Raise(CertificateRequiredEventArgs e)
		{
			handler(sender, e);
		}
	}

	/// <summary>
	/// Passes the server certificate of a TLS handshake on to a handler, with the given object as
	/// sender.
	/// </summary>
	public class CertificateReceivedEventRelay
	{
		private readonly object sender;
		private readonly CertificateReceivedEventHandler handler;

		public CertificateReceivedEventRelay(object sender, CertificateReceivedEventHandler handler)
		{
			this.sender = sender;
			this.handler = handler;
		}

		internal void Raise(CertificateReceivedEventArgs e)
		{
			handler(sender, e);
		}
	}
}
