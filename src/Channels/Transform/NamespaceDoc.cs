/*
 * Empty placeholder class in the transform channels namespace; holds no code.
 */
namespace SolmeLix.Channels.Transform
{
    class NamespaceDoc
    {
    }
}
