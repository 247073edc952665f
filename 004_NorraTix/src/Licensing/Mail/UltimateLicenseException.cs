/*
 * An exception that carries the status of a failed licence check. The constructor stores the
 * status and derives the message from it, so the message and Status always describe the same
 * reason.
 */
using System;
using System.Globalization;
using NorraTix.Net;

namespace NorraTix.Licensing.Mail {
    /// <summary>
    /// Thrown by the licence check; Status tells why.
    /// </summary>
    [Serializable]
    public class UltimateLicenseException : Exception {
        private readonly UltimateLicenseExceptionStatus _status;

        /// <summary>
        /// The constructor is internal, so only this assembly can raise the exception; outside code
        /// can only catch it and read Status.
        /// </summary>
        internal UltimateLicenseException(UltimateLicenseExceptionStatus status)
            : base(GetMessage(status)) {
            _status = status;
        }

        /// <summary>
        /// Gets the reason the licence was refused.
        /// </summary>
        public UltimateLicenseExceptionStatus Status {
            get { return _status; }
        }

        private static string GetMessage(UltimateLicenseExceptionStatus status) {
            switch (status) {
                case UltimateLicenseExceptionStatus.UnableToValidate:
                    return "The license could not be validated (missing key pair).";
                case UltimateLicenseExceptionStatus.KeyNotSigned:
                    return "License was not signed with a key pair.";
                case UltimateLicenseExceptionStatus.InvalidKey:
                    return "The license signing key is invalid.";
                case UltimateLicenseExceptionStatus.UnableToRead:
                    return "Unable to read the license due to an invalid xml or missing information in the license.";
                case UltimateLicenseExceptionStatus.InvalidDate:
                    return "Licensed date is in the future.";
                case UltimateLicenseExceptionStatus.LicenseExpired:
                    return "The license has expired.";
                default:
                    // A status with no case here still gets a message, because the resource string
                    // is formatted with the status as its argument. This includes a value cast
                    // from a number the enum does not define.
                    return string.Format(CultureInfo.InvariantCulture, MailMessages.UnrecognizedExceptionStatus, status);
            }
        }
    }
}
