/*
 * Public SSH failure categories, running from UnknownError at zero to PasswordChangeRequired at
 * seven.
 */
namespace Quatezo.Net
{
    public enum SshExceptionStatus
    {
        UnknownError,

        ConnectFailure,

        ConnectionClosed,

        ProtocolError,

        UnexpectedMessage,

        Timeout,

        OperationFailed,

        PasswordChangeRequired
    }
}
