using NorraTix.Security.Cryptography.Pkcs;
using NorraTix.Security.Certificates;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Result of email message signature validation.
	/// </summary>
	public class MailSignatureValidationResult {
		private readonly string[] _missingSignatures;
		private readonly SignatureCertificateValidationResult _result;
		private readonly SignatureStatus _status;

		/// <summary>
		/// Initializes a new instance of the <see cref="MailSignatureValidationResult"/> class.
		/// </summary>
		/// <param name="result">Result of the certificate validation.</param>
		/// <param name="missingSignatures">Senders without signatures.</param>
		/// <param name="status">Status of validation.</param>
		internal MailSignatureValidationResult(SignatureCertificateValidationResult result, string[] missingSignatures, SignatureStatus status) {
			_result = result;
			_missingSignatures = missingSignatures;
			_status = status;
			// The certificate-level flags are copied onto the status passed in, so the caller's
			// own flags are kept and only ever added to.
			if ((_result.Status & SignatureCertificateVerificationStatus.CertificateNotValid) != 0) {
				_status |= SignatureStatus.CertificateNotValid;
			}

			if ((_result.Status & SignatureCertificateVerificationStatus.CertificateNotAvailable) != 0) {
				_status |= SignatureStatus.CertificateNotAvailable;
			}

			// Any flag other than CertificateNotValid also marks the signature itself as not
			// valid, and that includes CertificateNotAvailable.
			if ((result.Status & ~SignatureCertificateVerificationStatus.CertificateNotValid) != 0) {
				_status |= SignatureStatus.SignatureNotValid;
			}

			// missingSignatures must not be null. An empty array adds no flag.
			if (missingSignatures.Length > 0) {
				_status |= SignatureStatus.SenderSignatureMissing;
			}
		}

		/// <summary>
		/// Gets addresses without signatures.
		/// </summary>
		/// <value>
		/// Email addresses without signatures.
		/// </value>
		public string[] EmailAddresses {
			// A copy is returned so callers cannot change the stored list of addresses.
			get { return (string[])_missingSignatures.Clone(); }
		}

		/// <summary>
		/// Gets particular validation status.
		/// </summary>
		/// <value>
		/// Validation status.
		/// </value>
		internal CertificateVerificationStatus CertificateValidationStatus {
			get { return _result.ValidationStatus; }
		}

		/// <summary>
		/// Gets particular validation status.
		/// </summary>
		/// <value>
		/// Validation status.
		/// </value>
		internal SignatureCertificateVerificationStatus SignatureCertificateValidationStatus {
			get { return _result.Status; }
		}

		/// <summary>
		/// Gets a value indicating whether the signatures are valid.
		/// </summary>
		/// <value>
		///   <c>true</c> if the signatures are valid; otherwise, <c>false</c>.
		/// </value>
		public bool Valid {
			// This is true only when the combined status equals OK exactly. Both the status passed
			// in and every flag added above count.
			get { return _status == SignatureStatus.OK; }
		}
	}
}
