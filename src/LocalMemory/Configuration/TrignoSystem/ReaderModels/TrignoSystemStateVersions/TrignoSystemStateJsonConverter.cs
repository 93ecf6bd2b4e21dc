/*
 * Reads version-tagged system-state JSON: version 1 maps to TrignoSystemStateV1 and any other
 * version throws. The V1 model holds the sensor list, whose entries are the saved SensorInfo model
 * type, and conversion wraps that list in a TrignoSystemState.
 */
using System.Collections.Generic;
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils.Trigno.MemoryManager;
using ModelsTrignoSystem = SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.TrignoSystemState;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSystemStateVersions {
    internal class TrignoSystemStateJsonConverter : VersionedJsonReadConverter<ModelsTrignoSystem> {
        protected override VersionedJsonModel<ModelsTrignoSystem> GetVersionedModel(int modelVersion) {
            if (modelVersion == 1) return new TrignoSystemStateV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }

    internal class TrignoSystemStateV1 : VersionedJsonModel<ModelsTrignoSystem> {
        private const int VERSION = 1;
        public TrignoSystemStateV1() : base(VERSION) { }
        
        public List<Models.SensorInfo> Sensors { get; set; }

        internal override ModelsTrignoSystem ConvertToLatestModelVersion() {
            // If Sensors is missing from the JSON it stays null and is passed on unchanged.
            return new Models.TrignoSystemState(Sensors);
        }
    }
}
