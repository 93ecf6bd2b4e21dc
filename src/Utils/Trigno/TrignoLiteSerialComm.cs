/*
 * Finds serial devices that answer a framed command protocol and offers index-based open, read,
 * write, flush and timeout calls on them. TrignoLite turns the boolean results of
 * TrignoLiteSerialComm into 0 for success and 1 for failure, and moves read data between caller
 * memory and managed arrays. TrignoLiteSerialComm keeps static dictionaries keyed by a device
 * index that GetNumDevices rebuilds from scratch. GetNumDevices must therefore run before the
 * other calls, and an index from an earlier run may now name another port. BuildPacket frames
 * outgoing payloads as a 0x3C start byte, the payload and a CRC16, and Read strips that framing
 * from incoming packets, checks the CRC and hands out the contents in pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RJCP.IO.Ports;

namespace SolmeLix.Utils.Trigno
{

    /// <summary>
    /// Keeps the Int32 status style of the USB wrapper: 0 means success and 1 failure. UInt64
    /// handles are cast to int to reach the dictionary index.
    /// </summary>
    internal class TrignoLite
    {
        #region Wrapper Functions

        /// <summary>
        /// Gets the number of connected Trigno Lite devices.
        /// </summary>
        /// <param name="NumDevices"></param>
        /// <returns></returns>
        public static Int32 GetNumDevices(ref Int32 NumDevices)
        {
            // The count comes back only through NumDevices, and the method returns 0 whatever was
            // found, including no devices.
            TrignoLiteSerialComm.GetNumDevices(ref NumDevices);

            return 0;
        }

        /// <summary>
        /// Returns device information.
        /// </summary>
        /// <param name="dwDeviceNum"></param>
        /// <param name="devString"></param>
        /// <returns></returns>
        public static Int32 GetProductString(Int32 dwDeviceNum, ref String devString)
        {
            return TrignoLiteSerialComm.GetProductString(dwDeviceNum, ref devString) ? 0 : 1;
        }

        /// <summary>
        /// Returns the port name recorded for the index at enumeration.
        /// </summary>
        public static Int32 GetComPortString(Int32 dwDeviceNum, ref String comString)
        {
            return TrignoLiteSerialComm.GetComPortString(dwDeviceNum, ref comString) ? 0 : 1;
        }

        public static Int32 GetVIDPIDString(Int32 dwDeviceNum, ref String vidpidString)
        {
            return TrignoLiteSerialComm.GetVIDPIDString(dwDeviceNum, ref vidpidString) ? 0 : 1;
        }

        /// <summary>
        /// Opens connection to a specified device.
        /// </summary>
        /// <param name="dwDeviceNum"></param>
        /// <returns></returns>
        public static Int32 Open(Int32 dwDeviceNum)
        {
            return TrignoLiteSerialComm.Open(dwDeviceNum) ? 0 : 1;
        }

        /// <summary>
        /// Closes connection to a device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public static Int32 Close(UInt64 deviceId)
        {
            // The cast keeps only the low 32 bits, so the handle must be the small index
            // GetNumDevices assigned.
            return TrignoLiteSerialComm.Close((int)deviceId) ? 0 : 1;
        }

        /// <summary>
        /// Reads a specified length from the connected device. Returns 0 on success, 1 on failure.
        /// </summary>
        /// <param name="cyHandle"></param>
        /// <param name="rxBuffer"></param>
        /// <param name="bytesToRead"></param>
        /// <param name="bytesReturned"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static Int32 Read(UInt64 cyHandle, ref Byte rxBuffer, Int32 bytesToRead, ref Int32 bytesReturned, Boolean stream)
        {
            // rxBuffer is the first byte of the caller's block, and GetBuffer copies bytesToRead
            // bytes from it. The inner Read then replaces data with a new array.
            byte[] data = GetBuffer(ref rxBuffer, bytesToRead);

            // data goes by ref because TrignoLiteSerialComm.Read assigns it a fresh array sized to
            // what it returns.
            var success = TrignoLiteSerialComm.Read((int)cyHandle, ref data, bytesToRead, ref bytesReturned, stream);

            // The inner Read may replace data with a shorter array when fewer bytes were
            // available. Only the bytes data holds, at most bytesToRead, are copied back.
            SetBuffer(ref rxBuffer, Math.Min(bytesToRead, data.Length), data);

            return success ? 0 : 1;
        }
        /// <summary>
        /// Writes the specified buffer to the associated device. Returns 0 on success, 1 on failure.
        /// </summary>
        /// <param name="cyHandle"></param>
        /// <param name="lpBuffer"></param>
        /// <param name="bytesWritten"></param>
        /// <returns></returns>
        public static Int32 Write(UInt64 cyHandle, Byte[] lpBuffer, ref Int32 bytesWritten)
        {
            // The inner Write neither reads nor changes bytes. bytesWritten is then set to
            // lpBuffer.Length, the payload size without the three framing bytes BuildPacket adds.
            uint bytes = (uint)bytesWritten;

            var success = TrignoLiteSerialComm.Write((int)cyHandle, lpBuffer, ref bytes);

            bytesWritten = lpBuffer.Length;

            return success ? 0 : 1;
        }

        /// <summary>
        /// Same as the Int32 overload, for callers that keep counts as uint.
        /// </summary>
        public static Int32 Write(UInt64 cyHandle, Byte[] lpBuffer, ref uint bytesWritten)
        {
            var success = TrignoLiteSerialComm.Write((int)cyHandle, lpBuffer, ref bytesWritten);

            bytesWritten = (uint)lpBuffer.Length;

            return success ? 0 : 1;
        }

        /// <summary>
        /// Clears the read and write buffers of the serial port.
        /// </summary>
        /// <param name="cyHandle"></param>
        /// <param name="flushWrite"></param>
        /// <param name="flushRead"></param>
        public static Int32 FlushBuffers(UInt64 cyHandle, Boolean flushWrite, Boolean flushRead)
        {
            return TrignoLiteSerialComm.FlushBuffers((int)cyHandle, flushWrite, flushRead) ? 0 : 1;

        }
        /// <summary>
        /// Sets the read and write timeouts of the serial port to a specified value.
        /// </summary>
        /// <param name="cyHandle"></param>
        /// <param name="dwReadTimeout"></param>
        /// <param name="dwWriteTimeout"></param>
        public static Int32 SetTimeouts(UInt64 cyHandle, Int32 dwReadTimeout, Int32 dwWriteTimeout)
        {
            return TrignoLiteSerialComm.SetTimeouts((int)cyHandle, dwReadTimeout, dwWriteTimeout) ? 0 : 1;
        }

        /// <summary>
        /// Gets the number of bytes in the receive buffer. A non-zero value 
        /// indicates the buffer is not empty.
        /// </summary>
        /// <param name="cyHandle"></param>
        /// <param name="bufSize"></param>
        public static Int32 CheckRXQueue(UInt64 cyHandle, ref uint bufSize)
        {
           return TrignoLiteSerialComm.CheckRXQueue((int)cyHandle, ref bufSize) ? 0 : 1;
        }

        /// <summary>
        /// Same pinned copy as in the USB wrapper: it reads dwBytes bytes from lpBuffer's address
        /// onward, so the caller's block must be at least that long.
        /// </summary>
        private unsafe static byte[] GetBuffer(ref byte lpBuffer, int dwBytes)
        {
            byte[] returnBuffer = new byte[dwBytes];
            fixed (byte* cbuf = &lpBuffer, dbuf = returnBuffer)
            {
                for (int i = 0; i < dwBytes; i++)
                {
                    returnBuffer[i] = cbuf[i];
                }
            }
            return returnBuffer;
        }

        /// <summary>
        /// Writes dwBytes bytes of source back starting at lpBuffer. Read passes the smaller of the
        /// request and data.Length, so source is not read past its end.
        /// </summary>
        private unsafe static void SetBuffer(ref byte lpBuffer, int dwBytes, byte[] source)
        {
            fixed (byte* cbuf = source, dbuf = &lpBuffer)
            {
                for (int i = 0; i < dwBytes; i++)
                {
                    dbuf[i] = cbuf[i];
                }
            }
        }

        #endregion Wrappers
    }

    /// <summary>
    /// All per-device state is static and keyed by the index GetNumDevices assigns, so every caller
    /// in the process shares it.
    /// </summary>
    internal class TrignoLiteSerialComm
    {

        /// <summary>
        /// Streams are created unopened at enumeration, and Open later configures and opens them.
        /// </summary>
        private static Dictionary<Int32, SerialPortStream> SerialPorts = new Dictionary<Int32, SerialPortStream>();
        private static Dictionary<Int32, String> SerialPortNames = new Dictionary<Int32, String>();
        private static Dictionary<Int32, String> DeviceName = new Dictionary<Int32, String>();
        private static Dictionary<Int32, String> DeviceVIDPID = new Dictionary<Int32, String>();

        /// <summary>
        /// Per-device read cursor. ReadBuffers holds the last verified packet without its start
        /// byte and CRC, ReadBufferLengths holds its length, and ReadBufferCurrentIndexes holds how
        /// much has been handed out. A new packet is read from the port only when the index reaches
        /// the length.
        /// </summary>
        private static Dictionary<Int32, Int32> ReadBufferCurrentIndexes = new Dictionary<Int32, Int32>();
        private static Dictionary<Int32, Int32> ReadBufferLengths = new Dictionary<Int32, Int32>();
        private static Dictionary<Int32, byte[]> ReadBuffers = new Dictionary<Int32, byte[]>();

        public static void GetNumDevices(ref int numDevices)
        {
            // Rebuilding starts from empty maps, so numbering restarts at 0 and earlier indexes
            // are dropped.
            SerialPorts.Clear();
            SerialPortNames.Clear();
            DeviceName.Clear();
            DeviceVIDPID.Clear();
            ReadBufferCurrentIndexes.Clear();
            ReadBufferLengths.Clear();
            ReadBuffers.Clear();

            numDevices = 0;

            foreach (PortDescription p in new SerialPortStream().GetPortDescriptions())
            {
                // Only ports whose description contains one of these two strings are probed;
                // others are skipped without being opened.
                if (p.Description.Contains("nRF Connect USB CDC ACM") || p.Description.Contains("USB Serial Device"))
                {
                    var port = p.Port;
                    // A port counts only if it answers Ping and then one of the type queries. The
                    // LITE query is tried first and LINK only when it fails, and each probe opens
                    // and closes the port again.
                    if (Ping(port))
                    {
                        if (GetDevice(port, TRIGNO_TYPE.LITE))
                        {
                            // The stored stream is new and closed. Ping and GetDevice used their
                            // own streams and closed them before returning.
                            SerialPorts.Add(numDevices, new SerialPortStream());
                            SerialPortNames.Add(numDevices, p.Port);
                            DeviceName.Add(numDevices, "Trigno Lite");
                            ReadBufferCurrentIndexes.Add(numDevices, 0);
                            ReadBufferLengths.Add(numDevices, 0);
                            // An empty buffer with index and length 0 makes the first Read fetch a
                            // packet from the port.
                            ReadBuffers.Add(numDevices, new byte[0]);
                            numDevices++;
                        }
                        else if (GetDevice(port, TRIGNO_TYPE.LINK))
                        {
                            SerialPorts.Add(numDevices, new SerialPortStream());
                            SerialPortNames.Add(numDevices, p.Port);
                            DeviceName.Add(numDevices, "Trigno Link");
                            ReadBufferCurrentIndexes.Add(numDevices, 0);
                            ReadBufferLengths.Add(numDevices, 0);
                            ReadBuffers.Add(numDevices, new byte[0]);
                            numDevices++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a fixed two-byte command and accepts a reply whose payload is 0xCD, 0x00 with a
        /// valid CRC. The port is closed on every path.
        /// </summary>
        private static bool Ping(String port)
        {
            SerialPortStream serialPort = new SerialPortStream();

            serialPort.PortName = port;
            serialPort.BaudRate = 921600;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;
            // The 500 ms timeouts bound how long a silent port holds up enumeration. A timeout
            // raises an exception, and the catch below turns it into false.
            serialPort.ReadTimeout = 500;
            serialPort.WriteTimeout = 500;

            try
            {
                // A port that cannot be opened is logged and treated as not answering.
                serialPort.Open();
            }
            catch (Exception e)
            {
                ApiTrace.Message(port + ": " + e.Message + "\nTrace: " + e.StackTrace);
                serialPort.Close();
                return false;
            }

            try
            {
                byte[] Byte_Array_To_Write = BuildPacket(new byte[] { 0xCC, 0x00 });
                serialPort.Write(Byte_Array_To_Write, 0, Byte_Array_To_Write.Length);
                // BuildPacket makes 5 bytes (start byte, 2 payload, 2 CRC), so this 4-byte buffer
                // fits a same-sized reply minus its start byte.
                byte[] rxBuffer = new byte[Byte_Array_To_Write.Length - 1];
                byte[] sanitized_Buffer = new byte[Byte_Array_To_Write.Length - 1];

                // The first byte is read alone to test for the 0x3C start byte, and the next read
                // overwrites it from index 0 so rxBuffer begins at the payload. If the first byte
                // is anything else, it stays in place and the CRC check decides.
                serialPort.Read(rxBuffer, 0, 1);
                if (rxBuffer[0] == 0x3C)
                    serialPort.Read(rxBuffer, 0, Byte_Array_To_Write.Length - 1);
                if (VerifyCRCandSanitizeRead(rxBuffer, out sanitized_Buffer))
                {
                    // The payload is checked in rxBuffer rather than sanitized_Buffer; both hold
                    // it at the same positions.
                    if (rxBuffer[0] == 0xCD && rxBuffer[1] == 0x00)
                    {
                        serialPort.Close();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                ApiTrace.Message("Ping failed on " + port + ": " + e.Message + "\nTrace: " + e.StackTrace);
                serialPort.Close();
                return false;
            }
            serialPort.Close();
            return false;
        }

        /// <summary>
        /// Sends one query for the given type and accepts a 7-byte reply after the start byte: the
        /// expected reply code, 0x03, three more bytes and the CRC. Under Read's framing, the
        /// second byte is the count of data bytes. A type other than LITE or LINK skips both blocks
        /// and returns false.
        /// </summary>
        private static bool GetDevice(String port, TRIGNO_TYPE type)
        {
            SerialPortStream serialPort = new SerialPortStream();

            serialPort.PortName = port;
            serialPort.BaudRate = 921600;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;
            serialPort.ReadTimeout = 500;
            serialPort.WriteTimeout = 500;

            var rxBuffer = new Byte[8];

            try
            {
                if (type == TRIGNO_TYPE.LITE)
                {
                    serialPort.Open();
                    var Byte_Array_To_Write = BuildPacket(new byte[] { 0xA6, 0x00 });
                    serialPort.Write(Byte_Array_To_Write, 0, Byte_Array_To_Write.Length);
                    // The 8-byte buffer from above is replaced. Seven bytes matches a packet with
                    // length byte 3: code, length, three data bytes and two CRC bytes.
                    rxBuffer = new byte[7];
                    byte[] sanitized_Buffer = new byte[rxBuffer.Length];
                    serialPort.Read(rxBuffer, 0, 1);
                    if (rxBuffer[0] == 0x3C)
                        serialPort.Read(rxBuffer, 0, 7);
                    if (VerifyCRCandSanitizeRead(rxBuffer, out sanitized_Buffer))
                    {
                        if (rxBuffer[0] == 0xA7 && rxBuffer[1] == 0x03)
                        {
                            serialPort.Close();
                            return true;
                        }
                    }
                }
                if (type == TRIGNO_TYPE.LINK)
                {
                    serialPort.Open();
                    var Byte_Array_To_Write = BuildPacket(new byte[] { 0x24, 0x00 });
                    serialPort.Write(Byte_Array_To_Write, 0, Byte_Array_To_Write.Length);
                    rxBuffer = new byte[7];
                    byte[] sanitized_Buffer = new byte[rxBuffer.Length];
                    serialPort.Read(rxBuffer, 0, 1);
                    if (rxBuffer[0] == 0x3C)
                        serialPort.Read(rxBuffer, 0, 7);
                    if (VerifyCRCandSanitizeRead(rxBuffer, out sanitized_Buffer))
                    {
                        if (rxBuffer[0] == 0x25 && rxBuffer[1] == 0x03)
                        {
                            serialPort.Close();
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ApiTrace.Message("Unable to determine device type " + port + ": " + e.Message + "\nTrace: " + e.StackTrace);
                serialPort.Close();
                return false;
            }

            // Logs the raw reply bytes as hex so a mismatched answer can be inspected.
            ApiTrace.Message("Unable to determine device type " + port + ": " + "\nTrace: " + BitConverter.ToString(rxBuffer));
            serialPort.Close();
            return false;
            
        }

        /// <summary>
        /// An unknown id returns false and leaves devString null, because TryGetValue's out
        /// parameter writes through the ref.
        /// </summary>
        public static bool GetProductString(int deviceId, ref string devString)
        {
            if (DeviceName.TryGetValue(deviceId, out devString))
                return true;

            return false;
        }

        public static bool GetComPortString(int deviceId, ref string devString)
        {
            if (SerialPortNames.TryGetValue(deviceId, out devString))
                return true;

            return false;
        }

        public static bool GetVIDPIDString(int deviceId, ref string devString)
        {
            if (DeviceVIDPID.TryGetValue(deviceId, out devString))
                return true;

            return false;
        }

        /// <summary>
        /// Settings are applied only while the stream is closed, so calling Open on an open device
        /// changes nothing and returns true. Timeouts are not set here; SetTimeouts supplies them.
        /// Encoding affects only string reads and writes, and this class moves only bytes.
        /// </summary>
        public static bool Open(int deviceId)
        {
            try
            {
                if (!SerialPorts[deviceId].IsOpen)
                {
                    SerialPorts[deviceId].PortName = SerialPortNames[deviceId];
                    SerialPorts[deviceId].BaudRate = 921600;
                    SerialPorts[deviceId].Parity = Parity.None;
                    SerialPorts[deviceId].DataBits = 8;
                    SerialPorts[deviceId].StopBits = StopBits.One;
                    SerialPorts[deviceId].Handshake = Handshake.None;
                    SerialPorts[deviceId].RtsEnable = true;
                    SerialPorts[deviceId].DtrEnable = true;
                    SerialPorts[deviceId].Encoding = System.Text.Encoding.Unicode;
                    SerialPorts[deviceId].Open();
                }
            }
            catch (Exception e)
            {
                ApiTrace.Message("Open failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The stream object stays in SerialPorts, so the same index can be opened again with Open.
        /// </summary>
        public static bool Close(int deviceId)
        {
            try
            {
                SerialPorts[deviceId].Close();
            }
            catch (Exception e)
            {
                ApiTrace.Message("Close failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The payload is framed before the port is touched, and txLength is neither read nor
        /// updated. An unopened stream is opened here, but only Open gives it a port name and line
        /// settings, so Open is expected first.
        /// </summary>
        public static bool Write(int deviceId, byte[] txBuffer, ref uint txLength)
        {
            var Byte_Array_To_Write = BuildPacket(txBuffer);
            try
            {
                if (!SerialPorts[deviceId].IsOpen)
                    SerialPorts[deviceId].Open();

                SerialPorts[deviceId].Write(Byte_Array_To_Write, 0, Byte_Array_To_Write.Length);
            }
            catch (Exception e)
            {
                ApiTrace.Message("Write Failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns up to bytesToRead bytes from the current packet, fetching and verifying a new
        /// packet only when the current one is used up. The bytes handed out include the packet's
        /// code and length bytes as well as its data. Example: a packet with length byte 3 is
        /// stored as 5 bytes, so reads of 4 and then 4 return 4 and then 1, and a third read
        /// fetches the next packet.
        /// </summary>
        public static bool Read(int deviceId, ref byte[] rxBuffer, int bytesToRead, ref int bytesReturned, bool stream)
        {
            // rxBuffer is always replaced, so the caller's array is never written into. Each
            // failure path below resets the cursor so the next call starts a fresh packet.
            rxBuffer = new byte[bytesToRead];
            if (ReadBufferCurrentIndexes[deviceId] >= ReadBufferLengths[deviceId])
            {
                byte[] lengthBuffer = new byte[2] { 0, 0 };
                Int32 rcvdbytesToRead;

                try
                {
                    // In stream mode an empty receive queue is not an error: the call succeeds
                    // with 0 bytes instead of waiting for the read timeout.
                    if (stream && SerialPorts[deviceId].BytesToRead <= 0)
                    {
                        ReadBufferCurrentIndexes[deviceId] = 0;
                        ReadBufferLengths[deviceId] = 0;
                        bytesReturned = 0;
                        rxBuffer = new byte[bytesToRead];
                        return true;
                    }

                    byte[] message = new byte[1];
                    SerialPorts[deviceId].Read(message, 0, 1);
                    // Any byte but the start byte means the stream is not at a packet boundary.
                    // The byte is consumed and the call fails, so the next Read examines the byte
                    // after it.
                    if (message[0] != 0x3C)
                    {
                        ReadBufferCurrentIndexes[deviceId] = 0;
                        ReadBufferLengths[deviceId] = 0;
                        ApiTrace.Message("Read Failed " + SerialPorts[deviceId].PortName + ": " + "Packet Not Found.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    ReadBufferCurrentIndexes[deviceId] = 0;
                    ReadBufferLengths[deviceId] = 0;
                    bytesReturned = 0;
                    rxBuffer = new byte[bytesToRead];
                    ApiTrace.Message("Init read failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                    return false;
                }

                try
                {
                    SerialPorts[deviceId].Read(lengthBuffer, 0, 2);
                }
                catch (Exception e)
                {
                    ReadBufferCurrentIndexes[deviceId] = 0;
                    ReadBufferLengths[deviceId] = 0;
                    bytesReturned = 0;
                    rxBuffer = new byte[bytesToRead];
                    ApiTrace.Message("Packet length read failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                    return false;
                }

                // lengthBuffer[1] counts the data bytes, and 2 more are added for the CRC. For a
                // length byte of 3 this reads 5 bytes, and ogReply becomes 7: code, length, 3
                // data, 2 CRC.
                rcvdbytesToRead = lengthBuffer[1] + 2;
                byte[] tmpBuffer = new byte[rcvdbytesToRead];
                byte[] ogReply = new byte[rcvdbytesToRead + 2];

                try
                {
                    SerialPorts[deviceId].Read(tmpBuffer, 0, rcvdbytesToRead);

                    // The code and length bytes are put back in front because the CRC covers them
                    // too.
                    Array.Copy(lengthBuffer, ogReply, 2);
                    Array.Copy(tmpBuffer, 0, ogReply, 2, rcvdbytesToRead);

                    rxBuffer = new byte[ogReply.Length - 2];
                    // On a CRC mismatch rxBuffer still holds the stripped bytes, but the cursor is
                    // reset and false returned, so they are not served from ReadBuffers.
                    if (!VerifyCRCandSanitizeRead(ogReply, out rxBuffer))
                    {
                        ReadBufferCurrentIndexes[deviceId] = 0;
                        ReadBufferLengths[deviceId] = 0;
                        return false;
                    }

                    ReadBuffers[deviceId] = rxBuffer;
                }
                catch (Exception e)
                {
                    ReadBufferCurrentIndexes[deviceId] = 0;
                    ReadBufferLengths[deviceId] = 0;
                    bytesReturned = 0;
                    rxBuffer = new byte[bytesToRead];
                    ApiTrace.Message("Packet read failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                    return false;
                }

                ReadBufferCurrentIndexes[deviceId] = 0;
                // The new packet is now ready to be served from index 0.
                ReadBufferLengths[deviceId] = rxBuffer.Length;
            }

            // When the current packet is exhausted and no new one was read, length is 0 and the
            // caller gets an empty array.
            var length = ReadBufferLengths[deviceId] - ReadBufferCurrentIndexes[deviceId];
            if (length > -1)
            {
                // The copy is capped at what remains of the packet, so a single call never spans
                // two packets.
                var tmpbytesToRead = bytesToRead;
                if (length < bytesToRead)
                    tmpbytesToRead = length;

                rxBuffer = new byte[tmpbytesToRead];
                Array.Copy(ReadBuffers[deviceId], ReadBufferCurrentIndexes[deviceId], rxBuffer, 0, tmpbytesToRead);
                ReadBufferCurrentIndexes[deviceId] += tmpbytesToRead;
                bytesReturned = tmpbytesToRead;
            }

            return true;
        }

        public static bool FlushBuffers(int deviceId, bool flushWrite, bool flushRead)
        {
            // The write queue is discarded before the read queue. A failure on the first returns
            // at once, so the second is not tried.
            if (flushWrite)
                try
                {
                    SerialPorts[deviceId].DiscardOutBuffer();
                }
                catch (Exception e)
                {
                    ApiTrace.Message("Flush write buffer failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                    return false;
                }
            if (flushRead)
                try
                {
                    SerialPorts[deviceId].DiscardInBuffer();
                }
                catch (Exception e)
                {
                    ApiTrace.Message("Flush read buffer failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                    return false;
                }

            return true;
        }

        /// <summary>
        /// The values become the stream's ReadTimeout and WriteTimeout in milliseconds and govern
        /// later Read and Write calls on the port.
        /// </summary>
        public static bool SetTimeouts(int deviceId, int readTimeout, int writeTimeout)
        {
            try
            {
                SerialPorts[deviceId].ReadTimeout = readTimeout;
                SerialPorts[deviceId].WriteTimeout = writeTimeout;
            }
            catch (Exception e)
            {
                ApiTrace.Message("Set timeouts failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                return false;
            }

            return true;
        }

        public static bool CheckRXQueue(int deviceId, ref uint bufSize)
        {
            // bufSize is zeroed first, so a failure reports an empty queue.
            bufSize = 0;
            try
            {
                bufSize = (uint)SerialPorts[deviceId].BytesToRead;
            }
            catch (Exception e)
            {
                ApiTrace.Message("Check RX Queue failed " + SerialPorts[deviceId].PortName + ": " + e.Message + "\nTrace: " + e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Frames a payload as 0x3C, the payload, then the CRC16 of the payload alone. For {0xCC,
        /// 0x00} the result is 5 bytes: 0x3C, 0xCC, 0x00 and the two CRC bytes.
        /// </summary>
        private static byte[] BuildPacket(byte[] data)
        {
            var ret = new byte[2 + data.Length + 1];

            ret[0] = 0x3C;
            data.CopyTo(ret, 1);
            
            // BitConverter gives host byte order, little-endian on x86 and x64, and Reverse puts
            // the high byte first. VerifyCRCandSanitizeRead rebuilds the value by swapping the
            // last two bytes the same way, so the two stay consistent.
            BitConverter.GetBytes(CRC16(data)).Reverse().ToArray().CopyTo(ret, ret.Length - 2);

            return ret;
        }

        /// <summary>
        /// Table-driven and most significant bit first, starting from 0xFFFF with no final XOR. The
        /// 256-entry table is rebuilt on every call. An empty array returns 0xFFFF because the loop
        /// never runs.
        /// </summary>
        private static UInt16 CRC16(byte[] bytes)
        {
            var crc16Table = new UInt16[256];

            for (var b = 0; b < crc16Table.Length; ++b)
            {
                UInt16 accumulator = 0;
                var element = (UInt16)(b << 8);
                for (var i = 0; i < 8; ++i)
                {
                    if (((accumulator ^ element) & 0x8000) != 0)
                        accumulator = (UInt16)((accumulator << 1) ^ 0x1021);  // 0x1021 is a common CRC16 polynomial.
                    else
                        accumulator <<= 1;
                    element <<= 1;
                }
                crc16Table[b] = accumulator;
            }

            ushort fcs = 0xffff;
            // Each byte is XORed with the top byte of the running value to pick a table entry.
            // That entry is then XORed into the value shifted left by 8.
            for (var index = 0; index < bytes.Length; ++index)
                fcs = (UInt16)((fcs << 8) ^ (crc16Table[((fcs >> 8) ^ (0xff & bytes[index]))]));

            return fcs;
        }
        /// <summary>
        /// Treats the last two bytes as the CRC, high byte first, and copies everything before them
        /// to outputBuffer whatever the outcome. buffer needs at least two bytes. For a 7-byte
        /// packet, outputBuffer gets 5 bytes, and their CRC is compared with bytes 5 and 6.
        /// </summary>
        private static bool VerifyCRCandSanitizeRead(byte[] buffer, out byte[] outputBuffer)
        {
            outputBuffer = new byte[buffer.Length - 2];
            Array.Copy(buffer, outputBuffer, outputBuffer.Length);
            if (CRC16(outputBuffer) == BitConverter.ToUInt16(new byte[] { buffer[buffer.Length - 1], buffer[buffer.Length - 2] }, 0))
                return true;
            return false;
        }
    }
}
