using System;
using System.Globalization;
using System.IO;

namespace NorraTix.Net.Mail
{
    /// <summary>
    /// Hands a message to a local mail server by writing it into the server's pickup directory.
    /// </summary>
    internal static class MailSpool
    {
        public static void Send(MailServerType server, MailMessage message)
        {
            string pickup = GetPickupDirectory(server);
            if (pickup == null)
            {
                throw new MailException("Unable to determine the pickup directory of the local mail server.", MailExceptionStatus.UnableToDeterminePickupDirectory);
            }

            message.Save(Path.Combine(pickup, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".eml"));
        }

        /// <summary>
        /// The pickup directory of the IIS SMTP service as it is installed (mailroot\Pickup on the system
        /// drive), or null where there is none: always so off Windows.
        /// </summary>
        private static string GetPickupDirectory(MailServerType server)
        {
            if (server != MailServerType.Iis || !OperatingSystem.IsWindows())
            {
                return null;
            }
            string drive = Path.GetPathRoot(Environment.SystemDirectory);
            string pickup = Path.Combine(drive, "inetpub", "mailroot", "Pickup");
            return Directory.Exists(pickup) ? pickup : null;
        }
    }
}
