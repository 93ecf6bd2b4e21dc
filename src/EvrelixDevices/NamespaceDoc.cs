/*
 * Empty internal class in the EvrelixDevices namespace that holds no code.
 */
namespace SolmeLix.EvrelixDevices
{
    internal class NamespaceDoc
    {
    }
}
