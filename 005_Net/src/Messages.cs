/// <summary>
/// Holds constant message texts used for errors. Several of them carry a {0} format placeholder
/// that a caller must fill, for example the method-name suffix that follows Begin or End.
/// </summary>
internal static class Messages
{
    public const string EndCalledTwice = "End{0} can only be called once.";

    public const string NonExistentMethod = "Non-existant method {0}.";

    public const string InconsistentBeginEnd = "Inconsistent Begin{0} and End{0} methods. Methods' names or return values are different.";

    public const string FtpServerNotSupported = "You have tried to connect to an FTP or FTP/SSL server which is not supported by the UltimateSftp component. Please use UltimateFtp component instead. It is available at http://www.vendor.example/component/ftp.net/";

    public const string NewPasswordEmpty = "New password cannot be empty.";

    public const string PacketSendError = "Packet send error.";

    public const string InvalidSessionState = "Cannot perform requested operation in the currect session state.";
}
