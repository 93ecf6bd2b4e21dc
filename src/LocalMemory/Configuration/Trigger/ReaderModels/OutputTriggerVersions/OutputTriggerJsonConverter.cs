/*
 * Reads version-tagged JSON for an output trigger: version 1 yields OutputTriggerV1 and any other
 * version throws. The V1 model carries the trigger type, the channel settings and the pulse
 * duration, and hands them to the OutputTrigger constructor in that order.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.OutputTriggerVersions
{
    internal class OutputTriggerJsonConverter
        : VersionedJsonReadConverter<OutputTrigger>
    {
        protected override VersionedJsonModel<OutputTrigger> GetVersionedModel(int modelVersion)
        {
            if (modelVersion == 1) return new OutputTriggerV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }
    
    internal class OutputTriggerV1 : VersionedJsonModel<OutputTrigger>
    {
        private const int VERSION = 1;
        public OutputTriggerV1() : base(VERSION) { }

        public OutputTrigger.OutputTriggerType Type { get; set; }
        
        public TriggerChannelSettings ChannelSettings { get; set; }
        
        /// <summary>
        /// An int here, unlike the byte pulse counts of the input trigger.
        /// </summary>
        public int PulseDuration { get; set; }

        internal override OutputTrigger ConvertToLatestModelVersion()
        {
            return new OutputTrigger(Type, ChannelSettings, PulseDuration);
        }
    }
}
