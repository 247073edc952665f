using System;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Flags that combine bitwise. MissingSender and SenderSignatureMissing share the value 8, so a
	/// test for either one matches both.
	/// </summary>
	[Flags]
	internal enum SignatureStatus {
		OK = 0,
		CertificateNotAvailable = 2,
		CertificateNotValid = 1,
		MissingSender = 8,
		SenderSignatureMissing = 8,
		SignatureNotValid = 4,
	}
}
