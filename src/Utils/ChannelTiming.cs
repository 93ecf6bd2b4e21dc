namespace SolmeLix.Utils
{
    public enum ChannelTiming
    {
        /// <summary>
        /// Fixed timing gives a steady rate per sensor; Variable allows changing rates; None is for
        /// static data.
        /// </summary>
        Fixed, // For the majority of sensors on a given pipeline, their sample rates will not change over time
        Variable, // For sensors such as EKG that have a non-fixed sampling rate
        // Applicable to static data
        None
    }
}
