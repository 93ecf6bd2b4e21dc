/*
 * Reads the top-level, version-tagged trigger configuration JSON into a
 * CentroTriggerConfiguration, where version 1 selects TriggerConfigurationV1 and any other version
 * throws. The nested trigger and beacon-sync properties of the V1 model are typed as the current
 * model classes rather than as V1 reader models. The serializer therefore fills them with whatever
 * it uses for those types under the given settings. Conversion then copies every V1 property into
 * a new configuration.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.TriggerConfigurationVersions
{
    internal class TriggerConfigurationJsonConverter
        : VersionedJsonReadConverter<CentroTriggerConfiguration>
    {
        protected override VersionedJsonModel<CentroTriggerConfiguration> GetVersionedModel(int modelVersion)
        {
            if (modelVersion == 1) return new TriggerConfigurationV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }
    
    internal class TriggerConfigurationV1 : VersionedJsonModel<CentroTriggerConfiguration>
    {
        private const int VERSION = 1;
        public TriggerConfigurationV1() : base(VERSION) { }
        
        public InputTrigger InputTrigger { get; set; }
        public OutputTrigger StartOutputTrigger { get; set; }
        public OutputTrigger StopOutputTrigger { get; set; }
        public BeaconSync BeaconSync { get; set; }
        public bool IsEventButton1Enabled { get; set; }
        public bool IsEventButton2Enabled { get; set; }
        public bool IsStartInputTriggerEnabled { get; set; }
        public bool IsStopInputTriggerEnabled { get; set; }

        /// <summary>
        /// IsOutputTriggerEnabled is not part of version 1, so it stays false after a read. Null
        /// nested values from the JSON replace the non-null defaults that
        /// CentroTriggerConfiguration would otherwise create.
        /// </summary>
        internal override CentroTriggerConfiguration ConvertToLatestModelVersion()
        {
            return new CentroTriggerConfiguration()
            {
                InputTrigger = InputTrigger,
                StartOutputTrigger = StartOutputTrigger,
                StopOutputTrigger = StopOutputTrigger,
                BeaconSync = BeaconSync,
                IsEventButton1Enabled = IsEventButton1Enabled,
                IsEventButton2Enabled = IsEventButton2Enabled,
                IsStartInputTriggerEnabled = IsStartInputTriggerEnabled,
                IsStopInputTriggerEnabled = IsStopInputTriggerEnabled
            };
        }
    }
}
