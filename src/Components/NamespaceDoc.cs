namespace SolmeLix.Components
{
    /// <summary>
    /// This library provides the tools to get sensor data directly from the Evrelix Trigno IM System's hardware.
    /// </summary>
    class NamespaceDoc
    {
    }
}
