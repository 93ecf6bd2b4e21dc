/*
 * Copies an OutputTrigger's type, optional channel and pulse duration into a version-1
 * serializable form that OutputTriggerV1 reads back; a null Channel is written as null.
 */
namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels {
    using Json;
    using Utils;

    internal class WriterOutputTrigger : IVersionedModel {
        public int Version { get; } = 1;

        public WriterOutputTrigger(OutputTrigger outputTrigger) {
            Type = outputTrigger.Type;
            ChannelSettings = outputTrigger.Channel == null ? null : new WriterChannelSettings(outputTrigger.Channel);
            PulseDuration = outputTrigger.PulseDuration;
        }
        public OutputTrigger.OutputTriggerType Type { get; set; }

        public WriterChannelSettings ChannelSettings { get; set; }

        public int PulseDuration { get; set; }
    }
}
