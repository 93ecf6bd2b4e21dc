using System;
using System.Collections.Generic;
using SolmeLix.Components;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Manager for link bases. Most calls take the index of the link base to act on.
    /// </summary>
    public interface ITrignoLinkManager : IManager
    {
        //there is a chance to optimize into a private variable, but im going to do forward thinking here.
        //we dont know how often this used by client side, if its called often, investigate optimization.
        List<SensorTrignoLink> Components { get; }
        /// <summary>
        /// Sensors listed here by ulong identifier are kept apart from the allowed set.
        /// </summary>
        List<ulong> BLE_BlacklistedSensors { get; }

        int LinkCount();

        /// <summary>
        /// Device types for ANT and Bluetooth are read and written per link.
        /// </summary>
        SensorTrignoLinkANT.ANT_DEVICE_TYPE[] GetANTDevices(int linkIndex);
        SensorTrignoLinkBT.BT_DEVICE_TYPE[] GetBTDevices(int linkIndex);

        bool SetANTDevices(int linkIndex, SensorTrignoLinkANT.ANT_DEVICE_TYPE[] devices);
        bool SetBTDevices(int linkIndex, SensorTrignoLinkBT.BT_DEVICE_TYPE[] devices);

        LINK_TRANSMISSION_MODE GetLinkMode(int linkIndex);

        bool SetLinkMode(int linkIndex, LINK_TRANSMISSION_MODE mode);

        bool ZeroSensors();

        void ChangeComponentName(Guid id, string name);

        int SupportedNumberOfSlots(int linkIndex);

        /// <summary>
        /// One flag per channel. The set calls return whether they succeeded.
        /// </summary>
        bool SetBLEchannelMap(int linkIndex, bool[] channels);

        bool[] GetBLEchannelMap(int linkIndex);

        bool RemoveLinkComponent(SensorTrignoLink sensor);
    }
}
