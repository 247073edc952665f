/*
 * Shared message texts. UnrecognizedExceptionStatus is a format string whose {0} placeholder takes
 * the unrecognized status value.
 */
namespace NorraTix.Net {
    internal static class MailMessages {
        public const string GeneralFailure = "General failure.";
        public const string UnrecognizedExceptionStatus = "Unrecognized Exception Status ('{0}').";
        public static readonly string WrongPlatform = "This version of Ultimate MIME does not support .NET Compact Framework. Please use the CF version.";
    }
}
