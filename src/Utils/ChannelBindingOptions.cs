namespace SolmeLix.Utils
{
    public enum ChannelBindingOptions
    {
        /// <summary>
        /// DEFAULT groups channels by component; CUSTOM does not.
        /// </summary>
        DEFAULT, // categories via component
        CUSTOM
    }
}
