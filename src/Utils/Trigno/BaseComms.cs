using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SolmeLix.Components.TrignoLink;

namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// One physical base. It wraps the transport of its family (SLUSBXpressDLL for the base station, TrignoLite for
    /// Lite and Link, TrignoCentro for Centro) and the packet codec of its TrignoTypes table: one-byte families send
    /// [code][len][payload], Centro sends [code hi][code lo][len hi][len lo][payload]. A reply carries the request's
    /// code plus one. Commands open the port themselves when it is closed, and close it again afterwards unless
    /// keepOpen is set.
    /// </summary>
    internal class BaseComms
    {
        /// <summary>
        /// Result of a flash operation; the base reports 0 (ready) in OPERATION_COMPLETE once it is done.
        /// </summary>
        internal enum SEND_COMMAND_RESULT
        {
            SUCCESS = 0,
            READY = 0,
            BUSY,
            FAILED
        }

        private const byte CentroWriteEndpoint = 0x01;
        private const byte CentroReadEndpoint = 0x81;
        private const int SlotCount = 32;

        private readonly TRIGNO_TYPE mType;
        private readonly int mIndex;
        private bool mOpen;
        private uint mMasterSerial;
        private int mReadTimeout = 1000;
        private int mWriteTimeout = 1000;

        public ulong hUSBDevice;
        public string HardwareDeviceName { get; set; }
        public bool IsOpen => mOpen;

        public string HardwareDevicePort
        {
            get
            {
                var port = "";
                TrignoLite.GetComPortString(mIndex, ref port);
                return port;
            }
        }

        /// <summary>
        /// index is the device number in the family's enumeration.
        /// </summary>
        public BaseComms(int index, TRIGNO_TYPE type)
        {
            mIndex = index;
            mType = type;
            hUSBDevice = (ulong)index;
            var name = new StringBuilder(SLUSBXpressDLL.SI_MAX_DEVICE_STRLEN);
            if (type == TRIGNO_TYPE.BASESTATION && SLUSBXpressDLL.SI_GetProductString(index, name, SLUSBXpressDLL.SI_RETURN_DESCRIPTION) == SLUSBXpressDLL.SI_SUCCESS)
            {
                HardwareDeviceName = name.ToString();
            }
            else if (type == TRIGNO_TYPE.CENTRO && TrignoCentro.GetProductString(index, name, 0) == 0)
            {
                HardwareDeviceName = name.ToString();
            }
            else if (type == TRIGNO_TYPE.LITE || type == TRIGNO_TYPE.LINK)
            {
                var product = "";
                TrignoLite.GetProductString(index, ref product);
                HardwareDeviceName = product;
            }
        }

        /// <summary>
        /// Counts the bases of the three families. A family whose driver is not installed counts as no base.
        /// </summary>
        public static void CountConnectedBases(ref int nRf, ref int[] liteIds, ref int[] linkIds, ref int[] centroIds)
        {
            nRf = 0;
            try
            {
                if (SLUSBXpressDLL.SI_GetNumDevices(ref nRf) != SLUSBXpressDLL.SI_SUCCESS)
                    nRf = 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                nRf = 0;
            }

            var lites = new List<int>();
            var links = new List<int>();
            try
            {
                var nSerial = 0;
                TrignoLite.GetNumDevices(ref nSerial);
                for (var i = 0; i < nSerial; i++)
                {
                    var name = "";
                    if (TrignoLite.GetProductString(i, ref name) != 0)
                        continue;
                    if (name == "Trigno Lite")
                        lites.Add(i);
                    else if (name == "Trigno Link")
                        links.Add(i);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is PlatformNotSupportedException)
            {
                ApiTrace.Message("Serial base enumeration failed: " + e.Message);
            }
            liteIds = lites.ToArray();
            linkIds = links.ToArray();

            var nCentro = 0;
            try
            {
                if (TrignoCentro.GetNumDevices(ref nCentro) != 0)
                    nCentro = 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                nCentro = 0;
            }
            centroIds = Enumerable.Range(0, nCentro).ToArray();
        }

        public bool IsType(TRIGNO_TYPE type)
        {
            return mType == type;
        }

        public bool IsTypeValidSlot(int slot)
        {
            return mType != TRIGNO_TYPE.LINK && slot >= 0 && slot < SlotCount;
        }

        /// <summary>
        /// The 24-bit serial in wire order (most significant first), padded to four bytes.
        /// </summary>
        public byte[] GetMasterSerialID()
        {
            return new[] { (byte)(mMasterSerial >> 16), (byte)(mMasterSerial >> 8), (byte)mMasterSerial, (byte)0 };
        }

        public void SetMasterSerialID(uint serial)
        {
            mMasterSerial = serial & 0xFFFFFF;
        }

        #region Port

        public bool Open()
        {
            if (mOpen)
                return true;
            switch (mType)
            {
                case TRIGNO_TYPE.BASESTATION:
                    mOpen = SLUSBXpressDLL.SI_Open(mIndex, ref hUSBDevice) == SLUSBXpressDLL.SI_SUCCESS;
                    break;
                case TRIGNO_TYPE.CENTRO:
                    mOpen = TrignoCentro.Open(mIndex) == 0;
                    break;
                default:
                    mOpen = TrignoLite.Open(mIndex) == 0;
                    break;
            }
            return mOpen && SetTimeouts(mReadTimeout, mWriteTimeout);
        }

        public bool Close()
        {
            if (!mOpen)
                return true;
            mOpen = false;
            switch (mType)
            {
                case TRIGNO_TYPE.BASESTATION:
                    return SLUSBXpressDLL.SI_Close(hUSBDevice) == SLUSBXpressDLL.SI_SUCCESS;
                case TRIGNO_TYPE.CENTRO:
                    return TrignoCentro.Close(mIndex) == 0;
                default:
                    return TrignoLite.Close(hUSBDevice) == 0;
            }
        }

        public bool Flush()
        {
            if (!mOpen)
                return false;
            switch (mType)
            {
                case TRIGNO_TYPE.BASESTATION:
                    return SLUSBXpressDLL.SI_FlushBuffers(hUSBDevice, 1, 1) == SLUSBXpressDLL.SI_SUCCESS;
                case TRIGNO_TYPE.CENTRO:
                    return TrignoCentro.FlushBuffers(mIndex) == 0;
                default:
                    return TrignoLite.FlushBuffers(hUSBDevice, true, true) == 0;
            }
        }

        public bool SetTimeouts(int readTimeout, int writeTimeout)
        {
            mReadTimeout = readTimeout;
            mWriteTimeout = writeTimeout;
            if (!mOpen)
                return true;
            switch (mType)
            {
                case TRIGNO_TYPE.BASESTATION:
                    return SLUSBXpressDLL.SI_SetTimeouts(readTimeout, writeTimeout) == SLUSBXpressDLL.SI_SUCCESS;
                case TRIGNO_TYPE.CENTRO:
                    return TrignoCentro.SetTimeouts(mIndex, readTimeout, writeTimeout) == 0;
                default:
                    return TrignoLite.SetTimeouts(hUSBDevice, readTimeout, writeTimeout) == 0;
            }
        }

        #endregion

        #region Start and stop

        /// <summary>
        /// Starts with the triggers the base holds. A Centro takes its triggers from SET_TRIGGER_CONFIGURATION and
        /// has one start command.
        /// </summary>
        public bool Start()
        {
            return Command(mType == TRIGNO_TYPE.CENTRO ? PACKET_TYPE.DISABLE_ALL_TRIGGERS : PACKET_TYPE.ENABLE_ALL_TRIGGERS);
        }

        public bool StartWithNoTriggers()
        {
            return Command(PACKET_TYPE.DISABLE_ALL_TRIGGERS);
        }

        public bool StartWithStartTrigger()
        {
            return Command(mType == TRIGNO_TYPE.CENTRO ? PACKET_TYPE.DISABLE_ALL_TRIGGERS : PACKET_TYPE.ENABLE_START_INPUT_TRIGGER);
        }

        public bool Stop()
        {
            return Command(PACKET_TYPE.STOP_GATHERING_DATA);
        }

        public bool StartWirelessBeacons(byte mode)
        {
            return Command(PACKET_TYPE.START_WIRELESS_BEACONS, mode);
        }

        public bool StopWirelessBeacons()
        {
            return Command(PACKET_TYPE.STOP_WIRELESS_BEACONS);
        }

        /// <summary>
        /// Sends the pairing request only; the caller reads PAIR_SENSOR_ACK and SENSOR_PAIRED_RESPONSE.
        /// </summary>
        public bool PairRequest(int slot)
        {
            return SendCommand(PACKET_TYPE.PAIR_SENSOR, 1, new[] { (byte)slot }, false) == ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Link: search for Bluetooth sensors of the given types. The body is the timeout followed by one byte per type.
        /// </summary>
        public bool LinkBTScan(SensorTrignoLinkBT.BT_DEVICE_TYPE[] devices, int timeout)
        {
            return Command(PACKET_TYPE.SEARCH_FOR_BLE_SENSORS, new[] { (byte)timeout }.Concat(devices.Select(d => (byte)d)).ToArray());
        }

        public bool LinkANTScan(SensorTrignoLinkANT.ANT_DEVICE_TYPE[] devices, int timeout)
        {
            return Command(PACKET_TYPE.SEARCH_FOR_ANT_SENSORS, new[] { (byte)timeout }.Concat(devices.Select(d => (byte)d)).ToArray());
        }

        public bool StopLinkScan(bool ble)
        {
            return Command(ble ? PACKET_TYPE.STOP_SEARCH_FOR_BLE_SENSORS : PACKET_TYPE.STOP_SEARCH_FOR_ANT_SENSORS);
        }

        /// <summary>
        /// Sends a command and waits for its reply. A Centro reply starts with an acknowledgment code (0 is success).
        /// </summary>
        private bool Command(PACKET_TYPE type, params byte[] body)
        {
            var data = body;
            if (mType == TRIGNO_TYPE.CENTRO)
                return SendCommandWithReplyCentro(type, ref data, 1, out _) == ERROR_CODE.SUCCESS && data[0] == (byte)ACKNOWLEDGMENT_CODE.SUCCESS;
            return SendCommandWithReply(type, (uint)body.Length, data, out _) == ERROR_CODE.SUCCESS;
        }

        #endregion

        #region Packets

        /// <summary>
        /// Reads one packet and copies its payload (no header) into buf. A timeout returns TIMEOUT with type
        /// NOT_INITIALIZED_OR_UNDEFINED; with poll set, an empty input returns SUCCESS and no frame.
        /// </summary>
        public ERROR_CODE ReadFrame(out PACKET_TYPE type, out int size, byte[] buf, bool streaming, bool poll = false)
        {
            type = PACKET_TYPE.NOT_INITIALIZED_OR_UNDEFINED;
            size = 0;
            if (!Open())
                return ERROR_CODE.NOT_OPEN;
            var result = ReadPacket(out var code, out var payload, poll);
            if (result != ERROR_CODE.SUCCESS || payload == null)
                return result;
            type = mType == TRIGNO_TYPE.CENTRO
                ? TrignoTypes.GetTypeFromBytes(mType, new[] { (byte)(code >> 8), (byte)code })
                : TrignoTypes.GetTypeFromByte(mType, (byte)code);
            size = payload.Length;
            Array.Copy(payload, buf, Math.Min(payload.Length, buf.Length));
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Sends the first length bytes of data as the payload, without waiting for a reply.
        /// </summary>
        public ERROR_CODE SendCommand(PACKET_TYPE type, long length, byte[] data, bool keepOpen)
        {
            var opened = !mOpen;
            if (!Open())
                return ERROR_CODE.NOT_OPEN;
            var result = WritePacket(type, data, (int)length);
            if (opened && !keepOpen)
                Close();
            return result;
        }

        /// <summary>
        /// Sends the first length bytes of data, waits for the reply (stream packets in between are skipped) and
        /// copies the reply payload into data. An ERROR packet gives NACK.
        /// </summary>
        public ERROR_CODE SendCommandWithReply(PACKET_TYPE type, uint length, byte[] data, out int replyLength, bool keepOpen = false, bool skipLengthCheck = false, bool expectAck = false)
        {
            var result = Transact(type, data, (int)length, keepOpen, out var reply);
            replyLength = reply?.Length ?? 0;
            if (reply != null)
                Array.Copy(reply, data, Math.Min(reply.Length, data.Length));
            return result;
        }

        /// <summary>
        /// Sends all of data and replaces it with the reply payload (at least replyLength bytes).
        /// </summary>
        public ERROR_CODE SendCommandWithReplyCentro(PACKET_TYPE type, ref byte[] data, int replyLength, out int bytesRead, bool keepOpen = false, bool skipLengthCheck = false, bool expectAck = false)
        {
            var result = Transact(type, data, data.Length, keepOpen, out var reply);
            bytesRead = reply?.Length ?? 0;
            if (reply != null)
            {
                data = new byte[Math.Max(replyLength, reply.Length)];
                Array.Copy(reply, data, reply.Length);
            }
            return result;
        }

        private ERROR_CODE Transact(PACKET_TYPE type, byte[] data, int length, bool keepOpen, out byte[] reply)
        {
            reply = null;
            var opened = !mOpen;
            if (!Open())
                return ERROR_CODE.NOT_OPEN;
            try
            {
                var result = WritePacket(type, data, length);
                if (result != ERROR_CODE.SUCCESS)
                    return result;
                return AwaitPacket(Code(type) + 1, out reply);
            }
            finally
            {
                if (opened && !keepOpen)
                    Close();
            }
        }

        /// <summary>
        /// Reads packets until one with the given code arrives, skipping the others, for at most the read timeout.
        /// </summary>
        private ERROR_CODE AwaitPacket(int code, out byte[] payload)
        {
            payload = null;
            var error = mType == TRIGNO_TYPE.CENTRO ? -1 : TrignoTypes.GetByteFromType(mType, PACKET_TYPE.ERROR);
            var timer = Stopwatch.StartNew();
            do
            {
                var result = ReadPacket(out var got, out var body, false);
                if (result != ERROR_CODE.SUCCESS)
                    return result;
                if (got == code)
                {
                    payload = body;
                    return ERROR_CODE.SUCCESS;
                }
                if (got == error)
                    return ERROR_CODE.NACK;
            }
            while (timer.ElapsedMilliseconds < mReadTimeout);
            return ERROR_CODE.TIMEOUT;
        }

        private int Code(PACKET_TYPE type)
        {
            if (mType == TRIGNO_TYPE.CENTRO)
            {
                var bytes = TrignoTypes.GetBytesFromType(mType, type);
                return bytes[0] << 8 | bytes[1];
            }
            return TrignoTypes.GetByteFromType(mType, type);
        }

        private ERROR_CODE WritePacket(PACKET_TYPE type, byte[] data, int length)
        {
            var code = Code(type);
            if (code == 0xFFFF || (code == 0xFF && type != PACKET_TYPE.ERROR) || length > (mType == TRIGNO_TYPE.CENTRO ? 0xFFFF : 0xFF))
                return ERROR_CODE.BAD_PACKET;
            var header = mType == TRIGNO_TYPE.CENTRO
                ? new[] { (byte)(code >> 8), (byte)code, (byte)(length >> 8), (byte)length }
                : new[] { (byte)code, (byte)length };
            var packet = new byte[header.Length + length];
            header.CopyTo(packet, 0);
            Array.Copy(data, 0, packet, header.Length, length);

            bool written;
            switch (mType)
            {
                case TRIGNO_TYPE.BASESTATION:
                    uint wrote = 0;
                    written = SLUSBXpressDLL.SI_Write(hUSBDevice, packet, (uint)packet.Length, ref wrote, 0) == SLUSBXpressDLL.SI_SUCCESS && wrote == packet.Length;
                    break;
                case TRIGNO_TYPE.CENTRO:
                    var count = 0;
                    written = TrignoCentro.Write(mIndex, CentroWriteEndpoint, packet, packet.Length, ref count) == 0 && count == packet.Length;
                    break;
                default:
                    var sent = 0;
                    written = TrignoLite.Write(hUSBDevice, packet, ref sent) == 0;
                    break;
            }
            return written ? ERROR_CODE.SUCCESS : ERROR_CODE.WRITE_FAILED;
        }

        /// <summary>
        /// Reads the header and then exactly the payload it announces. payload stays null when a poll finds nothing.
        /// </summary>
        private ERROR_CODE ReadPacket(out int code, out byte[] payload, bool poll)
        {
            code = -1;
            payload = null;
            var header = new byte[mType == TRIGNO_TYPE.CENTRO ? 4 : 2];
            var got = ReadBytes(header, poll);
            if (got == 0 && poll)
                return ERROR_CODE.SUCCESS;
            if (got != header.Length)
                return got == 0 ? ERROR_CODE.TIMEOUT : ERROR_CODE.READ_FAILED;

            int length;
            if (mType == TRIGNO_TYPE.CENTRO)
            {
                code = header[0] << 8 | header[1];
                length = header[2] << 8 | header[3];
            }
            else
            {
                code = header[0];
                length = header[1];
            }
            payload = new byte[length];
            if (length > 0 && ReadBytes(payload, false) != length)
            {
                payload = null;
                return ERROR_CODE.READ_FAILED;
            }
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Fills buf from the transport until it is full or a read brings nothing (timeout). A poll returns 0 at once
        /// when nothing is waiting.
        /// </summary>
        private int ReadBytes(byte[] buf, bool poll)
        {
            var total = 0;
            while (total < buf.Length)
            {
                var got = 0;
                var chunk = new byte[buf.Length - total];
                bool ok;
                switch (mType)
                {
                    case TRIGNO_TYPE.BASESTATION:
                        if (poll && total == 0)
                        {
                            uint queued = 0, status = 0;
                            if (SLUSBXpressDLL.SI_CheckRXQueue(hUSBDevice, ref queued, ref status) != SLUSBXpressDLL.SI_SUCCESS || queued == 0)
                                return 0;
                        }
                        ok = SLUSBXpressDLL.SI_Read(hUSBDevice, ref chunk[0], chunk.Length, ref got, 0) == SLUSBXpressDLL.SI_SUCCESS;
                        break;
                    case TRIGNO_TYPE.CENTRO:
                        var status2 = TrignoCentro.Read(mIndex, CentroReadEndpoint, ref chunk[0], chunk.Length, ref got);
                        ok = status2 == 0 || got > 0;
                        if (poll && total == 0 && got == 0)
                            return 0;
                        break;
                    default:
                        ok = TrignoLite.Read(hUSBDevice, ref chunk[0], chunk.Length, ref got, poll && total == 0) == 0;
                        break;
                }
                if (!ok || got <= 0)
                    return total;
                Array.Copy(chunk, 0, buf, total, got);
                total += got;
            }
            return total;
        }

        #endregion

        #region Flash

        /// <summary>
        /// ERASE_FLASH, acknowledged at once, then OPERATION_COMPLETE [status] when the base is done.
        /// </summary>
        public SEND_COMMAND_RESULT EraseFlash()
        {
            return FlashOperation(PACKET_TYPE.ERASE_FLASH, new byte[0]);
        }

        /// <summary>
        /// WRITE_DATA_TO_FLASH [segment hi, lo][32 bytes], acknowledged with the same 34 bytes, then
        /// OPERATION_COMPLETE [status].
        /// </summary>
        public SEND_COMMAND_RESULT WriteFlash(int segment, byte[] data)
        {
            var body = new byte[34];
            body[0] = (byte)(segment >> 8);
            body[1] = (byte)segment;
            Array.Copy(data, 0, body, 2, Math.Min(32, data.Length));
            return FlashOperation(PACKET_TYPE.WRITE_DATA_TO_FLASH, body);
        }

        /// <summary>
        /// READ_DATA_FROM_FLASH [segment hi, lo], answered with [segment hi, lo][32 bytes]; fills data.
        /// </summary>
        public SEND_COMMAND_RESULT ReadFlash(int segment, byte[] data)
        {
            var body = new byte[34];
            body[0] = (byte)(segment >> 8);
            body[1] = (byte)segment;
            if (SendCommandWithReply(PACKET_TYPE.READ_DATA_FROM_FLASH, 2, body, out var replyLength) != ERROR_CODE.SUCCESS || replyLength < 34)
                return SEND_COMMAND_RESULT.FAILED;
            Array.Copy(body, 2, data, 0, Math.Min(32, data.Length));
            return SEND_COMMAND_RESULT.READY;
        }

        private SEND_COMMAND_RESULT FlashOperation(PACKET_TYPE type, byte[] body)
        {
            var opened = !mOpen;
            if (!Open())
                return SEND_COMMAND_RESULT.FAILED;
            try
            {
                if (SendCommandWithReply(type, (uint)body.Length, body, out _, true) != ERROR_CODE.SUCCESS)
                    return SEND_COMMAND_RESULT.FAILED;
                if (AwaitPacket(Code(PACKET_TYPE.OPERATION_COMPLETE), out var status) != ERROR_CODE.SUCCESS || status.Length < 1)
                    return SEND_COMMAND_RESULT.FAILED;
                return status[0] == 0 ? SEND_COMMAND_RESULT.READY : SEND_COMMAND_RESULT.BUSY;
            }
            finally
            {
                if (opened)
                    Close();
            }
        }

        #endregion
    }
}
