using System;
using System.Text;
using Renci.SshNet;

namespace Quatezo.Net
{
    /// <summary>
    /// Answers the server's request for a password change (SSH_MSG_USERAUTH_PASSWD_CHANGEREQ)
    /// with the new password a PasswordChangeRequest handler supplies.
    /// </summary>
    internal class UserAccountHandler
    {
        private readonly Action<PasswordChangeRequestEventArgs> _raise;
        private bool _changeRequired;

        internal UserAccountHandler(Action<PasswordChangeRequestEventArgs> raise)
        {
            _raise = raise;
        }

        /// <summary>
        /// True when the server asked for a new password and no handler gave one.
        /// </summary>
        internal bool ChangeRequired
        {
            get { return _changeRequired; }
        }

        internal void Attach(string userName, PasswordAuthenticationMethod method)
        {
            _changeRequired = false;
            method.PasswordExpired += delegate(object sender, Renci.SshNet.Common.AuthenticationPasswordChangeEventArgs e)
            {
                PasswordChangeRequestEventArgs args = new PasswordChangeRequestEventArgs(userName);
                _raise(args);
                if (args.NewPassword == null)
                    _changeRequired = true;
                else
                    e.NewPassword = Encoding.UTF8.GetBytes(args.NewPassword);
            };
        }
    }
}
