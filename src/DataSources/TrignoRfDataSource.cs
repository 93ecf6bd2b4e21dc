using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolmeLix.DataSources
{
    using Components;
    using Components.TrignoRf;
    using Components.TrignoRf.Legacy;
    using Configurations.DataSource;
    using Contracts;
    using EvrelixDevices;
    using Exceptions;
    using Frames;
    using LocalMemory.BaseMemory;
    using Utils;
    using Utils.Trigno;
    using Utils.Trigno.MemoryManager;
    using Utils.TrignoCentro;
    using Utils.TrignoConfiguration;

    /// <summary>
    /// RF source over one or more USB base stations or Lite bases (TrignoCentroDataSource adds the
    /// Centro). Each base is one BaseComms; a sensor sits on slot (flat index % 32) of base
    /// (flat index / 32).
    /// </summary>
    internal class TrignoRfDataSource : DataSource, ITrignoRfManager
    {
        internal enum RunMode
        {
            RunSingleBase,
            RunDualBase,
            Information,
            ScanOnly,
            MonitorSingle,
            MonitorDual,
            SensorAssignment
        }

        /// <summary>
        /// The slots that the current pairing session has touched.
        /// </summary>
        internal class SlotManager
        {
            internal List<int> SlotsInvolvedWithCurrentPairingSession = new List<int>();
        }

        internal static Guid RfDiagnosticGuid = new Guid("99999999-9999-9999-9999-999999999999");
        /// <summary>
        /// Index of each allocated sensor of the current run into TRIGGERED_SENSORS.
        /// </summary>
        internal static Dictionary<Guid, int> SENSOR_INDEX_BY_GUID = new Dictionary<Guid, int>();
        internal static bool[] TRIGGERED_SENSORS = new bool[0];

        internal static bool ALL_SENSORS_TRIGGERED(bool state)
        {
            return TRIGGERED_SENSORS.All(x => x == state);
        }

        /// <summary>
        /// Channel numbers (MHz above 2400) of each frequency set.
        /// </summary>
        private static readonly Dictionary<FREQUENCY_SETS, byte[]> FrequencySets = new Dictionary<FREQUENCY_SETS, byte[]>
        {
            { FREQUENCY_SETS.A, new byte[] { 2, 15, 52, 74 } },
            { FREQUENCY_SETS.B, new byte[] { 2, 14, 20, 42 } },
            { FREQUENCY_SETS.C, new byte[] { 47, 56, 69, 74 } },
            { FREQUENCY_SETS.D, new byte[] { 2, 8, 62, 74 } }
        };

        internal BaseComms[] mTrignoComms;
        internal int BaseCount;
        internal int TorrentCount;
        internal int LiteCount;
        internal int DeviceCount;

        internal BlockingCollection<FwFrame> mOutputQueue;
        internal bool mRun;
        internal bool mStartPause;
        internal EventWaitHandle baseStartSync = new EventWaitHandle(false, EventResetMode.ManualReset);
        internal EXCLUSIVE_STATE DatasourceState;
        internal SlotManager mHwManager = new SlotManager();

        internal int _slotAllocationTime = 5000;
        internal int mPostPairScanTime = 5;
        internal int mInformationScanTime = 10;
        internal bool PostPairMonitor;

        internal int[] m_NaturalFlatArray;
        internal Dictionary<int, int> m_internalSensorNumberVerification = new Dictionary<int, int>();
        internal bool m_RepairSensorsFlag;

        internal bool m_waitingForCompletionTask;
        internal TaskCompletionSource<bool> mRunCompletionState;

        private readonly Dictionary<Guid, RfFrameBuilder> mRawFrames = new Dictionary<Guid, RfFrameBuilder>();
        private readonly IBaseMemoryLocalStorage mBaseMemoryLocalStorage;
        private Task[] mInformationReaders = new Task[0];
        private int mIdentifyingBase;

        /// <summary>
        /// The get and set command of each of the four DAC channel configuration groups.
        /// </summary>
        private static readonly PACKET_TYPE[,] DacGroups =
        {
            { PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A, PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A },
            { PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B, PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B },
            { PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C, PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C },
            { PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D, PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D }
        };

        public TrignoRfDataSource(BaseComms[] bs, string pipelineId, IBaseMemoryLocalStorage baseMemoryLocalStorage)
            : base("Trigno RF", pipelineId)
        {
            DSType = SourceType.TRIGNO_RF;
            mTrignoComms = bs;
            mBaseMemoryLocalStorage = baseMemoryLocalStorage;
            BaseCount = bs.Count(b => b.IsType(TRIGNO_TYPE.BASESTATION));
            TorrentCount = bs.Count(b => b.IsType(TRIGNO_TYPE.CENTRO));
            LiteCount = bs.Count(b => b.IsType(TRIGNO_TYPE.LITE));
            DeviceCount = bs.Length;
            m_NaturalFlatArray = new int[32 * Math.Max(1, bs.Length)];
            Info = new List<Dictionary<string, string>>();

            LoadDeviceInfo();

            // The memory model of each base must exist before the stored system state is asserted
            // on it. Flash memory follows the base memory setting.
            DeviceMemoryEnable = baseMemoryLocalStorage.IsMemoryEnabled;
            foreach (BaseComms b in mTrignoComms)
            {
                mDeviceMemory.InitialRead(b, DSType);
            }
            if (DeviceCount > 0)
            {
                mBaseMemoryLocalStorage.LoadSystemStateFromStorage(this);
            }
        }

        /// <summary>
        /// Reads hardware name, firmware (checked against LatestFirmware.Base on USB bases) and the
        /// ID of each USB or Lite base. The ID is the 24-bit serial less 0xF0F0F0.
        /// </summary>
        protected override Dictionary<string, string> LoadDeviceInfo()
        {
            try
            {
                for (int i = 0; i < mTrignoComms.Length; i++)
                {
                    var currentDeviceInfo = new Dictionary<string, string>();
                    currentDeviceInfo.Add("Hardware Name", mTrignoComms[i].HardwareDeviceName);

                    bool lite = mTrignoComms[i].IsType(TRIGNO_TYPE.LITE);
                    byte[] fw = new byte[lite ? 2 : 10];
                    if (mTrignoComms[i].SendCommandWithReply(PACKET_TYPE.GET_FIRMWARE_VERSION, 0, fw, out int _) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire base firmware versions.");
                    }
                    string version = string.Join(" | ", Enumerable.Range(0, fw.Length / 2).Select(j => string.Format("{0:x2}-{1:x2}", fw[2 * j], fw[2 * j + 1])));
                    if (!lite && !IgnoreFirmwareRequirements && !LatestFirmware.CheckFirmware(LatestFirmware.Base, version))
                    {
                        throw new BaseFirmwareOutOfDateException("Base " + mTrignoComms[i].HardwareDeviceName + " has out of date firmware!");
                    }
                    currentDeviceInfo.Add("Firmware Version", version);

                    string serialLabel = lite ? "Lite" : "Base";
                    byte[] serial = new byte[3];
                    if (mTrignoComms[i].SendCommandWithReply(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER, 0, serial, out int _) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire base serial address.");
                        currentDeviceInfo.Add($"{serialLabel} ID", "");
                    }
                    else
                    {
                        uint serialNumber = (uint)serial[0] << 16 | (uint)serial[1] << 8 | serial[2];
                        mTrignoComms[i].SetMasterSerialID(serialNumber);
                        currentDeviceInfo.Add($"{serialLabel} ID", (serialNumber - 15790320).ToString());
                    }
                    Info.Add(currentDeviceInfo);
                }
            }
            catch (BaseFirmwareOutOfDateException)
            {
                throw;
            }
            catch
            {
                throw new BaseDetectionFailedException("Failed to find a base. Check the USB and base power connections.");
            }
            return Info.Count > 0 ? Info.First() : new Dictionary<string, string>();
        }

        #region Properties
        public bool IgnoreFirmwareRequirements { get; set; }

        public int SlotAllocationTime
        {
            get { return _slotAllocationTime; }
            set { _slotAllocationTime = value; }
        }

        public bool WriteFlashMemoryOnConfig { get; set; }

        public bool PairingNumberOverwrite { get; set; }

        public bool PerformDynamicSlotAllocation { get; set; }

        public bool DeviceMemoryEnable
        {
            get { return !mDeviceMemory.MEMORY_OFF; }
            set { mDeviceMemory.mMemoryOp = value ? MEMORY_OPERATIONS.Hybrid : MEMORY_OPERATIONS.Off; }
        }

        /// <summary>
        /// Seconds a scan listens for sensors.
        /// </summary>
        public int InformationScanTime
        {
            get { return mInformationScanTime; }
            set { mInformationScanTime = value; }
        }

        public int PostPairScanTime
        {
            get { return mPostPairScanTime; }
            set { mPostPairScanTime = value; }
        }

        public List<SensorTrignoRf> Components
        {
            get { return ComponentRegistry.Values.Cast<SensorTrignoRf>().ToList(); }
        }

        /// <summary>
        /// The free slots a pairing can take, as flat indexes (base * 32 + slot), lowest first.
        /// </summary>
        public List<int> AllocationBandwidthOptions
        {
            get
            {
                return Enumerable.Range(0, mTrignoComms.Length * 32)
                    .Where(i => mTrignoComms[i / 32].IsTypeValidSlot(i % 32) && !Components.Any(x => x.DeviceIdx == i / 32 && x.Slots.Contains(i % 32)))
                    .ToList();
            }
        }

        public int[] UnallocatedSensorSIDs
        {
            get { return Components.Where(x => x.State != SelectionState.Allocated).Select(x => x.Properties.Sid).ToArray(); }
        }
        #endregion

        #region Data Source
        internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, CancellationTokenSource cts)
        {
            SENSOR_INDEX_BY_GUID = new Dictionary<Guid, int>();
            foreach (var comp in Components.Where(x => x.State == SelectionState.Allocated))
            {
                SENSOR_INDEX_BY_GUID.Add(comp.Id, SENSOR_INDEX_BY_GUID.Count);
            }
            TRIGGERED_SENSORS = new bool[SENSOR_INDEX_BY_GUID.Count];
            m_waitingForCompletionTask = true;
            mRunCompletionState = new TaskCompletionSource<bool>();
            // The sensors of the run stay quarantined in the base memory until it ends cleanly, so
            // that the next session sees an unsafe exit.
            foreach (BaseComms b in mTrignoComms)
                mDeviceMemory.UpdateDeviceMemory(b, Components.Where(x => x.State == SelectionState.Allocated).ToList());
            Task[] readers = Enumerable.Range(0, mTrignoComms.Length)
                .Select(index => Task.Run(() => ReadTrignoFrames(outputQueue, outOfDateSensors, RunMode.RunSingleBase, index).Wait()))
                .ToArray();
            Task.WaitAll(readers);
            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
            }
            if (DeviceMemoryEnable)
            {
                foreach (BaseComms b in mTrignoComms)
                    mDeviceMemory.ResetQuarantineFlags(b);
            }
            mRunCompletionState.SetResult(true);
            m_waitingForCompletionTask = false;
        }

        /// <summary>
        /// Runs one base in the given mode until mRun is cleared (a scan ends by itself after
        /// AdaptiveScanTime seconds). USB and Lite bases send one WIRELESS_SENSOR_DATA packet per
        /// slot and frame: frame number (2), 0, slot, then 60 bytes of samples, or of sensor
        /// information outside the streaming modes.
        /// </summary>
        internal virtual async Task ReadTrignoFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, RunMode mode, int baseOffset)
        {
            BaseComms comm = mTrignoComms[baseOffset];
            mOutputQueue = outputQueue;
            bool streaming = mode == RunMode.RunSingleBase || mode == RunMode.RunDualBase;
            TrignoTrigger triggerFlags = new TrignoTrigger();
            if (streaming)
            {
                triggerFlags = (DsConfig as TrignoDsConfig).Trigger;
                triggerFlags.PrepForRun();
                if (triggerFlags.Status.startTrig || triggerFlags.Status.stopTrig)
                {
                    TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE = triggerFlags.Status.startTrig;
                    TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE = triggerFlags.Status.stopTrig;
                    TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = triggerFlags.Status.startTrig;
                    TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = !triggerFlags.Status.startTrig;
                }
                // These bases have no wired analog input to wait for.
                triggerFlags.Status.startFlagAnalog = true;
                triggerFlags.Status.stopFlagAnalog = true;
            }

            if (!comm.Open())
            {
                ApiTrace.Message("Could not open a connection to base unit " + baseOffset.ToString());
                mRun = false;
                return;
            }
            mRun = true;
            bool success;
            if (triggerFlags.Status.stopTrig)
                success = comm.Start();
            else if (triggerFlags.Status.startTrig)
                success = comm.StartWithStartTrigger();
            else
                success = comm.StartWithNoTriggers();
            if (!success)
            {
                ApiTrace.Message("Could not start base " + baseOffset.ToString());
                mRun = false;
                comm.Flush();
                comm.Close();
                return;
            }
            DatasourceState = EXCLUSIVE_STATE.STREAMING;
            if (mode == RunMode.ScanOnly)
            {
                AdaptiveScanTime = PostPairMonitor ? mPostPairScanTime : mInformationScanTime;
            }
            Stopwatch scanTimer = Stopwatch.StartNew();
            byte[] buf = new byte[256];
            while (mRun)
            {
                if (mode == RunMode.ScanOnly && scanTimer.ElapsedMilliseconds > AdaptiveScanTime * 1000)
                {
                    mRun = false;
                }
                comm.ReadFrame(out PACKET_TYPE type, out int payloadSize, buf, true);
                switch (type)
                {
                    case PACKET_TYPE.BATTERY:
                        ProcessFrameTypeBattery(baseOffset, buf);
                        break;
                    case PACKET_TYPE.START_TRIGGER_INFO:
                        TriggerStart(buf.Take(4).ToArray());
                        break;
                    case PACKET_TYPE.STOP_TRIGGER_INFO:
                        TriggerStop(buf.Take(4).ToArray());
                        break;
                    case PACKET_TYPE.WIRELESS_SENSOR_DATA:
                        byte[] packet = buf.Take(64).ToArray();
                        if (streaming)
                            ProcessFrame(baseOffset, false, packet, packet[3]);
                        else
                            ProcessSensorInformation(comm, baseOffset, packet, scanTimer);
                        break;
                }
            }
            comm.Stop();
            comm.Flush();
            comm.Close();
            DatasourceState = EXCLUSIVE_STATE.NONE;
        }

        /// <summary>
        /// A sensor-information frame: sid [4..6], name [7..8], type [9], battery [10..11],
        /// self-test [12], power-on count [13..15], power-on time [16..19], IMU self-test
        /// [20..25], firmware [26..27], activations [28..30], charge time [31..33]. An unknown
        /// sensor is created and registered.
        /// </summary>
        private void ProcessSensorInformation(BaseComms comm, int baseOffset, byte[] packet, Stopwatch scanTimer)
        {
            int slot = packet[3];
            int sid = (packet[4] << 16) + (packet[5] << 8) + packet[6];
            int ind = (baseOffset * 32) + slot;
            CheckFlatArray(sid);
            if (m_NaturalFlatArray[ind] != 0 && m_NaturalFlatArray[ind] != sid)
            {
                m_RepairSensorsFlag = true;
            }
            m_NaturalFlatArray[ind] = sid;

            SensorTrignoRf sensor = Components.FirstOrDefault(x => x.Properties.Sid == sid);
            if (sensor == null)
            {
                // A sensor found late in the scan gives the others two more seconds.
                if (scanTimer.ElapsedMilliseconds > ((AdaptiveScanTime - 2) * 1000))
                {
                    AdaptiveScanTime += 2;
                }
                sensor = CreateComponent(comm, packet[9], sid, string.Format("{0}-{1}", packet[7], packet[8]), ind, -1);
            }
            sensor.Properties.mBatteryVoltage = CalculateBatteryVoltage((ushort)((packet[10] << 8) + packet[11]));
            sensor.Properties.mBatteryPercent = CalculateBatteryPercent(sensor.Properties.mBatteryVoltage);
            sensor.Properties.mSelfTestPassed = (packet[12] & 0x06) == 0;
            sensor.Properties.mPowerOnCount = (packet[13] << 16) + (packet[14] << 8) + packet[15];
            sensor.Properties.mPowerOnTimeSeconds = (packet[16] << 24) + (packet[17] << 16) + (packet[18] << 8) + packet[19];
            sensor.Properties.mImuSelfTest = packet.Skip(20).Take(6).ToArray();
            sensor.Properties.mFw = string.Format("{0:x2}-{1:x2}", packet[26], packet[27]);
            sensor.Properties.mActivationCount = (packet[28] << 16) + (packet[29] << 8) + packet[30];
            sensor.Properties.mCumulativeChargeTime = ((packet[31] << 16) + (packet[32] << 8) + packet[33]) * 256;
            if (!ComponentRegistry.ContainsKey(sensor.Id))
            {
                AddPhysicalComponent(sensor);
            }
        }

        internal override async Task StopReadFrames()
        {
            mRun = false;
            if (m_waitingForCompletionTask)
            {
                await mRunCompletionState.Task;
            }
            foreach (var item in mRawFrames)
            {
                item.Value.Init();
            }
            mBaseMemoryLocalStorage.SaveSystemStateToStorage(this);
        }

        /// <summary>
        /// Puts the sensors into data mode with each allocated sensor's sample mode and digital
        /// outputs.
        /// </summary>
        internal override void ConfigureDatasource()
        {
            for (int i = 0; i < mTrignoComms.Length; i++)
            {
                if (!SetDataGathering(i, false))
                {
                    ApiTrace.Message("Could not configure base " + i.ToString());
                }
            }
        }

        /// <summary>
        /// Sends the base configuration: information or data mode, transmit power and LED
        /// brightness from the TrignoDsConfig, and per slot the power, digital outputs and mode
        /// register of the sensor on it (every known sensor in information mode, else the
        /// allocated ones).
        /// </summary>
        private bool SetDataGathering(int baseIndex, bool informationMode)
        {
            var config = DsConfig as TrignoDsConfig ?? new TrignoDsConfig();
            bool[] power = new bool[32];
            bool[] do0 = new bool[32];
            bool[] do1 = new bool[32];
            bool[] do2 = new bool[32];
            int[] modes = new int[32];
            foreach (var sensor in Components.Where(x => x.DeviceIdx == baseIndex && (informationMode || x.State == SelectionState.Allocated)))
            {
                foreach (int slot in sensor.Slots.Where(x => x >= 0 && x < 32))
                {
                    power[slot] = true;
                    do0[slot] = sensor.Configuration.DigitalOutput0;
                    do1[slot] = sensor.Configuration.DigitalOutput1;
                    do2[slot] = sensor.Configuration.DigitalOutput2;
                    modes[slot] = sensor.Configuration.SampleMode;
                }
            }
            return TrignoUtils.SetDataGatheringConfiguration(false, true, false, informationMode,
                config.ReducedBaseTransmitPower, config.ReducedSensorTransmitPower,
                power, do0, do1, do2, modes, ref mTrignoComms[baseIndex], config.LEDBrightness);
        }

        /// <summary>
        /// One frame builder per allocated slotted sensor, with 60 bytes per slot.
        /// </summary>
        internal override void ConfigureComponents()
        {
            mRawFrames.Clear();
            foreach (var sensor in Components.Where(x => x.State == SelectionState.Allocated && x.Slots.All(slot => slot >= 0)))
            {
                mRawFrames.Add(sensor.Id, new RfFrameBuilder(sensor.Slots.Length, sensor.Slots.Length * 60, sensor.Id));
            }
            if (WriteFlashMemoryOnConfig)
            {
                foreach (BaseComms b in mTrignoComms)
                    mDeviceMemory.UpdateDeviceMemory(b);
            }
        }

        internal override void UnconfigureComponents()
        {
            mRawFrames.Clear();
        }

        /// <summary>
        /// Switches the sensors to information mode and listens on each base for
        /// InformationScanTime seconds (longer when sensors keep appearing).
        /// </summary>
        internal override async Task<bool> ScanForComponents()
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            await Task.Run(() =>
            {
                for (int i = 0; i < mTrignoComms.Length; i++)
                {
                    SetDataGathering(i, true);
                    ReadTrignoFrames(null, null, RunMode.ScanOnly, i).Wait();
                }
            });
            foreach (BaseComms b in mTrignoComms)
            {
                if (mDeviceMemory.MarkedForUpdate)
                    mDeviceMemory.UpdateDeviceMemory(b);
            }
            ProcessComponentEvent(ComponentEvent.ScanComplete, null, OutOfDateSensors(), mDeviceMemory.mUnsafeExitDetected, m_RepairSensorsFlag);
            return true;
        }

        internal override async Task<bool> StreamInformation()
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            mInformationReaders = Enumerable.Range(0, mTrignoComms.Length).Select(i => Task.Run(() =>
            {
                SetDataGathering(i, true);
                ReadTrignoFrames(null, null, RunMode.Information, i).Wait();
            })).ToArray();
            return true;
        }

        internal override async Task<bool> StopStreamingInformation()
        {
            mRun = false;
            await Task.WhenAll(mInformationReaders);
            return true;
        }

        internal override async Task<bool> EnableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, component was found in an invalid state.");
                return false;
            }
            component.State = SelectionState.Allocated;
            return true;
        }

        internal override async Task<bool> DisableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, cannot disable an invalid component");
                return false;
            }
            component.State = SelectionState.Available;
            return true;
        }

        internal override async Task Destroy()
        {
            ComponentRegistry.Clear();
        }
        #endregion

        #region Frames
        internal Guid CreateSensorGUID(int sid, int type)
        {
            // The same GUID layout as the Link source: the sid as 8 bytes, then the type.
            byte[] guidBytes = new byte[16];
            BitConverter.GetBytes((ulong)sid).CopyTo(guidBytes, 0);
            BitConverter.GetBytes(type).CopyTo(guidBytes, 8);
            return new Guid(guidBytes);
        }

        /// <summary>
        /// Builds the sensor class of the reported type on slot flatIndex % 32 of base
        /// flatIndex / 32, and records it in the base memory. The caller registers it.
        /// </summary>
        internal SensorTrignoRf CreateComponent(BaseComms comm, byte sensorType, int sid, string name, int flatIndex, int pairNumber)
        {
            Guid id = CreateSensorGUID(sid, sensorType);
            SensorTrignoRf sensor;
            switch ((TrignoRFLegacy.LegacySensorType)sensorType)
            {
                case TrignoRFLegacy.LegacySensorType.Standard: sensor = new SensorStandardLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.Mini: sensor = new SensorMiniLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.Lead: sensor = new SensorSnapLeadLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.IMU: sensor = new SensorImLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.ForceFSR: sensor = new SensorFSRLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.EKG: sensor = new SensorEKGLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.LoadCell: sensor = new SensorLoadCellLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.Goniometer: sensor = new SensorGoniometerLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.Spring: sensor = new SensorSpringContactLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.Input: sensor = new SensorAnalogInputLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.DirectionRelative: sensor = new SensorDRLegacy(id, name); break;
                case TrignoRFLegacy.LegacySensorType.Trigger: sensor = new SensorTriggerLegacy(id, name); break;
                default: sensor = new SensorTrignoRfGen2(id, name, sensorType); break;
            }
            sensor.DeviceIdx = flatIndex / 32;
            sensor.Slots = new[] { flatIndex % 32 };
            sensor.PairNumber = pairNumber < 0 ? RememberedPairNumber(comm, sid) : pairNumber;
            sensor.Properties.mSid = sid;
            sensor.Properties.mType = sensorType;
            sensor.State = SelectionState.Available;
            mDeviceMemory.NewSensor(sensor, comm);
            return sensor;
        }

        /// <summary>
        /// The pair number the base memory holds for the sensor, or -1 (a sticker byte of 0xFF is
        /// erased flash or no number).
        /// </summary>
        private int RememberedPairNumber(BaseComms comm, int sid)
        {
            if (!mDeviceMemory.PairingOrderMemory.TryGetValue(comm.GetHashCode(), out var memory) || !memory.TryGetValue(sid, out var entry))
            {
                return -1;
            }
            int sticker = ((TrignoSensorMemoryEntry)entry).StickerNumber;
            return sticker == 0xFF ? -1 : sticker;
        }

        /// <summary>
        /// Clears the sid from every flat index, so that it is stored only where it is seen now.
        /// </summary>
        internal void CheckFlatArray(int sid)
        {
            for (int i = 0; i < m_NaturalFlatArray.Length; i++)
            {
                if (m_NaturalFlatArray[i] == sid)
                    m_NaturalFlatArray[i] = 0;
            }
        }

        /// <summary>
        /// Adds one slot packet (frame number [0..1], slot [3], data from [4]) to the frame of the
        /// allocated sensor on that slot, and queues the frame once all its slots are in. With a
        /// start trigger, frames before the trigger frame are held back.
        /// </summary>
        internal void ProcessFrame(int baseOffset, bool dropped, byte[] packet, int slot)
        {
            SensorTrignoRf sensor = Components.FirstOrDefault(x => x.State == SelectionState.Allocated && x.DeviceIdx == baseOffset && x.Slots.Contains(slot));
            if (sensor == null || !mRawFrames.ContainsKey(sensor.Id))
            {
                return;
            }
            if (dropped)
            {
                sensor.Properties.mDroppedFrames++;
            }
            TrignoTrigger triggers = (DsConfig as TrignoDsConfig).Trigger;
            uint fn = (uint)((packet[0] << 8) + packet[1]);
            uint alignedFrame = fn;
            ushort numUnalignedFrames = 0;
            if (!TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_RF, sensor.Id, (int)fn, 0, ref alignedFrame, ref numUnalignedFrames, sensor.SensorDelay))
            {
                return;
            }
            if (triggers.StartTrig && !triggers.Status.startFlag)
            {
                if (!triggers.Status.startTrigReceived || fn < triggers.Status.startFrame)
                {
                    return;
                }
                triggers.Status.startFlag = true;
                if (triggers.Status.startFlagAnalog)
                {
                    triggers.Status.startFrame = 0;
                }
            }
            if (triggers.StopTrig && triggers.Status.stopTrigReceived && !triggers.Status.stopFlag && fn >= triggers.Status.stopFrame)
            {
                triggers.Status.stopFlag = true;
                if (triggers.Status.stopFlagAnalog)
                {
                    triggers.Status.stopFrame = alignedFrame;
                }
            }

            RfFrameBuilder builder = mRawFrames[sensor.Id];
            if (builder.NeedsInit)
            {
                builder.Init(triggers.Status.startTime, triggers.Status.startFrame, triggers.Status.stopTime, triggers.Status.stopFrame, alignedFrame);
            }
            if (builder.AddFrameData(packet, Array.IndexOf(sensor.Slots, slot), dropped))
            {
                mOutputQueue.Add(builder.GetTrignoFrame(SourceType.TRIGNO_RF));
            }
        }

        /// <summary>
        /// A battery packet: slot, then the 16-bit battery count of the sensor on it.
        /// </summary>
        internal void ProcessFrameTypeBattery(int baseOffset, byte[] buf)
        {
            SensorTrignoRf sensor = Components.FirstOrDefault(x => x.DeviceIdx == baseOffset && x.Slots.Contains(buf[0]));
            if (sensor != null)
            {
                sensor.Properties.mBatteryVoltage = CalculateBatteryVoltage((ushort)((buf[1] << 8) + buf[2]));
                sensor.Properties.mBatteryPercent = CalculateBatteryPercent(sensor.Properties.mBatteryVoltage);
            }
        }

        /// <summary>
        /// The count is in millivolts.
        /// </summary>
        internal float CalculateBatteryVoltage(ushort count)
        {
            return count / 1000.0f;
        }

        /// <summary>
        /// Linear from 3.3 V (empty) to 4.2 V (full).
        /// </summary>
        internal float CalculateBatteryPercent(float voltage)
        {
            return Math.Max(0.0f, Math.Min(100.0f, (voltage - 3.3f) / (4.2f - 3.3f) * 100.0f));
        }

        /// <summary>
        /// The trigger time: frame number [0..1] and the microseconds into that frame [2..3].
        /// </summary>
        internal void TriggerStart(byte[] sysTimer)
        {
            TrignoTrigger triggers = (DsConfig as TrignoDsConfig).Trigger;
            ushort fn = (ushort)((sysTimer[0] << 8) + sysTimer[1]);
            ushort time = (ushort)((sysTimer[2] << 8) + sysTimer[3]);
            triggers.Status.startTrigReceived = true;
            triggers.Status.startFrame = fn;
            triggers.Status.startTime = time;
            TimeAlignmentUtility.Instance.RegisterStartTrigger(fn, time);
        }

        internal void TriggerStop(byte[] sysTimer)
        {
            TrignoTrigger triggers = (DsConfig as TrignoDsConfig).Trigger;
            ushort fn = (ushort)((sysTimer[0] << 8) + sysTimer[1]);
            ushort time = (ushort)((sysTimer[2] << 8) + sysTimer[3]);
            triggers.Status.stopTrigReceived = true;
            triggers.Status.stopFrame = fn;
            triggers.Status.stopTime = time;
            TimeAlignmentUtility.Instance.RegisterStopTrigger(fn, time);
        }

        internal TrignoProperties GetSensorProperties(Guid id)
        {
            return (ComponentRegistry[id] as SensorTrignoRf).Properties;
        }
        #endregion

        #region Base settings
        /// <summary>
        /// Sends a command with its payload and returns the reply payload, or null when the base
        /// does not acknowledge it.
        /// </summary>
        private byte[] SendCommand(int baseIndex, PACKET_TYPE type, byte[] payload, int replyLength)
        {
            BaseComms comm = mTrignoComms[baseIndex];
            if (comm.IsType(TRIGNO_TYPE.CENTRO))
            {
                byte[] data = payload;
                return comm.SendCommandWithReplyCentro(type, ref data, replyLength, out int _) == ERROR_CODE.SUCCESS ? data : null;
            }
            byte[] buf = new byte[Math.Max(payload.Length, replyLength)];
            Array.Copy(payload, buf, payload.Length);
            return comm.SendCommandWithReply(type, (uint)payload.Length, buf, out int _) == ERROR_CODE.SUCCESS ? buf : null;
        }

        public bool ChangeFrequencySet(int baseIndex, FREQUENCY_SETS freqSet)
        {
            if (!FrequencySets.ContainsKey(freqSet))
            {
                return false;
            }
            return SendCommand(baseIndex, PACKET_TYPE.ASSIGN_FREQUENCY_SET, FrequencySets[freqSet], 4) != null;
        }

        public bool GetFrequencySet(int baseIndex, out FREQUENCY_SETS freqSets)
        {
            byte[] channels = SendCommand(baseIndex, PACKET_TYPE.GET_CURRENT_FREQUENCY_SET, new byte[0], 4);
            freqSets = FREQUENCY_SETS.UNKNOWN;
            foreach (var set in FrequencySets)
            {
                if (channels != null && set.Value.SequenceEqual(channels.Take(4)))
                    freqSets = set.Key;
            }
            return freqSets != FREQUENCY_SETS.UNKNOWN;
        }

        /// <summary>
        /// The four channels of the current frequency set in MHz.
        /// </summary>
        internal void GetBaseFrequencies(int baseIndex, out int custom1, out int custom2, out int ble1, out int ble2)
        {
            byte[] channels = SendCommand(baseIndex, PACKET_TYPE.GET_CURRENT_FREQUENCY_SET, new byte[0], 4);
            if (channels == null)
            {
                ApiTrace.Message("Could not acquire the base frequencies.");
                channels = new byte[4];
            }
            custom1 = 2400 + channels[0];
            custom2 = 2400 + channels[1];
            ble1 = 2400 + channels[2];
            ble2 = 2400 + channels[3];
        }

        /// <summary>
        /// Double time (the doubled timing of video sync mode) is on while a base drives its
        /// video sync output.
        /// </summary>
        public bool DoubleTimeActive()
        {
            for (int i = 0; i < mTrignoComms.Length; i++)
            {
                if (GetVideoSyncOutputControl(i, out VIDEO_SYNC_FREQUENCY frequency) && frequency != VIDEO_SYNC_FREQUENCY.DISABLED)
                    return true;
            }
            return false;
        }

        public override bool EraseMemory(int baseIndex = 0)
        {
            return mTrignoComms[baseIndex].EraseFlash() == BaseComms.SEND_COMMAND_RESULT.READY;
        }

        public bool TurnOffAllSensors(int baseIndex = 0)
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            return SendCommand(baseIndex, PACKET_TYPE.TURN_OFF_ALL_SENSORS, new byte[0], 0) != null;
        }

        public void ChangeComponentName(int sid, string name)
        {
            foreach (var sensor in Components.Where(x => x.Properties.Sid == sid))
            {
                sensor.FriendlyName = name;
            }
        }

        public void ChangeChannelName(int sid, Guid chanId, string name)
        {
            foreach (var channel in Components.Where(x => x.Properties.Sid == sid).SelectMany(x => x.Chans).Where(x => x.Id == chanId))
            {
                channel.Name = name;
            }
        }

        /// <summary>
        /// The base of the sensor identifies it (by slot) until StopSensorIdentification, and is
        /// held in the IDENTIFY state meanwhile.
        /// </summary>
        public bool SensorIdentification(int sid)
        {
            SensorTrignoRf sensor = Components.FirstOrDefault(x => x.Properties.Sid == sid && x.Slots[0] >= 0);
            if (sensor == null)
            {
                return false;
            }
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            if (SendCommand(sensor.DeviceIdx, PACKET_TYPE.SENSOR_IDENTIFICATION, new[] { (byte)sensor.Slots[0] }, 1) == null)
            {
                return false;
            }
            mIdentifyingBase = sensor.DeviceIdx;
            DatasourceState = EXCLUSIVE_STATE.IDENTIFY;
            return true;
        }

        public void StopSensorIdentification()
        {
            if (DatasourceState != EXCLUSIVE_STATE.IDENTIFY)
            {
                return;
            }
            SendCommand(mIdentifyingBase, PACKET_TYPE.STOP_SENSOR_IDENTIFICATION, new byte[0], 1);
            DatasourceState = EXCLUSIVE_STATE.NONE;
        }

        /// <summary>
        /// The 32 DAC output channels of a USB base, 8 per group of 40 bytes, 5 bytes each in the
        /// order of DAC_CHANNEL_CONFIGURATION_CONTROL: slot, sample offset, signed, skip, sample size.
        /// </summary>
        public bool GetDacChannelConfigurationControl(int baseIndex, out DAC_CHANNEL_CONFIGURATION_CONTROL[] channelConfiguraitons)
        {
            channelConfiguraitons = new DAC_CHANNEL_CONFIGURATION_CONTROL[32];
            for (int group = 0; group < 4; group++)
            {
                byte[] data = SendCommand(baseIndex, DacGroups[group, 0], new byte[0], 40);
                if (data == null)
                {
                    return false;
                }
                for (int i = 0; i < 8; i++)
                {
                    channelConfiguraitons[group * 8 + i] = new DAC_CHANNEL_CONFIGURATION_CONTROL
                    {
                        slot = data[5 * i],
                        offset = data[5 * i + 1],
                        signedSamples = data[5 * i + 2] != 0,
                        sampleSkip = data[5 * i + 3] != 0,
                        sampleSize = data[5 * i + 4]
                    };
                }
            }
            return true;
        }

        /// <summary>
        /// Puts the first channel of each allocated sensor on the DAC output channel of its slot,
        /// on every USB base whose firmware has analog output.
        /// </summary>
        public bool SetDacChannelConfigurationControl()
        {
            bool success = true;
            for (int b = 0; b < mTrignoComms.Length; b++)
            {
                if (!mTrignoComms[b].IsType(TRIGNO_TYPE.BASESTATION))
                {
                    continue;
                }
                if (!LatestFirmware.CheckAnalogOutCompatible(Info[b]["Firmware Version"]))
                {
                    success = false;
                    continue;
                }
                byte[] dac = new byte[160];
                foreach (var sensor in Components.Where(x => x.State == SelectionState.Allocated && x.DeviceIdx == b && x.Slots[0] >= 0 && x.TrignoChannels.Count > 0))
                {
                    int slot = sensor.Slots[0];
                    dac[5 * slot] = (byte)slot;
                    dac[5 * slot + 2] = 1;
                    dac[5 * slot + 4] = (byte)sensor.TrignoChannels[0].SampleSize;
                }
                for (int group = 0; group < 4; group++)
                {
                    success &= SendCommand(b, DacGroups[group, 1], dac.Skip(40 * group).Take(40).ToArray(), 0) != null;
                }
            }
            return success;
        }

        public bool GetVideoSyncOutputControl(int baseIndex, out VIDEO_SYNC_FREQUENCY currentFrequency)
        {
            byte[] data = SendCommand(baseIndex, PACKET_TYPE.GET_VIDEO_SYNC_OUTPUT, new byte[0], 1);
            currentFrequency = data == null ? VIDEO_SYNC_FREQUENCY.ERROR : (VIDEO_SYNC_FREQUENCY)data[0];
            return data != null;
        }

        public bool SetVideoSyncOutputControl(int baseIndex, VIDEO_SYNC_FREQUENCY currentFrequency)
        {
            return SendCommand(baseIndex, PACKET_TYPE.SET_VIDEO_SYNC_OUTPUT, new[] { (byte)currentFrequency }, 0) != null;
        }

        /// <summary>
        /// The sensors whose firmware is older than LatestFirmware for their type, by sid, with
        /// their firmware and the latest; none when firmware requirements are ignored.
        /// </summary>
        internal Dictionary<string, (string, string)> OutOfDateSensors()
        {
            var outOfDate = new Dictionary<string, (string, string)>();
            foreach (var sensor in Components.Where(x => x.Properties.Type < 237 && !string.IsNullOrEmpty(x.Properties.Fw)))
            {
                string latest = LatestSensorFirmware(sensor.Properties.Type);
                if (!IgnoreFirmwareRequirements && !LatestFirmware.CheckFirmware(latest, sensor.Properties.Fw))
                {
                    outOfDate[sensor.Properties.Sid.ToString()] = (sensor.Properties.Fw, latest);
                }
            }
            return outOfDate;
        }

        /// <summary>
        /// Throws SensorFirmwareOutOfDateException for a sensor whose known firmware is older than
        /// LatestFirmware for its type, unless firmware requirements are ignored.
        /// </summary>
        internal void CheckSensorFirmware(SensorTrignoRf sensor)
        {
            string latest = LatestSensorFirmware(sensor.Properties.Type);
            if (!IgnoreFirmwareRequirements && !string.IsNullOrEmpty(sensor.Properties.Fw) && !LatestFirmware.CheckFirmware(latest, sensor.Properties.Fw))
            {
                throw new SensorFirmwareOutOfDateException("Sensor " + sensor.Properties.Sid.ToString() + " has out of date firmware " + sensor.Properties.Fw + " (latest " + latest + ")!");
            }
        }

        private static string LatestSensorFirmware(int sensorType)
        {
            if (sensorType >= 14)
            {
                return LatestFirmware.Avanti;
            }
            return sensorType == (int)TrignoRFLegacy.LegacySensorType.IMU ? LatestFirmware.LegacyIM : LatestFirmware.Legacy;
        }

        /// <summary>
        /// Wired analog inputs, event markers and firmware updates are Centro features; the
        /// Centro source supplies these.
        /// </summary>
        public bool SetWiredAnalogInputConfiguration(int baseIndex, WiredAnalogInputSettings settings)
        {
            return false;
        }

        public bool GetWiredAnalogInputConfigurations(int baseIndex, out WiredAnalogInputSettings settings)
        {
            settings = null;
            return false;
        }

        public int TestFirmwareUpdate(int baseIndex, string fileName, string fileContents)
        {
            return 1;
        }

        public bool SetEventMarkerConfiguration(int baseIndex, EventMarkerSettings settings)
        {
            return false;
        }

        public bool GetEventMarkerConfigurations(int baseIndex, out EventMarkerSettings settings)
        {
            settings = null;
            return false;
        }
        #endregion

        #region Pairing
        private static readonly PACKET_TYPE[] GetAssignmentGroups =
        {
            PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_0_7, PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_8_15,
            PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_16_23, PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_24_31
        };
        private static readonly PACKET_TYPE[] SetAssignmentGroups =
        {
            PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_0_7, PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_8_15,
            PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_16_23, PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_24_31
        };
        private CancellationTokenSource mPairing;

        /// <summary>
        /// Pairs the sensor waiting in pairing mode to a slot: slot pairNumber - 1 (flat index)
        /// when a number is given and PerformDynamicSlotAllocation is off, else the first free
        /// slot. A slot held by another sensor is taken over only with PairingNumberOverwrite.
        /// The new sensor is registered (ComponentAdded) and remembered in the base memory; with
        /// RequestToScanManually its base is then scanned for PostPairScanTime seconds. Cancelling
        /// the token, or CancelledPairingCleanup, aborts the pairing.
        /// </summary>
        public async Task<bool> AddTrignoComponent(CancellationToken cancellationToken, int pairNumber = -1, bool RequestToScanManually = false)
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            int flat = pairNumber > 0 && !PerformDynamicSlotAllocation ? pairNumber - 1 : AllocationBandwidthOptions.DefaultIfEmpty(-1).First();
            if (flat < 0 || flat >= mTrignoComms.Length * 32 || !mTrignoComms[flat / 32].IsTypeValidSlot(flat % 32))
            {
                return false;
            }
            int baseIndex = flat / 32;
            SensorTrignoRf previous = Components.FirstOrDefault(x => x.DeviceIdx == baseIndex && x.Slots.Contains(flat % 32));
            if (previous != null && !PairingNumberOverwrite)
            {
                return false;
            }

            mHwManager.SlotsInvolvedWithCurrentPairingSession.Add(flat);
            mPairing = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            string fw = "";
            int sid = -1;
            int type = 0;
            bool paired = await Task.Run(() => TrignoUtils.PairSensor(flat % 32, out fw, out sid, out type, ref mTrignoComms[baseIndex], mPairing.Token));
            mPairing = null;
            if (!paired)
            {
                CancelledPairingCleanup();
                return false;
            }

            // The base has given the slot to the new sensor, and a re-paired sensor has left its
            // old slot.
            foreach (var replaced in Components.Where(x => x == previous || x.Properties.Sid == sid))
            {
                RemovePhysicalComponent(replaced);
            }
            CheckFlatArray(sid);
            m_NaturalFlatArray[flat] = sid;
            SensorTrignoRf sensor = CreateComponent(mTrignoComms[baseIndex], (byte)type, sid, sid.ToString(), flat, pairNumber);
            sensor.Properties.mFw = fw;
            AddPhysicalComponent(sensor);
            if (mDeviceMemory.MarkedForUpdate)
            {
                mDeviceMemory.UpdateDeviceMemory(mTrignoComms[baseIndex]);
            }
            mHwManager.SlotsInvolvedWithCurrentPairingSession.Clear();
            CheckSensorFirmware(sensor);

            if (RequestToScanManually)
            {
                PostPairMonitor = true;
                SetDataGathering(baseIndex, true);
                await Task.Run(() => ReadTrignoFrames(null, null, RunMode.ScanOnly, baseIndex).Wait());
                PostPairMonitor = false;
            }
            return true;
        }

        /// <summary>
        /// Frees the sensor's slots on its base (SID 0 in the sensor number assignments) and
        /// removes it (ComponentRemoved).
        /// </summary>
        public bool RemoveTrignoComponent(SensorTrignoRf sensor)
        {
            byte[] table = ComponentRegistry.ContainsKey(sensor.Id) ? ReadAssignments(sensor.DeviceIdx) : null;
            if (table == null)
            {
                return false;
            }
            foreach (int slot in sensor.Slots.Where(x => x >= 0 && x < 32))
            {
                Array.Clear(table, 3 * slot, 3);
                m_NaturalFlatArray[sensor.DeviceIdx * 32 + slot] = 0;
            }
            return WriteAssignments(sensor.DeviceIdx, table) && RemovePhysicalComponent(sensor);
        }

        public int SupportedNumberOfSlots()
        {
            return mTrignoComms.Sum(b => Enumerable.Range(0, 32).Count(b.IsTypeValidSlot));
        }

        /// <summary>
        /// The SID the base assigns to each slot (flat index base * 32 + slot; 0 = free), or null
        /// when a base does not answer.
        /// </summary>
        public int[] GetAssignmentPacket()
        {
            int[] sids = new int[mTrignoComms.Length * 32];
            for (int i = 0; i < mTrignoComms.Length; i++)
            {
                byte[] table = ReadAssignments(i);
                if (table == null)
                {
                    return null;
                }
                for (int slot = 0; slot < 32; slot++)
                {
                    sids[i * 32 + slot] = (table[3 * slot] << 16) + (table[3 * slot + 1] << 8) + table[3 * slot + 2];
                }
            }
            return sids;
        }

        /// <summary>
        /// The 96-byte assignment table: three bytes of SID per slot, most significant first. USB
        /// and Lite bases hand it over in four groups of eight slots.
        /// </summary>
        private byte[] ReadAssignments(int baseIndex)
        {
            if (mTrignoComms[baseIndex].IsType(TRIGNO_TYPE.CENTRO))
            {
                return SendCommand(baseIndex, PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS, new byte[0], 96);
            }
            var groups = GetAssignmentGroups.Select(type => SendCommand(baseIndex, type, new byte[0], 24)).ToArray();
            return groups.Contains(null) ? null : groups.SelectMany(g => g.Take(24)).ToArray();
        }

        /// <summary>
        /// A Centro then hands the assignments to the sensors with its wireless beacons for
        /// SlotAllocationTime ms; each sensor heard must report the slot the table gives it.
        /// </summary>
        private bool WriteAssignments(int baseIndex, byte[] table)
        {
            if (mTrignoComms[baseIndex].IsType(TRIGNO_TYPE.CENTRO))
            {
                if (SendCommand(baseIndex, PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS, table.Take(96).ToArray(), 1) == null)
                {
                    return false;
                }
                m_internalSensorNumberVerification.Clear();
                ReadTrignoFrames(null, null, RunMode.SensorAssignment, baseIndex).Wait();
                return m_internalSensorNumberVerification.All(x => (table[3 * x.Value] << 16) + (table[3 * x.Value + 1] << 8) + table[3 * x.Value + 2] == x.Key);
            }
            return Enumerable.Range(0, 4).All(g => SendCommand(baseIndex, SetAssignmentGroups[g], table.Skip(24 * g).Take(24).ToArray(), 24) != null);
        }

        /// <summary>
        /// A pairing in progress stops waiting and aborts itself; otherwise every base gets
        /// PAIR_SENSOR_ABORT. The slots stay as they were.
        /// </summary>
        public override bool CancelledPairingCleanup()
        {
            if (mPairing != null)
            {
                mPairing.Cancel();
                return true;
            }
            mHwManager.SlotsInvolvedWithCurrentPairingSession.Clear();
            return Enumerable.Range(0, mTrignoComms.Length).All(i => SendCommand(i, PACKET_TYPE.PAIR_SENSOR_ABORT, new byte[0], 1) != null);
        }
        #endregion
    }
}
