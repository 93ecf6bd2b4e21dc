/*
 * Reads version-tagged JSON for trigger channel settings. GetVersionedModel picks
 * ChannelSettingsV1 for version 1 and throws for any other version, and the V1 model rebuilds a
 * TriggerChannelSettings from its voltage flag and channel index.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.ChannelSettingsVersions
{
    internal class ChannelSettingsJsonConverter :
        VersionedJsonReadConverter<TriggerChannelSettings>
    {
        protected override VersionedJsonModel<TriggerChannelSettings>
            GetVersionedModel(int modelVersion)
        {
            if (modelVersion == 1) return new ChannelSettingsV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }
    
    internal class ChannelSettingsV1 : VersionedJsonModel<TriggerChannelSettings>
    {
        private const int VERSION = 1;
        public ChannelSettingsV1() : base(VERSION){}
        
        public bool Is5Volts { get; set; }

        public byte ChannelIndex { get; set; }

        /// <summary>
        /// Is5Volts arrives as the writer stored it: WriterChannelSettings sets it true when
        /// Voltage is 0.
        /// </summary>
        internal override TriggerChannelSettings ConvertToLatestModelVersion()
        {
            return new TriggerChannelSettings(Is5Volts, ChannelIndex);
        }
    }
}
