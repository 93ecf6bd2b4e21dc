/*
 * Declares an empty class, internal by default, in the SolmeLix.Pipelines namespace.
 */
namespace SolmeLix.Pipelines
{
    class NamespaceDoc
    {
    }
}
