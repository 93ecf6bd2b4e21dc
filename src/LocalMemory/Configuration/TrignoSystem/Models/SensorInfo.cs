/*
 * Immutable, serializable snapshot of one paired sensor that converts to and from the
 * memory-manager SensorInfo type. The first constructor copies fields from that type under new
 * names, such as SID to SensorId, Mode to ModeNumber, Dio_0 to IsDio0Enabled and qFlag to
 * IsQuarantined. ToApi rebuilds one from the same ten values in the same order. Like the other
 * saved models, the class declares Version 1.
 */
using System;
using TrignoMemoryManager = SolmeLix.Utils.Trigno.MemoryManager;
using SolmeLix.LocalMemory.Configuration.Json;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models {
    internal class SensorInfo : IVersionedModel {
        public SensorInfo(TrignoMemoryManager.SensorInfo sensor)
            : this(sensor.SID, sensor.StickerNumber, sensor.SlotNumber, sensor.Mode, 
                sensor.Dio_0, sensor.Dio_1, sensor.Dio_6, sensor.qFlag, sensor.SegmentNumber, sensor.IndexNumber) { }
        
        public int Version { get; } = 1;
        /// <summary>
        /// ToApi and SensorInfoV1.ConvertToLatestModelVersion both use this parameter order. If it
        /// is reordered without updating them, values of the same type, several ints and several
        /// bools, would be swapped silently.
        /// </summary>
        public SensorInfo(int sensorId, int stickerNumber, int slotNumber, int modeNumber, bool isDio0Enabled, bool isDio1Enabled, bool isDio6Enabled,
            bool isQuarantined, int segmentNumber, int indexNumber) {
            SensorId = sensorId;
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            ModeNumber = modeNumber;
            IsDio0Enabled = isDio0Enabled;
            IsDio1Enabled = isDio1Enabled;
            IsDio6Enabled = isDio6Enabled;
            IsQuarantined = isQuarantined;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }

        public int SensorId { get; }
        public int StickerNumber { get; }
        public int SlotNumber { get; }
        public int ModeNumber { get; }
        public bool IsDio0Enabled { get; }
        public bool IsDio1Enabled { get; }
        public bool IsDio6Enabled { get; }
        public bool IsQuarantined { get; }
        public int SegmentNumber { get; }
        public int IndexNumber { get; }

        public TrignoMemoryManager.SensorInfo ToApi() {
            return new TrignoMemoryManager.SensorInfo(SensorId, StickerNumber, SlotNumber, 
                ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
        }
    }
}
