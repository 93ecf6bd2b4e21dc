namespace SolmeLix.Contracts
{
    /// <summary>
    /// Contains classes the form the main API that is exposed to the Library consumer.
    /// </summary>
    class NamespaceDoc
    {
    }
}
