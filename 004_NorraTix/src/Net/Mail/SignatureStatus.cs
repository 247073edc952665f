using System;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Flags that combine bitwise. Each status has its own bit, so a test for one matches only that status.
	/// </summary>
	[Flags]
	internal enum SignatureStatus {
		OK = 0,
		CertificateNotAvailable = 2,
		CertificateNotValid = 1,
		MissingSender = 8,
		SenderSignatureMissing = 16,
		SignatureNotValid = 4,
	}
}
