/*
 * Declares an empty internal class in the SolmeLix.Transforms namespace.
 */
namespace SolmeLix.Transforms
{
    internal class NamespaceDoc { }
}
