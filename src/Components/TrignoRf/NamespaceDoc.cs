/*
 * Declares the TrignoRf namespace, which here holds only one empty internal class.
 */
namespace SolmeLix.Components.TrignoRf
{
    class NamespaceDoc
    {
    }
}
