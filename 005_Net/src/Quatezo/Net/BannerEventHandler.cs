/*
 * Handler signature that takes the sender object and a BannerEventArgs argument.
 */
namespace Quatezo.Net
{
    public delegate void BannerEventHandler(object sender, BannerEventArgs e);
}
