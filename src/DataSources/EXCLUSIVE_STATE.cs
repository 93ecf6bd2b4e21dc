namespace SolmeLix.DataSources
{
    // Used in two scanning sources, this way we can share the code that determines whether a components in STREAMING
    // mode can have their SUPERVISION_TIMEOUT changed to acheive double time for VSync mode.
    internal enum EXCLUSIVE_STATE
    {
        /// <summary>
        /// NONE is 0, so a default value means no exclusive state.
        /// </summary>
        NONE=0,
        INFORMATION,
        SCANNING,
        STREAMING,
        /// <summary>
        /// IDENTIFY is used by both the Bluetooth and RF sources.
        /// </summary>
        IDENTIFY //in TrignoBt used for ILM portion, and in Trigno uesd for Power MX
    }
}
