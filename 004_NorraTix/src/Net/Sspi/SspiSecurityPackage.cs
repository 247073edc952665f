namespace NorraTix.Net.Sspi
{
    /// <summary>
    /// The security package a context is made with. Ntlm and NTLM are one package.
    /// </summary>
    internal enum SspiSecurityPackage
    {
        Ntlm,
        NTLM = Ntlm,
        Kerberos,
        Negotiate
    }
}
