/*
 * Drives one or more Trigno Link radio units over BaseComms connections. At construction it reads
 * each unit's identity. It scans each unit for ANT or BLE sensors and registers them as
 * components, and while streaming it decodes each unit's packets into per-sensor frames on a
 * shared output queue. mLinkComms, mLinkModes, mANTdevices and mBLEdevices are all indexed by link
 * number, and each sensor carries that number as DeviceIdx. ScanForComponents and ReadFrames run
 * one ReadLinkFrames loop per link in parallel, and these loops share mRun, DatasourceState and
 * the IncompletePackets cache. Streaming needs the per-sensor frame builders that
 * ConfigureComponents creates, so configuration has to come first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Contracts;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.Trigno.MemoryManager;
using SolmeLix.Utils.TrignoLink;
using SolmeLix.Utils.TrignoConfiguration;
using static SolmeLix.Components.TrignoLink.SensorTrignoLinkANT;
using static SolmeLix.Components.TrignoLink.SensorTrignoLinkBT;
using static SolmeLix.Utils.TrignoLink.LinkUtils;
using static SolmeLix.Utils.Trigno.BaseComms;
using static SolmeLix.Utils.Trigno.PACKET_TYPE;
using static SolmeLix.Utils.Trigno.RfFrameBuilder;
using static SolmeLix.Utils.TimeAlignmentUtility;

namespace SolmeLix.DataSources
{
    internal class TrignoLinkDataSource : DataSource, ITrignoLinkManager
    {
        /// <summary>
        /// Chooses what ReadLinkFrames starts on a unit before its read loop and how it stops the
        /// unit afterwards: a BLE scan, an ANT scan, or data streaming.
        /// </summary>
        public enum RunMode
        {
            ScanBT,
            ScanANT,
            StreamData
        }

        private bool _ignoreFirmwareRequirements;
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
        /// Queue that ProcessFrame adds finished frames to. Every ReadLinkFrames call overwrites
        /// it, and the scan calls set it to null.
        /// </summary>
        BlockingCollection<FwFrame> mOutputQueue;

        private bool _allowUnsynchronizedData;
        /// <summary>
        /// Passed to every SetTrignoLinkConfiguration call. The constructor configures the units
        /// before a caller can set this, so a new value reaches a unit only at its next
        /// configuration write, such as the one a scan makes.
        /// </summary>
        internal bool AllowUnsynchronizedData
        {
            get
            {
                return _allowUnsynchronizedData;
            }

            set
            {
                _allowUnsynchronizedData = value;
            }
        }

        // Indicates the state of the system without the need to check individual collection counts.
        internal EXCLUSIVE_STATE DatasourceState;
        /// <summary>
        /// One frame builder per sensor Guid, built in ConfigureComponents. AddData and GetData
        /// index it directly, so data for a sensor without an entry throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, RfFrameBuilder> mRawFrames;
        /// <summary>
        /// Bytes carried from one BLE packet to the next, keyed by sensor Guid. Item1 holds the
        /// bytes. Item2 is the fixed frame size for Avanti sensors and the bytes still needed for
        /// insole sensors, where 0 marks a held length prefix.
        /// </summary>
        private Dictionary<Guid, (byte[], int)> IncompletePackets = new Dictionary<Guid, (byte[], int)>();
        /// <summary>
        /// Current transmission mode of each link. It selects which sensor classes CreateComponent
        /// builds and how many slots SupportedNumberOfSlots allows.
        /// </summary>
        private LINK_TRANSMISSION_MODE[] mLinkModes;
        /// <summary>
        /// Per-link ANT device types passed to LinkANTScan as the scan filter.
        /// </summary>
        private ANT_DEVICE_TYPE[][] mANTdevices;
        /// <summary>
        /// Per-link BLE device types passed to LinkBTScan as the scan filter.
        /// </summary>
        private BT_DEVICE_TYPE[][] mBLEdevices;
        private BaseComms[] mLinkComms;
        public int LinkCount;
        /// <summary>
        /// Shared by all link readers. Setting it to false from StopReadFrames, from a scan
        /// timeout, or from one link's read error ends every reader's loop after its current frame.
        /// </summary>
        private bool mRun;
        /// <summary>
        /// MAC addresses that a BLE scan registers but never selects. The public getter hands out
        /// this same list, so callers can add to it directly.
        /// </summary>
        private List<ulong> mBLE_BlacklistedSensors = new List<ulong>();
        bool mTrignoDoubleTime;

        public List<SensorTrignoLink> Components
        {
            get
            {
                return ComponentRegistry.Values.Cast<SensorTrignoLink>().ToList();
            }
        }

        public List<ulong> BLE_BlacklistedSensors
        {
            get
            {
                return mBLE_BlacklistedSensors;
            }
        }

        /// <summary>
        /// Guids of BLE sensors reported as unexpectedly disconnected. An entry is removed again as
        /// soon as data from that sensor arrives.
        /// </summary>
        public List<Guid> DroppedBLESensors;

        /// <summary>
        /// Builds the per-link arrays before LoadDeviceInfo, because LoadDeviceInfo writes default
        /// modes into them. It then lets the stored device memory override those defaults.
        /// </summary>
        public TrignoLinkDataSource(BaseComms[] bs, string pipelineId) : base("Trigno Link", pipelineId)
        {
            
            DSType = SourceType.TRIGNO_LINK;

            mLinkComms = bs;
            LinkCount = mLinkComms.Length;

            mLinkModes = new LINK_TRANSMISSION_MODE[mLinkComms.Length];
            mANTdevices = new ANT_DEVICE_TYPE[mLinkComms.Length][];
            mBLEdevices = new BT_DEVICE_TYPE[mLinkComms.Length][];

            DroppedBLESensors = new List<Guid>();
            // Empty device lists keep every link's entry non-null for scans and for GetANTDevices
            // and GetBTDevices until real filters are loaded or set.
            for ( int i = 0; i < mLinkComms.Length; i++)
            {
                mANTdevices[i] = new ANT_DEVICE_TYPE[0];
                mBLEdevices[i] = new BT_DEVICE_TYPE[0];
            }

            // Must exist before LoadDeviceInfo, which appends one dictionary per link.
            Info = new List<Dictionary<string, string>>();

            // Talks to every unit and throws BaseDetectionFailedException if any step fails, so
            // construction fails if any unit is unreachable.
            LoadDeviceInfo();

            mRawFrames = new Dictionary<Guid, RfFrameBuilder>();

            mDeviceMemory.mMemoryOp = MEMORY_OPERATIONS.Hybrid;
            for( int i = 0; i < mLinkComms.Length; i++)
            {
                mDeviceMemory.InitialRead(mLinkComms[i], DSType);

                LINK_TRANSMISSION_MODE mode = LINK_TRANSMISSION_MODE.ANT;
                // A mode and device lists are taken from memory only when GetLinkMode reports
                // success. Otherwise the defaults written by LoadDeviceInfo stay in place.
                if (mDeviceMemory.GetLinkMode(mLinkComms[i], ref mode, ref mANTdevices[i], ref mBLEdevices[i]))
                {
                    mLinkModes[i] = mode;
                }
            }

            foreach( var item in Info)
            {
                foreach(var pair in item)
                {
                    ApiTrace.Message(pair.Key + ": " + pair.Value);
                }
            }
        }

        /// <summary>
        /// Sets default modes, configures, opens, flushes and closes each unit, then records its
        /// hardware name, firmware version and board ID in Info. It returns the first link's
        /// dictionary.
        /// </summary>
        protected override Dictionary<string, string> LoadDeviceInfo()
        {
            try
            {

                for (int i = 0; i < mLinkComms.Length; i++)
                {
                    // Defaults: link 0 is ANT, and every other link is high-rate BLE filtered to
                    // the VO2_MASK and INSOLE_SENSOR_UNUSED types.
                    if (i < 1)
                        mLinkModes[i] = LINK_TRANSMISSION_MODE.ANT;
                    else 
                    {
                        mLinkModes[i] = LINK_TRANSMISSION_MODE.BLE_High_Data_Rate;
                        mBLEdevices[i] = new BT_DEVICE_TYPE[] { BT_DEVICE_TYPE.VO2_MASK, BT_DEVICE_TYPE.INSOLE_SENSOR_UNUSED };
                    }

                    LinkUtils.SetTrignoLinkConfiguration(mLinkModes[i], AllowUnsynchronizedData, ref mLinkComms[i]);

                    mLinkComms[i].Open();
                    mLinkComms[i].Flush();
                    mLinkComms[i].Close();

                    var infoDict = new Dictionary<string, string>();

                    infoDict.Add("Hardware Name", mLinkComms[i].HardwareDeviceName);

                    // If the command fails, buf stays zero and the version reads "00-00 | 00-00 |
                    // 00-00".
                    byte[] buf = new byte[6];
                    if (mLinkComms[i].SendCommandWithReply(GET_FIRMWARE_VERSION, 0, buf, out int _, false, false, false) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire base firmware versions.");
                    }

                    StringWriter sw = new StringWriter();

                    // Each byte's decimal text is reparsed as hex, so it prints as its decimal
                    // digits. For example, 23 becomes "23", parses to 0x23 and prints "23", and 5
                    // prints "05". A value of 100 or more does not parse as a byte, and the
                    // general catch below turns that into BaseDetectionFailedException.
                    for (int j = 0; j < buf.Length; j += 2)
                    {
                        byte[] b =
                        {
                            byte.Parse(buf[j].ToString(), NumberStyles.HexNumber),
                            byte.Parse(buf[j + 1].ToString(), NumberStyles.HexNumber)
                        };
                        sw.Write(BitConverter.ToString(b));
                        if (j + 2 < buf.Length)
                            sw.Write(" | ");
                    }

                    infoDict.Add("Firmware Version", sw.ToString());

                    byte[] i2cBuf = new byte[10];

                    if (mLinkComms[i].SendCommandWithReply(READ_AVANTI_BOARD_ID, 0, i2cBuf, out int _, false, false, false) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire link serial address.");
                        infoDict.Add("Link ID", "");
                    }
                    else {
                        // The first three reply bytes form a 24-bit big-endian ID. For example,
                        // 0x01, 0x02, 0x03 gives 66051.
                        uint i2cId = ((uint)i2cBuf[0] << 16) | ((uint)i2cBuf[1] << 8) | (uint)i2cBuf[2];
                        infoDict.Add("Link ID", i2cId.ToString());
                    }
                    Info.Add(infoDict);
                }
            }
            catch (BaseFirmwareOutOfDateException ex)
            {
                // Lets a firmware exception reach the caller unchanged instead of being folded
                // into the generic detection failure below.
                throw ex;
            }
            catch
            {
                throw new BaseDetectionFailedException("Failed to find a base. Check the USB and base power connections.");
            }

            // Info holds one entry per link, so this returns link 0's details.
            return Info.First();
        }

        /// <summary>
        /// First writes every component's memory settings and each link's mode to device memory. It
        /// then rebuilds the frame builders and drops any sensor that will not stream. A BLE sensor
        /// still in use gets its BLE command sent.
        /// </summary>
        internal override void ConfigureComponents()
        {
            for (int j = 0; j < mLinkComms.Length; j++)
            { 
                foreach (var sensor in Components)
                {
                    if (sensor.Configuration == null)
                    {
                        throw new ComponentException("Error: No/Incorrect configuration applied to Trigno Link sensor.");
                    }

                    // Device memory is keyed by the connection object's hash code, the same key
                    // CreateComponent uses, and only the low 24 bits of a sensor's Sid index an
                    // entry.
                    var id = mLinkComms[j].GetHashCode();
                    var sid = sensor.Sid & 0xffffff;

                    if (!mDeviceMemory.MEMORY_OFF && mDeviceMemory.PairingOrderMemory[id].ContainsKey(sid))
                    {
                        (mDeviceMemory.PairingOrderMemory[id][sid] as LinkSensorMemoryEntry).Update((sensor is SensorTrignoLinkBT), (byte)sensor.Type, sensor.Properties.MemoryLock, sensor.LinkMode);
                    }
                }
                // Runs after the component loop so the link-level write includes every entry
                // updated above.
                mDeviceMemory.UpdateLinkMode(mLinkComms[j], mLinkModes[j], mANTdevices[j], mBLEdevices[j]);
                mDeviceMemory.UpdateDeviceMemory(mLinkComms[j]);
            }

            // Clearing first lets Add below succeed for sensors that already had a builder.
            mRawFrames.Clear();

            // Components returns a new list on each call, so RemoveLinkComponent can remove
            // sensors while this loop runs. RemoveLinkComponent throws if the source is scanning
            // or streaming.
            foreach (var sensor in Components)
            {
                mRawFrames.Add(sensor.Id, new RfFrameBuilder(1, 0, sensor.Id));

                if (sensor is SensorTrignoLinkBT)
                {
                    // An unselected BLE sensor is deselected on the unit and removed. ANT sensors
                    // below are removed in any state other than Allocated.
                    if (sensor.State == SelectionState.Available)
                    {
                        RemoveLinkComponent(sensor);
                    }

                    else
                    {
                        LinkUtils.SendBLECommand(ref mLinkComms[sensor.DeviceIdx], sensor as SensorTrignoLinkBT);
                    }
                }
                
                else
                {
                    if(sensor.State != SelectionState.Allocated)
                        RemoveLinkComponent(sensor);
                }
                
            }
        }

        internal override void UnconfigureComponents()
        {
            foreach (var sensor in Components)
            {
                mRawFrames.Remove(sensor.Id);
            }
        }

        internal override void ConfigureDatasource()
        {
            
        }

        internal void SetDoubleTime(bool DoubleTimeIsActive)
        {
            mTrignoDoubleTime = DoubleTimeIsActive;
        }

        /// <summary>
        /// Empties the component registry on a worker thread. The units themselves are not
        /// contacted.
        /// </summary>
        internal override async Task Destroy()
        {
            await Task.Run(() =>
            {
                foreach(KeyValuePair<Guid, Components.Component> kvpair in ComponentRegistry)
                {
                    ComponentRegistry.TryRemove(kvpair.Key, out var item);
                }

            });
        }

        /// <summary>
        /// Only changes the component's state; no command goes to the unit. It returns true when
        /// the component ends up Available and false for Invalid or any other state.
        /// </summary>
        internal override async Task<bool> DisableSelectedComponent(Components.Component component)
        {
            if (component.State == SelectionState.Allocated)
            {
                component.State = SelectionState.Available;
                return true;
            }

            else if (component.State == SelectionState.Available)
            {
                ApiTrace.Message("Error, component is already deselected");
                return true;
            }

            else if(component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, cannot disable an invalid component");
            }

            return false;
        }

        /// <summary>
        /// Selects an Available sensor on its own link. It returns true once the sensor is
        /// Allocated, returns false for Invalid, and throws for any other state.
        /// </summary>
        internal override async Task<bool> EnableSelectedComponent(Components.Component component)
        {
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, component was found in an invalid state.");
                return false;
            }

            
            // Not allocated
            if (component.State == SelectionState.Available)
            {
                // Starts at 1 so the loop runs at least once. SelectSensor is repeated for as long
                // as it returns 1, 0 means success, and any other value fails without changing the
                // state.
                int err = 1;
                while(err == 1)
                {
                    err = LinkUtils.SelectSensor(component as SensorTrignoLink, ref mLinkComms[component.DeviceIdx]);
                }
                if (err != 0)
                {
                    return false;
                }
                component.State = SelectionState.Allocated;
                return true;
            }

            else if (component.State == SelectionState.Allocated)
            {
                ApiTrace.Message("Error, component is already selected");
                return true;
            }
            
            else
            {
                throw new ComponentException("Error, could not select component.");
            }
        }

        /// <summary>
        /// Runs one streaming reader per link and blocks until all of them end. It then cancels the
        /// token so whatever watches it stops too.
        /// </summary>
        internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, CancellationTokenSource cts)
        {
            List<Task> readers = new List<Task>();

            // The loop bodies run concurrently, so the shared readers list is only touched under a
            // lock. Each body returns as soon as its task starts.
            Parallel.For(0, LinkCount, index =>
            {
                ApiTrace.Message("Starting Link reader " + index);
                Task reader = Task.Run(() =>
                {
                    ReadLinkFrames(outputQueue, RunMode.StreamData, index).Wait();
                });
                lock (readers)
                {
                    readers.Add(reader);
                }
                ApiTrace.Message("Finished Link reader " + index);
            });

            Task.WaitAll(readers.ToArray());

            // Readers end on their own, after StopReadFrames, on a read error or on a failed
            // start. Cancelling here signals that streaming has finished.
            if (!cts.IsCancellationRequested)
            { 
                cts.Cancel();
            }
        }

        /// <summary>
        /// Opens the link, starts a scan or a stream on it, and then decodes frames until mRun is
        /// cleared or a read fails. Scans register components, and streaming feeds per-sensor
        /// frames to the output queue.
        /// </summary>
        internal async Task ReadLinkFrames(BlockingCollection<FwFrame> outputQueue, RunMode mode, int linkIndex)
        {
            BaseComms bs = mLinkComms[linkIndex];

            if (bs.IsOpen == false)
            {
                if (!bs.Open())
                {
                    ApiTrace.Message("Could not open a connection to Trigno Link unit " + linkIndex);
                    mRun = false;
                    return;
                }
            }

            // Scans write the link's configuration to the unit, while streaming only reads it
            // back, so the setup made during scanning and configuration is kept.
            if (mode != RunMode.StreamData)
            {
                LinkUtils.SetTrignoLinkConfiguration(mLinkModes[linkIndex], AllowUnsynchronizedData, ref bs);
            }
            else
            {
                LinkUtils.GetConfiguration(mLinkModes[linkIndex], ref bs);
            }

            mOutputQueue = outputQueue;
            Stopwatch sw = new Stopwatch();
            bool res = false;

            // A 257-byte buffer; every offset below indexes into it.
            byte[] rdata = new byte[257];

            mRun = true;

            switch (mode)
            {
                case RunMode.ScanBT:
                    res = bs.LinkBTScan(mBLEdevices[linkIndex], 0);
                    break;
                case RunMode.ScanANT:
                    res = bs.LinkANTScan(mANTdevices[linkIndex], 0);
                    break;
                case RunMode.StreamData:
                    res = bs.StartWithNoTriggers();
                    break;
            }

            sw = Stopwatch.StartNew();

            // A failed start clears the shared mRun, so readers on other links also leave their
            // loops.
            if (res == false)
            {
                ApiTrace.Message("Could not start Trigno Link unit " + linkIndex);
                mRun = false;

                bs.Flush();
                bs.Close();
                return;
            }

            // The cache is shared with the other links' readers: only this link's sensors are cleared.
            lock (IncompletePackets)
            {
                foreach (var id in Components.Where(x => x.DeviceIdx == linkIndex).Select(x => x.Id))
                    IncompletePackets.Remove(id);
            }

            // Set by each link's reader; the first reader to finish resets it to NONE even if
            // others are still running.
            DatasourceState = EXCLUSIVE_STATE.STREAMING;

            while (mRun == true)
            {
                // Scans end by time. AdaptiveScanTime is in seconds, and a BLE discovery can
                // extend it below.
                if (mode != RunMode.StreamData)
                {
                    if (sw.ElapsedMilliseconds > AdaptiveScanTime * 1000)
                    {
                        sw.Reset();
                        mRun = false;
                    }
                }
                // Any nonzero result stops and closes this unit and clears mRun for all links. It
                // returns before the stop switch after the loop.
                if (bs.ReadFrame(out PACKET_TYPE type, out int dataLength, rdata, false, true) != 0)
                {
                    ApiTrace.Message("Error reading frame, data collection stopping for Trigno Link unit " + linkIndex);

                    bs.Stop();
                    bs.Close();
                    mRun = false;

                    return;
                }

                // Filled by AlignFrame for each packet and then passed on to ProcessFrame.
                uint frameNumber = 0;
                ushort frameOffset = 0;

                // The readers of several links share the packet cache and the time alignment.
                lock (IncompletePackets)
                switch (type)
                {
                    // Layout: bytes 0-1 are a 16-bit big-endian sensor ID, byte 2 the type, and
                    // byte 3 the signal strength.
                    case PACKET_TYPE.FOUND_ANT_SENSOR_RESPONSE:

                        uint sid = (uint)((rdata[0] << 8) + (rdata[1]));
                        // A reported type of 17 is registered as 11. The ANT data branch maps it
                        // the same way, so the Guids match.
                        if (rdata[2] == 17)
                        {
                            CreateComponent(linkIndex, sid, 11, rdata[3]);
                        }
                        else {
                            CreateComponent(linkIndex, sid, rdata[2], rdata[3]);
                        }
                        break;

                    // Layout: bytes 0-5 are the MAC address (big-endian), byte 6 the type, byte 7
                    // the RSSI, and bytes 8-10 a 24-bit sticker number.
                    case PACKET_TYPE.FOUND_BLE_SENSOR_RESPONSE:

                        ulong macAddress;
                        macAddress = ((ulong)rdata[0] << 40) + ((ulong)rdata[1] << 32) + ((ulong)rdata[2] << 24) + ((ulong)rdata[3] << 16) + ((ulong)rdata[4] << 8) + rdata[5];
                        SensorTrignoLinkBT sensor = (SensorTrignoLinkBT)Components.FirstOrDefault(x => x is SensorTrignoLinkBT && ((SensorTrignoLinkBT)x).MACAddress == macAddress);
                        // A sensor already registered only gets its RSSI refreshed, so repeat
                        // advertisements do not create duplicates.
                        if (sensor != null)
                        {
                            sensor.RSSI = rdata[7];
                        }
                        else
                        {
                            int stickerNumber = ((rdata[8] << 16) + (rdata[9] << 8) + rdata[10]);

                            SensorTrignoLink comp = CreateComponent(linkIndex, macAddress, rdata[6], rdata[7], stickerNumber);

                            // Selects the new sensor only while this link's Allocated count is
                            // below its slot limit and the MAC is not blacklisted. Otherwise the
                            // sensor is removed from the registry again.
                            if (Components.Where(x => x.State == SelectionState.Allocated && x.DeviceIdx == linkIndex).Count() < SupportedNumberOfSlots(linkIndex) && !mBLE_BlacklistedSensors.Contains(macAddress))
                            {
                                // Pauses the stopwatch and the scan while selecting, then adds 5 s
                                // to the scan time. Stop does not reset the stopwatch, so Start
                                // resumes the count. For example, time 10 becomes 15; with 12 s
                                // elapsed, 3 s remain and the scan restarts.
                                sw.Stop();
                                bs.StopLinkScan(true);
                                EnableSelectedComponent(comp);
                                AdaptiveScanTime += 5;

                                if (AdaptiveScanTime - ((int)(sw.ElapsedMilliseconds / 1000)) > 0)
                                {
                                    bs.LinkBTScan(mBLEdevices[linkIndex], 0);
                                    sw.Start();
                                }
                            }
                            else
                            {
                                ApiTrace.Message(String.Format("Attempted to add a sensor that would have exceeded the current available bandwidth. Ignoring the connection of Sensor: {0}", comp.Id));
                                RemovePhysicalComponent(comp);
                            }
                        }
                        break;

                    // Same MAC layout as the discovery packet. The Lost event is raised even when
                    // no registered sensor matches, and then disconnectSensor is null.
                    case PACKET_TYPE.UNEXPECTED_BLE_SENSOR_DISCONNECT:
                        macAddress = ((ulong)rdata[0] << 40) + ((ulong)rdata[1] << 32) + ((ulong)rdata[2] << 24) + ((ulong)rdata[3] << 16) + ((ulong)rdata[4] << 8) + rdata[5];
                        var disconnectSensor = GetBTSensorByMACaddress(macAddress);
                        ProcessComponentEvent(ComponentEvent.Lost, disconnectSensor);
                        if (disconnectSensor != null)
                            DroppedBLESensors.Add(disconnectSensor.Id);
                        break;

                    // Layout: bytes 0-1 are m, bytes 2-3 are s, bytes 4-5 the sensor ID, byte 6
                    // the type, and the payload starts at byte 7, hence the length minus 7.
                    case PACKET_TYPE.ANT_SENSOR_DATA:
                        int m = rdata[0] << 8;
                        m += rdata[1];
                        ushort s = (ushort)(rdata[2] << 8);
                        s += rdata[3];
                        sid = (uint)(rdata[4] << 8);
                        sid += rdata[5];
                        Guid sensorGuid = CreateSensorGUID(sid, rdata[6] == 17 ? 11 : (int)rdata[6]);

                        // The payload is handed to ProcessFrame only when AlignFrame returns true.
                        // The sensor must be registered, because its SensorDelay is read.
                        if (AlignFrame(SourceType.TRIGNO_LINK, sensorGuid, m, s, ref frameNumber, ref frameOffset, Components.Where(x => x.Id == sensorGuid).FirstOrDefault().SensorDelay))
                        {
                            ProcessFrame(linkIndex, sensorGuid, frameNumber, frameOffset, rdata.Skip(7).ToArray(), dataLength -7);
                        }
                        break;

                    // Layout: bytes 0-1 are m, bytes 2-3 are s, bytes 4-9 the MAC, byte 10 the
                    // type, and the payload starts at byte 11.
                    case PACKET_TYPE.BLE_SENSOR_DATA:

                        m = rdata[0] << 8;
                        m += rdata[1];
                        s = (ushort)(rdata[2] << 8);
                        s += rdata[3];
                        macAddress = ((ulong)rdata[4] << 40) +
                            ((ulong)rdata[5] << 32) +
                            ((ulong)rdata[6] << 24) + 
                            ((ulong)rdata[7] << 16) + 
                            ((ulong)rdata[8] << 8) + 
                            rdata[9];

                        // Type 17 maps to 11, the same way CreateComponent's Guid is built, so the
                        // lookup keys agree.
                        if (rdata[10] == 17)
                        {
                            sensorGuid = CreateSensorGUID(macAddress, 11);
                        }
                        else {

                            sensorGuid = CreateSensorGUID(macAddress, rdata[10]);
                        }

                        if (DroppedBLESensors.Contains(sensorGuid))
                            DroppedBLESensors.Remove(sensorGuid);

                        // A Moticon frame whose length prefix ended the last packet goes in front of this one.
                        if (rdata[10] != 12 && IncompletePackets.TryGetValue(sensorGuid, out var prefix) && prefix.Item2 == 0)
                        {
                            // Shifts the payload right by the prefix length and writes the prefix
                            // into the gap. For example, a 2-byte prefix and a 40-byte payload
                            // give 42 bytes at offset 11. Removing the entry keeps the completion
                            // block below from running.
                            Array.Copy(rdata, 11, rdata, 11 + prefix.Item1.Length, dataLength - 11);
                            Array.Copy(prefix.Item1, 0, rdata, 11, prefix.Item1.Length);
                            dataLength += prefix.Item1.Length;
                            IncompletePackets.Remove(sensorGuid);
                        }

                        // An entry with Item2 greater than 0 is completed from the start of this
                        // payload: exactly neededBytes are appended to the cached bytes, and the
                        // rest of the payload moves down to offset 11.
                        if(rdata[10] != 12 && IncompletePackets.ContainsKey(sensorGuid))
                        {
                            byte[] cachedData = IncompletePackets[sensorGuid].Item1;
                            int neededBytes = IncompletePackets[sensorGuid].Item2;
                            byte[] combinedData = new byte[cachedData.Length + neededBytes];

                            Array.Copy(cachedData, 0, combinedData, 0, cachedData.Length);
                            Array.Copy(rdata, 11, combinedData, cachedData.Length, neededBytes);

                            // For example, with dataLength 60 and 10 bytes needed, bytes 21..59
                            // move to 11..49 and dataLength becomes 50.
                            if (dataLength - (11 + neededBytes) > 0) {
                                Array.Copy(rdata, 11 + neededBytes, rdata, 11, dataLength - (11 + neededBytes));
                            }
                            dataLength -= neededBytes;

                            IncompletePackets.Remove(sensorGuid);

                            // The completed insole sample is sent only if RipTimestamp finds a
                            // positive timestamp and the timestamp-based AlignFrame returns true.
                            if (rdata[10] == 9 || rdata[10] == 10 || rdata[10] == 11)
                            {
                                if (combinedData.Length != 0)
                                {
                                    byte[] moticonData = combinedData;

                                    int frameTimeStamp = SensorTrignoLinkMoticon.RipTimestamp(moticonData);
                                    if (frameTimeStamp > 0)
                                    {
                                        if (AlignFrame(sensorGuid, frameTimeStamp, m, s, ref frameNumber, ref frameOffset, Components.Where(x => x.Id == sensorGuid).FirstOrDefault().SensorDelay))
                                            ProcessFrame(linkIndex, sensorGuid, frameNumber, frameOffset, moticonData, moticonData.Length);
                                    }
                                }
                            }

                            else
                            {
                                if (AlignFrame(SourceType.TRIGNO_LINK, sensorGuid, m, s, ref frameNumber, ref frameOffset, Components.Where(x => x.Id == sensorGuid).FirstOrDefault().SensorDelay))
                                    ProcessFrame(linkIndex, sensorGuid, frameNumber, frameOffset, rdata.Skip(11).ToArray(), dataLength - 11);
                            }
                        }

                        // Avanti packets: byte 11 is the length of the whole payload. The
                        // sub-payload starts at byte 15 and is 5 bytes shorter, leaving out the
                        // length byte, the three bytes after it, and the final checksum byte.
                        if (rdata[10] == 12)
                        {
                            byte[] wholePayload = rdata.Skip(11).ToArray();
                            if (VerifyAvantiBLEChecksum(wholePayload) && rdata[11] >= 5)
                            {
                                int subPayloadSize = rdata[11] - 5;
                                byte[] subPayload = new byte[subPayloadSize];
                                Array.Copy(rdata, 15, subPayload, 0, subPayloadSize);
                                // The first packet fixes the frame size as twice the whole part of
                                // SampleFrequency times 0.0135. For example, a product of 27 gives
                                // 54-byte frames. A fractional product logs a message and creates
                                // no entry, so that packet's data is dropped.
                                if (!IncompletePackets.ContainsKey(sensorGuid))
                                {
                                    double bytesPerMs = ((SensorTrignoLinkAvanti)Components.Where(x => x.Id == sensorGuid).FirstOrDefault()).SampleFrequency() * .0135;
                                    int wholeBytesPerMs = (int)(bytesPerMs);
                                    if (bytesPerMs - wholeBytesPerMs != 0)
                                    {
                                        ApiTrace.Message("The currently negotiated Connection Interval or the requested sample rate is not currently valid for synchronization with avanti frames.");
                                    }
                                    else
                                    {
                                        IncompletePackets.Add(sensorGuid, (subPayload, wholeBytesPerMs * 2));
                                    }
                                }
                                // Appends the new sub-payload to the held bytes, keeping Item2,
                                // the frame size.
                                if (IncompletePackets.ContainsKey(sensorGuid))
                                {
                                    byte[] newSubpayload = new byte[IncompletePackets[sensorGuid].Item1.Length + subPayloadSize];
                                    Array.Copy(IncompletePackets[sensorGuid].Item1, newSubpayload, IncompletePackets[sensorGuid].Item1.Length);
                                    Array.Copy(subPayload, 0, newSubpayload, IncompletePackets[sensorGuid].Item1.Length, subPayloadSize);
                                    IncompletePackets[sensorGuid] = (newSubpayload, IncompletePackets[sensorGuid].Item2);

                                    // Cuts whole frames while enough bytes are held. For example,
                                    // with a frame size of 54 and 120 bytes held, two frames are
                                    // emitted and 12 bytes are kept for the next packet. Each
                                    // frame is passed on whatever AlignFrame returns.
                                    while (IncompletePackets[sensorGuid].Item2 <= IncompletePackets[sensorGuid].Item1.Length)
                                    {
                                        AlignFrame(sensorGuid, m, s, ref frameNumber, ref frameOffset, Components.Where(x => x.Id == sensorGuid).FirstOrDefault().SensorDelay);

                                        byte[] completeData = new byte[IncompletePackets[sensorGuid].Item2];
                                        byte[] incomplete = new byte[IncompletePackets[sensorGuid].Item1.Length - IncompletePackets[sensorGuid].Item2];

                                        Array.Copy(IncompletePackets[sensorGuid].Item1, completeData, IncompletePackets[sensorGuid].Item2);
                                        Array.Copy(IncompletePackets[sensorGuid].Item1, IncompletePackets[sensorGuid].Item2, incomplete, 0, IncompletePackets[sensorGuid].Item1.Length - IncompletePackets[sensorGuid].Item2);

                                        ProcessFrame(linkIndex, sensorGuid, frameNumber, frameOffset, completeData, IncompletePackets[sensorGuid].Item2);

                                        IncompletePackets[sensorGuid] = (incomplete, IncompletePackets[sensorGuid].Item2);
                                    }
                                }
                            }
                        }

                        else if(rdata[10] == 9 || rdata[10] == 10 || rdata[10] == 11)
                        {
                            // PartitionData returns the complete samples, any trailing partial
                            // sample, and the bytes that partial sample still needs.
                            var parsedData = SensorTrignoLinkMoticon.PartitionData(rdata.Skip(11).ToArray(), dataLength - 11);

                            byte[][] moticonSamples = parsedData.Item1;
                            byte[] moticonIncompleteSample = parsedData.Item2;
                            int totalbytesNeeded = parsedData.Item3;

                            // Both branches above have already removed this sensor's entry, so Add
                            // never meets an existing key. A partial sample is held only when
                            // fewer than 255 bytes are needed.
                            if (moticonIncompleteSample.Length != 0 && totalbytesNeeded < 255)
                            {
                                IncompletePackets.Add(sensorGuid, (moticonIncompleteSample, totalbytesNeeded));
                            }

                            // Samples that are empty or have a timestamp of 0 or less are skipped.
                            // The others are aligned and sent one by one with the same m and s.
                            foreach (byte[] sample in moticonSamples)
                            {
                                if (sample.Length != 0)
                                {
                                    var ripTest = SensorTrignoLinkMoticon.RipTimestamp(sample);
                                    if(ripTest > 0)
                                    {
                                        if (AlignFrame(SourceType.TRIGNO_LINK, sensorGuid, m, s, ref frameNumber, ref frameOffset, Components.Where(x => x.Id == sensorGuid).FirstOrDefault().SensorDelay))
                                            ProcessFrame(linkIndex, sensorGuid, frameNumber, frameOffset, sample, sample.Length);
                                        }
                                }
                            }

                        }

                        else
                        {
                            // Every other BLE type sends the whole payload after byte 11 as one
                            // frame.
                            if (AlignFrame(SourceType.TRIGNO_LINK, sensorGuid, m, s, ref frameNumber, ref frameOffset, Components.Where(x => x.Id == sensorGuid).FirstOrDefault().SensorDelay))
                                ProcessFrame(linkIndex, sensorGuid, frameNumber, frameOffset, rdata.Skip(11).ToArray(), dataLength - 11);
                        }
                        break;
                }
            }

            // Reached only when the loop ends normally. The error path above has already stopped
            // and closed the unit.
            switch (mode)
            {
                case RunMode.ScanBT:
                    bs.StopLinkScan(true);
                    break;
                case RunMode.ScanANT:
                    bs.StopLinkScan(false);
                    break;
                case RunMode.StreamData:
                    bs.Stop();
                    break;
            }

            DatasourceState = EXCLUSIVE_STATE.NONE;

        }

        /// <summary>
        /// Byte 0 gives the buffer's used length. The checksum covers bytes 0 to length-2, its
        /// carries are folded back in, it is inverted, and it must equal the byte at length-1. For
        /// example, a sum of 0x1FE folds to 0xFF, which inverts to 0x00. An empty buffer, a zero
        /// length, or a buffer shorter than its length byte fails.
        /// </summary>
        private bool VerifyAvantiBLEChecksum(byte[] buf)
        {
            uint checksum = 0;

            if (buf.Length == 0 || buf[0] == 0 || buf.Length < buf[0])
                return false;

            for (int i = 0; i < buf[0]-1; i++)
                checksum += buf[i];

            checksum = (checksum >> 8) + (checksum & 0xff);
            checksum = (checksum >> 8) + (checksum & 0xff);
            checksum = (checksum >> 8) + (checksum & 0xff); //Carry extraction.

            checksum ^= 0xff;

            return checksum == buf[buf[0]-1];
        }

        /// <summary>
        /// Returns the first registered BLE sensor with this MAC that is not an ANT sensor, or null
        /// if there is none.
        /// </summary>
        private SensorTrignoLinkBT GetBTSensorByMACaddress(ulong macAddress)
        {
            foreach (var item in ComponentRegistry.Values)
            {
                if (!(item is SensorTrignoLinkANT) && item is SensorTrignoLinkBT && (item as SensorTrignoLinkBT).MACAddress == macAddress)
                {
                    return item as SensorTrignoLinkBT;
                }
            }
            return null;
        }

        /// <summary>
        /// Refused with BaseUSBBusyException while scanning or streaming. Otherwise a registered
        /// sensor is deselected on its own link and removed, and an unknown sensor returns false.
        /// </summary>
        public bool RemoveLinkComponent(SensorTrignoLink sensor)
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Data source is currently streaming or scanning");
            }

            if (Components.Contains(sensor))
            {
                DeselectSensor(sensor, ref mLinkComms[sensor.DeviceIdx]);
                RemovePhysicalComponent(sensor);
                return true;
            }

            return false;
        }

        private SensorTrignoLink CreateComponent(int linkIndex, uint sensorIdentifier, byte type, byte signalStrength)
        {
            return CreateComponent(linkIndex, sensorIdentifier, type, signalStrength, -1);
        }


        /// <summary>
        /// Builds the component class that matches the link's radio and the reported type. It
        /// restores or creates the sensor's device-memory entry and then registers the component.
        /// </summary>
        private SensorTrignoLink CreateComponent(int linkIndex, ulong sensorIdentifier, byte type, byte signalStrength, int stickerNumber = -1)
        {
            SensorTrignoLink comp = null;

            Guid Id = CreateSensorGUID(sensorIdentifier, type);

            // On an ANT link every sensor becomes an ANT component, whatever its type byte.
            if (mLinkModes[linkIndex] == LINK_TRANSMISSION_MODE.ANT)
            {
                comp = new SensorTrignoLinkANT(Id, type, (uint)sensorIdentifier, linkIndex, signalStrength);
                ApiTrace.Message(String.Format("ANT sensor of type {0} was picked up in Trigno Link's scan", (ANT_DEVICE_TYPE)type));
            }
            else
            {
                // BLE types: 9, 10 and 11 become insoles, 12 Avanti, 4 VO2 and 1 Moxy (the only
                // type given the sticker number); any other type becomes a generic BLE sensor.
                switch (type)
                {
                    case 9:
                    case 11:
                    case 10:
                        comp = new SensorTrignoLinkMoticon(Id, type, sensorIdentifier, linkIndex, signalStrength);
                        break;
                    default:
                        if (type == 12)
                        {
                            comp = new SensorTrignoLinkAvanti(Id, type, sensorIdentifier, linkIndex, signalStrength);
                        }
                        else if (type == 4)
                        {
                            comp = new SensorTrignoLinkVO2(Id, type, sensorIdentifier, linkIndex, signalStrength);
                        }
                        else if (type == 1)
                        {
                            comp = new SensorTrignoLinkMoxyBT(Id, stickerNumber, type, sensorIdentifier, linkIndex, signalStrength);
                        }
                        else
                            comp = new SensorTrignoLinkBT(Id, type, sensorIdentifier, linkIndex, signalStrength);
                        break;
                }
                ApiTrace.Message(String.Format("BLE sensor of type {0} was picked up in Trigno Link's scan", (BT_DEVICE_TYPE)type));
            }

            // A sensor seen again has the same Guid, so the older registration is removed before
            // the new object is added.
            if (ComponentRegistry.ContainsKey(Id) == true)
            {
                // remove the old one
                RemovePhysicalComponent(comp);
            }

            if (mDeviceMemory.PairingOrderMemory.ContainsKey(mLinkComms[linkIndex].GetHashCode()))
            {
                int sid = comp.Sid & 0xffffff;
                if (mDeviceMemory.PairingOrderMemory[mLinkComms[linkIndex].GetHashCode()].ContainsKey(sid)) {
                    var cached_data = (mDeviceMemory.PairingOrderMemory[mLinkComms[linkIndex].GetHashCode()][sid] as LinkSensorMemoryEntry).LinkSensorData();
                    // In the cached byte 1, the top bit is the memory lock and the low 7 bits are
                    // the link mode. For example, 0x83 gives lock on and mode 3.
                    comp.Properties.mMemoryLock = (cached_data[1] >= 0x80) ? true : false;
                    comp.LinkMode = (byte)(cached_data[1] & 0x7f);
                }
                else
                {
                    // A link with no memory entry for this sensor registers it as new, whether or
                    // not the link has any memory at all.
                    mDeviceMemory.NewSensor(comp, mLinkComms[linkIndex]);
                }
            }
            else
            {
                mDeviceMemory.NewSensor(comp, mLinkComms[linkIndex]);
            }

            AddPhysicalComponent(comp);

            return comp;
        }

        /// <summary>
        /// A frame is queued only when AddData reports the builder has a full frame. mOutputQueue
        /// must be the streaming queue, not the null set by a scan.
        /// </summary>
        private void ProcessFrame(int linkOffset, Guid sensorId, uint frameNumber, int frameOffset, byte[] buf, int count)
        {
            if (AddData(sensorId, frameNumber, frameOffset, buf, count))
            {
                mOutputQueue.Add(GetData(sensorId));
            }
        }

        /// <summary>
        /// A builder is initialised lazily with the first frame number and offset it receives, so
        /// later frames are placed relative to that first one.
        /// </summary>
        public bool AddData(Guid sensorId, uint frameNum, int frameOffset, byte[] data, int count)
        {
            if (mRawFrames[sensorId].NeedsInit) {
                mRawFrames[sensorId].Init(frameNum, frameOffset);
            }
            
            // The sensor's position in the registry's key order serves as its packet index. Adding
            // or removing components changes that position.
            int packet = ComponentRegistry.Keys.ToList().IndexOf(sensorId);
            return mRawFrames[sensorId].AddFrameData(data, packet, false, count);
        }

        public TrignoFrame GetData(Guid sensorId)
        {
            return mRawFrames[sensorId].GetTrignoFrame(DSType);
        }

        public Guid CreateSensorGUID(int sid, int type)
        {
            return CreateSensorGUID((ulong)sid, type);
        }

        /// <summary>
        /// Places the 8 bytes of sid and then the 4 bytes of type, both in the machine's byte
        /// order, into a 16-byte Guid whose last 4 bytes stay zero. The same ID with a different
        /// type therefore gives a different Guid.
        /// </summary>
        public Guid CreateSensorGUID(ulong sid, int type)
        {
            byte[] guidBytes;
            byte[] sidBytes = BitConverter.GetBytes(sid);
            byte[] typeBytes = BitConverter.GetBytes(type);

            guidBytes = new byte[16];

            Buffer.BlockCopy(sidBytes, 0, guidBytes, 0, sidBytes.Length);
            Buffer.BlockCopy(typeBytes, 0, guidBytes, sidBytes.Length, typeBytes.Length);

            Guid componentId = new Guid(guidBytes);

            return componentId;
        }

        /// <summary>
        /// Refuses to run while busy. It scans every link in parallel for its own radio type and
        /// then adjusts each BLE link's data rate to match the sensors found. Finally it saves any
        /// marked memory and raises ScanComplete.
        /// </summary>
        internal override async Task<bool> ScanForComponents()
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }

            await Task.Run(() =>
            {
                // Only Allocated components survive into the new scan, so selected sensors keep
                // their registration.
                RemoveUnallocatedComponentsFromRegistry();

                ApiTrace.Message("Running Link to scan for devices...");

                // Each link first removes sensors of the other radio type, then blocks on its own
                // scan until the scan time runs out.
                Parallel.For(0, LinkCount, index =>
                {
                    if (mLinkModes[index] == LINK_TRANSMISSION_MODE.ANT)
                    {
                        foreach (var comp in Components)
                        {
                            if(comp is SensorTrignoLinkBT && comp.DeviceIdx == index)
                                RemoveLinkComponent(comp);
                        }
                        DatasourceState = EXCLUSIVE_STATE.INFORMATION;
                        ReadLinkFrames(null, RunMode.ScanANT, index).Wait();
                    }
                    else
                    {
                        foreach (var comp in Components)
                        {
                            if(comp is SensorTrignoLinkANT && comp.DeviceIdx == index)
                                RemoveLinkComponent(comp);
                        }
                        DatasourceState = EXCLUSIVE_STATE.INFORMATION;
                        ReadLinkFrames(null, RunMode.ScanBT, index).Wait();
                    }

                });
            });

            // Any link holding an insole is switched to high-rate BLE. Every other BLE link is set
            // to low rate, and ANT links are left alone.
            var optInList = new List<int>();
            foreach (var comp in Components)
            {
                // A link with an insole keeps the high data rate, whether set now or before.
                if (comp is SensorTrignoLinkMoticon)
                {
                    optInList.Add(comp.DeviceIdx);
                }
                if (comp is SensorTrignoLinkMoticon && mLinkModes[comp.DeviceIdx] != LINK_TRANSMISSION_MODE.BLE_High_Data_Rate)
                {
                    mLinkModes[comp.DeviceIdx] = LINK_TRANSMISSION_MODE.BLE_High_Data_Rate;
                    LinkUtils.SetTrignoLinkConfiguration(mLinkModes[comp.DeviceIdx], AllowUnsynchronizedData, ref mLinkComms[comp.DeviceIdx]);
                }
            }

            for (int i = 0; i < mLinkComms.Length; i++)
            {
                if (mLinkModes[i] != LINK_TRANSMISSION_MODE.ANT && mLinkModes[i] != LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate && !optInList.Contains(i))
                {
                    mLinkModes[i] = LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate;
                    LinkUtils.SetTrignoLinkConfiguration(mLinkModes[i], AllowUnsynchronizedData, ref mLinkComms[i]);
                }
            }

            for( int i = 0; i < mLinkComms.Length; i++)
            {
                if(mDeviceMemory.MarkedForUpdate)
                    mDeviceMemory.UpdateDeviceMemory(mLinkComms[i]);
            }

            ProcessComponentEvent(ComponentEvent.ScanComplete, null);
            DatasourceState = EXCLUSIVE_STATE.NONE;
            return true;
        }

        /// <summary>
        /// Removes every component that is not Allocated, logging each removal.
        /// </summary>
        private void RemoveUnallocatedComponentsFromRegistry()
        {
            Components.Component comp;
            foreach (var key in ComponentRegistry.Keys)
            {
                if (ComponentRegistry[key].State != SelectionState.Allocated)
                {
                    ComponentRegistry.TryRemove(key, out comp);
                    ApiTrace.Message(comp.FriendlyName + " removed from the registry");
                }
            }
        }

        internal override async Task<bool> StreamInformation()
        {
            return true;
        }

        internal override async Task<bool> StopStreamingInformation()
        {
            return true;
        }

        /// <summary>
        /// Clearing mRun ends every link reader after its current frame. Each frame builder is
        /// reset with Init() so the next stream starts fresh.
        /// </summary>
        internal override async Task StopReadFrames()
        {
            mRun = false;

            foreach (var item in mRawFrames)
            {
                item.Value.Init();
            }
        }

        public void ChangeComponentName(Guid id, string name)
        {
            ComponentRegistry[id].FriendlyName = name;
        }

        public bool ZeroSensors()
        {
            return LinkUtils.ZeroBLESensors(ref mLinkComms, Components.ToArray());
        }

        public LINK_TRANSMISSION_MODE GetLinkMode(int linkIndex)
        {
            return mLinkModes[linkIndex];
        }

        /// <summary>
        /// Stores the mode for the next configuration write without sending anything to the unit. A
        /// request for high-rate BLE is stored as low-rate; only ScanForComponents switches a link
        /// to high rate, and only when it holds an insole.
        /// </summary>
        public bool SetLinkMode(int linkIndex, LINK_TRANSMISSION_MODE mode)
        {
            if (mode == LINK_TRANSMISSION_MODE.BLE_High_Data_Rate)
            {
                mLinkModes[linkIndex] = LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate;
            }
            else
            {
                mLinkModes[linkIndex] = mode;
            }

            return true;
            
        }

        /// <summary>
        /// Maximum number of selected sensors per link mode, which the BLE discovery check compares
        /// against. An unknown mode allows 0.
        /// </summary>
        public int SupportedNumberOfSlots(int linkIndex)
        {
            switch (mLinkModes[linkIndex])
            {
                case LINK_TRANSMISSION_MODE.ANT: return 14;
                case LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate: return 6;
                case LINK_TRANSMISSION_MODE.BLE_High_Data_Rate: return 3;
                default: return 0;
            }
        }

        int ITrignoLinkManager.LinkCount()
        {
            return mLinkComms.Length;
        }

        public ANT_DEVICE_TYPE[] GetANTDevices(int linkIndex)
        {
            return mANTdevices[linkIndex].ToArray();
        }

        public BT_DEVICE_TYPE[] GetBTDevices(int linkIndex)
        {
            return mBLEdevices[linkIndex].ToArray();
        }

        /// <summary>
        /// Duplicates are dropped. An empty result returns false and leaves the link's list
        /// unchanged.
        /// </summary>
        public bool SetANTDevices(int linkIndex, ANT_DEVICE_TYPE[] devices)
        {
            List<ANT_DEVICE_TYPE> dev = new List<ANT_DEVICE_TYPE>();
            foreach (var dt in devices)
            {
                if(!dev.Contains(dt))
                    dev.Add(dt);
            }

            if (dev.Count < 1)
            {
                return false;
            }

            mANTdevices[linkIndex] = dev.ToArray();
            return true;
        }

        /// <summary>
        /// Unlike the ANT version, duplicates are kept. An empty list returns false and changes
        /// nothing.
        /// </summary>
        public bool SetBTDevices(int linkIndex, BT_DEVICE_TYPE[] devices)
        {
            List<BT_DEVICE_TYPE> dev = new List<BT_DEVICE_TYPE>();
            foreach (var dt in devices)
            {
                dev.Add(dt);
            }

            if (dev.Count < 1)
            {
                return false;
            }

            mBLEdevices[linkIndex] = dev.ToArray();
            return true;
        }

        /// <summary>
        /// Applies the same frequencies to every link.
        /// </summary>
        internal void SetFrequencies(int baseId, int a, int b, int c, int d , bool isCentro = false)
        {
            for (int j = 0; j < mLinkComms.Length; j++)
            {
                LinkUtils.SetTrignoFrequencies(ref mLinkComms[j], baseId, a, b, c, d, isCentro);
            }
        }

        public bool SetBLEchannelMap(int linkIndex, bool[] channels)
        {
            return LinkUtils.SetBLEchannelMap(ref mLinkComms[linkIndex], channels);
        }

        /// <summary>
        /// The four channel numbers must match one of the named sets exactly. Otherwise it returns
        /// false on the first link, before anything is sent. With no links it returns false, and it
        /// returns true only if every link accepts the set.
        /// </summary>
        public bool SetBLEfrequencySet(int a, int b, int c, int d)
        {
            bool res = mLinkComms.Length > 0;
            for (int j = 0; j < mLinkComms.Length; j++)
            {
                if (a == 2 && b == 15 && c == 52 && d == 74)
                {
                    res &= LinkUtils.SetBLEFrequencySet(ref mLinkComms[j], FREQUENCY_SETS.A);
                }
                else if (a == 2 && b == 14 && c == 20 && d == 42)
                {
                    res &= LinkUtils.SetBLEFrequencySet(ref mLinkComms[j], FREQUENCY_SETS.B);
                }
                else if (a == 47 && b == 56 && c == 69 && d == 74)
                {
                    res &= LinkUtils.SetBLEFrequencySet(ref mLinkComms[j], FREQUENCY_SETS.C);
                }
                else if (a == 2 && b == 8 && c == 62 && d == 74)
                {
                    res &= LinkUtils.SetBLEFrequencySet(ref mLinkComms[j], FREQUENCY_SETS.D);
                }
                else
                {
                    return false;
                }
            }
            return res;
        }

        /// <summary>
        /// Values other than A to D send nothing and return true, as does an empty link list.
        /// </summary>
        public bool SetBLEfrequencySet(FREQUENCY_SETS freqSet)
        {
            bool res = true;

            if (freqSet == FREQUENCY_SETS.A || freqSet == FREQUENCY_SETS.B || freqSet == FREQUENCY_SETS.C || freqSet == FREQUENCY_SETS.D)
            {
                for (int j = 0; j < mLinkComms.Length; j++)
                {
                    res &= LinkUtils.SetBLEFrequencySet(ref mLinkComms[j], freqSet);
                }
            }

            return res;
        }

        public bool[] GetBLEchannelMap(int linkIndex)
        {
            return LinkUtils.GetBLEchannelMap(ref mLinkComms[linkIndex]);
        }

        /// <summary>
        /// Sends the DFU command with an empty payload. On success it reports the unit's port
        /// through commPort; on failure commPort is left unchanged.
        /// </summary>
        public bool EnterDFUMode(int linkIndex, ref string commPort)
        {
            byte[] bs = { };
            var result = mLinkComms[linkIndex].SendCommandWithReply(ENTER_DFU_MODE, 0, bs, out int _, true, true, false);
            if (result != ERROR_CODE.SUCCESS)
            {
                ApiTrace.Message("Failed to enter DFU mode on Trigno Link.");
                return false;
            }
            commPort = mLinkComms[linkIndex].HardwareDevicePort;
            return true;
        }

        /// <summary>
        /// Succeeds only when EraseFlash reports READY.
        /// </summary>
        public override bool EraseMemory(int linkIndex)
        {
            return mLinkComms[linkIndex].EraseFlash() == SEND_COMMAND_RESULT.READY;
        }
    }
}
