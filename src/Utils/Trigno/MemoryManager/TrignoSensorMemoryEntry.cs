/*
 * Holds per-sensor records keyed by an SID, a segment number and an index number. One subclass
 * adds sticker, slot, mode, three DIO flags and a quarantine flag. The other stores two packed
 * bytes, where each byte sets its top bit 0x80 from a boolean and keeps a type or mode in the low
 * seven bits. The byte-array constructor splits two incoming bytes this way, and LinkSensorData
 * reassembles them.
 */
using System;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal class MemoryEntry
    {
        public int SegmentNumber;
        public int IndexNumber;
        public int SID = -1;
        public MemoryEntry(int sid, int SegmentNumber, int IndexNumber)
        {
            this.SID = sid;
            this.SegmentNumber = SegmentNumber;
            this.IndexNumber = IndexNumber;
        }
    }

    internal class TrignoSensorMemoryEntry : MemoryEntry
    {
        public int StickerNumber;
        public int SlotNumber;
        public int Mode;
        public bool DIO_0;
        public bool DIO_1;
        public bool DIO_6;
        internal bool QuarantineFlag;

        /// <summary>
        /// qFlag is optional, so the quarantine flag is false unless a caller sets it.
        /// </summary>
        public TrignoSensorMemoryEntry(int sid, int SegmentNumber, int IndexNumber, int stickerNumber, int slotNumber, int mode, bool dio_0, bool dio_1, bool dio_6, bool qFlag = false)
            : base(sid, SegmentNumber, IndexNumber)
        {
            this.StickerNumber = stickerNumber;
            this.SlotNumber = slotNumber;
            this.Mode = mode;
            this.DIO_0 = dio_0;
            this.DIO_1 = dio_1;
            this.DIO_6 = dio_6;
            this.QuarantineFlag = qFlag;

        }




    }

    internal class LinkSensorMemoryEntry : MemoryEntry
    {
        /// <summary>
        /// These initial masks have isBLE and isLocked true and a zero type and mode. Each
        /// constructor replaces them.
        /// </summary>
        DeviceTypeMask SensorDeviceTypeMask = new DeviceTypeMask();
        LinkSensorDataMask SensorDataMask = new LinkSensorDataMask();

        private byte DeviceType
        {
            get
            {
                return SensorDeviceTypeMask.DeviceType();
            }
        }

        private byte SensorData
        {
            get
            {
                return SensorDataMask.SensorData();
            }
        }

        private class DeviceTypeMask
        {
            public bool isBLE = true;
            public byte Type;

            public static DeviceTypeMask Fill(bool isBLE, byte deviceType)
            {
                return new DeviceTypeMask { isBLE = isBLE, Type = deviceType };
            }

            /// <summary>
            /// The flag supplies the top bit and Type is added below it. For example, isBLE true
            /// with Type 0x05 gives 0x85.
            /// </summary>
            internal byte DeviceType()
            {
                byte deviceTypeBytes = 0x0;
                if (isBLE) { deviceTypeBytes += 0x80; }
                deviceTypeBytes += Type;
                return deviceTypeBytes;
            }    
        }

        private class LinkSensorDataMask
        {
            public bool isLocked = true;
            public byte Mode;

            public static LinkSensorDataMask Fill(bool isLocked, byte mode)
            {
                return new LinkSensorDataMask { isLocked = isLocked, Mode = mode };
            }


            /// <summary>
            /// This uses the same packing as DeviceType with the lock flag. For example, isLocked
            /// false with Mode 0x03 gives 0x03.
            /// </summary>
            internal byte SensorData()
            {
                byte deviceTypeBytes = 0x0;
                if (isLocked) { deviceTypeBytes += 0x80; }
                deviceTypeBytes += Mode;
                return deviceTypeBytes;
            }
        }

        public LinkSensorMemoryEntry(int sid, int SegmentNumber, int IndexNumber, bool isBLE, byte deviceType, bool isLocked, byte mode)
            :base(sid, SegmentNumber, IndexNumber)
        {
            Update(isBLE, deviceType, isLocked, mode);
        }

        /// <summary>
        /// fullSensorData needs at least two bytes: byte 0 is the device type and byte 1 is the
        /// sensor data. A byte of 0x80 or more sets the flag, and &amp; 0x7f keeps the low seven
        /// bits, so 0x85 becomes flag true with value 5.
        /// </summary>
        public LinkSensorMemoryEntry(int sid, int SegmentNumber, int IndexNumber, byte[] fullSensorData)
            : base(sid, SegmentNumber, IndexNumber)
        {
            SensorDeviceTypeMask = new DeviceTypeMask();
            SensorDeviceTypeMask = DeviceTypeMask.Fill((fullSensorData[0] >= 0x80), (byte)(fullSensorData[0] & 0x7f));

            SensorDataMask = new LinkSensorDataMask();
            SensorDataMask = LinkSensorDataMask.Fill((fullSensorData[1] >= 0x80), (byte)(fullSensorData[1] & 0x7f));
        }

        /// <summary>
        /// The result is the inverse of the byte-array constructor, so a pair such as {0x85, 0x03}
        /// round-trips unchanged.
        /// </summary>
        public byte[] LinkSensorData()
        {
            return new byte[] { DeviceType, SensorData };
        }

        /// <summary>
        /// Both masks are replaced together, so a partial update must pass the unchanged values
        /// again.
        /// </summary>
        internal void Update(bool isBLE, byte deviceType, bool isLocked, byte mode)
        {
            SensorDeviceTypeMask = DeviceTypeMask.Fill(isBLE, deviceType);
            SensorDataMask = LinkSensorDataMask.Fill(isLocked, mode);
        }

    }


}
