namespace SolmeLix.Components.TrignoLink
{
    /// <summary>
    /// The flags byte that leads a speed and cadence measurement: wheel data, crank data or both.
    /// </summary>
    public enum BT_ASYNC_EVENT_TYPE : byte
    {
        BT_ASYNC_EVENT_SPEED = 0x01,
        BT_ASYNC_EVENT_CADENCE = 0x02,
        BT_ASYNC_EVENT_SPEED_AND_CADENCE = 0x03
    }
}
