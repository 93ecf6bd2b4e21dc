/*
 * Empty placeholder class in the legacy channels namespace; holds no code.
 */
namespace SolmeLix.Channels.Trigno.Legacy
{
    class NamespaceDoc
    {
    }
}
