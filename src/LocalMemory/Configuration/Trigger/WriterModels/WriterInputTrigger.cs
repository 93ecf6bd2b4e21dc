/*
 * Copies an InputTrigger into a version-1 serializable form whose property names match those
 * InputTriggerV1 reads. Each channel is wrapped in WriterChannelSettings only when it is present,
 * so a missing channel A or B is written as null.
 */
namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels {
    using Json;
    using Utils;

    internal class WriterInputTrigger : IVersionedModel {
        public int Version { get; } = 1;

        public WriterInputTrigger(InputTrigger inputTrigger) {
            Type = inputTrigger.Type;
            // These null checks are needed because the WriterChannelSettings constructor reads
            // members of its argument without checking it.
            ChannelASettings = inputTrigger.ChannelA == null ? null : new WriterChannelSettings(inputTrigger.ChannelA);
            ChannelBSettings = inputTrigger.ChannelB == null ? null : new WriterChannelSettings(inputTrigger.ChannelB);
            PulseBeforeStart = inputTrigger.PulseBeforeStart;
            PulseBetweenStartStop = inputTrigger.PulseBetweenStartStop;
            PulseAfterStop = inputTrigger.PulseAfterStop;
        }
        
        public InputTrigger.InputTriggerType Type { get; set; }

        public WriterChannelSettings ChannelASettings { get; set; }

        public WriterChannelSettings ChannelBSettings { get; set; }
        
        public byte PulseBeforeStart { get; set; }
        
        public byte PulseBetweenStartStop { get; set; }
        
        public byte PulseAfterStop { get; set; }
    }
}
