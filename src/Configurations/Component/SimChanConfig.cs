/*
 * A settings holder with no logic. It holds the sensor number, samples per frame, units and
 * timing, and the waveform shape: type, frequency, offset, phase, amplitude and inversion.
 */
using System.Collections.Generic;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;

namespace SolmeLix.Configurations.Component
{
    /// <summary>
    /// Definition of one generated channel, handed to ITrignoSimulatedManager.AddSimulatedChannel.
    /// </summary>
    public class SimChanConfig
    {
        public int SensorId { get; set; }
        public int SamplesPerFrame { get; set; }
        public Units Unit { get; set; }
        public ChannelTiming ChannelTiming { get; set; }
        public SignalType Signal { get; set; }
        public float SignalFrequency { get; set; }
        public float SignalOffset { get; set; }
        public float Phase { get; set; }
        public float Amplitude { get; set; }
        public bool Invert { get; set; }
        /// <summary>
        /// Extra values for the signal; the list is null until it is set.
        /// </summary>
        public List<object> Constants { get; set; }
    }
}
