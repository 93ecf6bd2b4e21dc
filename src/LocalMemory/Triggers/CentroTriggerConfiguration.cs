/*
 * Current in-memory trigger configuration. A new instance starts with default input, start-output,
 * stop-output and beacon-sync objects and with every flag false. A loaded file can still put nulls
 * in the nested properties, and IsOutputTriggerEnabled is not saved by the JSON storage.
 */
namespace SolmeLix.LocalMemory.Triggers
{
    using Utils;

    public class CentroTriggerConfiguration
    {
        public InputTrigger InputTrigger { get; set; } = new InputTrigger();

        public OutputTrigger StartOutputTrigger { get; set; } = new OutputTrigger();
        
        public OutputTrigger StopOutputTrigger { get; set; } = new OutputTrigger();
        
        public BeaconSync BeaconSync { get; set; } = new BeaconSync();

        public bool IsEventButton1Enabled { get; set; } 
        
        public bool IsEventButton2Enabled { get; set; }
        
        public bool IsStartInputTriggerEnabled { get; set; }

        public bool IsStopInputTriggerEnabled { get; set; }

        public bool IsOutputTriggerEnabled { get; set; }
    }
}
