/*
 * Empty placeholder class in the simulated channels namespace; holds no code.
 */
namespace SolmeLix.Channels.Simulated
{
    class NamespaceDoc
    {
    }
}
