/*
 * Reads version-tagged sensor JSON into the saved SensorInfo model. GetVersionedModel returns
 * SensorInfoV1 for version 1 and throws for any other version. SensorInfoV1 has settable copies of
 * all ten SensorInfo properties so the serializer can fill them by name, and conversion passes
 * them to the ten-argument SensorInfo constructor.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils.Trigno.MemoryManager;
using ModelsSensorInfo = SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfo;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.SensorInfoVersions {
    internal class SensorInfoJsonConverter : VersionedJsonReadConverter<ModelsSensorInfo> {
        protected override VersionedJsonModel<ModelsSensorInfo> GetVersionedModel(int modelVersion) {
            if (modelVersion == 1) return new SensorInfoV1();
            throw GetUnknownVersionException(modelVersion);
        }
    }

    internal class SensorInfoV1 : VersionedJsonModel<ModelsSensorInfo> {
        private const int VERSION = 1;
        public SensorInfoV1() : base(VERSION) { }
        
        public int SensorId { get; set; }
        public int StickerNumber { get; set; }
        public int SlotNumber { get; set; }
        public int ModeNumber { get; set; }
        public bool IsDio0Enabled { get; set; }
        public bool IsDio1Enabled { get; set; }
        public bool IsDio6Enabled { get; set; }
        public bool IsQuarantined { get; set; }
        public int SegmentNumber { get; set; }
        public int IndexNumber { get; set; }
        
        internal override ModelsSensorInfo ConvertToLatestModelVersion() {
            // The arguments follow the constructor's positional order, and neighbouring arguments
            // share the types int or bool, so a swap would compile unnoticed.
            return new ModelsSensorInfo(SensorId, StickerNumber, SlotNumber, ModeNumber, 
                IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
        }
    }
}
