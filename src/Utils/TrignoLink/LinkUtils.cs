/*
 * Static helpers that build byte payloads for a Trigno Link dongle and exchange them through a
 * BaseComms connection passed by reference. Most methods first check that the connection is of the
 * LINK type. They then encode their arguments into a small body, such as bit flags, a five-byte
 * BLE channel map, or a big-endian sensor number or MAC address, and call SendCommandWithReply.
 * Failures are logged through ApiTrace and returned as false or an error code. Sensor selection
 * and BLE sensor commands then keep reading frames from the same connection until a matching
 * result frame arrives, so they block until that frame comes or a read fails.
 */
using SolmeLix.Components.TrignoLink;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoConfiguration;
using System;
using System.Linq;

namespace SolmeLix.Utils.TrignoLink {
    /// <summary>
    /// Every member is static and works only on its arguments and the connection it is handed.
    /// </summary>
    class LinkUtils {
        /// <summary>
        /// Tests one bit, counting from the least significant bit as 0; for b = 0x06, bits 1 and 2
        /// are true and bit 0 is false.
        /// </summary>
        public static bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }

        /// <summary>
        /// Reads the dongle's one-byte link configuration and maps it to a transmission mode; it
        /// returns false, with mode left at ANT, when the connection is not a Link or the request
        /// fails.
        /// </summary>
        internal static bool GetTrignoLinkConfiguration(out LINK_TRANSMISSION_MODE mode, ref BaseComms linkComm)
        {
            // config[0] is read right after a send with body length 0, so this single byte serves
            // as the reply buffer.
            byte[] config = new byte[1];
            mode = LINK_TRANSMISSION_MODE.ANT;

            if (linkComm.IsType(TRIGNO_TYPE.LINK))
            {
                if (linkComm.SendCommandWithReply(PACKET_TYPE.GET_LINK_CONFIGURATION, 0, config, out int len) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not acquire dongle status.");
                    return false;
                }

                // Bit 2 is tested last, so a byte with both bits set (0x06) yields
                // BLE_High_Data_Rate; with neither bit set the mode stays ANT.
                if (GetBit(config[0], 1))
                    mode = LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate;
                if (GetBit(config[0], 2))
                    mode = LINK_TRANSMISSION_MODE.BLE_High_Data_Rate;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the mode and the synchronization flag as one byte, using the same bit layout that
        /// GetTrignoLinkConfiguration decodes.
        /// </summary>
        internal static bool SetTrignoLinkConfiguration(LINK_TRANSMISSION_MODE mode, bool unsynchronizedSensorData, ref BaseComms linkComm)
        {
            //type check
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return false;

            byte[] config = new byte[1];
            // Bit 1 (value 2) marks BLE low rate and bit 2 (value 4) marks BLE high rate; ANT, or
            // any other mode, leaves both bits clear.
            switch (mode)
            {
                case LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate:
                    config[0] += 2;
                    break;
                case LINK_TRANSMISSION_MODE.BLE_High_Data_Rate:
                    config[0] += 4;
                    break;
            }
            // Bit 0 carries the unsynchronized flag; for example, BLE_High_Data_Rate with
            // unsynchronized data gives 4 + 1 = 5.
            if (unsynchronizedSensorData)
                config[0]++;

            if (linkComm.IsType(TRIGNO_TYPE.LINK))
            {
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SET_LINK_CONFIGURATION, 1, config, out int len) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not acquire dongle status.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches the 56-byte ANT or BLE configuration and only logs it as hex; the bytes are not
        /// returned, so the bool reports only whether the request succeeded.
        /// </summary>
        internal static bool GetConfiguration(LINK_TRANSMISSION_MODE mode, ref BaseComms linkComm)
        {
            //type check
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return false;

            byte[] config = new byte[56];
            if (linkComm.IsType(TRIGNO_TYPE.LINK))
            {
                // Only ANT selects the ANT request; both BLE modes use the BLE request.
                if (mode == LINK_TRANSMISSION_MODE.ANT)
                {
                    if (linkComm.SendCommandWithReply(PACKET_TYPE.GET_ANT_CONFIGURATION, 0, config, out int status) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire dongle status.");
                        return false;
                    }
                }
                else
                {
                    if (linkComm.SendCommandWithReply(PACKET_TYPE.GET_BLE_CONFIGURATION, 0, config, out int status) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire dongle status.");
                        return false;
                    }
                }

                // BitConverter.ToString renders the buffer as dash-separated hex pairs, such as
                // 01-2A-FF.
                ApiTrace.Message("Configuration: \n " + BitConverter.ToString(config));
            }

            return true;
        }

        /// <summary>
        /// Encodes 40 per-channel enable flags into a five-byte map and sends it; returns false on
        /// a non-Link connection, a length other than 40, a failed send, or a body that no longer
        /// matches the map afterwards.
        /// </summary>
        internal static bool SetBLEchannelMap(ref BaseComms linkComm, bool[] channels)
        {
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return false;

            //Make sure channels is the right size      
            if (channels.Length != 40)
                return false;

            //FORMAT: byte 0 is the 38th - 31st channel enabled flags
            //		  byte 1 is the 30th - 23rd channel enabled flags
            //		  byte 2 is the 22nd - 15th channel enabled flags
            //		  byte 3 is the 14th - 7th  channel enabled flags
            //        byte 4 is the  7th - 0th  channel enabled flags
            byte[] bleChannelMap = new byte[5];

            //Move the enabled flags into the byte structured array
            int j = 39;
            // j runs from 39 down to 0 as the array is walked, so channels[k] lands in byte (39 -
            // k) / 8. Each flag is added into bit 0, and the byte shifts left except after j = 32,
            // 24, 16, 8 and 0. This leaves channels[0] at bit 7 of byte 4 and channels[39] at bit
            // 0 of byte 0; for example, only channels[0] set gives {0, 0, 0, 0, 128}.
            foreach (bool status in channels)
            {
                int i = j / 8;
                if (status) bleChannelMap[i] = (byte)(bleChannelMap[i] + 1);
                if ((j % 8) != 0) bleChannelMap[i] = (byte)(bleChannelMap[i] << 1);
                j--;
            }

            // The map is copied into a separate body so the original can be compared with whatever
            // the exchange leaves in msgBody.
            byte[] msgBody = new byte[5];
            bleChannelMap.CopyTo(msgBody, 0);
            if (linkComm.SendCommandWithReply(PACKET_TYPE.SET_BLE_CHANNEL_MAP, (UInt32)bleChannelMap.Length, msgBody, out int replyLen) != ERROR_CODE.SUCCESS)
            {
                ApiTrace.Message("Invalid BLE channel map. Could not set the radio frequencies used to transfer BLE data on Trigno Link.");
                return false;
            }
            // Returns true only when msgBody still equals the map after the call, so a reply that
            // rewrites the body with other bytes counts as failure.
            return bleChannelMap.SequenceEqual(msgBody);
        }

        /// <summary>
        /// Reads the five-byte map back and decodes it with the inverse of SetBLEchannelMap's
        /// layout, returning 40 flags, or an empty array for a non-Link connection.
        /// </summary>
        internal static bool[] GetBLEchannelMap(ref BaseComms linkComm)
        {
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return new bool[0];

            bool[] channels = new bool[40];
            byte[] bleChannelMap = new byte[5];
            // A failed request is only logged; decoding still runs on the untouched zero buffer,
            // so the caller gets 40 false flags rather than an error.
            if (linkComm.SendCommandWithReply(PACKET_TYPE.GET_BLE_CHANNEL_MAP, 0, bleChannelMap, out int status) != ERROR_CODE.SUCCESS)
            {
                ApiTrace.Message("Error. Could not get the radio frequencies used to transfer BLE data on Trigno Link.");
            }

            int channelsIdx = 0;
            // Bit i of byte b first goes to index b * 8 + i; for example, byte 4 bit 7 goes to
            // index 39.
            foreach (byte temp in bleChannelMap)
            {
                for (int i = 0; i < 8; i++)
                {
                    channels[channelsIdx] = LinkUtils.GetBit(temp, i);
                    channelsIdx++;
                }
            }

            // Reversing moves that index to 39 - (b * 8 + i), so byte 4 bit 7 becomes channels[0],
            // matching what SetBLEchannelMap writes.
            Array.Reverse(channels);

            return channels;
        }

        /// <summary>
        /// Sends one of four preset five-byte channel maps in the same layout as SetBLEchannelMap;
        /// an unlisted set returns false without sending, and no Link type check is made before
        /// sending.
        /// </summary>
        internal static bool SetBLEFrequencySet(ref BaseComms linkComm, FREQUENCY_SETS set)
        {
            byte[] bleChannelMap = new byte[5];
            //Set the defined frequency set to call SetBLEChannelMap
            switch (set)
            {
                case FREQUENCY_SETS.A:
                    bleChannelMap = new byte[] { 0, 255, 31, 252, 0 };
                    break;
                case FREQUENCY_SETS.B:
                    bleChannelMap = new byte[] { 0, 64, 240, 255, 31 };
                    break;
                case FREQUENCY_SETS.C:
                    bleChannelMap = new byte[] { 255, 255, 3, 0, 0 };
                    break;
                case FREQUENCY_SETS.D:
                    bleChannelMap = new byte[] { 192, 255, 255, 1, 0 };
                    break;
                default:
                    return false;
            }

            // The preset array is sent as the body directly, and no comparison with the reply is
            // made.
            if (linkComm.SendCommandWithReply(PACKET_TYPE.SET_BLE_CHANNEL_MAP, (UInt32)bleChannelMap.Length, bleChannelMap, out int status) != ERROR_CODE.SUCCESS)
            {
                ApiTrace.Message("Invalid BLE channel map. Could not set the radio frequencies used to transfer BLE data on Trigno Link.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 on ANT success, 2 on any local, send or read failure, and for BLE the result code
        /// the dongle reports.
        /// </summary>
        internal static int SelectSensor(SensorTrignoLink sensor, ref BaseComms linkComm)
        {
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return 2;

            //construct and send the sensor pair message
            byte[] body;
            // The ANT body holds the device type byte, then the sensor number as two bytes, high
            // byte first.
            if (sensor is SensorTrignoLinkANT)
            {
                body = new byte[3];
                body[0] = (byte)(sensor as SensorTrignoLinkANT).DeviceType;
                // On a little-endian host GetBytes yields the low byte first; Resize keeps the two
                // lowest bytes and Reverse puts them in big-endian order. So SensorNumber 0x1234
                // becomes body[1] = 0x12 and body[2] = 0x34, and any higher bytes are dropped.
                Byte[] sensorNumber = BitConverter.GetBytes((sensor as SensorTrignoLinkANT).SensorNumber);
                Array.Resize(ref sensorNumber, 2);
                Array.Reverse(sensorNumber);
                Buffer.BlockCopy(sensorNumber, 0, body, 1, 2);
                if (linkComm.SendCommandWithReply(PACKET_TYPE.CONFIGURE_ANT, (uint)body.Length, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Invalid ANT sensor configuration, could not select sensor.");
                    return 2;
                }

                return 0;
            }
            else if (sensor is SensorTrignoLinkBT)
            {
                // The 8-byte BLE body holds the connection interval, then six MAC bytes most
                // significant first, then the device type.
                body = new byte[8];
                body[0] = sensor.Configuration.BT_ConnectionInterval;
                // Uses the same resize-and-reverse steps as the ANT branch; on a little-endian
                // host, address 0x0A0B0C0D0E0F becomes bytes 0A 0B 0C 0D 0E 0F at body[1] through
                // body[6].
                Byte[] addr = BitConverter.GetBytes((sensor as SensorTrignoLinkBT).MACAddress);
                Array.Resize(ref addr, 6);
                Array.Reverse(addr);
                Buffer.BlockCopy(addr, 0, body, 1, 6);
                body[7] = (byte)(sensor as SensorTrignoLinkBT).DeviceType;
                if (linkComm.SendCommandWithReply(PACKET_TYPE.CONNECT_TO_BLE_SENSOR, (UInt32)body.Length, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Invalid BLE sensor configuration, could not select sensor.");
                    return 2;
                }

                //Wait for connection result
                bool loopConnectionAttempt = true;
                var buff = new byte[38];

                // Frames of any other type are read and dropped; the loop ends only on a
                // BLE_CONNECTION_RESULT frame or a read error.
                while (loopConnectionAttempt)
                {
                    // A read error ends the wait as a failure: no connection result came.
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Error reading frame, data collection stopping for Trigno Link unit.");
                        return 2;
                    }

                    if (type == PACKET_TYPE.BLE_CONNECTION_RESULT)
                    {
                        if (buff[0] == 0)
                            ApiTrace.Message(string.Format("Sensor {0} connection ESTABLISHED", sensor.Id));
                        else
                            ApiTrace.Message(string.Format("Sensor {0} connection FAILED TO ESTABLISH, return code: {1}", sensor.Id, buff[0]));

                        loopConnectionAttempt = false;
                    }
                }

                // The first byte of the result frame is the dongle's code, where 0 means
                // connected, and it is passed back unchanged.
                return buff[0];
            }
            else
                return 2; //ANT or BT sensor type not recognized
        }

        /// <summary>
        /// Sends the remove or disconnect request that matches the sensor's transport and returns
        /// whether the send succeeded; unlike SelectSensor, it does not wait for a result frame.
        /// </summary>
        internal static bool DeselectSensor(SensorTrignoLink sensor, ref BaseComms linkComm)
        {
            //type check
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return false;

            //construct and send the sensor pair message
            byte[] body;
            if (sensor is SensorTrignoLinkANT)
            {
                // Uses the same three-byte layout that SelectSensor uses for ANT, so only the low
                // two bytes of the sensor number are sent.
                body = new byte[3];

                body[0] = (byte)(sensor as SensorTrignoLinkANT).DeviceType;

                Byte[] sensorNumber = BitConverter.GetBytes((sensor as SensorTrignoLinkANT).SensorNumber);
                Array.Resize(ref sensorNumber, 2);
                Array.Reverse(sensorNumber);
                Buffer.BlockCopy(sensorNumber, 0, body, 1, 2);

                if (linkComm.SendCommandWithReply(PACKET_TYPE.REMOVE_ANT_SENSOR, 3, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Invalid ANT sensor, could not reset sensor state.");
                    return false;
                }
                return true;
            }
            else if (sensor is SensorTrignoLinkBT)
            {
                // The disconnect body is the six-byte big-endian MAC alone, starting at offset 0
                // with no leading byte.
                body = new byte[6];
                Byte[] addr = BitConverter.GetBytes((sensor as SensorTrignoLinkBT).MACAddress);
                Array.Resize(ref addr, 6);
                Array.Reverse(addr);
                Buffer.BlockCopy(addr, 0, body, 0, addr.Length);

                if (linkComm.SendCommandWithReply(PACKET_TYPE.DISCONNECT_FROM_BLE_SENSOR, 6, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Invalid BLE sensor, could not reset sensor state.");
                    return false;
                }
                return true;
            }
            else
            {
                return false; //ANT or BT sensor type not recognized
            }
        }

        /// <summary>
        /// Sends a seven-byte synchronization body: three bytes from baseId plus a fixed offset,
        /// then a, b, c and d as one byte each. Failure is only logged, and nothing is returned.
        /// </summary>
        internal static void SetTrignoFrequencies(ref BaseComms linkComm, int baseId, int a, int b, int c, int d, bool isCentro = false)
        {
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return;

            //Initializes a byte array of the correct size 
            byte[] body = new byte[7];
            int replyLen;

            //conversion for centro
            int converter = 15790320;
            // isCentro only chooses which offset is added to baseId.
            if (isCentro) converter = 14737632;

            // The sum is written as its three low bytes, most significant first, so any bits above
            // the 24th are lost.
            byte[] syncInt = BitConverter.GetBytes(baseId + converter );
            Array.Resize(ref syncInt, 3);
            Array.Reverse(syncInt);
            Buffer.BlockCopy(syncInt, 0, body, 0, 3);
            // Each cast keeps only the low eight bits, so 300 becomes 44.
            body[3] = (byte)a; body[4] = (byte)b; body[5] = (byte)c; body[6] = (byte)d;

            if (linkComm.SendCommandWithReply(PACKET_TYPE.CONFIGURE_AVANTI_BOARD, (uint)body.Length, body, out replyLen) != ERROR_CODE.SUCCESS)
                ApiTrace.Message("Was unable to set the synchronize the Link with Trigno");

        }

        /// <summary>
        /// Sends mode-setting commands to one connected BLE sensor. Each body is seven bytes: a
        /// command byte at offset 0 and the big-endian MAC at offsets 1 to 6. After each send it
        /// reads frames until a BLE_COMMAND_RESULT arrives, where a first byte of 0 means the
        /// command was accepted.
        /// </summary>
        internal static bool SendBLECommand(ref BaseComms linkComm, SensorTrignoLinkBT btSensor)
        {
            //type check
            if (!linkComm.IsType(TRIGNO_TYPE.LINK))
                return false;

            byte[] body;

            // A VO2 sensor with MemoryLock set skips this block and is tested against the later
            // branches instead.
            if (btSensor is SensorTrignoLinkVO2 && !btSensor.Properties.MemoryLock)
            {
                // SensorTrignoLinkVO2, it needs some initial setting
                body = new byte[7];
                
                // mac address
                Byte[] tempaddr = BitConverter.GetBytes((btSensor as SensorTrignoLinkVO2).MACAddress);
                Array.Resize(ref tempaddr, 6);
                Array.Reverse(tempaddr);
                Buffer.BlockCopy(tempaddr, 0, body, 1, tempaddr.Length);
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[]{
                        (byte)((byte)(btSensor as SensorTrignoLinkVO2).VentSize + 0x05)
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                
                // Sends the vent-size command, VentSize + 0x05 cast to a byte; the MAC in bytes 1
                // to 6 stays in place for the next three commands, which only rewrite byte 0.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                bool loopConnectionAttempt = true;
                var buff = new byte[7];
                // A non-zero result here is only logged and the sequence goes on; only a read
                // error stops it early.
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            loopConnectionAttempt = false;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            loopConnectionAttempt = false;
                        }
                    }
                }
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[]{
                        (byte)((byte)(btSensor as SensorTrignoLinkVO2).MaskSize + 0x0A),
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                
                // The second command carries MaskSize + 0x0A in byte 0.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                loopConnectionAttempt = true;
                buff = new byte[7];
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            loopConnectionAttempt = false;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            loopConnectionAttempt = false;
                        }
                    }
                }
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[]{
                        (byte)((byte)(btSensor as SensorTrignoLinkVO2).CalibrationVolume + 0x0F),
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                // The third command carries CalibrationVolume + 0x0F in byte 0.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                loopConnectionAttempt = true;
                buff = new byte[7];
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            loopConnectionAttempt = false;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            loopConnectionAttempt = false;
                        }
                    }
                }
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[] {
                        0x20,
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                // The final command byte is 0x20; its result alone decides the return value, which
                // is true only for 0.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                loopConnectionAttempt = true;
                buff = new byte[7];
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            return true;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            loopConnectionAttempt = false;
                        }
                    }
                }
                
                // Reached when the last result was non-zero.
                return false;
            }
            else if (btSensor is SensorTrignoLinkMoticon || btSensor is SensorTrignoLinkMoxyBT)
            {
                // Moticon or SensorTrignoLinkMoxyBT, simpler types
                body = new byte[7];
                // mac address
                Byte[] tempaddr = BitConverter.GetBytes((btSensor as SensorTrignoLinkBT).MACAddress);
                Array.Resize(ref tempaddr, 6);
                Array.Reverse(tempaddr);
                Buffer.BlockCopy(tempaddr, 0, body, 1, tempaddr.Length);
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[]{
                        btSensor.LinkMode,
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                
                // Moticon and Moxy sensors get a single command whose byte 0 is the sensor's
                // LinkMode.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                bool loopConnectionAttempt = true;
                var buff = new byte[7];
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            return true;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            // Ending the loop on a non-zero result falls through to the final
                            // return false.
                            loopConnectionAttempt = false;
                        }
                    }
                }
            }
            else if (btSensor is SensorTrignoLinkAvanti)
            {
                // Starting the Avanti as Training, parallel
                body = new byte[7];
                // mac address
                Byte[] tempaddr = BitConverter.GetBytes((btSensor as SensorTrignoLinkAvanti).MACAddress);
                Array.Resize(ref tempaddr, 6);
                Array.Reverse(tempaddr);
                Buffer.BlockCopy(tempaddr, 0, body, 1, tempaddr.Length);
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[]{
                        ((byte)(btSensor as SensorTrignoLinkAvanti).Mode),
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                
                // The first Avanti command carries the sensor's Mode; its result is only logged,
                // and the second command is sent either way.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out int status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                bool loopConnectionAttempt = true;
                var buff = new byte[7];
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            loopConnectionAttempt = false;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            loopConnectionAttempt = false;
                        }
                    }
                }

                // Then starting it as streaming for quaternions
                body = new byte[7];
                // mac address
                tempaddr = BitConverter.GetBytes((btSensor as SensorTrignoLinkAvanti).MACAddress);
                Array.Resize(ref tempaddr, 6);
                Array.Reverse(tempaddr);
                Buffer.BlockCopy(tempaddr, 0, body, 1, tempaddr.Length);
                
                // send rest of the command
                Buffer.BlockCopy(
                    src: new byte[]{
                        0x08,
                    }, 
                    srcOffset: 0, 
                    dst: body, 
                    dstOffset: 0, 
                    count: 1
                );
                
                // The second command byte is 0x08; the method returns true only if this result is
                // 0.
                if (linkComm.SendCommandWithReply(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, out status) != ERROR_CODE.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                loopConnectionAttempt = true;
                buff = new byte[7];
                while (loopConnectionAttempt)
                {
                    if (linkComm.ReadFrame(out PACKET_TYPE type, out int size, buff, false) != 0)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                        return false;
                    }
                    if (type == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (buff[0] == 0)
                        {
                            return true;
                        }
                        else
                        {
                            ApiTrace.Message(String.Format("Trigno Link sensor \"{0}\" mode not changed.", btSensor.MACAddress));
                            loopConnectionAttempt = false;
                        }
                    }
                }
            }
            
            // if we got here, unknown device type
            return false;
        }

        /// <summary>
        /// Sends a command to every Moticon sensor in components, each over the connection at its
        /// DeviceIdx, without waiting for a reply; components of other types are skipped. Returns
        /// true when all sends succeed, including when there are none to send.
        /// </summary>
        internal static bool ZeroBLESensors(ref BaseComms[] linkComms, SensorTrignoLink[] components)
        {
            foreach (SensorTrignoLink component in components)
            {
                if (component is SensorTrignoLinkBT && component is SensorTrignoLinkMoticon)
                {
                    byte[] body = new byte[7];
                    Byte[] tempaddr = BitConverter.GetBytes((component as SensorTrignoLinkMoticon).MACAddress);
                    Array.Resize(ref tempaddr, 6);
                    Array.Reverse(tempaddr);
                    Buffer.BlockCopy(tempaddr, 0, body, 1, tempaddr.Length);
                    // Byte 0 selects the side: 0x00 for the left insole and 0x01 for the right.
                    // Any other device type returns false at once, leaving later components unsent
                    // while earlier ones have already been sent.
                    if ((component as SensorTrignoLinkMoticon).DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR)
                        Buffer.BlockCopy(new byte[1] { 0x00 }, 0, body, 0, 1);
                    else if ((component as SensorTrignoLinkMoticon).DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR)
                        Buffer.BlockCopy(new byte[1] { 0x01 }, 0, body, 0, 1);
                    else
                        return false;
                    // No Link type check is made on this connection before sending.
                    if (linkComms[component.DeviceIdx].SendCommand(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, (UInt32)body.Length, body, false) != ERROR_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Could not send command to BLE sensor.");
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
