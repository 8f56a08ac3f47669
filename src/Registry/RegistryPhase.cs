/*
 * Registry stages; the self-check runs only once the registry is Sealed.
 */
namespace Branedor.Sulfur.ContentLib.Registry
{
    internal enum RegistryPhase
    {
        Open,
        Bootstrapping,
        Sealed,
    }
}
