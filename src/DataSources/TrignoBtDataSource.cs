/*
 * Manages Bluetooth LE sensors through a Plugin.BLE adapter. Discovery filters devices and
 * connects them. When a scan times out, connected devices become registry components, and their
 * identity characteristics are read to pick a typed sensor subclass. ReadFrames configures the
 * Allocated sensors and streams their notification packets into frame builders. Adapter events,
 * the public manager methods and the streaming loop all share ComponentRegistry and the per-sensor
 * dictionaries keyed by device Guid. Notification callbacks only enqueue (id, bytes) pairs on a
 * blocking collection, FrameBuilder processing happens only in the ReadFrames loop, and
 * StopReadFrames ends a session by cancelling that loop and writing mode byte 0x00.
 */
using SolmeLix.Components;
using SolmeLix.Components.TrignoBT;
using SolmeLix.Contracts;
using SolmeLix.Exceptions;
using SolmeLix.Frames;
using SolmeLix.Utils;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using SolmeLix.Configurations;
using SolmeLix.Configurations.Component;
using SolmeLix.Utils.TrignoBt;
using RJCP.IO.Ports;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using System.Diagnostics;
using Plugin.BLE.Abstractions.Exceptions;

namespace SolmeLix.DataSources
{
    internal class TrignoBtDataSource : DataSource, ITrignoBtManager
    {
        #region Global Variables
        /// <summary>
        /// Every read, write, connect and scan goes through this adapter. Devices are found by
        /// matching component.Id against ConnectedDevices, so for a component whose device has left
        /// that list, FirstOrDefault returns null and the calls made on that result throw
        /// NullReferenceException.
        /// </summary>
        private readonly IAdapter mAdapter;
        /// <summary>
        /// Maps a command name to (service UUID, characteristic UUID). It is filled once by
        /// InitLookups and read only by ReadBTCharacteristicString and ReadBTCharacteristicInt.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> mCommandLookups;
        /// <summary>
        /// Cancels the consume loop in ReadFrames. It is replaced just before each session's loop
        /// and cancelled by StopReadFrames, or by RegularCheck when no sensor is left Allocated.
        /// </summary>
        private CancellationTokenSource _Cts;
        /// <summary>
        /// Drives RegularCheck during streaming. It is created in ReadFrames only when some
        /// component has channels, and disposed in StopReadFrames.
        /// </summary>
        private System.Threading.Timer RegularTimer;
        private bool _ignoreFirmwareRequirements;
        /// <summary>
        /// Builds a new list on every access, so callers can remove registry entries while
        /// iterating it. Cast throws InvalidCastException if any registered component is not a
        /// SensorTrignoBt.
        /// </summary>
        public List<SensorTrignoBt> Components => ComponentRegistry.Values.Cast<SensorTrignoBt>().ToList();
        /// <summary>
        /// Passes straight through to the adapter, so this value governs how long a scan runs
        /// before ScanTimeoutElapsed fires and AdapterOnScanTimeoutElapsed builds the component
        /// list.
        /// </summary>
        int ITrignoBtManager.ScanTimeout
        {
            get => mAdapter.ScanTimeout;
            set => mAdapter.ScanTimeout = value;
        }

        public bool IgnoreFirmwareRequirements
        {
            get
            {
                return _ignoreFirmwareRequirements;
            }
            set
            {
                _ignoreFirmwareRequirements = value;
            }
        }

        /// <summary>
        /// Its EOS value picks the mode byte ReadFrames writes to start the sensors. The same
        /// object is then assigned to every Allocated sensor's DataSourceConfiguration.
        /// </summary>
        public TrignoBTConfig Configuration { get; set; } = new TrignoBTConfig();
        /// <summary>
        /// Per-sensor stopwatch, started during ReadFrames setup and stopped by StopReadFrames.
        /// Together with ThroughputCounts it feeds CalculateThroughputStats.
        /// </summary>
        public Dictionary<Guid, System.Diagnostics.Stopwatch> Times = new();
        /// <summary>
        /// Number of notification packets consumed per sensor in the current session. The
        /// ReadFrames loop increments it once per packet.
        /// </summary>
        public Dictionary<Guid, int> ThroughputCounts = new();
        /// <summary>
        /// Requested frame interval per sensor, as the 4 bytes INT2LE4Byte produced.
        /// PerformIntervalNegotiation compares the sensor's reported interval with it byte for
        /// byte.
        /// </summary>
        public Dictionary<Guid, byte[]> RequestedIntervals = new();
        /// <summary>
        /// Last interval bytes read back from each sensor. Entries start as null each session and
        /// are overwritten on every negotiation pass.
        /// </summary>
        public Dictionary<Guid, byte[]> CurrentIntervals = new();
        /// <summary>
        /// One FrameBuilder per streaming sensor, each constructed with the outputQueue passed to
        /// ReadFrames.
        /// </summary>
        public Dictionary<Guid, FrameBuilder> FrameProcessors = new();
        /// <summary>
        /// Hand-off queue between BLE notification callbacks, which only Add to it, and the single
        /// consuming loop in ReadFrames. It is recreated for every session.
        /// </summary>
        private BlockingCollection<Tuple<Guid, byte[]>> mBridge = new();
        /// <summary>
        /// Kept across sessions, unlike the dictionaries ReadFrames rebuilds, so the same delegate
        /// instance can be removed before it is added and a characteristic never carries it twice.
        /// Each handler reads the mBridge field when it fires, so it posts to whichever queue the
        /// current session created.
        /// </summary>
        private Dictionary<Guid, EventHandler<CharacteristicUpdatedEventArgs>> mNotifyHandlers = new();
        public Dictionary<Guid, byte[]> BatteryVoltage = new();
        public Dictionary<Guid, byte[]> PowerOnCount = new();
        public Dictionary<Guid, byte[]> AnalogPowerStatus = new();
        public Dictionary<Guid, byte[]> DigitalOutputValue = new();
        public Dictionary<Guid, byte[]> CumulativeOnTime = new();
        public Dictionary<Guid, byte[]> RequestedSupervisionTimeout = new();
        public Dictionary<Guid, byte[]> CurrentSupervisionTimeout = new();
        
        /// <summary>
        /// Devices whose names contain a PeripheralDeviceNames entry but do not start with Trigno.
        /// The connect and scan-timeout handlers skip these ids, so they never become components.
        /// </summary>
        private Dictionary<Guid, IDevice> NonTrignoDevices = new();

        /// <summary>
        /// Substrings a discovered device name must contain before it is handled at all. The list
        /// starts with only Trigno, so by default every device whose name lacks Trigno is ignored.
        /// </summary>
        public List<String> PeripheralDeviceNames = new(new string[] { "Trigno" });
        /// <summary>
        /// Substrings matched against the text of the device Guid before a Trigno device is
        /// connected. An empty list lets every Trigno device through.
        /// </summary>
        public List<String> DeviceIDFilters = new();

        /// <summary>
        /// Set to NeedCheck for each sensor at session start and to Normal whenever a packet from
        /// that sensor is consumed; ErrorStateCallBack also changes it.
        /// </summary>
        private Dictionary<Guid, SensorState> SensorCurrentState = new();

        private readonly byte[] mFrameinterval = new byte[] { 0x98, 0x3A, 0x00, 0x00 };
        /// <summary>
        /// One slot per streaming sensor. ReadFrames enters null for each, and StopReadFrames
        /// disposes any entry that is not null.
        /// </summary>
        private Dictionary<Guid, Timer> ErrorStateTimer = new();
        private readonly int ERROR_STATE_TIMEOUT = 30000;
    
        #endregion

        /// <summary>
        /// Every adapter event is routed to this instance from construction on, so scans started by
        /// ScanForComponents feed AdapterOnDeviceDiscovered and AdapterOnScanTimeoutElapsed.
        /// </summary>
        public TrignoBtDataSource(IAdapter adapter, string pipelineId)
            : base("Trigno Bluetooth Device", pipelineId)
        {
            ApiTrace.Message("Adding BLE callbacks . . . ");
            DSType = EvrelixDevices.SourceType.TRIGNO_BT;

            mAdapter = adapter;
            mAdapter.DeviceDiscovered += AdapterOnDeviceDiscovered;
            mAdapter.DeviceConnected += AdapterOnDeviceConnected;
            mAdapter.DeviceConnectionLost += AdapterOnDeviceConnectionLost;
            mAdapter.DeviceDisconnected += AdapterOnDeviceDisconnected;
            mAdapter.ScanTimeoutElapsed += AdapterOnScanTimeoutElapsed;

            InitLookups();

        }

        #region Private BT Methods

        /// <summary>
        /// Each GET and SET pair points at the same characteristic; whether it is read or written
        /// depends only on the caller. The first group shares one service UUID and the Trigno group
        /// another, and the UUID literals written out in ReadFrames and the manager methods match
        /// entries here. Keys are compared case-sensitively, and a name that is not present makes
        /// the readers throw KeyNotFoundException.
        /// </summary>
        private void InitLookups()
        {
            mCommandLookups = new Dictionary<string, Tuple<string, string>>
            {
                /*
                 * Standard Service BLE for device information 
                 * */
                {"GET_MF_STR", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a29-0000-1000-8000-00805f9b34fb")},
                {"SET_MF_STR", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a29-0000-1000-8000-00805f9b34fb")},
                {"GET_MODEL_NUMBER_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a24-0000-1000-8000-00805f9b34fb")},
                {"SET_MODEL_NUMBER_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a24-0000-1000-8000-00805f9b34fb")},
                {"GET_SERIAL_NUMBER_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a25-0000-1000-8000-00805f9b34fb")},
                {"SET_SERIAL_NUMBER_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a25-0000-1000-8000-00805f9b34fb")},
                {"GET_HARDWARE_REVISION_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a27-0000-1000-8000-00805f9b34fb")},
                //BT doesn't allow this to be set, it comes from the BT module */
                {"SET_HARDWARE_REVISOIN_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a27-0000-1000-8000-00805f9b34fb")},
                {"GET_FIRMWARE_REVISION_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a26-0000-1000-8000-00805f9b34fb")},
                //BT doesn't allow this to be set, it comes from the BT module */
                {"SET_FIRMWARE_REVISOIN_STRING", new Tuple<string, string> ("0000180a-0000-1000-8000-00805f9b34fb", "00002a26-0000-1000-8000-00805f9b34fb")},


                /*
                 * Trigno Bluetooth Service for measurement specific information
                 */ 
                {"GET_DS", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de01-662d-4219-be0c-7b1b71c12082")},
                {"SET_DS", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de01-662d-4219-be0c-7b1b71c12082")},
                {"GET_DEVICE_MODE", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082")},
                {"SET_DEVICE_MODE", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082")}, //See Device mode enumerations for available
                {"GET_CURRENT_FRAME_INTERVAL", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de03-662d-4219-be0c-7b1b71c12082")},
                {"GET_REQUESTED_FRAME_INT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de04-662d-4219-be0c-7b1b71c12082")},
                {"SET_REQUESTED_FRAME_INT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de04-662d-4219-be0c-7b1b71c12082")},
                {"GET_ANALOG_CONFIG_0", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de05-662d-4219-be0c-7b1b71c12082")},
                {"SET_ANALOG_CONFIG_0", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de05-662d-4219-be0c-7b1b71c12082")},
                {"GET_ANALOG_CONFIG_1", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de06-662d-4219-be0c-7b1b71c12082")},
                {"SET_ANALOG_CONFIG_1", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de06-662d-4219-be0c-7b1b71c12082")},
                {"GET_ANALOG_CONFIG_2", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de07-662d-4219-be0c-7b1b71c12082")},
                {"SET_ANALOG_CONFIG_2", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de07-662d-4219-be0c-7b1b71c12082")},
                {"GET_ANALOG_CONFIG_3", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de08-662d-4219-be0c-7b1b71c12082")},
                {"SET_ANALOG_CONFIG_3", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de08-662d-4219-be0c-7b1b71c12082")},
                {"GET_ACC_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de09-662d-4219-be0c-7b1b71c12082")},
                {"Set_ACC_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de09-662d-4219-be0c-7b1b71c12082")},
                {"GET_ANALOG_PWR", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0a-662d-4219-be0c-7b1b71c12082")},
                {"SET_ANALOG_PWR", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0a-662d-4219-be0c-7b1b71c12082")},
                {"GET_DO_VAL", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0b-662d-4219-be0c-7b1b71c12082")},
                {"SET_DO_VAL", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0b-662d-4219-be0c-7b1b71c12082")},
                {"GET_BATT_V", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0c-662d-4219-be0c-7b1b71c12082")},
                {"GET_PWR_CT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0d-662d-4219-be0c-7b1b71c12082")},
                {"GET_CUMULATIVE_ON_TIME", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0e-662d-4219-be0c-7b1b71c12082")},
                {"GET_GYRO_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0f-662d-4219-be0c-7b1b71c12082")},
                {"SET_GYRO_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0f-662d-4219-be0c-7b1b71c12082")},
                {"GET_MAG_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de10-662d-4219-be0c-7b1b71c12082")},
                {"SET_MAG_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de10-662d-4219-be0c-7b1b71c12082")},
                {"GET_SELFTEST_INFORMATION", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de11-662d-4219-be0c-7b1b71c12082")},
                {"GET_ERROR_STATUS", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de12-662d-4219-be0c-7b1b71c12082")},
                {"SET_ERROR_STATUS", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de12-662d-4219-be0c-7b1b71c12082")},
                {"GET_CURRENT_SUPERVISION_TIMEOUT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de13-662d-4219-be0c-7b1b71c12082")},
                {"SET_REQUESTED_SUPERVISION_TIMEOUT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de14-662d-4219-be0c-7b1b71c12082")},
                {"GET_REQUESTED_SUPERVISION_TIMEOUT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de14-662d-4219-be0c-7b1b71c12082")},
                {"GET_ORIENTATION_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de15-662d-4219-be0c-7b1b71c12082")},
                {"SET_ORIENTATION_CONFIG", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de15-662d-4219-be0c-7b1b71c12082")},
                {"GET_FAULTLOG_CONFIGURATION", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de16-662d-4219-be0c-7b1b71c12082")},
                {"SET_FAULTLOG_CONFIGURATION", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de16-662d-4219-be0c-7b1b71c12082")},
               
                {"GET_FAULTLOG_COUNT", new Tuple<string, string> ("13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de17-662d-4219-be0c-7b1b71c12082")},

            };
        }

        /// <summary>
        /// Turns a timed-out scan into a finished component list, in a fixed order. It adds
        /// components for connected devices the registry lacks, drops Invalid ones, stops scanning,
        /// and reads identity so each sensor is replaced by its typed subclass. It then drops
        /// components without a serial number and finally raises ScanComplete. Because this handler
        /// is async void, an exception escaping it reaches no caller, which is why
        /// LoadSensorProperty is wrapped.
        /// </summary>
        private async void AdapterOnScanTimeoutElapsed(object sender, EventArgs e)
        {
            ApiTrace.Message("Avanti devices found:");
            // Rebuilds components for connected devices the registry does not hold, such as ones
            // removed earlier. Ids recorded as non-Trigno are left out.
            foreach (var device in mAdapter.ConnectedDevices)
            {
                if (!ComponentRegistry.ContainsKey(device.Id) && !NonTrignoDevices.ContainsKey(device.Id))
                {
                    ApiTrace.Message("Device {0} already connected. Readding component . . .", device.Id);

                    var component = new SensorTrignoBt(device.Id, device.Name);
                    // Marked Available directly, so that LoadSensorProperty, which types only
                    // Available components, will process it.
                    component.State = SelectionState.Available;
                    AddPhysicalComponent(component);
                }
            }

            // Iterates a ToList copy, so TryRemove does not change the collection being looped
            // over. Invalid entries come from AdapterOnDeviceConnectionLost.
            foreach (var componentEntry in ComponentRegistry.ToList())
            {
                if (componentEntry.Value.State == SelectionState.Invalid)
                {
                    Component removedComponent;
                    ComponentRegistry.TryRemove(componentEntry.Key, out removedComponent);
                    ApiTrace.Message($"Removing component " + removedComponent.Id.ToString() + " due to invalid state.");
                }
            }

            await mAdapter.StopScanningForDevicesAsync();

            try
            {
                // A failure in any sensor's read leaves the rest of LoadSensorProperty undone for
                // every remaining sensor. The pruning and ScanComplete below still run.
                await LoadSensorProperty();
            }
            catch (System.Exception)
            {
                //The most likely cause of an exception at this point is because the component was not connected, so we can pass
            }

            // Runs even when LoadSensorProperty threw, so components left without a serial number
            // are disconnected before ScanComplete is raised.
            RemoveEmptyComponents();
            ProcessComponentEvent(ComponentEvent.ScanComplete, null, null, false);
        }

        /// <summary>
        /// The registry indexer throws KeyNotFoundException for a device that was never registered
        /// or is already removed; that case is logged and ignored. DisconnectDeviceAsync is not
        /// awaited, so the component is removed without waiting for the adapter.
        /// </summary>
        private void AdapterOnDeviceDisconnected(object sender, DeviceEventArgs e)
        {
            try
            {
                Component component = ComponentRegistry[e.Device.Id];
                mAdapter.DisconnectDeviceAsync(e.Device);
                RemovePhysicalComponent(component);
                ApiTrace.Message("Device {0} disconnected", e.Device.Id);
            }
            catch (KeyNotFoundException)
            {
                ApiTrace.Message($"Device no longer exists");
            }
        }

        /// <summary>
        /// Marks the component Invalid and reports it through LostComponent; the next scan timeout
        /// purges Invalid entries. During streaming, RegularCheck and ErrorStateCallBack act on
        /// this state. An unknown id throws in the indexer, and that exception is logged.
        /// </summary>
        private async void AdapterOnDeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            try
            {
                var component = ComponentRegistry[e.Device.Id];
                //Invalidate the component
                
                component.State = SelectionState.Invalid;
                LostComponent(component);
                ApiTrace.Message("Device {0} has lost connection", e.Device.Id);
            }
            catch (Exception ex)
            {
                ApiTrace.Message("AdapterOnDeviceConnectionLost Exception: " + ex.Message + " for device " + e.Device.Name);
            }
        }

        /// <summary>
        /// Ids that discovery recorded as non-Trigno are skipped, so only Trigno connections become
        /// components. The log line appears only when AddPhysicalComponent reports success.
        /// </summary>
        private void AdapterOnDeviceConnected(object sender, DeviceEventArgs e)
        {
            if (!NonTrignoDevices.ContainsKey(e.Device.Id))
            {
                if (AddPhysicalComponent(new SensorTrignoBt(e.Device.Id, e.Device.Name)))
                {
                    ApiTrace.Message("Device {0} connected", e.Device.Id);
                }
            }
        }

        /// <summary>
        /// Duplicates are allowed; RemoveDeviceIDFilter takes out one occurrence per call.
        /// </summary>
        public void AddDeviceIDFilter(string filter)
        {
            DeviceIDFilters.Add(filter);
        }

        /// <summary>
        /// Only the first matching entry is removed, so a filter added twice still applies after
        /// one removal. The change affects only devices discovered afterwards.
        /// </summary>
        public void RemoveDeviceIDFilter(string filter)
        {
            if (DeviceIDFilters.Contains(filter))
            {
                DeviceIDFilters.Remove(filter);
                ApiTrace.Message("Successfully removed device with id : {0}", filter);
            }
            else
            {
                ApiTrace.Message("No filter found matching with id : {0}", filter);
            }
        }
        public void ClearDeviceIDFilter()
        {
            DeviceIDFilters.Clear();
        }

        /// <summary>
        /// Decides for each discovered device what to connect. Unnamed devices are ignored, and the
        /// name must contain some PeripheralDeviceNames entry. If the name also starts with Trigno,
        /// the device is connected only when DeviceIDFilters is empty or some filter is a substring
        /// of the Guid text. A matching name that does not start with Trigno, for example My Trigno
        /// while Trigno is listed, is recorded in NonTrignoDevices and connected without filtering.
        /// </summary>
        private async void AdapterOnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            if (e.Device.Name != null)
            {
                var names = PeripheralDeviceNames.Where(x => e.Device.Name.Contains(x)).ToList();

                if (names.Count > 0)
                {
                    var isTrigno = e.Device.Name.StartsWith("Trigno");

                    if (isTrigno)
                    {
                        var isValidDevice = DeviceIDFilters.Count == 0; //If there's nothing in the filter, we connect on everything
                        // Every filter is tested and one match is enough. For example, filter 00ff
                        // matches any Id whose string form contains 00ff at any position.
                        foreach (string filter in DeviceIDFilters)
                        {
                            if (e.Device.Id.ToString().Contains(filter))
                            {
                                isValidDevice = true;
                            }
                        }
                        if (isValidDevice)
                        {
                            try
                            {
                                // Only DeviceConnectionException is caught here; any other
                                // exception from the connect escapes this async void handler and
                                // reaches no caller.
                                await mAdapter.ConnectToDeviceAsync(e.Device);
                            }
                            catch (DeviceConnectionException)
                            {
                                //Device connection can time out and will throw an exception. It doesn't seem to matter if a device times out, it will still get found
                            }
                        }
                    }
                    else if (!isTrigno & names.Count > 0)
                    {
                        ApiTrace.Message($"Discovered a {names.First()} type peripheral.");
                        // Recording the id before connecting lets AdapterOnDeviceConnected, which
                        // can fire during the await below, recognise the device and skip component
                        // creation.
                        if (!NonTrignoDevices.ContainsKey(e.Device.Id))
                        {
                            NonTrignoDevices.Add(e.Device.Id, e.Device);
                        }
                        // Unlike in the Trigno branch, connect failures here are not caught.
                        await mAdapter.ConnectToDeviceAsync(e.Device);

                    }
                    else
                    {
                        mAdapter.DisconnectDeviceAsync(e.Device);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Looks up the characteristic by command name, reads it and decodes the bytes as UTF-8. A
        /// null read result, returned for an unreadable characteristic, makes result.Length throw
        /// NullReferenceException, which LoadSensorProperty catches.
        /// </summary>
        private async Task<string> ReadBTCharacteristicString(Component component, string input)
        {
            String sn = mCommandLookups[input].Item1;
            String cn = mCommandLookups[input].Item2;
            
            var result = await ReadCharacteristicAsync(component, sn, cn);
            return Encoding.UTF8.GetString(result, 0, result.Length);
        }

        /// <summary>
        /// Accepts a size of 2 or 4 bytes decoded from offset 0. Any other size throws
        /// BTCharacteristicReadFailedException, but only after the read has already been sent to
        /// the device.
        /// </summary>
        private async Task<int> ReadBTCharacteristicInt(Component component, string input, int size)
        {
            String sn = mCommandLookups[input].Item1;
            String cn = mCommandLookups[input].Item2;

            var result = await ReadCharacteristicAsync(component, sn, cn);
            if (size == 2)
                return TrignoBTUtils.GetLittleEndianIntegerFrom2ByteArray(result, 0);
            else if (size == 4)
                return TrignoBTUtils.GetLittleEndianIntegerFrom4ByteArray(result, 0);
            throw new BTCharacteristicReadFailedException($"Error reading BT characteristic for {component.Id.ToString()}");
        }

        private void RemoveDisconnectedSensors()
        {
            
        }

        /// <summary>
        /// Makes two passes over the registry. The first reads the hardware revision string of
        /// every Available sensor and replaces the generic SensorTrignoBt with the subclass for
        /// that value. The second fills Properties with five identity strings and the battery
        /// reading; sensors whose battery read fails are removed after that pass. A failing string
        /// read in the second pass is not caught here and ends the method.
        /// </summary>
        private async Task LoadSensorProperty()
        {
            // Loops over a snapshot of the keys, because entries are removed and replaced while it
            // runs.
            foreach (Guid guid in ComponentRegistry.Keys.ToList())
            {
                //Pull sensor information to set property
                var validComponent = ComponentRegistry[guid].State;

                
                if (validComponent == SelectionState.Available)
                {
                    string name = (ComponentRegistry[guid] as SensorTrignoBt).Name;
                    Guid id = ComponentRegistry[guid].Id;
                    // Begin reading the data needed to create an accurate component
                    String rawString = null;
                    // A device missing from ConnectedDevices, or an unreadable characteristic,
                    // surfaces as NullReferenceException and becomes the null case below. Other
                    // exceptions, such as BTServiceReadFailedException, propagate.
                    try
                    {
                       rawString = await ReadBTCharacteristicString(ComponentRegistry[guid], "GET_HARDWARE_REVISION_STRING");
                    }
                    catch (NullReferenceException)
                    {
                        rawString = null;
                    }
                    
                    // A sensor whose revision cannot be read is dropped from the registry without
                    // a disconnect and is not typed.
                    if (rawString == null)
                    {
                        Component component;
                        ComponentRegistry.TryRemove(guid, out component);
                        continue;
                    }
                    // The revision string selects the subclass. Each case removes the placeholder
                    // and registers a new object with the same id and name. Values with no case,
                    // such as 29 or 31, fall to default and get the Type30 class, just as 30 does.
                    switch(rawString)
                    {
                        case "14":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType14(id, name));
                            break;
                        case "15":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType15(id, name));
                            break;
                        case "16":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType16(id, name));
                            break;
                        case "17":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType17(id, name));
                            break;
                        case "18":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType18(id, name));
                            break;
                        case "19":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType19(id, name));
                            break;
                        case "20":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType20(id, name));
                            break;
                        case "21":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType21(id, name));
                            break;
                        case "22":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType22(id, name));
                            break;
                        case "23":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType23(id, name));
                            break;
                        case "24":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType24(id, name));
                            break;
                        case "25":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType25(id, name));
                            break;

                        case "26":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType26(id, name));
                            break;
                        case "27":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType27(id, name));
                            break;
                        case "28":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType28(id, name));
                            break;

                        case "30":
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType30(id, name));
                            break;

                        default:
                            RemovePhysicalComponent(ComponentRegistry[guid]);
                            AddPhysicalComponent(new SensorTrignoBtType30(id, name)); //Start with Avanti launch version of component
                            break;

                    }
                }

               
            }

            //Fill in the properties struct with data from all the reads we do
            List<Guid> unavailableSensors = new List<Guid>();
            // Runs over a snapshot taken after typing, so it reads through the subclass objects
            // registered above.
            foreach (var selectedComponent in ComponentRegistry.ToList().Where(x => x.Value.State == SelectionState.Available))
            {
                SensorTrignoBt tmpSensor = selectedComponent.Value as SensorTrignoBt;
                TrignoBtProperties tmpProperty = tmpSensor.Properties;
                tmpProperty.mManufacturerName = await ReadBTCharacteristicString(tmpSensor, "GET_MF_STR");
                tmpProperty.mModelName = await ReadBTCharacteristicString(tmpSensor, "GET_MODEL_NUMBER_STRING");
                tmpProperty.mSerialNumber = await ReadBTCharacteristicString(tmpSensor, "GET_SERIAL_NUMBER_STRING");
                tmpProperty.mSensorType = await ReadBTCharacteristicString(tmpSensor, "GET_HARDWARE_REVISION_STRING");
                tmpProperty.mFirmwareRevision = await ReadBTCharacteristicString(tmpSensor, "GET_FIRMWARE_REVISION_STRING");
                // Only the battery read is guarded, and its failure marks the sensor for removal.
                // mVbatt keeps the raw integer, which QueryBatteryComponentAsync instead converts
                // with (raw - 3000) / 1200.
                try
                {
                    tmpProperty.mVbatt = await ReadBTCharacteristicInt(tmpSensor, "GET_BATT_V", 2);
                }
                catch
                {
                    unavailableSensors.Add(selectedComponent.Key);
                }
            }

            // Removal waits until every sensor has been read. Removed sensors are not disconnected
            // here.
            foreach(var guid in unavailableSensors)
            {
                Component component;
                ComponentRegistry.TryRemove(guid, out component);           
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id. It throws NullReferenceException if the
        /// entry is not a SensorTrignoBt, because the as cast then yields null.
        /// </summary>
        private TrignoBtProperties GetSensorProperties(Guid id)
        {
            return (ComponentRegistry[id] as SensorTrignoBt).Properties;
        }

        #endregion

        #region Destroyable Methods
        /// <summary>
        /// Runs a whole streaming session. It resets per-session state, idles identifying sensors
        /// and hooks notifications. It then writes and confirms the frame interval, GPIO and
        /// supervision timeout, and writes analog, accelerometer, gyroscope, magnetometer and
        /// orientation settings. Finally it enables notifications, writes the start mode and
        /// consumes packets until cancelled. Each stage covers all Allocated sensors before the
        /// next begins, and the method returns only when the blocking consume loop ends.
        /// </summary>
        internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, CancellationTokenSource cts)
        {
            // New dictionaries are made for each session because the setup loop uses Add, which
            // would throw ArgumentException for a sensor id left over from an earlier session.
            ThroughputCounts = new Dictionary<Guid, int>();
            FrameProcessors = new Dictionary<Guid, FrameBuilder>();
            Times = new Dictionary<Guid, Stopwatch>();
            RequestedIntervals = new Dictionary<Guid, byte[]>();
            CurrentIntervals = new Dictionary<Guid, byte[]>();
            BatteryVoltage = new Dictionary<Guid, byte[]>();
            PowerOnCount = new Dictionary<Guid, byte[]>();
            AnalogPowerStatus = new Dictionary<Guid, byte[]>();
            DigitalOutputValue = new Dictionary<Guid, byte[]>();
            CumulativeOnTime = new Dictionary<Guid, byte[]>();
            SensorCurrentState = new Dictionary<Guid, SensorState>();
            ErrorStateTimer = new Dictionary<Guid, Timer>();
            RequestedSupervisionTimeout = new Dictionary<Guid, byte[]>();

            int allocatedComponents = 0;
            // A fresh queue drops packets left from a previous session. The stored notification
            // handlers read this field when they fire, so they post to the new queue.
            mBridge = new BlockingCollection<Tuple<Guid, byte[]>>();

            // Sensors left in identify mode by IdentifyComponentAsync are returned to idle, with
            // 0x00 written, before any configuration.
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Available))
            {
                SensorTrignoBt sensor = component.Value as SensorTrignoBt;
                if (sensor.IsIdentifying)
                {
                    await IdleComponentAsync(sensor);
                }
            }

            var selectedComponents = ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated);

            // Every Allocated sensor gets the notification handler. Only those whose configuration
            // reports available get per-session entries and are counted in allocatedComponents,
            // the target both negotiations wait for.
            foreach (var component in selectedComponents)
            {
                //Hook up services and characteristics for streaming data
                await HookupServiceCharacteristic(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de01-662d-4219-be0c-7b1b71c12082");

                BTCompConfig config = (component.Value as SensorTrignoBt).SensorConfiguration;
                if (config.IsComponentAvailable())
                {
                    // Encoded here to serve as the negotiation target; the write loop below
                    // encodes the same value again before sending it.
                    TrignoBTUtils.INT2LE4Byte(config.FrameIntervalAsMicroSeconds, out byte[] rateArray);
                    TrignoBTUtils.INT2LE2Byte(config.ConnectionSuperVisionTimeout, out byte[] currConnectionSupervisionTimeout);

                    ThroughputCounts.Add(component.Key, 0);
                    Times.Add(component.Key, System.Diagnostics.Stopwatch.StartNew());
                    FrameProcessors.Add(component.Key, new FrameBuilder(component.Key, outputQueue));
                    RequestedIntervals.Add(component.Key, rateArray);
                    CurrentIntervals.Add(component.Key, null);
                    SensorCurrentState.Add(component.Key, SensorState.NeedCheck);
                    ErrorStateTimer.Add(component.Key, null);
                    BatteryVoltage.Add(component.Key, null);
                    RequestedSupervisionTimeout.Add(component.Key, currConnectionSupervisionTimeout);
                    allocatedComponents++;
                }
            }

            // All interval writes are issued before any read-back, so the negotiation checks each
            // sensor only after every sensor has been asked.
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                BTCompConfig config = (component.Value as SensorTrignoBt).SensorConfiguration;
                if (config.IsComponentAvailable())
                {
                    // Set our requested frame interval for all sensors
                    TrignoBTUtils.INT2LE4Byte(config.FrameIntervalAsMicroSeconds, out byte[] rateArray);
                    await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de04-662d-4219-be0c-7b1b71c12082", rateArray);
                }
            }
            // If the intervals do not match in time, BTCharacteristicWriteFailedException
            // propagates and aborts ReadFrames before any GPIO or channel setup.
            await PerformIntervalNegotiation(allocatedComponents);
            ApiTrace.Message("Frame intervals set");


            // GPIO is sent as a single byte. The text result of each write is only logged, so a
            // rejected write does not stop the session.
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                BTCompConfig config = (component.Value as SensorTrignoBt).SensorConfiguration;
                if (config.IsComponentAvailable())
                {
                    // Set the GPIO pin output
                    TrignoBTUtils.INT2LE1Byte(config.GPIO, out byte[] gpioArray);
                    var writeResult = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0b-662d-4219-be0c-7b1b71c12082", gpioArray);
                    ApiTrace.Message("GPIO set to {0}: {1}", BitConverter.ToString(gpioArray), writeResult);
                }
            }
            
            // The supervision timeout is written as the 2 bytes INT2LE2Byte produces, and the
            // negotiation that follows confirms it.
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                BTCompConfig config = (component.Value as SensorTrignoBt).SensorConfiguration;
                if (config.IsComponentAvailable())
                {
                    TrignoBTUtils.INT2LE2Byte(config.ConnectionSuperVisionTimeout, out byte[] supervisionTimeoutArray);
                    var writeResult = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de14-662d-4219-be0c-7b1b71c12082", supervisionTimeoutArray);
                    ApiTrace.Message("Connection Supervision Timout  setting:{0}, result is {1}", BitConverter.ToString(supervisionTimeoutArray), writeResult);
                }
            }

            //Make sure those settings got set
            await PerformConnectionSupervisoniTimeoutNegotiation(allocatedComponents);
            ApiTrace.Message("Connection SupervisionTimeout Set!");

            /*
             * START CONFIG SECTION: 
             * Configure sensor analog inputs
             */
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                BTCompConfig config = (component.Value as SensorTrignoBt).SensorConfiguration;
                if (config.IsComponentAvailable())
                {
                    // Only channels 0 to 3 have a characteristic. With NumChannels above 4, the
                    // extra indexes fall through the switch and write nothing.
                    for (int chanNum = 0; chanNum < config.NumChannels; chanNum++)
                    {
                        //Notifications must be set AFTER frame intervals are set, and we should be sure the above is successful because 
                        //it is above
                        config.GetAnanlogChannelByteArray(chanNum, out byte[] analogByteArray);
                        switch (chanNum)
                        {
                            case 0:
                                //Configure the channel for a custom mode
                                var analoga = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de05-662d-4219-be0c-7b1b71c12082", analogByteArray);
                                ApiTrace.Message("Analog setting: {0}  --  Result: {1}", BitConverter.ToString(analogByteArray), analoga);
                                break;
                            case 1:
                                //Configure the channel for a custom mode
                                var analogb = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de06-662d-4219-be0c-7b1b71c12082", analogByteArray);
                                break;
                            case 2:
                                //Configure the channel for a custom mode
                                var analogc = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de07-662d-4219-be0c-7b1b71c12082", analogByteArray);
                                break;
                            case 3:
                                //Configure the channel for a custom mode
                                var analogd = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de08-662d-4219-be0c-7b1b71c12082", analogByteArray);
                                break;
                        }
                    }
                    config.GetAccCharacteristicByteArray(out byte[] accelByteArray);
                    var accelRes = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de09-662d-4219-be0c-7b1b71c12082", accelByteArray);
                    ApiTrace.Message("Accelerometer setting: {0}  -- Result: {1}", BitConverter.ToString(accelByteArray), accelRes);


                    config.GetGyroCharacteristicByteArray(out byte[] gyroByteArray);
                    // The UUID text uses upper-case 0F, but Guid.Parse ignores case, so this is
                    // the same characteristic as GET_GYRO_CONFIG.
                    var gyroRes1 = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0F-662d-4219-be0c-7b1b71c12082", gyroByteArray);
                    ApiTrace.Message("Gyroscope setting: {0}  --  Result: {1}", BitConverter.ToString(gyroByteArray), gyroRes1);

                    config.GetMagCharacteristicByteArray(out byte[] magByteArray);
                    var magResult = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de10-662d-4219-be0c-7b1b71c12082", magByteArray);
                    ApiTrace.Message("Magnetometer setting:{0}  --  Result: {1}", BitConverter.ToString(magByteArray), magResult);

                    // orientation mapping
                    config.GetOrientationCharacteristicByteArray(out byte[] orientationByteArray);
                    var orientResult = await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de15-662d-4219-be0c-7b1b71c12082", orientationByteArray);
                    ApiTrace.Message("Orientation setting:{0}  --  Result: {1}", BitConverter.ToString(orientationByteArray), orientResult);
                }
            }

            /*
             * END CONFIG SECTION 
             * */

            // Turn notifications on
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                // Runs after all configuration writes. Task.Delay(100).Wait() blocks the thread
                // for 100 ms between sensors instead of yielding.
                await SetStreamNotification(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de01-662d-4219-be0c-7b1b71c12082", true );
                Task.Delay(100).Wait();
            }

            // Start streaming
            if (Configuration.EOS == EmgOrSimulate.EMG)
            {
                // When EOS is EMG, mode byte 0x01 goes to each sensor after a blocking 100 ms
                // pause. Simulate writes 0x02 instead, and any other EOS value writes no mode byte
                // at all.
                foreach (var component in ComponentRegistry.ToList().Where(x => x.Value.State == SelectionState.Allocated))
                {
                    Task.Delay(100).Wait(); //Give the notification setup process some time to get ready
                    await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082", new byte[] { 0x01 });
                }
            }
            else if (Configuration.EOS == EmgOrSimulate.Simulate)
            {
                foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
                {
                    await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082", new byte[] { 0x02 });
                }
            }

            // Update second layer config now that the components are allocated
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                (component.Value as SensorTrignoBt).DataSourceConfiguration = Configuration;
            }

            // Start reading frames
            ApiTrace.Message("Starting Data Collection...");
            await Task.Delay(100);
            

            // Counts as deactivated when no registered component has channels, including when the
            // registry is empty. ConfigureComponents then runs, and ReadFrames returns before any
            // timer or read loop starts.
            bool componentsDeactivated = true;
            foreach (var curr in ComponentRegistry.Values)
            {
                if (curr.Chans.Count > 0)
                {
                    componentsDeactivated = false;
                }
            }
            if (componentsDeactivated)
            {
                // If there are no active comps, there's a problem
                ConfigureComponents();
                return;
            }

            //You can specify a dueTime in the constructor to specify when the regular check starts, or start it when
            //you are ready with the change method. 
            RegularTimer = new System.Threading.Timer(RegularCheck, 3, 4000, 5000);

            // The timer created just above first calls RegularCheck after 4000 ms and then every
            // 5000 ms. The token source that RegularCheck cancels is created here, before that
            // first callback.
            _Cts = null;
            _Cts = new System.Threading.CancellationTokenSource();

            try
            {
                // Retrieve and process frames
                foreach (var sensorDataPacket in mBridge.GetConsumingEnumerable(_Cts.Token))
                {
                    // Cancellation normally surfaces as OperationCanceledException from
                    // GetConsumingEnumerable while it waits. This check covers a cancellation that
                    // lands just as a packet is taken.
                    if (_Cts.IsCancellationRequested)
                    {
                        return;
                    }
                    // Every id taken from the queue must have been registered in the setup loop,
                    // because FrameProcessors and ThroughputCounts are indexed without checks.
                    var id = sensorDataPacket.Item1;
                   
                    //Mark components not in error state
                    SensorCurrentState[id] = SensorState.Normal;

                    // The raw notification bytes go to that sensor's FrameBuilder, which was
                    // constructed with the session's outputQueue.
                    FrameProcessors[id].ProcessChunkForR3(sensorDataPacket.Item2);

                    ThroughputCounts[id]++;
                }
            }
            catch (OperationCanceledException)
            {
                ApiTrace.Message("OperationCanceldException in Producer, all sensor lost connection maybe? ");
            }
        }

        /// <summary>
        /// Cancels the session once no registry component is Allocated, for example after every
        /// sensor was marked Invalid by AdapterOnDeviceConnectionLost. While one sensor is still
        /// Allocated, nothing happens.
        /// </summary>
        internal async void RegularCheck(object state)
        {
            //If no sensor is still allocated, we stop reading because we cannot recover.
            bool errorState = true;
            foreach (var component in ComponentRegistry.Values)
            {
                if (component.State == SelectionState.Allocated)
                {
                    errorState = false;
                }
            }
            if (errorState)
            {
                ApiTrace.Message("All sensors have lost connection . . .");
                _Cts.Cancel();
            }
        }

        /// <summary>
        /// Expects state to be the boxed Guid of a registered component. An Allocated sensor is
        /// reset to NeedCheck, so the next consumed packet must set it back to Normal, and an
        /// Invalid one becomes Unavailable. Any other state throws BTSensorDoesNotExistException,
        /// and an id no longer in the registry throws KeyNotFoundException.
        /// </summary>
        internal async void ErrorStateCallBack(object state)
        {
            //Only check components that are are expected to be sending us data
            Guid id = (Guid)state;
            if(ComponentRegistry[id].State== SelectionState.Allocated)
            {
                SensorCurrentState[id] = SensorState.NeedCheck;
            }else if(ComponentRegistry[id].State == SelectionState.Invalid)
            {
                ApiTrace.Message("Sensor {0} is missing", id.ToString());
                SensorCurrentState[id] = SensorState.Unavailable;
            }else
            {
                //Should not happend
                throw new BTSensorDoesNotExistException("Sensor " + id.ToString() + " should not be here . . .");
            }
        }
        #endregion
        /// <summary>
        /// Polls each Allocated sensor's current interval and counts exact byte matches with
        /// RequestedIntervals until the count reaches allocatedComponents, waiting 500 ms between
        /// passes and recounting from zero each time. The retry check sits inside the per-sensor
        /// loop, so on the eighth pass (retry 7) it throws after the first sensor is read, whatever
        /// that read returned. With allocatedComponents at 0, the loop never runs.
        /// </summary>
        public async Task PerformIntervalNegotiation(int allocatedComponents)
        {
            // Confirm the rate is set, this may need to be moved up a level if we make it so we don't *always* want to check intervals.
            int setIntervals = 0;
            int retry = 0;
            while (setIntervals < allocatedComponents)
            {
                setIntervals = 0;

                foreach(var selectedComponent in ComponentRegistry.ToList().Where(x=>x.Value.State == SelectionState.Allocated))
                {
                    CurrentIntervals[selectedComponent.Key] = await ReadCharacteristicAsync(selectedComponent.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de03-662d-4219-be0c-7b1b71c12082");

                    // SequenceEqual throws ArgumentNullException when the read returned null,
                    // which happens for a characteristic that cannot be read.
                    if (CurrentIntervals[selectedComponent.Key].SequenceEqual(RequestedIntervals[selectedComponent.Key]))
                    {
                        setIntervals++;
                        int regVal = TrignoBTUtils.GetLittleEndianIntegerFrom4ByteArray(CurrentIntervals[selectedComponent.Key], 0);
                        ApiTrace.Message("FrameInterval set to: {0}", regVal);
                    }

                    if (retry > 6)
                    {
                        throw new BTCharacteristicWriteFailedException("Error: Could not set frame interval");
                    }
                }
                retry++;

                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Uses the same polling scheme and retry limit as PerformIntervalNegotiation. It compares
        /// the current supervision timeout characteristic with the 2-byte values in
        /// RequestedSupervisionTimeout.
        /// </summary>
        public async Task PerformConnectionSupervisoniTimeoutNegotiation(int allocatedComponents)
        {
            // Confirm the rate is set, this may need to be moved up a level if we make it so we don't *always* want to check intervals.
            int setIntervals = 0;
            int retry = 0;
            while (setIntervals < allocatedComponents)
            {
                setIntervals = 0;

                foreach (var selectedComponent in ComponentRegistry.ToList().Where(x => x.Value.State == SelectionState.Allocated))
                {
                    // CurrentSupervisionTimeout is not rebuilt each session, so it is updated by
                    // key assignment, which adds a new entry or replaces an old one.
                    CurrentSupervisionTimeout[selectedComponent.Key] = await ReadCharacteristicAsync(selectedComponent.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de13-662d-4219-be0c-7b1b71c12082");

                    if (CurrentSupervisionTimeout[selectedComponent.Key].SequenceEqual(RequestedSupervisionTimeout[selectedComponent.Key]))
                    {
                        setIntervals++;
                        int regVal = TrignoBTUtils.GetLittleEndianIntegerFrom2ByteArray(CurrentSupervisionTimeout[selectedComponent.Key], 0);
                        ApiTrace.Message("ConnectionSupervisionTimeout set to: {0}", regVal);
                    }

                    if (retry > 6)
                    {
                        throw new BTCharacteristicWriteFailedException("Error: Could not set ConnectionSupervisoinTimeout.");
                    }
                }
                retry++;

                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Multiplies the packet count by 16 × 10 and scales the result to a per-second figure with
        /// the stopwatch. For example, 500 packets over 2000 ms give 16 × 10 × 500 × 1000 / 2000 =
        /// 40000. Because the division is in double, an elapsed time of 0 gives infinity, or NaN
        /// when no packets arrived. A component that did not stream this session throws
        /// KeyNotFoundException.
        /// </summary>
        public double CalculateThroughputStats(Component component)
        {
            var watch = Times[component.Id];
            ApiTrace.Message("Total time: {0}", watch.ElapsedMilliseconds );
            const double numChanInFrame = 16;
            double rate = (numChanInFrame * 10 * ThroughputCounts[component.Id] * 1000) / (double)watch.ElapsedMilliseconds;
            ApiTrace.Message("Rate for component {0} is {1}", component.Id, rate);
            return rate;
        }

        #region Implemented Methods
        // For stopping the incoming stream from the current sensor(s).
        internal override async Task StopReadFrames()
        {
            // Order matters. The timer is disposed first, so no new RegularCheck is scheduled, and
            // then _Cts ends the consume loop in ReadFrames. The stopwatches are frozen before the
            // mode writes, so CalculateThroughputStats measures only the streaming period.
            if(RegularTimer!=null)
            {
                RegularTimer.Dispose();
            }
            // Ends the read loop in ReadFrames.
            _Cts?.Cancel();
            foreach (var errorStatetimer in ErrorStateTimer.Where(x=>x.Value!=null))
            {
                foreach (var timer in ErrorStateTimer )
                {
                    if(timer.Value!=null)
                    {
                        timer.Value.Dispose();
                    }
                }
            }
            // Times holds only sensors whose configuration was available at session start, and the
            // indexer relies on each Allocated sensor being among them.
            foreach (var comp in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                Times[comp.Key].Stop();
            }
            
            // Writes mode byte 0x00, the same value IdleComponentAsync uses. The write results are
            // ignored.
            foreach (var component in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                await WriteCharacteristicAsync(component.Value, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082",
                    new byte[] { 0x00 });
            }

            ApiTrace.Message("Stopped Reading Frames");
        }

        internal override void SetConfiguration(DataSourceConfig config)
        {
            //Remove components that didn't connect and read properly (primarily due to intermittent connectivity)
            RemoveEmptyComponents();
        }

        /// <summary>
        /// A component whose Properties report a null serial number is removed through
        /// RemovePhysicalComponent and disconnected; DisconnectComponentAsync also drops it from
        /// ComponentRegistry. The cast throws InvalidCastException for a registry entry that is not
        /// a SensorTrignoBt.
        /// </summary>
        private void RemoveEmptyComponents()
        {
            foreach (var component in ComponentRegistry.Values)
            {
                SensorTrignoBt comp = (SensorTrignoBt)component;
                if (comp.Properties.SerialNumber == null)
                {
                    RemovePhysicalComponent(comp);
                    DisconnectComponentAsync(comp);
                    ApiTrace.Message("Removing component " + comp.Id.ToString() + " due to missing serial number.");
                }
            }
        }

        internal override void ConfigureDatasource()
        {
        }

        /// <summary>
        /// Iterates Components, which is a fresh list, so disconnecting can remove registry entries
        /// without disturbing the loop. A negative DefaultMode disconnects the sensor and blocks
        /// until DisconnectComponentAsync returns; otherwise only Allocated sensors load their
        /// configuration.
        /// </summary>
        internal override void ConfigureComponents()
        {
            foreach (var component in Components)
            {
                if (component.DefaultMode < 0)
                {
                    DisconnectComponentAsync(component).Wait();
                }
                else
                {
                    Component comp = component;
                    if (comp.State == SelectionState.Allocated)
                    {
                        comp.LoadConfiguration();
                    }
                }
            }
        }

        internal override void UnconfigureComponents()
        {
        }

        /// <summary>
        /// Marking a sensor Allocated is all it takes to include it in the next ReadFrames. No
        /// device I/O happens here, and the result is true in both branches.
        /// </summary>
        internal override async Task<bool> EnableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Allocated)
            {
                return true;
            }

            component.State = SelectionState.Allocated;

            return true;
        }

        /// <summary>
        /// Returns false only for an Available component. In any other state, Invalid included, the
        /// component gets an empty value written to its data characteristic and becomes Available.
        /// </summary>
        internal override async Task<bool> DisableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Available)
                return false;

            await UnhookServiceCharacteristic(component, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de01-662d-4219-be0c-7b1b71c12082");

            component.State = SelectionState.Available;
            return true;
        }

        /// <summary>
        /// Attaches the per-sensor handler to the given characteristic's ValueUpdated event. Any
        /// failure is logged and swallowed, including a device missing from ConnectedDevices, for
        /// which FirstOrDefault returns null. ReadFrames therefore continues without data from that
        /// sensor.
        /// </summary>
        public async Task HookupServiceCharacteristic(Component component, String sn, String cn)
        {
            try
            {
                var service = await mAdapter.ConnectedDevices.FirstOrDefault(x => x.Id == component.Id).GetServiceAsync(Guid.Parse(sn));
                var chara = await service.GetCharacteristicAsync(Guid.Parse(cn));
                // One handler per sensor, so hooking up again for the next collection adds no second one.
                if (!mNotifyHandlers.ContainsKey(component.Id))
                {
                    mNotifyHandlers[component.Id] = (s, a) => mBridge.Add(Tuple.Create(component.Id, a.Characteristic.Value));
                }
                // Removing before adding keeps a single subscription when the same characteristic
                // object is hooked again. Removing a handler that is not attached does nothing.
                chara.ValueUpdated -= mNotifyHandlers[component.Id];
                chara.ValueUpdated += mNotifyHandlers[component.Id];
            }
            catch (Exception e)
            {
                ApiTrace.Message("Unable to hookup device characteristic. Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Resolves the service and characteristic, then writes an empty value through
        /// WriteCharacteristicAsync. The ValueUpdated handler stays attached, and updates are not
        /// stopped here. Failures are only logged.
        /// </summary>
        public async Task UnhookServiceCharacteristic(Component component, String sn, String cn)
        {
            try
            {
                var service = await mAdapter.ConnectedDevices.FirstOrDefault(x => x.Id == component.Id).GetServiceAsync(Guid.Parse(sn));

                var targetCharacteristic = await service.GetCharacteristicAsync(Guid.Parse(cn));

                await WriteCharacteristicAsync(component, sn, cn, new byte[0]);
            }
            catch (System.Exception )
            {
                ApiTrace.Message("Unable to unhook device characteristic.");
            }
        }

        /// <summary>
        /// Reads the first four bytes as a big-endian 32-bit integer. For example, bytes 00 00 01
        /// 02 give 258, and a first byte of 0x80 or more gives a negative int. An array shorter
        /// than four bytes throws IndexOutOfRangeException.
        /// </summary>
        public int ParseSequenceNumber(byte[] notifyData)
        {
            return ((notifyData[0] & 0xFF) << 24) | ((notifyData[1] & 0xFF) << 16) | ((notifyData[2] & 0xFF) << 8) | (notifyData[3] & 0xFF);
        }

        /// <summary>
        /// Returns the write result as text, or False when the characteristic cannot be written.
        /// Callers that need success compare the text with true, ignoring case. A device missing
        /// from ConnectedDevices throws NullReferenceException.
        /// </summary>
        public async Task<String> WriteCharacteristicAsync(Component component, string sn, string cn, byte[] values)
        {
            var service = await mAdapter.ConnectedDevices.FirstOrDefault(device => device.Id == component.Id).GetServiceAsync(Guid.Parse(sn));
            var targetCharacteristic = await service.GetCharacteristicAsync(Guid.Parse(cn));
            if (targetCharacteristic.CanWrite)
            {
                var result = await targetCharacteristic.WriteAsync(values);
                return result.ToString();
            }
            return false.ToString();
        }

        /// <summary>
        /// Has three outcomes. A null service disconnects the component and throws
        /// BTServiceReadFailedException. A characteristic that cannot be read returns null, which
        /// the string decoder and SequenceEqual callers turn into exceptions. Otherwise it returns
        /// the bytes read from the device.
        /// </summary>
        public async Task<byte[]> ReadCharacteristicAsync(Component component, string sn, string cn)
        {
            var device = mAdapter.ConnectedDevices.FirstOrDefault(x => x.Id == component.Id);
            var service = await device.GetServiceAsync(Guid.Parse(sn));
            if (service == null)
            {
                await DisconnectComponentAsync(component);
                throw new BTServiceReadFailedException("Sensor service " + sn + " could not be retrieved for sensor " + component.Id.ToString() + ". Disconnecting this sensor.");
            }
            var targetCharacteristic = await service.GetCharacteristicAsync(Guid.Parse(cn));
            if (!targetCharacteristic.CanRead)
                return null;
         
            return await targetCharacteristic.ReadAsync();
        }

        /// <summary>
        /// Writes an empty value first and blocks until that write finishes. It then starts or
        /// stops value updates, which controls whether ValueUpdated, and so the hooked handler,
        /// receives notifications.
        /// </summary>
        public async Task SetStreamNotification(Component component, String sn, String cn, bool enable)
        {
            var service = await mAdapter.ConnectedDevices.FirstOrDefault(x => x.Id == component.Id).GetServiceAsync(Guid.Parse(sn));

            var targetCharacteristic = await service.GetCharacteristicAsync(Guid.Parse(cn));
            //Clear any Notification
            WriteCharacteristicAsync(component, sn, cn, new byte[0]).Wait();
            if (enable)
                await targetCharacteristic.StartUpdatesAsync();
            else
                await targetCharacteristic.StopUpdatesAsync();
        }

        #endregion

        #region Unimplemented methods
        /// <summary>
        /// Stops any scan already running before starting a new one. Exceptions are logged, and
        /// true is returned either way. The components themselves are built later by
        /// AdapterOnScanTimeoutElapsed.
        /// </summary>
        internal override async Task<bool> ScanForComponents()
        {
            try
            {
                // attempt to stop scanning before we run a new scan.
                if (mAdapter.IsScanning)
                {
                    await mAdapter.StopScanningForDevicesAsync();
                }

                ApiTrace.Message("Scan starting . . .");
                await mAdapter.StartScanningForDevicesAsync();
                ApiTrace.Message("Scan finished . . .");
            }
            catch (Exception e)
            {
                ApiTrace.Message(e.Message);
            }
            return true;
        }

        internal override async Task<bool> StreamInformation()
        {
            return true;
        }

        internal override async Task<bool> StopStreamingInformation()
        {
            return true;
        }
        #endregion

        #region not necessary methods
        /// <summary>
        /// Iterates ComponentRegistry.Values while DisconnectComponentAsync removes entries. The
        /// final assignment leaves an empty registry regardless of how those calls went.
        /// </summary>
        internal override async Task Destroy()
        {
            // Dispose of each manually
            foreach (var component in ComponentRegistry.Values)
            {
                RemovePhysicalComponent(component);
                await DisconnectComponentAsync(component);
            }

            //Remove components that didn't connect and read properly (primarily due to intermittent connectivity)
            RemoveEmptyComponents();

            ComponentRegistry = new ConcurrentDictionary<Guid, Component>();
        }

        /// <summary>
        /// Writes mode byte 0xFE and asks the adapter to disconnect without awaiting either call,
        /// then removes the registry entry. It returns an already completed true, so awaiting
        /// callers do not wait for the device, and failures of the unawaited calls do not reach
        /// them.
        /// </summary>
        public Task<bool> DisconnectComponentAsync(Component component)
        {
            //This is a hack to make sensors disconnect if they accidentally still are connected at the top level
            //We should never have a sensor at the top level connected
            WriteCharacteristicAsync(component, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082",
                    new byte[] { 0xFE });
            var device = mAdapter.ConnectedDevices.FirstOrDefault(x => x.Id == component.Id);
            mAdapter.DisconnectDeviceAsync(device);
            Component comp;
            ComponentRegistry.TryRemove(component.Id, out comp);

            return Task.FromResult(true);
        }

        protected override Dictionary<string, string> LoadDeviceInfo()
        {
            throw new NotImplementedException();
        }
        #endregion

        #region Public Methods (mostly for manager functionality)

        /// <summary>
        /// Writes mode byte 0x03 and sets IsIdentifying only when the write text equals true.
        /// Unregistered or Invalid components return false. ReadFrames later idles any Available
        /// sensor still marked as identifying.
        /// </summary>
        public async Task<bool> IdentifyComponentAsync(Component component)
        {
            //Just to make sure that component is in our registry
            if (ComponentRegistry.ContainsKey(component.Id))
            {
                SelectionState state = component.State;
                if (state == SelectionState.Invalid)
                {
                    ApiTrace.Message("Not valid Component, operation declined");
                    return false;
                }

                SensorTrignoBt stb = component as SensorTrignoBt;
                bool retVal = string.Equals(await WriteCharacteristicAsync(component, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082", new byte[] { 0x03 }),
                    "true", StringComparison.CurrentCultureIgnoreCase);
                if (retVal)
                    stb.IsIdentifying = true;

                return retVal;
            }

            return false;
        }
        /// <summary>
        /// Mirrors IdentifyComponentAsync with mode byte 0x00, clearing IsIdentifying when the
        /// write succeeds.
        /// </summary>
        public async Task<bool> IdleComponentAsync(Component component)
        {
            //Just to make sure that component is in our registry
            if (ComponentRegistry.ContainsKey(component.Id))
            {
                SelectionState state = component.State;
                if (state == SelectionState.Invalid)
                {
                    ApiTrace.Message("Not valid Component, operation declined");
                    return false;
                }

                SensorTrignoBt stb = component as SensorTrignoBt;
                bool retVal = string.Equals(await WriteCharacteristicAsync(component, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de02-662d-4219-be0c-7b1b71c12082", new byte[] { 0x00 }),
                    "true", StringComparison.CurrentCultureIgnoreCase);
                if (retVal)
                    stb.IsIdentifying = false;

                return retVal;
            }

            return false;
        }

        /// <summary>
        /// Returns null for unregistered or Invalid components. The UUID uses upper-case 0C, which
        /// Guid.Parse treats the same as the GET_BATT_V entry.
        /// </summary>
        public async Task<float?> QueryBatteryComponentAsync(Component component)
        {
            //Just to make sure that component is in our registry
            if (ComponentRegistry.ContainsKey(component.Id))
            {
                SelectionState state = component.State;
                if (state == SelectionState.Invalid)
                {
                    ApiTrace.Message("Not valid Component, operation declined");
                    return null;
                }

                var result = await ReadCharacteristicAsync(component, "13e1de00-662d-4219-be0c-7b1b71c12082", "13e1de0C-662d-4219-be0c-7b1b71c12082");

                // The integer difference is cast to float before the division, so fractions
                // survive: 4200 gives 1.0, 3600 gives 0.5, 3000 gives 0, and any raw value below
                // 3000 gives a negative result.
                float vbatt = (float)(TrignoBTUtils.GetLittleEndianIntegerFrom2ByteArray(result, 0) - 3000) / 1200;
                
                return vbatt;
            }
            return null;
        }


        /// <summary>
        /// Adds a name substring that discovery accepts. Duplicates are allowed, and each one needs
        /// its own DisallowPeripheralDevice call.
        /// </summary>
        public void AllowPeripheralDevice(string name)
        {
            PeripheralDeviceNames.Add(name);
        }

        /// <summary>
        /// Removes one occurrence. Removing Trigno, the default entry, stops discovery from
        /// connecting Trigno devices unless another entry matches their names.
        /// </summary>
        public void DisallowPeripheralDevice(string name)
        {
            if (PeripheralDeviceNames.Contains(name))
            {
                PeripheralDeviceNames.Remove(name);
            }
        }
        #endregion
    }
}
