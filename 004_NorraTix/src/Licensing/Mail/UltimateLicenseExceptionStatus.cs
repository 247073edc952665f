using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorraTix.Net.Mail;

namespace NorraTix.Licensing.Mail
{
    /// <summary>
    /// License exception (product activation) status. <see cref="System.Exception.Message">Exception.Message</see> 
    /// property contains the exception description.
    /// </summary>
    public enum UltimateLicenseExceptionStatus {
        /// <summary>
        /// The license could not be validated (missing key pair).
        /// </summary>
        UnableToValidate,
        /// <summary>
        /// License was not signed with a key pair.
        /// </summary>
        KeyNotSigned,
        /// <summary>
        /// The license signing key is invalid.
        /// </summary>
        InvalidKey,
        /// <summary>
        /// Unable to read the license due to an invalid xml or missing information in the license.
        /// </summary>
        UnableToRead,
        /// <summary>
        /// Licensed date is in the future.
        /// </summary>
        InvalidDate,
#if (!CF)
        /// <summary>
        /// The license has expired.
        /// </summary>
        LicenseExpired
#endif
    }
}
