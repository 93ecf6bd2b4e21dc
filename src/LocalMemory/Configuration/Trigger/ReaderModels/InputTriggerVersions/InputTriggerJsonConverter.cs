/*
 * Reads version-tagged JSON for an input trigger. Version 1 maps to InputTriggerV1, whose
 * properties mirror WriterInputTrigger; other versions throw. The V1 model passes the type, both
 * channel settings and the three pulse counts to the InputTrigger constructor.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.InputTriggerVersions
{
    internal class InputTriggerJsonConverter
        : VersionedJsonReadConverter<InputTrigger>
    {
        protected override VersionedJsonModel<InputTrigger> GetVersionedModel(
            int modelVersion)
        {
            if (modelVersion == 1) return new InputTriggerV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }

    internal class InputTriggerV1 : VersionedJsonModel<InputTrigger>
    {
        private const int VERSION = 1;
        public InputTriggerV1() : base(VERSION)
        {
        }

        public InputTrigger.InputTriggerType Type { get; set; }
        
        public TriggerChannelSettings ChannelASettings { get; set; }
        
        public TriggerChannelSettings ChannelBSettings { get; set; }
        
        public byte PulseBeforeStart { get; set; }
        
        public byte PulseBetweenStartStop { get; set; }

        public byte PulseAfterStop { get; set; }

        /// <summary>
        /// The order is type, channel A, channel B, then the before-start, between-start-stop and
        /// after-stop pulses; swapping two of the byte values would still compile but change their
        /// meaning.
        /// </summary>
        internal override InputTrigger ConvertToLatestModelVersion()
        {
            return new InputTrigger(Type, ChannelASettings, ChannelBSettings, 
                PulseBeforeStart, PulseBetweenStartStop, PulseAfterStop);
        }
    }
}
