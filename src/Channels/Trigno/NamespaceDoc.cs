/*
 * Empty placeholder class in the Trigno channels namespace; holds no code.
 */
namespace SolmeLix.Channels.Trigno
{
    class NamespaceDoc
    {
    }
}
