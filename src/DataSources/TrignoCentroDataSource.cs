/*
 * Manages one or more USB wireless bases, from readying them for use through streaming their
 * sensor data. When device info is loaded, each base is forced back to idle and its product name,
 * firmware version and serial number are read. During a run, ReadFrames starts one
 * ReadTrignoFrames reader per base index. Each reader opens its base, starts it in a way that
 * depends on the mode, and loops over incoming packets. It splits wireless packets into per-slot
 * frames, makes up placeholder frames for gaps, and passes analog and event-marker frames to the
 * shared output queue, with start and stop triggers deciding which frames go through. The readers
 * share mRun, DatasourceState, mOutputQueue and the trigger status held in DsConfig, so any reader
 * that clears mRun ends every reader's loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolmeLix.DataSources
{
    using Components;
    using Components.TrignoRf;
    using Configurations.DataSource;
    using Contracts;
    using EvrelixDevices;
    using Exceptions;
    using Frames;
    using LocalMemory.BaseMemory;
    using Utils;
    using Utils.Trigno;
    using Utils.TrignoCentro;
    using Tasks = System.Threading.Tasks;
    using TrignoConfiguration = Utils.TrignoConfiguration;

    /// <summary>
    /// Data source for the wireless bases. It keeps one wired-analog and one event-marker settings
    /// object and GUID per base, each array indexed in the same order as mTrignoComms, and replaces
    /// the matching registry component whenever those settings change.
    /// </summary>
    internal class TrignoCentroDataSource : TrignoRfDataSource, ITrignoRfManager
    {
        /// <summary>
        /// Mode codes start at 1, and each later name is one higher than the one before it, so
        /// ERROR is 9.
        /// </summary>
        private enum CURRENT_MODE : byte
        {
            IDLE = 0x1,
            BLT,
            DATA_STREAM,
            FILE_STREAM,
            PAIRING,
            FW_UPDATE,
            SENSOR_UPDATE,
            WIRELESS_BEACONS,
            ERROR
        }

        /// <summary>
        /// One GUID per base. It tags every analog frame from that base, and the code checks
        /// whether an allocated component has this ID before it forwards analog packets.
        /// </summary>
        internal Guid[] mWiredAnalogInputGuids;
        /// <summary>
        /// One GUID per base. ReadFrames leaves these IDs out of SENSOR_INDEX_BY_GUID, so event
        /// markers never get a sensor index.
        /// </summary>
        internal Guid[] mEventMarkerGuids;
        /// <summary>
        /// Replaced wholesale by SetWiredAnalogInputConfiguration and returned unchanged by
        /// GetWiredAnalogInputConfigurations.
        /// </summary>
        internal WiredAnalogInputSettings[] mWiredAnalogInputSettings;
        /// <summary>
        /// Replaced wholesale by SetEventMarkerConfiguration and returned unchanged by
        /// GetEventMarkerConfigurations.
        /// </summary>
        internal EventMarkerSettings[] mEventMarkerSettings;

        /// <summary>
        /// Sizes every per-base array from bs.Length but reads each serial from mTrignoComms, so it
        /// relies on the base constructor having filled mTrignoComms with one entry per element of
        /// bs.
        /// </summary>
        public TrignoCentroDataSource(BaseComms[] bs, string uniquePipelineIdentifier, IBaseMemoryLocalStorage baseMemoryLocalStorage) 
            : base(bs, uniquePipelineIdentifier, baseMemoryLocalStorage)
        {
            mWiredAnalogInputSettings = new WiredAnalogInputSettings[bs.Length];
            mWiredAnalogInputGuids = new Guid[bs.Length];
            mEventMarkerSettings = new EventMarkerSettings[bs.Length];
            mEventMarkerGuids = new Guid[bs.Length];
            for( int i = 0; i < bs.Length; i++ ) {
                mWiredAnalogInputSettings[i] = new WiredAnalogInputSettings();
                // Both per-base IDs come from the first four bytes of the base's master serial as
                // an Int32. They differ only in the second argument (238 here, 237 for the
                // marker), which keeps the two IDs apart on the same base.
                mWiredAnalogInputGuids[i] = CreateSensorGUID(BitConverter.ToInt32(mTrignoComms[i].GetMasterSerialID(), 0), 238);
                mEventMarkerSettings[i] = new EventMarkerSettings();
                mEventMarkerGuids[i] = CreateSensorGUID(BitConverter.ToInt32(mTrignoComms[i].GetMasterSerialID(), 0), 237);
                // Every base starts on frequency set A.
                ChangeFrequencySet(i, TrignoConfiguration.FREQUENCY_SETS.A);
            }
        }

        /// <summary>
        /// For each base, brings the device to idle, then fills a dictionary with its hardware
        /// name, firmware version and ID and appends it to Info. Out-of-date firmware is rethrown
        /// as is. Any other failure, on any base, becomes a BaseDetectionFailedException, even if
        /// earlier bases were already added to Info.
        /// </summary>
        protected sealed override Dictionary<string, string> LoadDeviceInfo()
        {
            try {
                for( int i = 0; i < mTrignoComms.Length; i++ ) {
                    TrignoCentroUtils.CENTRO_STATE state = TrignoCentroUtils.GetCurrentMode(ref mTrignoComms[i], true);
                    if( state == TrignoCentroUtils.CENTRO_STATE.DATA_STREAMING ) {
                        // In standard state, the base's usb endpoint is actually pulled out of idle mode.
                        mTrignoComms[i].Open();
                        // Opening the link and sending Stop ends the stream, so the base should
                        // report idle before the commands below are sent.
                        mTrignoComms[i].Stop();
                        mTrignoComms[i].Close();
                    } else if( state != TrignoCentroUtils.CENTRO_STATE.IDLE ) {
                        // We are definitely busy and definitely propbably in some weird state that may have escaped
                        // last app session without closing properly. Regardless, let's try a quick reset.
                        TrignoCentroUtils.QuickReset(ref mTrignoComms[i]);
                    }

                    // Rechecks the mode after the steps above and falls back to a full reset only
                    // if the base is still not idle.
                    if( TrignoCentroUtils.GetCurrentMode(ref mTrignoComms[i]) != TrignoCentroUtils.CENTRO_STATE.IDLE ) {
                        // We failed to reset! Do a full reset
                        TrignoCentroUtils.FullReset(ref mTrignoComms[i]);
                    }

                    // Get Hardware name
                    Dictionary<String, String> currentDeviceInfo = new();
                    // Buffer of capacity 256 that the native product-string call fills. The USB
                    // handle is passed cast to int.
                    StringBuilder hardwareName = new(256);
                    Utils.Trigno.TrignoCentro.GetProductString((int)mTrignoComms[i].hUSBDevice, hardwareName, 0);
                    mTrignoComms[i].HardwareDeviceName = hardwareName.ToString();
                    // The hardware name is used both as the dictionary value and as the base's
                    // label in the firmware error message.
                    String collectionKey = mTrignoComms[i].HardwareDeviceName;
                    currentDeviceInfo.Add("Hardware Name", collectionKey);

                    // Get Firmware Version
                    int bytesread;
                    // The reply buffer starts empty and is filled by ref. A failed request only
                    // logs, so the version string below stays empty unless exactly five bytes came
                    // back.
                    byte[] data = new byte[0];
                    if( mTrignoComms[i].SendCommandWithReplyCentro(PACKET_TYPE.GET_FIRMWARE_VERSION, ref data, 5, out bytesread, false, false, false) != ERROR_CODE.SUCCESS ) {
                        ApiTrace.Message("Could not acquire base firmware versions.");
                    }
                    StringWriter versionStr = new();
                    if( data.Length == 5 ) {
                        // Five reply bytes 1, 2, 3, 10, 11 give "01-02-03 | 0a-0b".
                        versionStr.Write("{0:x2}-{1:x2}-{2:x2} | {3:x2}-{4:x2}", data[0], data[1], data[2], data[3], data[4]);
                    }
                    // When IgnoreFirmwareRequirements is false, the version string is checked even
                    // if it is empty after a failed read. A failed check aborts the whole load
                    // through the rethrow below.
                    if( !IgnoreFirmwareRequirements )
                        if( !LatestFirmware.CheckFirmware(LatestFirmware.Centro, versionStr.ToString()) ) {
                            throw new BaseFirmwareOutOfDateException("Base " + collectionKey + " has out of date firmware!");
                        }
                    currentDeviceInfo.Add("Firmware Version", versionStr.ToString());

                    // Get Serial Number
                    byte[] data2 = new byte[0];
                    string serialLabel = "Centro";
                    if( mTrignoComms[i].SendCommandWithReplyCentro(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER, ref data2, 3, out bytesread, false, false, false) != ERROR_CODE.SUCCESS ) {
                        ApiTrace.Message("Could not acquire base serial address.");
                        // A failed serial request still adds the ID key, with an empty value, so
                        // every base dictionary has the same keys.
                        currentDeviceInfo.Add($"{serialLabel} ID", "");
                    }
                    else {
                        // Three reply bytes are read big-endian into a 24-bit value. For example,
                        // 0x12, 0x34, 0x56 give 0x123456.
                        uint serialNumber = ((uint)data2[0] << 16 |
                                    (uint)data2[1] << 8 |
                                    data2[2]);
                        // The raw value is stored as the master serial before the fixed offset is
                        // subtracted. Only the displayed ID is offset, and since it is a uint, a
                        // raw value below the offset wraps around to a large number.
                        mTrignoComms[i].SetMasterSerialID(serialNumber);
                        serialNumber -= 14737632;
                        currentDeviceInfo.Add($"{serialLabel} ID", serialNumber.ToString());
                    }

                    // Info gets one dictionary per base, in base order.
                    Info.Add(currentDeviceInfo);
                }
            }
            catch( Exception ex ) when ( ex is BaseFirmwareOutOfDateException )
            {
                // Lets the firmware error reach the caller instead of being turned into a
                // detection failure by the catch-all below.
                throw ex;
            }
            catch {
                // If we made it this far and we don't have a dictionary, we don't have a base!
                throw new BaseDetectionFailedException("Failed to find a base. Check the USB and base power connections.");
            }

            // Only the first base's dictionary is returned. The dictionaries for other bases stay
            // available through Info.
            if( Info.Count > 0 )
                return Info.First();
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Numbers the allocated non-marker components, starts a reader for each base index in
        /// RunSingleBase mode, and blocks until all of them finish. It then cancels cts, writes
        /// device memory back from each base and resolves mRunCompletionState.
        /// </summary>
        internal override async Tasks.Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<String, (String, String)> outOfDateSensors, CancellationTokenSource cts)
        {
            SENSOR_INDEX_BY_GUID = new Dictionary<Guid, int>();
            int sensorIndex = 0;
            // Indices follow registry enumeration order. Allocated components A, marker M and B
            // map to A=0 and B=1, and TRIGGERED_SENSORS gets length 2.
            foreach (var comp in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
            {
                if (!mEventMarkerGuids.Contains(comp.Value.Id))
                {
                    SENSOR_INDEX_BY_GUID.Add(comp.Value.Id, sensorIndex);
                    sensorIndex++;
                }
            }
            TRIGGERED_SENSORS = new bool[SENSOR_INDEX_BY_GUID.Count()];
            // These are set before any reader starts and cleared or resolved only after cleanup,
            // so anything waiting on the completion source sees the run end after device memory is
            // updated.
            m_waitingForCompletionTask = true;
            mRunCompletionState = new TaskCompletionSource<bool>();
            List<Tasks.Task> readers = new List<Tasks.Task>();
            // The loop body runs concurrently, so the shared readers list is locked. The body only
            // launches a task, which means the "Finished" message is logged at launch, not when
            // that reader ends.
            Tasks.Parallel.For(0, BaseCount + TorrentCount + LiteCount, index =>
            {
                ApiTrace.Message("Starting base reader " + index.ToString());
                // Each reader's async method is blocked on inside Task.Run, so it holds a
                // thread-pool thread for the whole run.
                Tasks.Task reader = Tasks.Task.Run(() => { ReadTrignoFrames(outputQueue, outOfDateSensors, RunMode.RunSingleBase, index).Wait(); });
                lock (readers)
                {
                    readers.Add(reader);
                }
                ApiTrace.Message("Finished base reader " + index.ToString());
            });
            // Returns only after every reader has left its loop (mRun cleared) and closed its
            // base.
            Tasks.Task.WaitAll(readers.ToArray());
            if (!cts.IsCancellationRequested)
            {
                // Cancels the caller's token once all readers have stopped, unless it was already
                // cancelled.
                cts.Cancel();
            }
            foreach (BaseComms b in mTrignoComms)
                mDeviceMemory.UpdateDeviceMemory(b);
            mRunCompletionState.SetResult(true);
            m_waitingForCompletionTask = false;
            ApiTrace.Message("Cleanup finished!");
        }

        /// <summary>
        /// Per-base reader. It opens the base, starts it according to the mode, then reads packets
        /// until mRun is cleared. Sensor, trigger, analog and battery packets go to their handlers,
        /// and gaps in frame numbers are filled with dropped-frame placeholders. At the end it
        /// stops the base (or its beacons), flushes, closes and marks the data source as no longer
        /// busy.
        /// </summary>
        internal async override Tasks.Task ReadTrignoFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<String, (String, String)> outOfDateSensors, RunMode mode, int baseOffset)
        {
            BaseComms m_cent = mTrignoComms[baseOffset];
            mOutputQueue = outputQueue;
            Stopwatch scanTimer = new Stopwatch();
            bool success = false;
            // One buffer is reused for every packet. Bytes past the current payload keep data from
            // earlier packets.
            byte[] buf = new byte[2046];

            int maxSensors = 0;
            foreach (var comp in Components.Where(x => x.State == SelectionState.Allocated))
            {
                maxSensors += comp.Slots.Count();
            }

            // Centro values reset:
            int latestFrameRF = -1;
            int latestFrameAnalog = -1;
            TrignoTrigger triggerFlags = new TrignoTrigger();
            bool stopPendingAfterTrigger = false;
            // Streaming modes take the shared trigger object from DsConfig. ProcessAnalogFrame and
            // ProcessEventMarker read the same object again, so status flags changed here are
            // visible to them.
            if (mode != RunMode.Information && mode != RunMode.ScanOnly && mode != RunMode.SensorAssignment)
            {
                triggerFlags = (DsConfig as TrignoDsConfig).Trigger;
                triggerFlags.PrepForRun();
            }

            // ---------------------------BEGIN BASE HANDLING LOGIC---------------------------------    
            if (!m_cent.Open())
            {
                ApiTrace.Message("Could not open a connection to base unit " + baseOffset.ToString());
                // mRun is shared, so a failed open on one base also ends the loops of readers
                // already running.
                mRun = false;
                return;
            }
            // A mode with no case here leaves success false, and the reader closes the base and
            // returns without streaming.
            switch (mode)
            {
                case RunMode.SensorAssignment:
                    // Assignment time is measured from here against _slotAllocationTime in the
                    // loop. Beacons start with argument 0.
                    scanTimer = Stopwatch.StartNew();
                    success = m_cent.StartWirelessBeacons(0);
                    mRun = true;
                    break;

                case RunMode.Information:
                    triggerFlags = new TrignoTrigger();
                    // Writing an empty trigger configuration makes sure information reads start
                    // without hardware triggers.
                    TrignoCentroUtils.SetTriggerConfiguration(ref m_cent, ref triggerFlags);
                    success = m_cent.StartWithNoTriggers();
                    mRun = true;
                    break;

                case RunMode.ScanOnly:
                case RunMode.MonitorSingle:
                case RunMode.MonitorDual:
                    // If first powered on monitor, back to default scan time
                    if (PostPairMonitor)
                    {
                        AdaptiveScanTime = mPostPairScanTime;
                    }
                    else
                    {
                        AdaptiveScanTime = mInformationScanTime;
                    }

                    triggerFlags = new TrignoTrigger();
                    TrignoCentroUtils.SetTriggerConfiguration(ref m_cent, ref triggerFlags);
                    // 32 entries per base, indexed base*32+slot. With two bases, slot 5 on base 1
                    // is entry 37. Each reader in these modes replaces the array.
                    m_NaturalFlatArray = new int[32 * mTrignoComms.Length];
                    scanTimer = Stopwatch.StartNew();
                    success = m_cent.StartWithNoTriggers();
                    mRun = true;
                    break;

                case RunMode.RunSingleBase:
                    // Start proceeds only if writing the stored trigger configuration succeeded.
                    success = TrignoCentroUtils.SetTriggerConfiguration(ref m_cent, ref triggerFlags);
                    // A pending start pause is used up here and skips the trigger setup below.
                    if (mStartPause)
                    {
                        mStartPause = false; // Let's not let this happen again until triggers are set again
                                             // Do not trigger anything based on this
                    }
                    else if (triggerFlags.Status.startTrig || triggerFlags.Status.stopTrig)
                    {
                        // True only for a stop-only configuration. The loop then treats a kind-0
                        // trigger packet as the stop.
                        stopPendingAfterTrigger = !triggerFlags.Status.startTrig && triggerFlags.Status.stopTrig;
                        TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE = triggerFlags.Status.startTrig;
                        TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE = triggerFlags.Status.stopTrig;
                        TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = triggerFlags.Status.startTrig;
                        // With no start trigger, the run is already under way, so the stop trigger
                        // is awaited at once.
                        TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = !triggerFlags.Status.startTrig;
                        // With no allocated analog input, the analog start and stop flags are
                        // marked done ahead of time. ProcessAnalogFrame, which would set them,
                        // only runs for an allocated analog input.
                        if (Components.Where(x => x.Id == mWiredAnalogInputGuids[baseOffset] && x.State == SelectionState.Allocated).Count() == 0)
                        {
                            triggerFlags.Status.startFlagAnalog = true;
                            triggerFlags.Status.stopFlagAnalog = true;
                        }
                    }
                    if (success)
                    {
                        // The base streams without hardware triggers. Trigger packets are acted on
                        // in software in the loop below.
                        success = m_cent.StartWithNoTriggers();
                        mRun = true;
                    }
                    break;

                case RunMode.RunDualBase:
                    // Both mStartPause branches do the same thing except for clearing the flag.
                    // Base 0 starts with a start trigger and then releases baseStartSync. Every
                    // other base blocks on it, so base 0 must reach Set before the others can
                    // start.
                    triggerFlags.Status.startTrig = triggerFlags.Status.stopTrig = false; //Do not trigger anything based on this
                    if (mStartPause)
                    {
                        mStartPause = false; // Let's not let this happen again until triggers are set again
                        if (baseOffset == 0)
                        {
                            triggerFlags.Status.startTrig = true;
                            success = m_cent.StartWithStartTrigger();
                            baseStartSync.Set(); // Let the other base resume
                        }
                        else
                        {
                            baseStartSync.WaitOne(); // Pause
                            success = m_cent.Start();
                        }
                    }
                    else
                    {
                        if (baseOffset == 0)
                        {
                            triggerFlags.Status.startTrig = true;
                            success = m_cent.StartWithStartTrigger();
                            baseStartSync.Set(); // Let the other base resume
                        }
                        else
                        {
                            baseStartSync.WaitOne(); // Pause
                            success = m_cent.Start();
                        }
                    }
                    mRun = true;
                    break;
            }
            if (!success)
            {
                ApiTrace.Message("Could not start base " + baseOffset.ToString());
                mRun = false;
                // The link is flushed and closed before returning. DatasourceState is not set to
                // STREAMING on this path.
                m_cent.Flush();
                m_cent.Close();
                return;
            }
            // TurnOffAllSensors refuses to run while this is STREAMING. It returns to NONE only
            // after the loop ends.
            DatasourceState = EXCLUSIVE_STATE.STREAMING;
            mHwManager.SlotsInvolvedWithCurrentPairingSession.Clear();
            // ---------------------------END BASE HANDLING LOGIC------------------------------------
            //------------- Primary Run Loop for Data Stream Mode----------------//
            while (mRun)
            {
                if (mode == RunMode.ScanOnly)
                {
                    // AdaptiveScanTime is in seconds. A value of 10 ends the scan after 10000 ms.
                    // The packet read in this same pass is still handled before the loop exits.
                    if (scanTimer.ElapsedMilliseconds > (AdaptiveScanTime * 1000))
                    {
                        scanTimer.Reset();
                        mRun = false;
                    }
                }
                else if (mode == RunMode.SensorAssignment)
                {
                    // Monitor and information modes have no timer check and end only when mRun is
                    // cleared elsewhere.
                    if (scanTimer.ElapsedMilliseconds > _slotAllocationTime)
                    {
                        scanTimer.Reset();
                        mRun = false;
                    }
                }
                // The returned type picks the handler. Types with no case fall out of the switch
                // and are ignored.
                m_cent.ReadFrame(out PACKET_TYPE type, out int payloadSize, buf, true);
                switch (type)
                {
                    case PACKET_TYPE.BATTERY:
                        ProcessFrameTypeBattery(baseOffset, buf);
                        break;
                    case PACKET_TYPE.TRIGGER_DATA:
                        // Trigger packets carry their kind in byte 0 and a four-byte system timer
                        // in bytes 2 to 5.
                        byte[] systemTimer = new byte[4];
                        Array.Copy(buf, 2, systemTimer, 0, 4);
                        //Always be looking for the start or stop triggers
                        if (buf[0] == 0 & stopPendingAfterTrigger)
                        {
                            TriggerStop(systemTimer); // Do this only if we've started and not already stopped.
                        }
                        else if (buf[0] == 0)
                        {
                            TriggerStart(systemTimer);
                        }
                        else if (buf[0] == 1)
                        {
                            TriggerStop(systemTimer);
                        }
                        else if ((buf[0] == 2) || (buf[0] == 3))
                        {
                            Guid id = mEventMarkerGuids[baseOffset];
                            ProcessEventMarker(id, buf);
                        }
                        break;
                    case PACKET_TYPE.WIRELESS_SENSOR_DATA:
                        // Big-endian frame number. Bytes 0x01, 0x2C give 300.
                        int num_frame = (buf[0] << 8);
                        num_frame += buf[1];
                        if ((mode == RunMode.RunSingleBase) || (mode == RunMode.RunDualBase))
                        {
                            // Gaps are filled only in streaming modes. If the last frame was 297
                            // and 300 arrives, frames 298 and 299 are filled. When the counter
                            // wraps from 65535 to 0, 0 is not greater, so no fill happens.
                            if (num_frame > latestFrameRF + 1)
                            {
                                ApiTrace.Message(string.Format("SENSOR DROP! Recieved: {0}: Expected {1}", num_frame, latestFrameRF + 1));
                                ProcessDroppedRFUsbFrames(baseOffset, num_frame, ref latestFrameRF, ref latestFrameAnalog);
                            }
                        }
                        // Tracks the slots already handled in this packet. A second sub-frame for
                        // the same slot is logged and skipped.
                        Dictionary<int, int> allocatedSensorFramesInPacket = new Dictionary<int, int>();
                        // Byte 2 holds the sub-frame count. Each sub-frame is 62 bytes starting at
                        // offset 3. For i=1, buf[65..126] goes to packet[2..63], and the slot is
                        // buf[66], which equals packet[3].
                        int numFramesInPacket = buf[2];
                        for (int i = 0; i < numFramesInPacket; i++)
                        {
                            byte[] packet = new byte[64];
                            packet[0] = buf[0];
                            packet[1] = buf[1];
                            Array.Copy(buf, (i * 62) + 3, packet, 2, 62);
                            byte slot = buf[(i * 62) + 4];
                            if (allocatedSensorFramesInPacket.ContainsKey(slot))
                            {
                                ApiTrace.Message(string.Format("Frame#{0}: Bonus slot found {1}", num_frame, slot));
                            }
                            else
                            {
                                allocatedSensorFramesInPacket.Add(slot, 1);
                                if ((mode == RunMode.RunSingleBase) || (mode == RunMode.RunDualBase))
                                {
                                    ProcessFrame(baseOffset, false, packet, slot);
                                }
                                else if ((mode == RunMode.Information) || (mode == RunMode.ScanOnly) || (mode == RunMode.MonitorSingle) || (mode == RunMode.MonitorDual) || (mode == RunMode.SensorAssignment))
                                {
                                    // buf[i*62+10] is the same byte as packet[9].
                                    byte mode2 = buf[(i * 62) + 10];
                                    // 24-bit big-endian sensor ID from packet[4..6]. The display
                                    // name joins packet[7] and packet[8], so 3 and 12 give "3-12".
                                    int sid = packet[4];
                                    sid <<= 8;
                                    sid += packet[5];
                                    sid <<= 8;
                                    sid += packet[6];
                                    string displayName = string.Format("{0}-{1}", Convert.ToInt32(packet[7]), Convert.ToInt32(packet[8]));
                                    int ind = (baseOffset * 32) + slot;
                                    // During assignment, each sensor ID maps to the slot it was
                                    // last seen in. In other modes, the flat array records the ID
                                    // per base slot, and finding a different nonzero ID already in
                                    // that slot sets the repair flag before the entry is
                                    // overwritten.
                                    if ( mode == RunMode.SensorAssignment ) {
                                        // this is in a private dictionary something similar to natural flatarray, but only used when we are in the sensor assignment state.
                                        if ( !m_internalSensorNumberVerification.ContainsKey(sid) ) {
                                            m_internalSensorNumberVerification.Add(sid, slot);
                                        } else {
                                            m_internalSensorNumberVerification[sid] = slot;
                                        }
                                    } else {
                                        CheckFlatArray(sid);
                                        if ( m_NaturalFlatArray[ind] != 0 && m_NaturalFlatArray[ind] != sid ) {
                                            m_RepairSensorsFlag = true;
                                        }

                                        m_NaturalFlatArray[ind] = sid;
                                    }
                                    // Find IEnumerable of sensor with matching ID in Components
                                    IEnumerable<SensorTrignoRf> comp =
                                        from sen in Components
                                        where sen.Properties.Sid == sid
                                        select sen;
                                    // No component has this ID yet, so one is built from the
                                    // packet and registered.
                                    if (comp.Count() == 0) // Create a new if it isn't already present
                                    {
                                    //  Adaptive time change
                                        if (scanTimer.ElapsedMilliseconds > ((AdaptiveScanTime - 2) * 1000))
                                        {
                                            AdaptiveScanTime += 2;
                                            ApiTrace.Message(string.Format("[CENTRO] The scan time is currently {0}, Adaptive time is now {1}", scanTimer.ElapsedMilliseconds, AdaptiveScanTime));
                                        }
                                    //  END Adaptive time change
                                        SensorTrignoRf sen = CreateComponent(m_cent, mode2, sid, displayName, ind, -1);
                                        Guid tempGuid = sen.Id;
                                        // Big-endian 16-bit battery count, converted to a voltage
                                        // and then to a percentage.
                                        ushort tempBatteryCount = packet[10];
                                        tempBatteryCount <<= 8;
                                        tempBatteryCount += packet[11];
                                        float tempBatteryVoltage = CalculateBatteryVoltage(tempBatteryCount);
                                        float tempBatteryPercentage = CalculateBatteryPercent(tempBatteryVoltage);
                                        sen.Properties.mBatteryVoltage = tempBatteryVoltage;
                                        sen.Properties.mBatteryPercent = tempBatteryPercentage;
                                        // Passes only when bits 0x02 and 0x04 of packet[12] are
                                        // both clear. 0x01 passes and 0x06 fails.
                                        sen.Properties.mSelfTestPassed = (packet[12] & 0x02) == 0 && (packet[12] & 0x04) == 0;
                                        sen.Properties.mPowerOnCount = (packet[13] << 16) + (packet[14] << 8) + packet[15];
                                        sen.Properties.mPowerOnTimeSeconds = (packet[16] << 24) + (packet[17] << 16) + (packet[18] << 8) + packet[19];
                                        sen.Properties.mImuSelfTest = new byte[] { packet[20], packet[21], packet[22], packet[23], packet[24], packet[25] };
                                        sen.Properties.mFw = string.Format("{0:x2}-{1:x2}", packet[26], packet[27]);
                                        sen.Properties.mActivationCount = (packet[28] << 16) + (packet[29] << 8) + packet[30];
                                        // Big-endian 24-bit value scaled by 256. Bytes 0, 1, 0
                                        // give 256*256 = 65536.
                                        sen.Properties.mCumulativeChargeTime = ((packet[31] << 16) + (packet[32] << 8) + packet[33]) * 256;
                                        // A registry entry with the same GUID is removed first, so
                                        // the new component replaces it instead of clashing.
                                        if (ComponentRegistry.ContainsKey(tempGuid))
                                        {
                                            Component c = ComponentRegistry[tempGuid];
                                            RemovePhysicalComponent(c);
                                        }
                                        AddPhysicalComponent(sen);
                                    }
                                    else if (comp.Count() == 1) // I will assume this a an allocated sensor.
                                    {
                                        SensorTrignoRf sensor = comp.First();
                                        ushort tempBatteryCount = packet[10];
                                        tempBatteryCount <<= 8;
                                        tempBatteryCount += packet[11];
                                        float tempBatteryVoltage = CalculateBatteryVoltage(tempBatteryCount);
                                        float tempBatteryPercentage = CalculateBatteryPercent(tempBatteryVoltage);
                                        sensor.Properties.mBatteryVoltage = tempBatteryVoltage;
                                        sensor.Properties.mBatteryPercent = tempBatteryPercentage;
                                        sensor.Properties.mSelfTestPassed = (packet[12] & 0x02) == 0 && (packet[12] & 0x04) == 0;
                                        sensor.Properties.mPowerOnCount = (packet[13] << 16) + (packet[14] << 8) + packet[15];
                                        sensor.Properties.mPowerOnTimeSeconds = (packet[16] << 24) + (packet[17] << 16) + (packet[18] << 8) + packet[19];
                                        sensor.Properties.mImuSelfTest = new byte[] { packet[20], packet[21], packet[22], packet[23], packet[24], packet[25] };
                                        sensor.Properties.mFw = string.Format("{0:x2}-{1:x2}", packet[26], packet[27]);
                                    }
                                }
                            }
                        }

                        if ((mode == RunMode.RunSingleBase) || (mode == RunMode.RunDualBase))
                        {
                            // Every slot from 0 to 31 that some allocated component claims but
                            // that had no sub-frame in this packet gets an empty frame flagged as
                            // dropped. The frame carries this frame number and has the slot at
                            // index 3.
                            int slotOfSensorNotInThisPacket = 0;
                            while (slotOfSensorNotInThisPacket < 32)
                            {
                                if ((!allocatedSensorFramesInPacket.ContainsKey(slotOfSensorNotInThisPacket)) && (Components.Where(x => x.State == SelectionState.Allocated && x.Slots.Contains(slotOfSensorNotInThisPacket)).Count() > 0))
                                {
                                    byte[] packetWithMissingSensor = new byte[64];
                                    packetWithMissingSensor[0] = buf[0];
                                    packetWithMissingSensor[1] = buf[1];
                                    packetWithMissingSensor[3] = (byte)slotOfSensorNotInThisPacket;
                                    ProcessFrame(baseOffset, true, packetWithMissingSensor, slotOfSensorNotInThisPacket);
                                }
                                slotOfSensorNotInThisPacket++;
                            }
                        }

                        // Recorded in every mode, so the next gap check compares against this
                        // packet.
                        latestFrameRF = num_frame;
                        break;

                    case PACKET_TYPE.WIRED_ANALOG_DATA:
                        //Only send the frame along if were allocated for one...
                        if (Components.Where(x => x.Id == mWiredAnalogInputGuids[baseOffset] && x.State == SelectionState.Allocated).Count() > 0)
                        {
                            int count;
                            count = buf[0] << 8;
                            count += buf[1];
                            Guid sensorIdWired = mWiredAnalogInputGuids[baseOffset];
                            // The first analog packet of a run adds frames 1 to 3 flagged as
                            // dropped, using the current buffer, and sets the counter to 3. A
                            // first count of 4 then shows no gap, while a count of 6 fills 4 and
                            // 5.
                            if (latestFrameAnalog == -1) // Correct the "start" chop of the playback buffer (we'll write 3 frames of 0 to arrive at a system frame of 3)
                            {
                                for (ushort i = 1; i < 4; i++)
                                {
                                    ProcessAnalogFrame(sensorIdWired, true, i, buf);
                                }
                                latestFrameAnalog = 3;
                            }
                            if (count > latestFrameAnalog + 1)
                            {
                                ApiTrace.Message(string.Format("ANALOG DROP! Recieved: {0}: Expected {1}", count, latestFrameAnalog + 1));
                                ProcessDroppedAnalogUsbFrames(baseOffset, count, ref latestFrameRF, ref latestFrameAnalog);
                            }
                            ProcessAnalogFrame(sensorIdWired, false, (ushort)count, buf);
                            latestFrameAnalog = count;
                        }
                        break;
                    case PACKET_TYPE.DROPPED_FRAME:
                        // These packet types go straight back to the loop. That has the same
                        // effect as break here, since nothing follows the switch.
                        continue;
                    case PACKET_TYPE.RF_DIAGNOSTIC_INFO:
                        continue;
                    case PACKET_TYPE.OUTSTANDING_QUEUE_PACKETS:
                        continue;
                }
            }
            //--------------------End the connection stuff---------------------------//

            // END PREPARING OR STARTING
            if (mode == RunMode.SensorAssignment)
            {
                m_cent.StopWirelessBeacons();
            }
            else
            {
                m_cent.Stop();
            }
            m_cent.Flush();
            m_cent.Close();
            DatasourceState = EXCLUSIVE_STATE.NONE;
        }

        /// <summary>
        /// Stores the settings, removes any existing analog component for the base and, unless the
        /// new settings are DISABLED, registers a fresh one under the same GUID. Returns false only
        /// if the removal fails, and by then the new settings are already stored.
        /// </summary>
        public bool SetWiredAnalogInputConfiguration(int deviceIndex, WiredAnalogInputSettings settings)
        {
            mWiredAnalogInputSettings[deviceIndex] = settings;
            if (ComponentRegistry.ContainsKey(mWiredAnalogInputGuids[deviceIndex]))
            {
                Component removed;
                if (!ComponentRegistry.TryRemove(mWiredAnalogInputGuids[deviceIndex], out removed))
                {
                    return false;
                }
            }
            if (settings.mChannelSettings != WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.DISABLED)
            {
                AddPhysicalComponent(new WiredAnalogInputComponent(mWiredAnalogInputGuids[deviceIndex], settings));
            }
            return true;
        }

        /// <summary>
        /// Always returns true. An index outside the base range throws instead.
        /// </summary>
        public bool GetWiredAnalogInputConfigurations(int deviceIndex, out WiredAnalogInputSettings settings)
        {
            settings = mWiredAnalogInputSettings[deviceIndex];
            return true;
        }

        /// <summary>
        /// Reads the whole file. An empty file returns 1 without touching the base. Otherwise it
        /// returns the update result, aimed at the SOM controller of the chosen base. A missing
        /// file throws from ReadAllBytes.
        /// </summary>
        public int TestFirmwareUpdate(int deviceIndex, string fileName, string fullFilePath)
        {
            byte[] tmpData = File.ReadAllBytes(fullFilePath);
            if (tmpData.Length < 1)
            {
                ApiTrace.Message("Empty files not allowed.");
                return 1;
            }
            return CentroSerialization.UpdateCentroFromFile(CentroSerialization.CENTRO_CONTROLLER.SOM, fileName, tmpData, ref mTrignoComms[deviceIndex]);
        }

        /// <summary>
        /// Same replace pattern as the analog setter. A component is registered only when the
        /// settings hold at least one event marker.
        /// </summary>
        public bool SetEventMarkerConfiguration(int deviceIndex, EventMarkerSettings settings)
        {
            mEventMarkerSettings[deviceIndex] = settings;
            if (ComponentRegistry.ContainsKey(mEventMarkerGuids[deviceIndex]))
            {
                Component removed;
                if (!ComponentRegistry.TryRemove(mEventMarkerGuids[deviceIndex], out removed))
                {
                    return false;
                }
            }
            if (settings.EventMarkers.Length != 0)
            {
                AddPhysicalComponent(new EventMarkerComponent(mEventMarkerGuids[deviceIndex], settings));
            }
            return true;
        }

        /// <summary>
        /// Always returns true with whatever settings were last stored for the index.
        /// </summary>
        public bool GetEventMarkerConfigurations(int deviceIndex, out EventMarkerSettings settings)
        {
            settings = mEventMarkerSettings[deviceIndex];
            return true;
        }

        /// <summary>
        /// Aligns an analog frame number, holds frames back until the start trigger's frame is
        /// reached, records the stop frame, then strips the two-byte frame number and queues the
        /// rest as a frame.
        /// </summary>
        internal void ProcessAnalogFrame(Guid sensorId, bool droppedFrame, ushort fn, byte[] buf)
        {
            TrignoTrigger triggers = (DsConfig as TrignoDsConfig).Trigger;
            if (droppedFrame)
            {
                // Gap and padding frames increase the component's dropped-frame count.
                base.GetSensorProperties(sensorId).mDroppedFrames++;
            }
            uint alignedFrame = fn;
            ushort numUnalignedFrames = 0;
            // The sensor delay of the matching component is passed in, so alignment takes it into
            // account.
            TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_RF, sensorId, fn, 0, ref alignedFrame, ref numUnalignedFrames, Components.Where(x => x.Id == sensorId).FirstOrDefault().SensorDelay, true);
            // With a start trigger, frames are dropped until it is received. After that, only the
            // frame equal to startFrame passes, and it sets the analog flag. Later frames then
            // pass freely. Once the wireless flag is also set, emitted frames carry startFrame 0.
            if (triggers.StartTrig)
            {
                if (triggers.Status.startTrigReceived)
                {
                    if (!triggers.Status.startFlagAnalog) // Only run this for the first frame found
                    {
                        if (fn != triggers.Status.startFrame)
                        {
                            return; // Do not start yet
                        }
                        else
                        {
                            triggers.Status.startFlagAnalog = true; // Only trigger once.
                            //Let's see if we've already triggered on the other frame two.
                            if (triggers.Status.startFlagAnalog && triggers.Status.startFlag)
                            {
                                triggers.Status.startFrame = 0; // We've already started. But send a 0'ed singed number to confirm trigger
                            }
                        }
                    }
                }
                else
                {
                    return; // Don't send frame if trigger not met yet
                }
            }

            // Stop handling never holds frames back. When the stop frame arrives it sets the
            // analog flag, and if the wireless side has already stopped, stopFrame becomes this
            // frame's aligned number.
            if (triggers.StopTrig && triggers.Status.stopTrigReceived && !triggers.Status.stopFlagAnalog)
            {
                //Not using dhm, the base starts/stops EMG+ACC when this happens.
                if (fn == triggers.Status.stopFrame)
                {
                    triggers.Status.stopFlagAnalog = true;
                    if (triggers.Status.stopFlag && triggers.Status.stopFlagAnalog)
                    {
                        triggers.Status.stopFrame = alignedFrame;
                    }
                }
            }

            //Copy data and send the frame along
            byte[] buf2 = new byte[buf.Length - 2];
            Array.Copy(buf, 2, buf2, 0, buf.Length - 2);
            mOutputQueue.Add(new TrignoFrame(sensorId, alignedFrame,
                triggers.Status.startTime, triggers.Status.startFrame,
                triggers.Status.stopTime, triggers.Status.stopFrame,
                droppedFrame, SourceType.TRIGNO_RF, buf2));
           
        }

        /// <summary>
        /// Queues an event-marker frame. It takes the frame number from bytes 2 to 3 and uses bytes
        /// 0, 1, 4 and 5 as the payload. Alignment uses zero delay.
        /// </summary>
        internal void ProcessEventMarker(Guid id, byte[] buf)
        {
            TrignoTrigger triggers = (DsConfig as TrignoDsConfig).Trigger;
            ushort frameNumber;
            frameNumber = (ushort)(buf[2] << 8);
            frameNumber += buf[3];
            uint alignedFrame = frameNumber;
            ushort numUnalignedFrames = 0;
            TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_RF, id, frameNumber, 0, ref alignedFrame, ref numUnalignedFrames, 0, true);
            if (triggers.StartTrig)
            {
                // Before the start trigger, markers are dropped. After it, and until the wireless
                // start flag is set, only the marker at startFrame passes.
                if (triggers.Status.startTrigReceived)
                {
                    if (!triggers.Status.startFlag)
                    {
                        if (frameNumber != triggers.Status.startFrame)
                        {
                            return; // Do not start
                        }
                    }
                }
                else
                {
                    return; // Don't send frame if trigger not met yet
                }
            }
            byte[] milliseconds = new byte[] { buf[0], buf[1], buf[4], buf[5] };
            mOutputQueue.Add(new TrignoFrame(id, alignedFrame,
                                triggers.Status.startTime, triggers.Status.startFrame,
                                triggers.Status.stopTime, triggers.Status.stopFrame,
                                false, SourceType.TRIGNO_RF, milliseconds));
        }

        /// <summary>
        /// Fills a gap in wireless frame numbers. Each missing frame gets a dropped frame for every
        /// allocated slot that is valid on this base and, if analog is allocated, one analog frame.
        /// For example, with last frame 297 and fn 300, frames 298 and 299 are filled. The caller
        /// then records fn as the latest frame.
        /// </summary>
        internal void ProcessDroppedRFUsbFrames(int baseOffset, int fn, ref int latestFrameRF, ref int latestFrameAnalog)
        {
            int maxFrameNumber = 65536;
            bool droppedPacket = false;
            byte[] data = new byte[256];
            // Nothing has been received yet, so there is no baseline to measure a gap from.
            if (latestFrameRF == -1) // No need to catch analog packets if we haven't started collecting yet
            {
                return;
            }
            // Frame numbers must fit in 16 bits, so any value of 65536 or more is rejected.
            if (fn > (maxFrameNumber - 1))
            {
                return; //invalid frame number, base is may have recently turned on.
            }
            bool missingAnalog = Components.Where(x => x.Id == mWiredAnalogInputGuids[baseOffset] && x.State == SelectionState.Allocated).Count() > 0;
            if (latestFrameRF != (fn - 1))
            {
                // Stepping modulo 65536 lets a gap that runs across the wrap from 65535 to 0 be
                // filled.
                while (((latestFrameRF + 1) % maxFrameNumber) != fn)
                {
                    latestFrameRF += 1;
                    for (int sensor = 0; sensor < 32; sensor++)
                    {
                        if (Components.Where(x => x.State == SelectionState.Allocated && x.Slots.Contains(sensor)).Count() > 0)
                        {
                            droppedPacket = true;
                            ushort frameNumber = (ushort)latestFrameRF;
                            data[0] = (byte)(frameNumber >> 8);
                            data[1] = (byte)frameNumber;
                            if (mTrignoComms[baseOffset].IsTypeValidSlot(sensor))
                            {
                                ProcessFrame(baseOffset, true, data, sensor);
                            }
                        }
                    }
                    if (missingAnalog)
                    {
                        latestFrameAnalog += 1;
                                                // Process Analog
                        data = new byte[1460];
                        ProcessAnalogFrame(mWiredAnalogInputGuids[baseOffset], true, (ushort)latestFrameAnalog, data);
                    }
                }
            }
            // Notify if rf usb comm was stalled elsewhere! Otherwise it's a transmission error
            if (droppedPacket)
            {
                ApiTrace.Message("USB communication stalled by another driver.");
            }
        }

        /// <summary>
        /// Fills an analog gap one frame at a time and advances the wireless counter only while it
        /// stays below fn-1. With both counters at 3 and fn 6, analog gets 4 and 5, while the
        /// wireless counter reaches 4 and then stops.
        /// </summary>
        internal void ProcessDroppedAnalogUsbFrames(int baseOffset, int fn, ref int latestFrameRF, ref int latestFrameAnalog)
        {
            int maxFrameNumber = 65536;
            bool droppedPacket = false;
            byte[] data = new byte[256];
            if (latestFrameAnalog == -1) // No need to catch analog packets if we haven't started collecting yet
            {
                return;
            }
            if (fn > (maxFrameNumber - 1))
            {
                return; //invalid frame number, base is may have recently turned on.
            }
            while (((latestFrameAnalog + 1) % maxFrameNumber) != fn)
            {
                if (Components.Where(x => x.Id == mWiredAnalogInputGuids[baseOffset] && x.State == SelectionState.Allocated).Count() > 0)
                {
                    latestFrameAnalog += 1;
                                            // Process Analog
                    data = new byte[1460];
                    ProcessAnalogFrame(mWiredAnalogInputGuids[baseOffset], true, (ushort)latestFrameAnalog, data);
                }
                if ((latestFrameRF + 1) < (fn - 1))
                {
                    latestFrameRF += 1;
                    for (int sensor = 0; sensor < 32; sensor++)
                    {
                        if (Components.Where(x => x.State == SelectionState.Allocated && x.Slots.Contains(sensor)).Count() > 0)
                        {
                            droppedPacket = true;
                            ushort frameNumber = (ushort)latestFrameRF;
                            data[0] = (byte)(frameNumber >> 8);
                            data[1] = (byte)frameNumber;
                            if (mTrignoComms[baseOffset].IsTypeValidSlot(sensor))
                            {
                                ProcessFrame(baseOffset, true, data, sensor);
                            }
                        }
                    }
                }
            }
            // Notify if rf usb comm was stalled elsewhere! Otherwise it's a transmission error
            if (droppedPacket)
            {
                ApiTrace.Message("USB communication stalled by another driver.");
            }
        }

        /// <summary>
        /// Refuses to run while the base is busy. Otherwise it marks the base busy, runs wireless
        /// beacons with argument 2 until five seconds after entry, then stops, flushes and closes
        /// it. Returns true only when that whole sequence finished. A failed open or start returns
        /// false.
        /// </summary>
        public bool TurnOffAllSensors(int baseIndex)
        {
            // The 5000 ms countdown starts here, so opening the link and starting the beacons use
            // up part of it.
            CancellationTokenSource timer = new CancellationTokenSource(5000);
            bool complete = false;
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            DatasourceState = EXCLUSIVE_STATE.STREAMING;
            Tasks.Task.Run(() =>
            {
                if (!mTrignoComms[baseIndex].Open())
                {
                    ApiTrace.Message("Could not open a connection to base unit " + baseIndex.ToString());
                    return;
                }
                ApiTrace.Message("Run wireless beacons to turn off all sensors...");
                if (!mTrignoComms[baseIndex].StartWirelessBeacons(2))
                {
                    ApiTrace.Message("Could not start base " + baseIndex.ToString());
                    mTrignoComms[baseIndex].Flush();
                    mTrignoComms[baseIndex].Close();
                    complete = false;
                    return;
                }
                // Polls the token with no delay until the countdown has expired.
                while (!timer.IsCancellationRequested)
                {

                }
                mTrignoComms[baseIndex].StopWirelessBeacons();
                mTrignoComms[baseIndex].Stop();
                mTrignoComms[baseIndex].Flush();
                mTrignoComms[baseIndex].Close();
                complete = true;
                ApiTrace.Message("All sensors turned off.");
            }).Wait();
            // Runs after the inner task has finished, on both the success and the failure paths.
            DatasourceState = EXCLUSIVE_STATE.NONE;
            return complete;
        }
    }
}
