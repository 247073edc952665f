using System;

namespace Quatezo.Net
{
    /// <summary>
    /// Raised when the server asks for a new password during authentication.
    /// </summary>
    public class PasswordChangeRequestEventArgs : EventArgs
    {
        private readonly string _userName;
        private string _newPassword;

        internal PasswordChangeRequestEventArgs(string userName)
        {
            _userName = userName;
        }

        /// <summary>
        /// Gets the user name the password change is for.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
        }

        /// <summary>
        /// Gets or sets the new password. An empty value is refused.
        /// </summary>
        public string NewPassword
        {
            get { return _newPassword; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Messages.NewPasswordEmpty, "value");
                _newPassword = value;
            }
        }
    }
}
