namespace SolmeLix.Channels.Wifi
{
    /// <summary>
    /// Empty holder for namespace documentation.
    /// </summary>
    class NamespaceDoc
    {
    }
}
