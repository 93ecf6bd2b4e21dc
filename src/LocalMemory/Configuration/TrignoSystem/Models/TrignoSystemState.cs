/*
 * Holds the list of paired sensors as a version-1 model. It can start empty, be built from an
 * array of memory-manager sensors by converting each entry, or wrap an existing list, which it
 * keeps by reference rather than copying.
 */
namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SolmeLix.LocalMemory.Configuration.Json;
    using Models;
    using Utils.Trigno.MemoryManager;

    // The purpose of this class is to store sensor pairing
    // in between application launches.
    internal class TrignoSystemState : IVersionedModel {
        public TrignoSystemState() : this(new List<Models.SensorInfo>()) { }
        public TrignoSystemState(Utils.Trigno.MemoryManager.SensorInfo[] sensors)
            : this(sensors.Select((s) => new Models.SensorInfo(s)).ToList()) { }
        
        public int Version { get; } = 1;
        public TrignoSystemState(List<Models.SensorInfo> sensors) {
            Sensors = sensors;
        }

        public List<Models.SensorInfo> Sensors { get; }
    }
}
