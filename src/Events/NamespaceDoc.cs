/*
 * Empty internal class in the Events namespace that holds no code.
 */
namespace SolmeLix.Events
{
    internal class NamespaceDoc
    {
    }
}
