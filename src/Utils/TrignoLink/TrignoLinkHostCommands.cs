namespace SolmeLix.Utils.TrignoLink
{
    /// <summary>
    /// First bytes of ANT pages that carry no measurement: the two extended responses, which are skipped, and
    /// the status event (ANT+ common page 82), whose byte 7 holds the battery level.
    /// </summary>
    public enum TrignoLinkHostCommands : byte
    {
        EXTENDED_RESPONSE = 0x50,
        EXTENDED_RESPONSE_NEW = 0x51,
        ANT_STATUS_EVENT = 0x52
    }
}
