using System.Runtime.InteropServices;

namespace SolmeLix.Tests
{
    /// <summary>
    /// The setting of the base-station stand-in (stubs/basestation): how many bases it reports. It reads the
    /// environment with getenv, which Environment.SetEnvironmentVariable does not reach on Linux.
    /// </summary>
    internal static class BaseStationStandIn
    {
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static void Set(int baseStations, int centros)
        {
            setenv("SOLMELIX_BASESTATION_COUNT", baseStations.ToString(), 1);
            setenv("SOLMELIX_CENTRO_COUNT", centros.ToString(), 1);
        }

        /// <summary>Whether the stand-in has a sensor in pairing mode to offer.</summary>
        public static void SensorInPairingMode(bool waiting)
        {
            setenv("SOLMELIX_PAIRING_SENSOR", waiting ? "1" : "0", 1);
        }

        /// <summary>
        /// Word k of frame fn (from 1) of the sawtooth that the base stand-ins send on an EMG channel
        /// (also the Lite in stubs/serialbase), scaled as an EMG channel scales it (mV).
        /// </summary>
        public static double EmgSample(int fn, int k)
        {
            return (short)(100 * (((fn * 30 + k) % 200) - 100)) * 3.3 / 65535.0 / 150 * 1000;
        }
    }
}
