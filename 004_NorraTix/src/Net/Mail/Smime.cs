using System;

using NorraTix.Security.Certificates;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Email message security class.
	/// </summary>
	public static class Smime {
		/// <summary>
		/// Converts .NET framework certificates to UltimateSecurity certificates.
		/// </summary>
		/// <param name="inputCerts">The input certs.</param>
		/// <returns></returns>
		private static X509Certificate[] GetCerts(params System.Security.Cryptography.X509Certificates.X509Certificate2[] inputCerts) {
			// Each certificate is rebuilt from its raw encoded bytes into the library's own
			// certificate type. An empty input gives an empty array, and a null array throws
			// NullReferenceException.
			var result = new X509Certificate[inputCerts.Length];
			for (int i = 0; i < inputCerts.Length; i++) {
				if (inputCerts[i] == null) {
					// A null element stops the whole conversion. No partial array is returned.
					throw new ArgumentException("One or more encryption certificate object is null.", "inputCerts");
				}
				result[i] = new X509Certificate(inputCerts[i].RawData);
			}
			return result;
		}

		/// <summary>
		/// Decrypts the specified email message.
		/// </summary>
		/// <param name="message">The email message.</param>
		public static void Decrypt(MailMessage message) {
			if (message == null) {
				throw new ArgumentNullException("message");
			}
			// A null message is rejected here first, so any other failure comes from the message
			// itself.
			message.DecryptMessage();
		}

		/// <summary>
		/// Encrypts the email message to the specified encryption certificates.
		/// </summary>
		/// <param name="message">The email message.</param>
		/// <param name="inputCerts">Encryption certificates.</param>
		public static void Encrypt(MailMessage message, params System.Security.Cryptography.X509Certificates.X509Certificate2[] inputCerts) {
			// This overload always uses TripleDes. Call the overload that takes an algorithm to
			// choose another.
			Encrypt(message, MessageEncryptionAlgorithm.TripleDes, inputCerts);
		}

		/// <summary>
		/// Encrypts the email message to the specified encryption certificates.
		/// </summary>
		/// <param name="message">The email message.</param>
		/// <param name="encryptionAlgorithm">Encryption algorithm to use.</param>
		/// <param name="inputCerts">Encryption certificates.</param>
		public static void Encrypt(MailMessage message, MessageEncryptionAlgorithm encryptionAlgorithm, params System.Security.Cryptography.X509Certificates.X509Certificate2[] inputCerts) {
			if (message == null) {
				throw new ArgumentNullException("message");
			}
			// The message is checked before the certificates, so a null message is reported even
			// when the certificates are also bad.
			X509Certificate[] certs = GetCerts(inputCerts);
			message.EncryptMessage(encryptionAlgorithm, certs);
		}

		/// <summary>
		/// Signs the email message using the specified certificates.
		/// </summary>
		/// <param name="message">The email message.</param>
		/// <param name="algorithm">Digest algorithm.</param>
		/// <param name="inputCerts">The input certificates.</param>
		public static void Sign(MailMessage message, HashAlgorithmType algorithm, params System.Security.Cryptography.X509Certificates.X509Certificate2[] inputCerts) {
			if (message == null) {
				throw new ArgumentNullException("message");
			}
			X509Certificate[] certs = GetCerts(inputCerts);
			message.SignMessage(algorithm, certs);
		}

		/// <summary>
		/// Signs the email message using the specified certificates.
		/// </summary>
		/// <param name="message">The email message.</param>
		/// <param name="inputCerts">The input certificates.</param>
		public static void Sign(MailMessage message, params System.Security.Cryptography.X509Certificates.X509Certificate2[] inputCerts) {
			// This overload always uses Sha1 as the digest. Pass a HashAlgorithmType to pick
			// another.
			Sign(message, HashAlgorithmType.Sha1, inputCerts);
		}

		/// <summary>
		/// Validates the signatures of the specified MIME message.
		/// </summary>
		/// <param name="message">The MIME message.</param>
		/// <returns>
		/// Validation result.
		/// </returns>
		public static MailSignatureValidationResult Validate(MailMessage message) {
			if (message == null) {
				throw new ArgumentNullException("message");
			}
			return message.ValidateSignatures();
		}
	}
}
