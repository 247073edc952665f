using NorraTix.Net.Mail;

namespace NorraTix.Net
{
    /// <summary>
    /// Contains the default descriptive messages of the exceptions thrown by Ultimate SMTP library. This class cannot be inherited.
    /// </summary>
    internal static class SmtpMessages
    {
        /// <summary>
        /// Gets the error message displayed when the user tries to use the full version of the component on the Compact Framework.
        /// </summary>
        public static readonly string WrongPlatform =
    @"This version of Ultimate SMTP does not support .NET Compact Framework. Please use the CF version.";
    }
}
