/*
 * Chooses a reader model for serialized beacon-sync JSON from its model version and turns that
 * model into a BeaconSync. Only version 1 is recognised; any other version gets the exception
 * built by GetUnknownVersionException, which is then thrown.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.BeaconSyncVersions
{
    internal class BeaconSyncJsonConverter
        : VersionedJsonReadConverter<BeaconSync>
    {
        protected override VersionedJsonModel<BeaconSync> GetVersionedModel(int modelVersion)
        {
            if (modelVersion == 1) return new BeaconSyncV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }

    internal class BeaconSyncV1 : VersionedJsonModel<BeaconSync>
    {
        private const int VERSION = 1;
        public BeaconSyncV1() : base(VERSION)
        {
        }
        public TriggerChannelSettings ChannelSettings { get; set; }
        
        public bool IsEnabled { get; set; }
        
        public bool Division { get; set; }
        
        public int PeriodModifier { get; set; }
        
        public int PhaseShift { get; set; }

        /// <summary>
        /// IsEnabled is not among the constructor arguments used here, so it is assigned in the
        /// initializer afterwards.
        /// </summary>
        internal override BeaconSync ConvertToLatestModelVersion()
        {
            return new BeaconSync(Division, PeriodModifier, ChannelSettings, PhaseShift)
                {IsEnabled = IsEnabled};
        }
    }
}
