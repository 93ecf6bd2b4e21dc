/*
 * Empty internal class in the Exceptions namespace that holds no code.
 */
namespace SolmeLix.Exceptions
{
    internal class NamespaceDoc
    {
    }
}
