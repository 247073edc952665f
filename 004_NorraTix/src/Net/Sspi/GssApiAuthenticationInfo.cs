namespace NorraTix.Net.Sspi
{
    /// <summary>
    /// The parameters of one GSSAPI login: the mechanism and the credentials. The target is left
    /// null, so the client names it from its service and the server it is connected to.
    /// </summary>
    internal class GssApiAuthenticationInfo
    {
        private readonly string _mechanism;
        private readonly string _userName;
        private readonly string _password;
        private readonly string _domain;

        public GssApiAuthenticationInfo(SspiAuthenticationMethod method, string serverName, string userName, string password, string domain)
        {
            switch (method)
            {
                case SspiAuthenticationMethod.Kerberos:
                    _mechanism = "Kerberos";
                    break;
                case SspiAuthenticationMethod.Ntlm:
                    _mechanism = "NTLM";
                    break;
                default:
                    _mechanism = "Negotiate";
                    break;
            }
            _userName = userName;
            _password = password;
            _domain = domain;
        }

        public static GssApiAuthenticationInfo Create(SspiAuthenticationMethod method, string serverName, string userName, string password, string domain)
        {
            return new GssApiAuthenticationInfo(method, serverName, userName, password, domain);
        }

        public string Mechanism { get { return _mechanism; } }
        public string TargetName { get { return null; } }
        public string UserName { get { return _userName; } }
        public string Password { get { return _password; } }
        public string Domain { get { return _domain; } }
    }
}
