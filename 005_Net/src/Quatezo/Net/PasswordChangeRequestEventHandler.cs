/*
 * Handler signature that takes the sender and a PasswordChangeRequestEventArgs argument.
 */
namespace Quatezo.Net
{
    public delegate void PasswordChangeRequestEventHandler(object sender, PasswordChangeRequestEventArgs e);
}
