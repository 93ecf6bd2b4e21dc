namespace SolmeLix.DataSources
{
    // Used to communicate with Base Station the user state for the corresponding connected Sensor.
    // This is required to inform the connected sensor of status for audio feedback.
    internal enum SensorState // any updates to this, please update the strings enumerating the options at the same time.
    {
        /// <summary>
        /// Numbers are set explicitly, and the enum is matched by a list of strings that must be
        /// kept in step.
        /// </summary>
        Normal = 0,
        NeedCheck = 1,
        UnderCheck = 2,
        Unavailable = 3
    }
}
