/*
 * Captures the identifier, certificate and digest algorithm of one CMS recipient or signer in a
 * read-only object, so both kinds can be handled the same way.
 */
using System;

using NorraTix.Security.Certificates;
using NorraTix.Security.Cryptography.Pkcs;

namespace NorraTix.Net.Mail {
	[Serializable()]
	internal class SubjectInfo {
		private readonly X509Certificate _certificate;
		private readonly HashAlgorithmType _digestAlgorithm;
		private readonly SubjectId _subject;

		internal SubjectInfo(CmsPkcsRecipientInfo recipient) {
			_subject = recipient.RecipientIdentifier;
			_certificate = recipient.X509Certificate;
			// No digest is read from a recipient, so the field holds ~0, with all bits set, in
			// place of a signer's algorithm.
			_digestAlgorithm = (HashAlgorithmType)~0;
		}

		internal SubjectInfo(CmsPkcsSignerInfo signer) {
			_subject = signer.SignerIdentifier;
			_certificate = signer.X509Certificate;
			_digestAlgorithm = signer.ToDigestAlgorithm();
		}

		internal X509Certificate Certificate {
			get { return _certificate; }
		}

		internal HashAlgorithmType DigestAlgorithm {
			get { return _digestAlgorithm; }
		}

		internal SubjectId Identifier {
			get { return _subject; }
		}
	}
}
