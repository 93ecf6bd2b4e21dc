using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Events;
using SolmeLix.Utils.TrignoCentro;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Manager for RF base stations. Methods taking baseIndex pick a base, and 0 is the default
    /// where one is given.
    /// </summary>
    public interface ITrignoRfManager : IManager
    {
        //rf specific features
        int SlotAllocationTime { get; set; }

        /// <summary>
        /// Keep this false when memory is not used, to cut RF activity and power.
        /// </summary>
        bool WriteFlashMemoryOnConfig { get; set; } //true = RF Device will automatically record when it is ready to receive to memory.  False, will not and reduce activity from RF chip. 
        //in a system that will not use memory this should be false as it will reduce power consumption
        bool PairingNumberOverwrite { get; set; }
        bool PerformDynamicSlotAllocation { get; set; }
        bool DeviceMemoryEnable { get; set; }
        int InformationScanTime { get; set; }
        int PostPairScanTime { get; set; }

        //rf sensor specific features
        List<SensorTrignoRf> Components { get; }
        List<int> AllocationBandwidthOptions { get; }
        int[] UnallocatedSensorSIDs { get; }

        //expose option for PairingNumber(at least for moment)
        Task<bool> AddTrignoComponent(CancellationToken cancellationToken, int pairNumber = -1, bool RequestToScanManually = false);

        bool RemoveTrignoComponent(SensorTrignoRf sensor);

        int SupportedNumberOfSlots();

        bool DoubleTimeActive();

        /// <summary>
        /// Components are named by sid; channels by sid and channel Guid.
        /// </summary>
        void ChangeComponentName(int sid, string name);
        void ChangeChannelName(int sid, System.Guid chanId, string name);
        int[] GetAssignmentPacket();
        bool CancelledPairingCleanup();
        bool TurnOffAllSensors(int baseIndex = 0);

        //identification
        bool SensorIdentification(int sid);
        void StopSensorIdentification();

        //DAC channel config
        bool GetDacChannelConfigurationControl(int baseIndex, out DAC_CHANNEL_CONFIGURATION_CONTROL[] channelConfiguraitons);

        bool SetDacChannelConfigurationControl();

        //Video Sync outpu pulses
        bool GetVideoSyncOutputControl(int baseIndex, out VIDEO_SYNC_FREQUENCY currentFrequency);

        bool SetVideoSyncOutputControl(int baseIndex, VIDEO_SYNC_FREQUENCY currentFrequency);

        //Update FrequencySet
        bool GetFrequencySet(int baseIndex, out FREQUENCY_SETS freqSets);

        bool EraseMemory(int baseIndex = 0);

        bool SetWiredAnalogInputConfiguration(int baseIndex, WiredAnalogInputSettings settings);

        bool GetWiredAnalogInputConfigurations(int baseIndex, out WiredAnalogInputSettings settings);

        /// <summary>
        /// Returns an int result, not a bool like the other calls.
        /// </summary>
        int TestFirmwareUpdate(int baseIndex, string fileName, string fileContents);

        //Free and Push
        bool SetEventMarkerConfiguration(int baseIndex, EventMarkerSettings settings);

        bool GetEventMarkerConfigurations(int baseIndex, out EventMarkerSettings settings);
    }
}
