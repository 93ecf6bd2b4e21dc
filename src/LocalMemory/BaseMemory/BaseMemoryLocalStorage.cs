/*
 * Stores the sensor state of an RF data source in persistent storage and loads it back. Loading
 * reads the saved sensors, converts each to the API form and pushes them into the source's device
 * memory. Saving reads that memory and writes it out. Both paths key the memory by the hash code
 * of the first comms object, so a load only matches what a save wrote under the same hash. Errors
 * are traced and never rethrown.
 */
using System;
using System.Linq;
using SolmeLix.DataSources;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.BaseMemory
{
    internal class BaseMemoryLocalStorage : IBaseMemoryLocalStorage
    {
        /// <summary>
        /// Only the first entry of mTrignoComms is used to key device memory.
        /// </summary>
        private const int DEVICE_INDEX = 0;
        private readonly TrignoSystemStateStorage _systemStateStorage;

        public BaseMemoryLocalStorage(TrignoSystemStateStorage systemStateStorage)
        {
            _systemStateStorage = systemStateStorage;
        }
        
        /// <summary>
        /// Always true for this implementation.
        /// </summary>
        public bool IsMemoryEnabled { get; } = true;

        public void LoadSystemStateFromStorage(TrignoRfDataSource rfds)
        {
            try
            {
                var sensorInfo = _systemStateStorage.Read().Sensors.Select(s => s.ToApi())
                                                                   .ToArray();
                // A false result is only logged; the load still returns normally.
                if (!rfds.mDeviceMemory.AssertComponentInformation(rfds.mTrignoComms[DEVICE_INDEX].GetHashCode(), sensorInfo))
                {
                    ApiTrace.Message("Failed to assert API device memory");
                }
            }
            catch(Exception e)
            {
                // Any failure, such as a missing file or an empty comms list, is caught and logged
                // here.
                ApiTrace.Message("Could not load Centro system state from file.\n{0}", e);
            }
        }

        public void SaveSystemStateToStorage(TrignoRfDataSource rfds)
        {
            try
            {
                // Uses the same hash-code key as the load path, so saved state lines up with later
                // loads.
                var sensorInfo = rfds.mDeviceMemory.RetrieveComponentInformation(rfds.mTrignoComms[DEVICE_INDEX].GetHashCode());
                var trignoSystemState = new TrignoSystemState(sensorInfo);
                _systemStateStorage.Write(trignoSystemState);
            }
            catch (Exception e)
            {
                ApiTrace.Message("Could not save Centro system state to file.\n{0}", e);
            }
        }
    }
}
