/*
 * Extends IManager for TrignoBt components, adding a settable configuration, a scan timeout and
 * async identify, idle, battery query and disconnect calls. The battery query result is nullable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Components.TrignoBT;
using SolmeLix.Utils.TrignoBt;

namespace SolmeLix.Contracts
{
    public interface ITrignoBtManager : IManager
    {
        TrignoBTConfig Configuration { get; set; }

        Task<bool> IdentifyComponentAsync(Component component);
        Task<bool> IdleComponentAsync(Component component);
        Task<float?> QueryBatteryComponentAsync(Component component);
        List<SensorTrignoBt> Components { get; }
        Task<bool> DisconnectComponentAsync(Component component);

        int ScanTimeout { get; set; }

        /// <summary>
        /// ID filters are added and removed by string; ClearDeviceIDFilter drops them all, and
        /// peripheral names are allowed or disallowed separately.
        /// </summary>
        void AddDeviceIDFilter(string filter);
        void RemoveDeviceIDFilter(string filter);
        void ClearDeviceIDFilter();
        void AllowPeripheralDevice(string name);
        void DisallowPeripheralDevice(string name);
    }
}
