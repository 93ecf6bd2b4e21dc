/*
 * Flattens a BeaconSync into a serializable shape tagged as version 1, matching the properties
 * BeaconSyncV1 reads back. A null Channel stays null; any other channel is wrapped in
 * WriterChannelSettings so it carries its own version tag.
 */
namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels {
    using Json;
    using Utils;

    internal class WriterBeaconSync : IVersionedModel {
        public int Version { get; } = 1;

        public WriterBeaconSync(BeaconSync beaconSync) {
            ChannelSettings = beaconSync.Channel == null
                ? null
                : new WriterChannelSettings(beaconSync.Channel);
            IsEnabled = beaconSync.IsEnabled;
            Division = beaconSync.Division;
            PeriodModifier = beaconSync.PeriodModifier;
            PhaseShift = beaconSync.PhaseShift;
        }
        
        public WriterChannelSettings ChannelSettings { get; set; }
        
        public bool IsEnabled { get; set; }
        
        public bool Division { get; set; }
        
        public int PeriodModifier { get; set; }
        
        public int PhaseShift { get; set; }
    }
}
