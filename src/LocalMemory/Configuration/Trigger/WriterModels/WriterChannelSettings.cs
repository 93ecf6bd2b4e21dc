/*
 * Version-1 serializable form of TriggerChannelSettings, holding the channel number and a voltage
 * flag.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels
{
    internal class WriterChannelSettings : IVersionedModel
    {
        public int Version { get; } = 1;

        public WriterChannelSettings(TriggerChannelSettings channelSettings)
        {
            // Voltage 0 is written as Is5Volts true; any other Voltage value is written as false.
            Is5Volts = channelSettings.Voltage == 0;
            ChannelIndex = channelSettings.ChannelNumber;
        }
        public bool Is5Volts { get; set; }
        
        public byte ChannelIndex { get; set; }
    }
}
