namespace SolmeLix.Components.TrignoBT
{
    /// <summary>
    /// The NamespaceDoc class.
    /// </summary>
    class NamespaceDoc
    {
    }
}
