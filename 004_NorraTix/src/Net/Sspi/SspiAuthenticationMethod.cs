namespace NorraTix.Net.Sspi
{
    /// <summary>
    /// The mechanism GSSAPI authentication uses: Kerberos, NTLM, or, for the other values,
    /// whatever the two sides negotiate.
    /// </summary>
    public enum SspiAuthenticationMethod
    {
        Auto,
        GssApiAny,
        Pop3GssApi,
        Kerberos,
        Ntlm
    }
}
