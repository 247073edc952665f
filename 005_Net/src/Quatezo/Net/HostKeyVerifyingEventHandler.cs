/*
 * Handler signature that takes the sender object and a HostKeyVerifyingEventArgs argument.
 */
namespace Quatezo.Net
{
    public delegate void HostKeyVerifyingEventHandler(object sender, HostKeyVerifyingEventArgs e);
}
