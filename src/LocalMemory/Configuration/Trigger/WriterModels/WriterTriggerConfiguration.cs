/*
 * Builds the version-1 serializable tree for a whole CentroTriggerConfiguration, which is the
 * object TriggerStorage.Write hands to the JSON writer. Each nested trigger and the beacon sync
 * are wrapped in their own versioned writer model when present and left null when absent, while
 * the four enable flags are copied directly. IsOutputTriggerEnabled is not copied, so it is not
 * saved and reads back as false.
 */
using Json = SolmeLix.LocalMemory.Configuration.Json;
using Models = SolmeLix.LocalMemory.Triggers;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels {
    internal class WriterTriggerConfiguration : Json.IVersionedModel {
        public int Version { get; } = 1;

        public WriterTriggerConfiguration(Models.CentroTriggerConfiguration triggerConfiguration) {
            InputTrigger = triggerConfiguration.InputTrigger == null
                ? null
                : new WriterInputTrigger(triggerConfiguration.InputTrigger);
            StartOutputTrigger = triggerConfiguration.StartOutputTrigger == null
                ? null
                : new WriterOutputTrigger(triggerConfiguration.StartOutputTrigger);
            StopOutputTrigger = triggerConfiguration.StopOutputTrigger == null
                ? null
                : new WriterOutputTrigger(triggerConfiguration.StopOutputTrigger);
            IsEventButton1Enabled = triggerConfiguration.IsEventButton1Enabled;
            IsEventButton2Enabled = triggerConfiguration.IsEventButton2Enabled;
            BeaconSync = triggerConfiguration.BeaconSync == null
                ? null
                : new WriterBeaconSync(triggerConfiguration.BeaconSync);
            IsStartInputTriggerEnabled = triggerConfiguration.IsStartInputTriggerEnabled;
            IsStopInputTriggerEnabled = triggerConfiguration.IsStopInputTriggerEnabled;
        }
        /// <summary>
        /// These property names must match TriggerConfigurationV1, because on reading the
        /// serializer matches JSON members to properties by name.
        /// </summary>
        public WriterInputTrigger InputTrigger { get; set; }

        public WriterOutputTrigger StartOutputTrigger { get; set; }
        
        public WriterOutputTrigger StopOutputTrigger { get; set; }
        
        public WriterBeaconSync BeaconSync { get; set; }

        public bool IsEventButton1Enabled { get; set; }
        
        public bool IsEventButton2Enabled { get; set; }
        
        public bool IsStartInputTriggerEnabled { get; set; }

        public bool IsStopInputTriggerEnabled { get; set; }
    }
}
