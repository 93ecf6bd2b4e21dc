namespace SolmeLix.Utils
{
    public enum TransformType
    {
        /// <summary>
        /// Only TimeSeries and Event are configured; FrequencySeries is not implemented.
        /// </summary>
        TimeSeries,
        Event, // Configured
        FrequencySeries // Configured, not implemented.
    }
}
