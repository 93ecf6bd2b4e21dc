namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The NamespaceDoc class.
    /// </summary>
    class NamespaceDoc
    {
    }
}
