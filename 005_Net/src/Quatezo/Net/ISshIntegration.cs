/*
 * Interface with a single member, StartIntegration, which returns an untyped object.
 */
namespace Quatezo.Net
{
    public interface ISshIntegration
    {
        object StartIntegration();
    }
}
