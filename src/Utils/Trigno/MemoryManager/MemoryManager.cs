/*
 * Keeps, for each connected base keyed by its hash code, an in-memory copy of the sensor pairing
 * table held in that base's flash, and writes it back when it changes. InitialRead fills the copy
 * from flash: segment 0 holds device info, segment 1 a big-endian sensor count, segments 2 onward
 * four 8-byte sensor entries each, and segment 511 a version byte. NewSensor,
 * AssertComponentInformation, UpdateLinkMode and the quarantine methods then change the live copy.
 * UpdateDeviceMemory compares it with a snapshot taken by LoadComparisonDictionary and, only if
 * they differ, erases flash and rewrites every segment. Flash is touched only in Hybrid mode for
 * non-Centro devices, and one RememberedSensorCount serves every device of an instance.
 */
namespace SolmeLix.Utils.Trigno.MemoryManager
{
    using SolmeLix.Components.TrignoLink;
    using SolmeLix.Components.TrignoRf;
    using SolmeLix.EvrelixDevices;
    using SolmeLix.Utils.TrignoConfiguration;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// One instance holds state for any number of devices in dictionaries keyed by
    /// device.GetHashCode(). Most methods index these dictionaries directly, so a device must go
    /// through InitialRead first (or UpdatePairingOrderModel, which creates the pairing map only).
    /// </summary>
    internal class MemoryManager
    {
        //====================================================================================================
        //
        // Constants
        //
        //====================================================================================================

        static private byte LatestMemoryVersion = 13;

        //====================================================================================================
        //
        // Private
        //
        //====================================================================================================

        private Dictionary<int, SensorInfo[]> ComponentInformation = new Dictionary<int, SensorInfo[]>();
        /// <summary>
        /// Number of sensor entries in flash, read from segment 1 and raised for each new SID added
        /// outside initialization. It decides both the slot of the next new sensor and how many
        /// segments are read and written. The counter is shared by every device this instance
        /// serves.
        /// </summary>
        private int RememberedSensorCount = 0;

        //-----< Writing >---
        internal bool MarkedForUpdate;

        //====================================================================================================
        //
        // Internal Variables
        //
        //====================================================================================================

        internal Dictionary<int, byte> MemoryVersion = new Dictionary<int, byte>();
        /// <summary>
        /// Raw 32-byte segment 0 per device, present only for Hybrid non-Centro devices. For a link
        /// device, bytes 0, 1, 3 and 4 hold the transmission mode and the device-type bitmasks
        /// managed by UpdateLinkMode and GetLinkMode.
        /// </summary>
        private Dictionary<int, byte[]> DeviceInfoSegmentData = new Dictionary<int, byte[]>();
        /// <summary>
        /// Live pairing table: device hash code to a map from SID to entry. An entry's
        /// SegmentNumber and IndexNumber give its flash slot, and writing looks entries up by slot
        /// rather than by SID.
        /// </summary>
        internal Dictionary<int, Dictionary<int, MemoryEntry>> PairingOrderMemory
            = new Dictionary<int, Dictionary<int, MemoryEntry>>();
        /// <summary>
        /// Copies of the pairing maps and device info arrays taken by LoadComparisonDictionary.
        /// MemoryHasChanged compares the live data against these copies to decide whether flash
        /// must be rewritten.
        /// </summary>
        private Dictionary<int, Dictionary<int, MemoryEntry>> PairingOrderMemory_forComparisonOnly
            = new Dictionary<int, Dictionary<int, MemoryEntry>>();
        private Dictionary<int, byte[]> DeviceInfoSegmentData_forComparisonOnly = new Dictionary<int, byte[]>();

        /// <summary>
        /// Off makes most operations return early. Hybrid is the only mode in which flash is read
        /// or written.
        /// </summary>
        internal MEMORY_OPERATIONS mMemoryOp;

        /// <summary>
        /// Source type per device, recorded by InitialRead. It selects the link or the Trigno entry
        /// byte layout when reading, writing, cloning and comparing.
        /// </summary>
        internal Dictionary<int, SourceType> DeviceType = new Dictionary<int, SourceType>();

        /// <summary>
        /// Set when any entry read from flash or asserted by a caller carries the quarantine flag.
        /// Nothing in this class sets it back to false.
        /// </summary>
        internal bool mUnsafeExitDetected = false;

        //====================================================================================================
        //
        // Public API
        //
        //====================================================================================================

        /// <summary>
        /// Stores the SensorInfo of the device, then saves it to the pairing order memory.
        /// </summary>
        /// <param name="deviceHashCode"></param>
        /// <param name="componentSpecificMemoryProfiles"></param>
        /// <returns></returns>
        public bool AssertComponentInformation(int deviceHashCode, SensorInfo[] componentSpecificMemoryProfiles)
        {
            // The mode is set on every call, so later reads and writes on this instance go to
            // flash even if memory had been Off.
            mMemoryOp = MEMORY_OPERATIONS.Hybrid;

            // The caller's array replaces any earlier one for the device, and its entries are then
            // pushed into the pairing map.
            if (!ComponentInformation.ContainsKey(deviceHashCode))
            {
                ComponentInformation.Add(deviceHashCode, componentSpecificMemoryProfiles);
            }
            else
            {
                ComponentInformation[deviceHashCode] = componentSpecificMemoryProfiles;
            }

            // Returns false and leaves the pairing map untouched if the device has no map yet,
            // though the array is still stored.
            return UpdatePairingOrderMemory(deviceHashCode);
        }

        public SensorInfo[] RetrieveComponentInformation(int deviceHashCode)
        {
            // The array is rebuilt from the pairing map on every call. It therefore reflects
            // entries added by NewSensor or read from flash, not the array last passed to
            // AssertComponentInformation.
            UpdatePairingOrderModel(deviceHashCode);
            return ComponentInformation[deviceHashCode];
        }

        //----------------------------------------------------------------------------------------------------
        //
        // QUID -> SID
        //
        //----------------------------------------------------------------------------------------------------

        /// <summary>
        /// Takes all stored SensorInfo entries of the device and saves each in the pairing order memory by its SID.
        /// Call RetrieveComponentInformation to get the collection back.
        ///
        /// This will overwrite already stored memory of the same SID.  The assumption is that all entries
        /// in the input array of SensorInfo are most recent updates.
        /// </summary>
        internal bool UpdatePairingOrderMemory(int deviceHashCode)
        {
            // A missing map means the device was never read or modelled; entries are not created
            // here.
            if (!PairingOrderMemory.ContainsKey(deviceHashCode))
            {
                return false;
            }

            foreach (SensorInfo si in ComponentInformation[deviceHashCode])
            {
                // Each SensorInfo becomes a Trigno-layout entry that keeps the segment and index
                // it carries, so the caller decides the flash slot.
                TrignoSensorMemoryEntry memoryEntry = new TrignoSensorMemoryEntry(
                                                                    si.SID,
                                                                    si.SegmentNumber,
                                                                    si.IndexNumber,
                                                                    si.StickerNumber,
                                                                    si.SlotNumber,
                                                                    si.Mode,
                                                                    si.Dio_0,
                                                                    si.Dio_1,
                                                                    si.Dio_6,
                                                                    si.qFlag);

                // Sticky OR: one flagged sensor marks an unsafe exit for the whole instance.
                mUnsafeExitDetected = mUnsafeExitDetected || si.qFlag;

                // update memory
                //
                if (PairingOrderMemory[deviceHashCode].ContainsKey(si.SID))
                {
                    // Keyed by SID, so two SensorInfo items with the same SID leave only the later
                    // one. RememberedSensorCount is not changed here, so an entry is written to
                    // flash only if its segment lies within the counted segments.
                    PairingOrderMemory[deviceHashCode][si.SID] = memoryEntry;
                }
                else
                {
                    PairingOrderMemory[deviceHashCode].Add(si.SID, memoryEntry);
                }
            }

            return true;
        }

        internal bool UpdatePairingOrderModel(int deviceHashCode)
        {
            // Creates an empty map for an unknown device, so later lookups by this device's key
            // find a map.
            if (!PairingOrderMemory.ContainsKey(deviceHashCode))
            {
                PairingOrderMemory.Add(deviceHashCode, new Dictionary<int, MemoryEntry>());
            }

            if (!ComponentInformation.ContainsKey(deviceHashCode))
            {
                // The array is sized to the map, so a device with no stored sensors gets an empty
                // array rather than a missing key.
                ComponentInformation.Add(deviceHashCode, new SensorInfo[PairingOrderMemory[deviceHashCode].Count]);
            }
            else
            {
                ComponentInformation[deviceHashCode] = new SensorInfo[PairingOrderMemory[deviceHashCode].Count];
            }

            // store the model to retreive...
            //
            int j = 0;
            // Array order follows the enumeration order of the map's values, not segment and index
            // order.
            foreach (TrignoSensorMemoryEntry tsme in PairingOrderMemory[deviceHashCode].Values)
            {
                // The SensorInfo constructor takes segment and index last, unlike the entry
                // constructor.
                ComponentInformation[deviceHashCode][j] = new SensorInfo(
                                                            tsme.SID,
                                                            tsme.StickerNumber,
                                                            tsme.SlotNumber,
                                                            tsme.Mode,
                                                            tsme.DIO_0,
                                                            tsme.DIO_1,
                                                            tsme.DIO_6,
                                                            tsme.QuarantineFlag,
                                                            tsme.SegmentNumber,
                                                            tsme.IndexNumber);
                j++;
            }
            return true;
        }

        /// <summary>
        /// True only for MEMORY_OPERATIONS.Off. Other modes that are not Hybrid pass this check,
        /// but the read and write helpers still skip flash for them.
        /// </summary>
        internal bool MEMORY_OFF
        {
            get
            {
                return mMemoryOp == MEMORY_OPERATIONS.Off;
            }
        }

        /// <summary>
        /// False for a device with no recorded version. InitialRead records one for every device it
        /// handles past its Off check; Centro and non-Hybrid devices get the current version
        /// without any flash read.
        /// </summary>
        internal bool IsLatest(int hashCode)
        {
            if (!MemoryVersion.ContainsKey(hashCode))
            {
                return false;
            }
            return MemoryVersion[hashCode] == LatestMemoryVersion;
        }

        //====================================================================================================
        //
        // Internal API
        //
        //====================================================================================================
        //----------------------------------------------------------------------------------------------------
        //
        // Reading
        //
        //----------------------------------------------------------------------------------------------------

        /// <summary>
        /// Initializes the basic memory model within the memory manager.  reads through entire memory and
        /// processes until end of data.  This memory is dynamically allocated to the comm hashcode.  This function is
        /// also responsible for previous comm memory convergence into the latest form.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="dsType"></param>
        public void InitialRead(
            BaseComms device,
            SourceType dsType)
        {
            // With memory off nothing is registered for the device: no pairing map, type or
            // version.
            if (this.MEMORY_OFF)
            {
                return;
            }

            //
            // perform the read once to get version and number of sensors.
            //

            var memoryDatabaseForComm = new Dictionary<int, MemoryEntry>();
            // Dictionary.Add throws on a key that is already present, so InitialRead must run only
            // once per device hash code.
            this.PairingOrderMemory.Add(device.GetHashCode(), memoryDatabaseForComm);
            this.DeviceType.Add(device.GetHashCode(), dsType);

            // Segment 0 is read before the version check, so device info is kept even when the
            // sensor segments are skipped.
            this.ReadDeviceInfoDataSegment(device);

            // Sensor segments are read for the current version and for version 10. Any other
            // stored version leaves the pairing map empty, so the next write rebuilds flash only
            // from entries added afterwards.
            if (this.CheckForFlagAtEndOfFile(device))
            {
                // The count must be read first, because GetSegmentCount uses it to bound
                // ReadAllSensorSegments.
                this.ReadMemoryCountSegment(device);
                this.ReadAllSensorSegments(device);
            }
            else if (this.MemoryVersion[device.GetHashCode()] == 10)
            {
                this.ReadMemoryCountSegment(device);
                this.ReadAllSensorSegments(device);
            }

            // The snapshot is taken after reading, so memory that has not changed compares equal
            // and UpdateDeviceMemory skips the write.
            this.LoadComparisonDictionary();
        }

        internal void ReadDeviceInfoDataSegment(BaseComms device)
        {
            // Segment 0 is only read for non-Centro devices in Hybrid mode. Other devices get no
            // device info entry, and the link mode methods index it directly.
            if (this.mMemoryOp == MEMORY_OPERATIONS.Hybrid && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                // ReadMemory always returns 32 bytes, so every device info array is 32 bytes long,
                // which MemoryHasChanged relies on.
                var data = this.ReadMemory(device, 0);
                this.DeviceInfoSegmentData.Add(device.GetHashCode(), data);
            }
        }

        /// <summary>
        /// Returns whether the sensor segments can be read in the current layout. Centro and
        /// non-Hybrid devices are given the current version without any flash access and always
        /// return true.
        /// </summary>
        private bool CheckForFlagAtEndOfFile(BaseComms device)
        {
            if (this.mMemoryOp == MEMORY_OPERATIONS.Hybrid && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                var data = this.ReadMemory(device, 511);
                // Only byte 0 of segment 511 is used, as the stored version.
                this.MemoryVersion.Add(device.GetHashCode(), data[0]);
            }
            else
            {
                this.MemoryVersion[device.GetHashCode()] = MemoryManager.LatestMemoryVersion;
                return true;
            }
            return this.MemoryVersion[device.GetHashCode()] == MemoryManager.LatestMemoryVersion;
        }

        private void ReadMemoryCountSegment(BaseComms device)
        {
            if (this.mMemoryOp == MEMORY_OPERATIONS.Hybrid && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                var data = this.ReadMemory(device, 1);
                // The count is stored big-endian in bytes 0 and 1: for example 0x00, 0x06 gives 6
                // sensors. The all-ones value 0xFFFF is taken as zero.
                this.RememberedSensorCount = (data[0] << 8 | data[1]);
                if (this.RememberedSensorCount == 65535)
                {
                    this.RememberedSensorCount = 0;
                }
            }
        }

        private void ReadAllSensorSegments(BaseComms device)
        {
            if (this.mMemoryOp == MEMORY_OPERATIONS.Hybrid && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                // With 6 sensors GetSegmentCount gives 4, so segments 2 and 3 are read, eight
                // slots in all. Slots past the count are read too, and they are kept if their SID
                // is not 0 or 0xffffff.
                int lastsegment = this.GetSegmentCount();
                for (int i = 2; i < lastsegment; i++)
                {
                    var data = this.ReadMemory(device, i);
                    var memoryEntryList = this.ConstructMemoryEntryList(device, i, data);
                    foreach (MemoryEntry entry in memoryEntryList)
                    {
                        // Passing true keeps the count read from segment 1 unchanged while the
                        // entries are added.
                        this.AddSensorMemoryEntry(entry, device, true);
                    }
                }
            }
        }

        /// <summary>
        /// The return value means that the caller should mark memory for update. It is true for a
        /// null entry, for an overwrite of a known SID, or for a new SID outside initialization. It
        /// is false for SID 0xffffff or 0 and for new SIDs added during initialization, where the count
        /// was already read from segment 1.
        /// </summary>
        private bool AddSensorMemoryEntry(MemoryEntry entry, BaseComms device, bool initialization_dontUpdateSensorCount = false)
        {
            // Starts true, so a null entry asks for an update. It is cleared only for a new SID
            // added during initialization.
            bool sensorCountChanged = true;

            if (entry == null)
            {
                return sensorCountChanged;
            }

            int sid = entry.SID;
            // An SID of 0xffffff, or 0 (an empty entry), is never stored.
            if (sid == 0xffffff || sid == 0)
            {
                return false;
            }

            // A known SID keeps its key, and the whole entry is replaced, including its segment
            // and index. This still returns true even if no field differs.
            if (this.PairingOrderMemory[device.GetHashCode()].ContainsKey(sid))
            {
                this.PairingOrderMemory[device.GetHashCode()][sid] = entry;
            }
            else
            {
                this.PairingOrderMemory[device.GetHashCode()].Add(sid, entry);
                if (!initialization_dontUpdateSensorCount)
                {
                    // Each new SID outside initialization raises the count that NewSensor used to
                    // pick this entry's slot.
                    this.RememberedSensorCount++;
                }
                else
                {
                    sensorCountChanged = false;
                }
            }
            return sensorCountChanged;
        }

        internal void NewSensor(SensorTrignoRf sensor, BaseComms device)
        {
            if (this.MEMORY_OFF)
            {
                return;
            }

            int sid = sensor.Properties.Sid;

            int SegmentNumber = 0;
            int IndexNumber = 0;

            // A known SID reuses its existing flash slot, so re-pairing a sensor rewrites it in
            // place.
            if (this.PairingOrderMemory[device.GetHashCode()].ContainsKey(sid))
            {
                SegmentNumber = this.PairingOrderMemory[device.GetHashCode()][sid].SegmentNumber;
                IndexNumber = this.PairingOrderMemory[device.GetHashCode()][sid].IndexNumber;
            }
            else
            {
                // A new SID takes the slot after the last counted one, four entries per segment
                // starting at segment 2. With 5 remembered sensors: 5 / 4 + 2 = segment 3, and 5 %
                // 4 = index 1.
                SegmentNumber = this.RememberedSensorCount / 4 + 2;
                IndexNumber = this.RememberedSensorCount % 4;
            }

            //
            // returns if the sensor count has actually changed. (was it a new sensor by DSYSNumber or was it an adjust by SID)
            if (this.AddSensorMemoryEntry(
                new TrignoSensorMemoryEntry(
                    sid: sid,
                    SegmentNumber: SegmentNumber,
                    IndexNumber: IndexNumber,
                    stickerNumber: sensor.PairNumber,
                    slotNumber: sensor.Slots[0],
                    mode: sensor.Configuration.AvailableSampleModes[sensor.DefaultMode],
                    dio_0: sensor.Configuration.DigitalOutput0,
                    dio_1: sensor.Configuration.DigitalOutput1,
                    dio_6: sensor.Configuration.DigitalOutput2,
                    qFlag: false),
                device))
            {
                // Set when AddSensorMemoryEntry reports a new or replaced SID. Only
                // UpdateDeviceMemory clears it.
                this.MarkedForUpdate = true;
            }
        }

        internal void NewSensor(SensorTrignoLink sensor, BaseComms device)
        {
            if (this.MEMORY_OFF)
            {
                return;
            }

            int SegmentNumber = 0;
            int IndexNumber = 0;

            int sid = sensor.Sid;
            // Slot choice matches the Trigno NewSensor: reuse a known SID's slot, or else take the
            // next slot after RememberedSensorCount.
            if (this.PairingOrderMemory[device.GetHashCode()].ContainsKey(sid))
            {
                SegmentNumber = this.PairingOrderMemory[device.GetHashCode()][sid].SegmentNumber;
                IndexNumber = this.PairingOrderMemory[device.GetHashCode()][sid].IndexNumber;
            }
            else
            {
                SegmentNumber = this.RememberedSensorCount / 4 + 2;
                IndexNumber = this.RememberedSensorCount % 4;
            }

            // The flag after the slot position is true for a Bluetooth link sensor. The remaining
            // fields come from the sensor's type, memory lock and link mode.
            if (this.AddSensorMemoryEntry(new LinkSensorMemoryEntry(
                                                sensor.Sid,
                                                SegmentNumber,
                                                IndexNumber,
                                                sensor is SensorTrignoLinkBT,
                                                (byte)sensor.Type,
                                                sensor.Properties.MemoryLock,
                                                sensor.LinkMode), device))
            {
                this.MarkedForUpdate = true;
            }
        }

        //----------------------------------------------------------------------------------------------------
        //
        // Storing Device Info
        //
        //----------------------------------------------------------------------------------------------------

        internal bool UpdateLinkMode(
            BaseComms device,
            LINK_TRANSMISSION_MODE mode,
            SensorTrignoLinkANT.ANT_DEVICE_TYPE[] ANTdevices,
            SensorTrignoLinkBT.BT_DEVICE_TYPE[] BLEdevices)
        {
            // With memory off this counts as success and nothing is stored; a non-link device
            // returns false.
            if (this.MEMORY_OFF)
            {
                return true;
            }

            if (!device.IsType(TRIGNO_TYPE.LINK))
            {
                return false;
            }

            // Byte 0 holds the mode, and bytes 1, 3 and 4 are rebuilt from zero as bitmasks. Byte
            // 2 is cleared and not otherwise set. Only the in-memory copy changes; flash is
            // written later, when UpdateDeviceMemory finds a difference.
            DeviceInfoSegmentData[device.GetHashCode()][0] = (byte)mode;
            DeviceInfoSegmentData[device.GetHashCode()][1] = 0;
            DeviceInfoSegmentData[device.GetHashCode()][2] = 0;

            // Each ANT type adds its own bit to byte 1: for example BIKE_POWER plus
            // HEART_RATE_STRAP gives 1 + 4 = 0x05. Any other ANT type sets no bit.
            foreach (SensorTrignoLinkANT.ANT_DEVICE_TYPE d in ANTdevices)
            {
                if (d == SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 1;
                }
                else if (d == SensorTrignoLinkANT.ANT_DEVICE_TYPE.MOXY)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 2;
                }
                else if (d == SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 4;
                }
                else if (d == SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 8;
                }
                else if (d == SensorTrignoLinkANT.ANT_DEVICE_TYPE.CADENCE_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 16;
                }
                else if (d == SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 32;
                }
            }

            DeviceInfoSegmentData[device.GetHashCode()][3] = 0;
            DeviceInfoSegmentData[device.GetHashCode()][4] = 0;
            // BLE types fill all eight bits of byte 3 and the low four bits of byte 4. For example
            // MOXY plus AVANTI gives byte 3 = 0x01 and byte 4 = 0x08.
            foreach (SensorTrignoLinkBT.BT_DEVICE_TYPE d in BLEdevices)
            {
                if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.MOXY)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 1;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.DYNAMOMETER)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 2;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.PORTABLE_WORKOUT_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 4;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.VO2_MASK)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 8;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 16;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.CADENCE_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 32;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 64;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 128;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_SENSOR_UNUSED)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][4]++;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 2;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 4;
                }
                else if (d == SensorTrignoLinkBT.BT_DEVICE_TYPE.AVANTI)
                {
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 8;
                }
            }

            return true;
        }

        internal bool GetLinkMode(
            BaseComms device,
            ref LINK_TRANSMISSION_MODE mode,
            ref SensorTrignoLinkANT.ANT_DEVICE_TYPE[] ANTdevices,
            ref SensorTrignoLinkBT.BT_DEVICE_TYPE[] BLEdevices)
        {
            if (this.MEMORY_OFF)
            {
                return true;
            }

            if (!device.IsType(TRIGNO_TYPE.LINK))
            {
                return false;
            }

            // A mode byte of 0 or 255 counts as unset. The method then returns false and leaves
            // all three ref arguments as the caller passed them.
            if (DeviceInfoSegmentData[device.GetHashCode()][0] > 0 &&
                DeviceInfoSegmentData[device.GetHashCode()][0] < 255)
            {
                // The byte is cast straight to the enum, so any value from 1 to 254 passes,
                // whether or not it names a member.
                mode = (LINK_TRANSMISSION_MODE)DeviceInfoSegmentData[device.GetHashCode()][0];
                var SelectedANTDevices = new List<SensorTrignoLinkANT.ANT_DEVICE_TYPE>();
                var SelectedBLEDevices = new List<SensorTrignoLinkBT.BT_DEVICE_TYPE>();

                // Each bit set in byte 1 adds its ANT type in ascending bit order, mirroring
                // UpdateLinkMode. Byte 1 = 0x05 yields BIKE_POWER, then HEART_RATE_STRAP.
                if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x1) != 0)
                {
                    SelectedANTDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x2) != 0)
                {
                    SelectedANTDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.MOXY);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x4) != 0)
                {
                    SelectedANTDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x8) != 0)
                {
                    SelectedANTDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x10) != 0)
                {
                    SelectedANTDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.CADENCE_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x20) != 0)
                {
                    SelectedANTDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_SENSOR);
                }

                // Byte 3 and the low four bits of byte 4 decode the BLE types the same way; the
                // higher bits of byte 4 are not read.
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x1) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.MOXY);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x2) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.DYNAMOMETER);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x4) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.PORTABLE_WORKOUT_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x8) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.VO2_MASK);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x10) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x20) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.CADENCE_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x40) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x80) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x1) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_SENSOR_UNUSED);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x2) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x4) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR);
                }
                if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x8) != 0)
                {
                    SelectedBLEDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.AVANTI);
                }
                // The ref arrays are replaced only on this path, never on the false or memory-off
                // returns.
                ANTdevices = SelectedANTDevices.ToArray();
                BLEdevices = SelectedBLEDevices.ToArray();
                return true;
            }
            return false;
        }

        //----------------------------------------------------------------------------------------------------
        //
        // Writing
        //
        //----------------------------------------------------------------------------------------------------

        internal void CheckQuarantineFlags(BaseComms device, List<SensorTrignoRf> quarantineList)
        {
            if (this.MEMORY_OFF)
            {
                return;
            }

            // Link devices keep no quarantine bit, so they are skipped. A null list does nothing.
            if (quarantineList != null && this.DeviceType[device.GetHashCode()] != SourceType.TRIGNO_LINK)
            {
                foreach (SensorTrignoRf s in quarantineList)
                {
                    // SIDs missing from the pairing map are ignored. The flag is set on the live
                    // entry object, and the snapshot holds separate copies, so MemoryHasChanged
                    // sees the change.
                    if (this.PairingOrderMemory[device.GetHashCode()].ContainsKey(s.Properties.Sid))
                    {
                        (this.PairingOrderMemory[device.GetHashCode()][s.Properties.Sid] as TrignoSensorMemoryEntry).QuarantineFlag = true;
                    }
                }
            }
        }

        internal bool UpdateDeviceMemory(BaseComms device, List<SensorTrignoRf> quarantineList = null)
        {
            
            // Quarantine flags are applied before the mode check, so they reach the in-memory map
            // even when nothing is written.
            this.CheckQuarantineFlags(device, quarantineList);

            // Only Hybrid writes flash. Other modes report success without writing and leave
            // MarkedForUpdate as it is.
            if (this.mMemoryOp != MEMORY_OPERATIONS.Hybrid)
            {
                return true;
            }

            bool memoryRead = true;

            // Skips the erase and write when the live data matches the snapshot, so repeated calls
            // with no change cost no flash cycles.
            if (!this.MemoryHasChanged())
            {
                this.MarkedForUpdate = false;
                return memoryRead;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            ApiTrace.Message("Writing memory, do not close the program or unplug your Trigno system.", new object[] { });

            // A failed erase returns false before anything is written. MarkedForUpdate stays set
            // and the snapshot is left untouched.
            if (device.EraseFlash() != BaseComms.SEND_COMMAND_RESULT.READY)
            {
                return false;
            }

            // Every segment is rebuilt from the maps, from 0 (when device info exists) through the
            // last sensor segment, because the whole flash was just erased.
            Dictionary<int, byte[]> dataToBeWritten = this.ConstructDataToBeEdited(device);
            foreach (int key in dataToBeWritten.Keys)
            {
                // WriteMemory returns true when a segment never reached READY. The loop still goes
                // on to the remaining segments.
                if (this.WriteMemory(device, key, dataToBeWritten[key]))
                {
                    ApiTrace.Message("Could not write segment {0} to base memory", key);
                    memoryRead = false;
                }
            }

            // Segment 511 is written last, with only byte 0 set to the current version, so
            // InitialRead later reads the sensors back in this layout.
            byte[] data = new byte[32];
            data[0] = MemoryManager.LatestMemoryVersion;
            if (this.WriteMemory(device, 511, data))
            {
                ApiTrace.Message("Could not write segment 511 to base memory", new object[] { });
                memoryRead = false;
            }

            // Integer division, so a write of 1.9 seconds logs as 1.
            ApiTrace.Message("Finished writing memory, it took {0} seconds", (sw.ElapsedMilliseconds / 1000));

            // The snapshot is refreshed only after every write succeeded, so a failed write still
            // counts as a change next time.
            if (memoryRead)
            {
                this.LoadComparisonDictionary();
            }

            // Cleared whether or not every segment write succeeded.
            this.MarkedForUpdate = false;

            return memoryRead;
        }

        private int GetSegmentCount()
        {
            // Returns one past the last sensor segment, used as an exclusive bound with a loop
            // starting at 2. For example, 0 sensors gives 2 (no sensor segments), 4 gives 3
            // (segment 2 only), and 5 gives 4 (segments 2 and 3).
            int segmentCount = this.RememberedSensorCount / 4 + 2;
            if ((this.RememberedSensorCount % 4) > 0)
            {
                segmentCount++;
            }

            return segmentCount;
        }

        private MemoryEntry[] ConstructMemoryEntryList(BaseComms device, int SegmentNumber, byte[] Data)
        {
            // Four 8-byte entries per 32-byte segment. Bytes 0 to 2 of each entry are the SID,
            // big-endian.
            MemoryEntry[] memoryEntryList = new MemoryEntry[Data.Length / 8];

            // link doesnt have enough memory for this, so we use a diff one.
            if (this.DeviceType[device.GetHashCode()] == SolmeLix.EvrelixDevices.SourceType.TRIGNO_LINK)
            {
                // Link layout: the SID, then five option bytes passed whole to the entry. Slots
                // with SID 0 stay null, and the initial read ignores them.
                for (int i = 0; i < 4; i++)
                {
                    int offset = 8 * i;
                    // For bytes 0x01, 0x02, 0x03 the SID is 0x010203.
                    int SID = Data[2 + offset] | (Data[1 + offset] << 8) | (Data[0 + offset] << 16);
                    byte[] Options = new byte[5];
                    Buffer.BlockCopy(Data, 0 + 3 + offset, Options, 0, 5);

                    if (SID != 0)
                    {
                        memoryEntryList[i] = new LinkSensorMemoryEntry(
                            sid: SID,
                            SegmentNumber: SegmentNumber,
                            IndexNumber: i,
                            fullSensorData: Options);
                    }
                }
            }
            else
            {

                for (int i = 0; i < 4; i++)
                {
                    int offset = 8 * i;

                    int SID = Data[2 + offset] | (Data[1 + offset] << 8) | (Data[0 + offset] << 16);
                    int Sticker = Data[3 + offset];
                    // Byte 4 packs the slot into its top five bits and bits 9 and 8 of the mode
                    // into its low two bits; byte 5 is the mode's low byte. For byte 4 = 0x29 and
                    // byte 5 = 0x10: slot 0x29 >> 3 = 5, and mode (0x29 & 0x3) << 8 | 0x10 =
                    // 0x110.
                    int Slot = (Data[4 + offset] >> 3);
                    int Mode = ((Data[4 + offset] & 0x3) << 8) | (Data[5 + offset]);
                    // Byte 7 carries four flags, from bit 3 down to bit 0: DIO_0, DIO_1, DIO_6 and
                    // the quarantine flag. Byte 6 is not read.
                    bool DIO_0 = ((Data[7 + offset] & 0x8) == 0x8);
                    bool DIO_1 = ((Data[7 + offset] & 0x4) == 0x4);
                    bool DIO_6 = ((Data[7 + offset] & 0x2) == 0x2);
                    bool qFlag = ((Data[7 + offset] & 0x1) == 0x1);

                    if (qFlag)
                    {
                        this.mUnsafeExitDetected = true;
                    }

                    // An entry is built for every slot, including empty ones; AddSensorMemoryEntry
                    // drops those with SID 0 or 0xffffff.
                    memoryEntryList[i] = new TrignoSensorMemoryEntry(
                                                                SID,
                                                                SegmentNumber,
                                                                i,
                                                                Sticker,
                                                                Slot,
                                                                Mode,
                                                                DIO_0,
                                                                DIO_1,
                                                                DIO_6,
                                                                qFlag);
                }
            }

            return memoryEntryList;
        }

        private byte[] ConvertToBytes(TrignoSensorMemoryEntry thisEntry)
        {

            // A null entry, which the as-cast in ConstructMemorySegment yields for an entry of the
            // other kind, becomes eight zero bytes.
            byte[] a = new byte[8];
            if (thisEntry == null)
            {
                return a;
            }
            // BitConverter follows host byte order. On a little-endian machine index 0 is the
            // lowest byte, so taking indices 2, 1, 0 writes the SID big-endian, as
            // ConstructMemoryEntryList reads it.
            var SIDbytes = BitConverter.GetBytes(thisEntry.SID);
            var StickerbytePair = BitConverter.GetBytes(thisEntry.StickerNumber);
            var SlotbyteTest = BitConverter.GetBytes(thisEntry.SlotNumber);
            var ModebyteTest = BitConverter.GetBytes(thisEntry.Mode);
            // The slot's low five bits go into the top of byte 4, and the low three bits of the
            // mode's second byte fill the rest. For slot 5 and mode 0x110: (5 << 3) | 0x1 = 0x29.
            byte SlotbytePair = (byte)(((SlotbyteTest[0] & 0x1F) << 3) | ((ModebyteTest[1]) & 0x7));
            a[0] = SIDbytes[2];
            a[1] = SIDbytes[1];
            a[2] = SIDbytes[0];
            a[3] = StickerbytePair[0];
            a[4] = SlotbytePair;
            a[5] = ModebyteTest[0];
            a[6] = 0;
            // Each term is 0 or a distinct single bit, so the additions act as bitwise OR; with
            // all four flags set the result is 0x0F.
            a[7] = (byte)(BitConverter.GetBytes(thisEntry.DIO_0 ? 1 : 0)[0] << 3);
            a[7] += (byte)(BitConverter.GetBytes(thisEntry.DIO_1 ? 1 : 0)[0] << 2);
            a[7] += (byte)(BitConverter.GetBytes(thisEntry.DIO_6 ? 1 : 0)[0] << 1);
            a[7] += (BitConverter.GetBytes(thisEntry.QuarantineFlag ? 1 : 0)[0]);
            return a;
        }

        private byte[] ConvertToBytes(LinkSensorMemoryEntry thisEntry)
        {
            byte[] a = new byte[8];
            if (thisEntry == null)
            {
                return a;
            }
            var SIDbytes = BitConverter.GetBytes(thisEntry.SID);
            // The link data is copied after the SID into bytes 3 to 7, so it must be at most five
            // bytes long for BlockCopy to fit it.
            byte[] linkData = thisEntry.LinkSensorData();
            a[0] = SIDbytes[2];
            a[1] = SIDbytes[1];
            a[2] = SIDbytes[0];
            Buffer.BlockCopy(linkData, 0, a, 3, linkData.Length);
            return a;
        }

        private Dictionary<int, byte[]> ConstructDataToBeEdited(BaseComms device)
        {
            // Gathers the four slot entries of each sensor segment. Empty slots come back as SID 0
            // placeholders.
            Dictionary<int, MemoryEntry[]> DataToBeOverwritten = new Dictionary<int, MemoryEntry[]>();

            var SegmentCount = this.GetSegmentCount();
            for (int i = 2; i < SegmentCount; i++)
            {
                MemoryEntry[] temp = new MemoryEntry[4];
                for (int j = 0; j < 4; j++)
                {
                    temp[j] = this.GetEntryBySegmentIndex(device, i, j);
                }
                DataToBeOverwritten.Add(i, temp);
            }

            Dictionary<int, byte[]> constructedMemory = new Dictionary<int, byte[]>();
            // Segment 0 is included only for devices whose device info was read, that is, Hybrid
            // non-Centro ones.
            if (DeviceInfoSegmentData.ContainsKey(device.GetHashCode()))
            {
                constructedMemory.Add(0, DeviceInfoSegmentData[device.GetHashCode()]);
            }
            var twoBytes = new byte[32];
            // The low two bytes of the count are written big-endian into an otherwise zero 32-byte
            // segment on a little-endian host; a count of 6 gives 0x00, 0x06.
            var sensorCount = BitConverter.GetBytes(this.RememberedSensorCount);
            twoBytes[0] = sensorCount[1];
            twoBytes[1] = sensorCount[0];
            constructedMemory.Add(1, twoBytes);
            foreach (int aKey in DataToBeOverwritten.Keys)
            {
                constructedMemory.Add(aKey, this.ConstructMemorySegment(device.GetHashCode(), DataToBeOverwritten[aKey]));
            }

            return constructedMemory;
        }

        private byte[] ConstructMemorySegment(int commHashIdentifier, MemoryEntry[] InfoList)
        {
            var MemorySegmentPayload = new byte[32];

            for (int j = 0; j < 4; j++)
            {
                byte[] GeneratedSegmentPiece;

                // The placeholder from GetEntryBySegmentIndex is a plain MemoryEntry. It matches
                // neither type and becomes eight zero bytes.
                if (InfoList[j] is TrignoSensorMemoryEntry || InfoList[j] is LinkSensorMemoryEntry)
                {
                    // The converter is chosen by the device's type, not by the entry's type.
                    if (this.DeviceType[commHashIdentifier] == SourceType.TRIGNO_LINK)
                    {
                        GeneratedSegmentPiece = this.ConvertToBytes(InfoList[j] as LinkSensorMemoryEntry);
                    }
                    else
                    {
                        GeneratedSegmentPiece = this.ConvertToBytes(InfoList[j] as TrignoSensorMemoryEntry);
                    }
                }
                else
                {
                    GeneratedSegmentPiece = new byte[8];
                }

                // Entry j fills bytes 8j to 8j+7, so index 2 lands at bytes 16 to 23.
                for (int i = 0; i < 8; i++)
                {
                    MemorySegmentPayload[i + (8 * j)] = GeneratedSegmentPiece[i];
                }
            }
            return MemorySegmentPayload;
        }

        private MemoryEntry GetEntryBySegmentIndex(BaseComms device, int segmentNumber, int indexNumber)
        {
            // Linear search over the device's entries; the first entry with this segment and index
            // is returned.
            foreach (MemoryEntry me in this.PairingOrderMemory[device.GetHashCode()].Values)
            {
                if (me.SegmentNumber == segmentNumber && me.IndexNumber == indexNumber)
                {
                    return me;
                }
            }
            // A SID-0 placeholder keeps an empty slot zeroed in the written segment.
            return new MemoryEntry(0, segmentNumber, indexNumber);
        }

        private bool WriteMemory(BaseComms device, int Segment, byte[] Data)
        {
            // Returns true when the write failed and false when it succeeded.
            bool memoryWriteSegment = false;
            var retries = 0;
            var result = BaseComms.SEND_COMMAND_RESULT.BUSY;
            // Up to five attempts; any result other than READY triggers another try.
            do
            {
                result = device.WriteFlash(Segment, Data);
                ApiTrace.Message("result of writeflash = " + result, new object[] { });
                retries++;
            }
            while (retries < 5 && result != BaseComms.SEND_COMMAND_RESULT.READY);

            //
            // ensure we wrote to memory.
            //
            device.Flush();
            if (result != BaseComms.SEND_COMMAND_RESULT.READY)
            {
                memoryWriteSegment = true;
            }

            return memoryWriteSegment;
        }

        private byte[] ReadMemory(BaseComms device, int Segment)
        {
            // The buffer starts zeroed, and the result of ReadFlash is not checked.
            byte[] Data = new byte[32];
            device.ReadFlash(Segment, Data);
            return Data;
        }

        internal void ResetQuarantineFlags(BaseComms device)
        {
            // Link devices keep no quarantine flag, so nothing is reset or written for them.
            if (this.DeviceType[device.GetHashCode()] == SourceType.TRIGNO_LINK)
            {
                return;
            }

            // Flags are cleared in place on every entry. UpdateDeviceMemory then writes flash only
            // if this made the data differ from the snapshot.
            foreach (MemoryEntry me in this.PairingOrderMemory[device.GetHashCode()].Values)
            {
                ((TrignoSensorMemoryEntry)me).QuarantineFlag = false;
            }

            this.UpdateDeviceMemory(device);
        }

        internal void LoadComparisonDictionary()
        {
            // Cleared first, so if no device has any entries the sensor snapshot stays empty.
            this.PairingOrderMemory_forComparisonOnly.Clear();

            foreach (int aKey in this.DeviceInfoSegmentData.Keys)
            {
                // Device info snapshots are overwritten per key and never removed.
                this.DeviceInfoSegmentData_forComparisonOnly[aKey] = (byte[])this.DeviceInfoSegmentData[aKey].Clone();
            }

            var PairingOrderMemory_cloned = new Dictionary<int, Dictionary<int, MemoryEntry>>();

            foreach (int aKey in this.PairingOrderMemory.Keys)
            {
                var aMap = new Dictionary<int, MemoryEntry>();

                if (this.DeviceType[aKey] == SourceType.TRIGNO_LINK)
                {
                    // The map keys are SIDs, and each clone keeps the same key.
                    foreach (int segmentKey in this.PairingOrderMemory[aKey].Keys)
                    {
                        var me = this.PairingOrderMemory[aKey][segmentKey] as LinkSensorMemoryEntry;
                        var tsme = new LinkSensorMemoryEntry(me.SID, me.SegmentNumber, me.IndexNumber, me.LinkSensorData());
                        aMap.Add(segmentKey, tsme);
                    }
                }
                else
                {
                    // Trigno entries are rebuilt field by field, so in-place changes to a live
                    // entry, such as setting QuarantineFlag, show up as differences.
                    foreach (int segmentKey in this.PairingOrderMemory[aKey].Keys)
                    {
                        var me = this.PairingOrderMemory[aKey][segmentKey] as TrignoSensorMemoryEntry;
                        var tsme = new TrignoSensorMemoryEntry(
                            me.SID,
                            me.SegmentNumber,
                            me.IndexNumber,
                            me.StickerNumber,
                            me.SlotNumber,
                            me.Mode,
                            me.DIO_0,
                            me.DIO_1,
                            me.DIO_6,
                            me.QuarantineFlag);
                        aMap.Add(segmentKey, tsme);
                    }
                }

                // Devices with no entries get no snapshot map, so MemoryHasChanged treats any
                // entry added to them later as a change.
                if (aMap.Count > 0)
                {
                    PairingOrderMemory_cloned.Add(aKey, aMap);
                }
            }
            if (PairingOrderMemory_cloned.Count > 0)
            {
                this.PairingOrderMemory_forComparisonOnly = PairingOrderMemory_cloned;
            }
        }

        private static bool SameLinkData(byte[] first, byte[] second)
        {
            // Equal when both are the same reference (including both null), or when both are
            // non-null with equal bytes.
            return first == second || (first != null && second != null && first.SequenceEqual(second));
        }

        internal bool MemoryHasChanged()
        {
            // Holds whether everything compared so far is equal; the method returns its negation.
            bool returnValue = true;

            //----------------------------------------------------------------------------------------------------
            //
            // Compare Device info to see if its the same
            //
            //----------------------------------------------------------------------------------------------------
            foreach (int aKey in DeviceInfoSegmentData.Keys)
            {
                // A device info array with no snapshot counts as a change at once.
                if (!DeviceInfoSegmentData_forComparisonOnly.ContainsKey(aKey))
                {
                    return true;
                }

                // Both arrays are 32 bytes long. A device info difference only clears returnValue:
                // it is reported at the first sensor entry, or by the final negation if there are
                // no entries.
                for (int i = 0; i < 32; ++i)
                {
                    returnValue = returnValue && (DeviceInfoSegmentData[aKey][i] == DeviceInfoSegmentData_forComparisonOnly[aKey][i]);
                }
            }

            //----------------------------------------------------------------------------------------------------
            //
            // Compare Sensor Memory to see if its the same
            //
            //----------------------------------------------------------------------------------------------------

            foreach (int aComm in this.PairingOrderMemory.Keys)
            {
                // Only entries in the live maps are visited, so a SID present only in the snapshot
                // does not by itself report a change.
                foreach (int aKey in this.PairingOrderMemory[aComm].Keys)
                {
                    if (!this.PairingOrderMemory[aComm].ContainsKey(aKey))
                    {
                        return true;
                    }
                    if (!this.PairingOrderMemory_forComparisonOnly.ContainsKey(aComm))
                    {
                        return true;
                    }
                    if (!this.PairingOrderMemory_forComparisonOnly[aComm].ContainsKey(aKey))
                    {
                        return true;
                    }

                    // Slot position and SID are compared for every device type, then the fields of
                    // that device's entry layout.
                    returnValue = returnValue && (this.PairingOrderMemory[aComm][aKey].SegmentNumber == this.PairingOrderMemory_forComparisonOnly[aComm][aKey].SegmentNumber);
                    returnValue = returnValue && (this.PairingOrderMemory[aComm][aKey].IndexNumber == this.PairingOrderMemory_forComparisonOnly[aComm][aKey].IndexNumber);
                    returnValue = returnValue && (this.PairingOrderMemory[aComm][aKey].SID == this.PairingOrderMemory_forComparisonOnly[aComm][aKey].SID);

                    if (this.DeviceType[aComm] == SourceType.TRIGNO_LINK)
                    {
                        returnValue = returnValue && SameLinkData((this.PairingOrderMemory[aComm][aKey] as LinkSensorMemoryEntry).LinkSensorData(), (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as LinkSensorMemoryEntry).LinkSensorData());
                    }
                    else
                    {
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).StickerNumber == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).StickerNumber);
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).SlotNumber == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).SlotNumber);
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).Mode == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).Mode);
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).DIO_0 == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).DIO_0);
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).DIO_1 == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).DIO_1);
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).DIO_6 == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).DIO_6);
                        returnValue = returnValue && ((this.PairingOrderMemory[aComm][aKey] as TrignoSensorMemoryEntry).QuarantineFlag == (this.PairingOrderMemory_forComparisonOnly[aComm][aKey] as TrignoSensorMemoryEntry).QuarantineFlag);
                    }
                    // Returns at the first entry found unequal, or at once if a device info
                    // difference was found earlier.
                    if (!returnValue)
                    {
                        if (this.DeviceType[aComm] == SourceType.TRIGNO_LINK)
                        {
                            // When a link device's entry differs, its device info snapshot is
                            // set to a copy of the live device info array before returning.
                            this.DeviceInfoSegmentData_forComparisonOnly[aComm] = (byte[])this.DeviceInfoSegmentData[aComm].Clone();
                        }
                        return true;
                    }
                }
            }
            // Reached when every entry is equal or there are no entries; it returns true only if
            // the device info check found a difference.
            return !returnValue;
        }
    }
}
