/*
 * Holds fixed error texts for IMAP authentication and platform checks. Two are compile-time
 * constants and one is a static read-only field.
 */
namespace NorraTix.Net {
	internal static class ImapMessages {
		public const string CannotEncodeDigestMd5 = "Digest-Md5 credentials cannot be fully encoded using Latin-1 and the server doesn't support any other encoding.";
		public static readonly string WrongPlatform = "This version of Ultimate IMAP does not support .NET Compact Framework. Please use the CF version.";
		public const string UnrecognizableQualityOfProtection = "Server offers no recognizable Digest-Md5 quality-of-protection value.";
	}
}
