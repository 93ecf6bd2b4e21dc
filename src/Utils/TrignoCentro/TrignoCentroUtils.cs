/*
 * Drives a Centro over a BaseComms connection: reading the microcontroller list and mode,
 * uploading a file into Centro memory in committed blocks, switching to firmware-update mode,
 * running the update, resetting the unit and writing trigger settings. Most requests reuse their
 * byte buffer as the reply buffer, so afterwards byte 0 holds the acknowledgment code. Long
 * operations raise the comm timeouts to 10000 and set them back to 1000 before returning.
 * AddFileToCentroMemory closes the connection on success and EnterDFUMode reopens it, and the
 * reset and mode-switch helpers wait for GetNumDevices to report a Centro again.
 */
using SolmeLix.Utils.Trigno;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SolmeLix.Utils.TrignoCentro
{
    internal static class TrignoCentroUtils
    {
        internal enum CENTRO_STATE : byte
        {
            UNKNOWN = 0x0,
            IDLE = 0x1,
            BOARD_LEVEL_TEST = 0x2,
            DATA_STREAMING = 0x3,
            FILE_STREAMING = 0x4,
            PAIRING = 0x5,
            FW_UPDATE = 0x6,
            SENSOR_UPDATE = 0x7,
            WIRELESS_BEACONS = 0x8,
            ERROR = 0x9,
        }

        internal enum CENTRO_ERROR_DESCRIPTOR : byte
        {
            NONE = 0x0,
            NO_VALID_APPLICATION = 0x1,
            CONNECTED_DEVICE_INDICATES_ERROR_STATE = 0x2,
            NO_SYSTEM_SERIAL_NUMBER_DETECTED = 0x3
        }

        internal class CentroMicrocontroller
        {
            public enum Role : byte
            {
                INTERNAL_MASTER_RADIO = 0x0,
                INTERNAL_SERVANT_RADIO_1 = 0x1,
                INTERNAL_SERVANT_RADIO_2 = 0x2,
                INTERNAL_SERVANT_RADIO_3 = 0x3,
                EXTERNAL_SERVANT_RADIO_0 = 0x4,
                EXTERNAL_SERVANT_RADIO_1 = 0x5,
                EXTERNAL_SERVANT_RADIO_2 = 0x6,
                EXTERNAL_SERVANT_RADIO_3 = 0x7,
                DAIO = 0x08,
                LINK = 0x09
            }

            internal enum DeviceState : byte
            {
                BOOT = 0x0,
                IDLE = 0x1,
                PAIRING,
                DATA_COLLECTION_ACQUIRING_SYNC,
                DATA_COLLECTION_SYNCED,
                DATA_COLLECTION_SYNC_LOST,
                TEST,
                ERROR,
                DFU = 0xFE,
                UNKNOWN = 0xFF,
            }

            internal Role mRole;
            internal byte[] SerialNumber = new byte[16];
            private byte[] ApplicationVersion = new byte[2];
            private byte[] BootloaderVersion = new byte[2];
            internal DeviceState mDeviceState;
            private byte AuxiliaryInfo;

            /// <summary>
            /// Parses one 23-byte record: role at byte 0, serial number at 1 to 16, application
            /// version at 17 to 18, bootloader version at 19 to 20, device state at 21 and the
            /// auxiliary byte at 22; a shorter array throws from Array.Copy or the index.
            /// </summary>
            internal CentroMicrocontroller(byte[] deviceInfo)
            {
                mRole = (Role)deviceInfo[0];
                Array.Copy(deviceInfo, 1, SerialNumber, 0, 16);
                Array.Copy(deviceInfo, 17, ApplicationVersion, 0, 2);
                Array.Copy(deviceInfo, 19, BootloaderVersion, 0, 2);
                mDeviceState = (DeviceState)deviceInfo[21];
                AuxiliaryInfo = deviceInfo[22];
            }
        }


        /// <summary>
        /// Returns an empty array both when the request fails and when the unit reports zero
        /// entries, so callers cannot tell the two apart.
        /// </summary>
        internal static CentroMicrocontroller[] GetListOfMicrocontrollers(ref BaseComms centroComm)
        {
            PACKET_TYPE packet;
            byte[] listResponse = new byte[0];
            {
                int listResponseSize;
                if (centroComm.SendCommandWithReplyCentro(packet = PACKET_TYPE.GET_BOARD_LEVEL_DEVICE_INFO, ref listResponse,
                                                      2041, out listResponseSize, false, false, false) ==
                                                      (int)ERROR_CODE.NO_ERROR)
                {
                    // Byte 0 is the entry count and 23-byte records follow back to back; with a
                    // count of 2 the records are copied from bytes 1 to 23 and 24 to 46.
                    if (listResponse[0] > 0)
                    {
                        CentroMicrocontroller[] microList = new CentroMicrocontroller[listResponse[0]];
                        for (int i = 0; i < listResponse[0]; i++)
                        {
                            byte[] deviceInfo = new byte[23];
                            Array.Copy(listResponse, 23 * i + 1, deviceInfo, 0, 23);
                            microList[i] = new CentroMicrocontroller(deviceInfo);
                        }

                        return microList;
                    }

                    return new CentroMicrocontroller[0];
                }
                else
                {
                    return new CentroMicrocontroller[0];
                }
            }
        }
            
        /// <summary>
        /// Byte 0 of the reply is the CENTRO_STATE and byte 1 describes the error when that state
        /// is ERROR; a failed request yields UNKNOWN, the same value as a reported state of 0.
        /// </summary>
        internal static CENTRO_STATE GetCurrentMode(ref BaseComms centroComm, bool printState = true)
        {
            PACKET_TYPE packet;
            byte[] response = new byte[0];
            {
                int responseSize;
                if (centroComm.SendCommandWithReplyCentro(packet = PACKET_TYPE.GET_MODE, ref response,
                                                      2, out responseSize, false, false, false) ==
                                                      (int)ERROR_CODE.NO_ERROR)
                {
                    if (response[0] == (byte)CENTRO_STATE.ERROR)
                    {
                        // Underscores become spaces, so NO_VALID_APPLICATION is logged as NO VALID
                        // APPLICATION; the error state is logged even when printState is false.
                        ApiTrace.Message(string.Format("Centro Mode is currently in an ERROR state: {0} ",
                                            ((CENTRO_ERROR_DESCRIPTOR)response[1]).ToString().Replace('_', ' ')));
                    }
                    else if (printState)
                    {
                        ApiTrace.Message(string.Format("Centro state: {0}", (CENTRO_STATE)response[0]));
                    }

                    return (CENTRO_STATE)response[0];
                }
                else
                {
                    return CENTRO_STATE.UNKNOWN;
                }
            }

        }

        /// <summary>
        /// Sends a 145-byte request (device type at byte 0, serial number at 1 to 16, ASCII file
        /// name from 17), checks the acknowledgment, then keeps reading status frames until the
        /// update reports done or error. Timeouts are 10000 while it runs and every return path
        /// sets them back to 1000.
        /// </summary>
        internal static bool UpdateFirmware(byte deviceType, byte[] serialNumber, string fileName, ref BaseComms centroComm)
        {
            byte[] request = new byte[145];
            request[0] = deviceType;
            Buffer.BlockCopy(serialNumber, 0, request, 1, 16);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(fileName), 0, request, 17, fileName.Length);
            centroComm.SetTimeouts(10000, 10000);
            PACKET_TYPE packet;
            {
                int responseSize;
                if (centroComm.SendCommandWithReplyCentro(packet = PACKET_TYPE.SEND_FW_UPDATE_COMMAND,
                                                          ref request, 1,
                                                          out responseSize, true, true, false) !=
                                                          (int)ERROR_CODE.NO_ERROR)
                {
                    ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                    centroComm.SetTimeouts(1000, 1000);
                    return false;
                }
                else if (request[0] != (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                {
                    ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)request[0]).ToString() + " | Source: " + packet.ToString());
                    centroComm.SetTimeouts(1000, 1000);
                    return false;
                }

                /* Receive Centro responses about the status of the Firmware Update */
                do
                {
                    int packetSize = 0;
                    byte[] data = null;

                    // A fresh 2046-byte buffer replaces request on each pass and serves as the
                    // frame read buffer.
                    request = new byte[2046];
                    const int maxAwaitTimeS = 10;

                    // Up to 10 reads are tried; the first successful read of a non-empty frame is
                    // copied into data and ends the loop.
                    for (int i = 0; i < maxAwaitTimeS; ++i)
                    {
                        if (centroComm.ReadFrame(out packet, out packetSize, request, false, false) ==
                            (int)ERROR_CODE.NO_ERROR)
                        {
                            if (packetSize > 0)  //  Work around to always get an actual data frame
                            {
                                data = new byte[packetSize];
                                Buffer.BlockCopy(request, 0, data, 0, packetSize);
                                break;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Only an ASYNC_FW_UPDATE_STATUS frame with data continues; its byte 17 is the
                    // update status, and any other frame type ends the method with false.
                    if (packetSize > 0 && packet == PACKET_TYPE.ASYNC_FW_UPDATE_STATUS)
                    {
                        switch (data[17])
                        {
                            case 0x1:   // FW_UPDATE_DONE_OK
                                centroComm.SetTimeouts(1000, 1000);
                                // Waits 5 s after a successful update before returning.
                                Thread.Sleep(5000);
                                return true;
                            case 0x2:   // FW_UPDATE_ERROR
                                centroComm.SetTimeouts(1000, 1000);
                                return false;
                            // An ongoing status falls out of the switch and the do-while reads
                            // again; the loop has no pass limit, so it runs as long as such frames
                            // keep arriving.
                            default:    // FW_UPDATE_ONGOING_STATUS
                                break;
                        }
                    }
                    else
                    {
                        centroComm.SetTimeouts(1000, 1000);
                        return false;
                    }
                } while(true);
            }
        }


        /// <summary>
        /// Uploads fileBytes under the given path in three phases: a 420-byte metadata packet, the
        /// data in numbered blocks with a commit after each group, then a finalize request. Returns
        /// false at the first failed send or non-SUCCESS acknowledgment, and closes the connection
        /// only on success.
        /// </summary>
        internal static bool AddFileToCentroMemory(string fileLocationAndName, byte[] fileBytes, ref BaseComms centroComm)
        {
            /* Populate File Metadata to be sent */
            byte[] fileData = new byte[420];
            // Metadata layout: ASCII path from byte 0, the lowercase hex MD5 of the data as 32
            // ASCII characters at byte 384, and the data length at byte 416.
            byte[] text = Encoding.ASCII.GetBytes(fileLocationAndName);
            Buffer.BlockCopy(text, 0, fileData, 0, text.Length);

            byte[] data = fileBytes;

            using (MD5 md5Hash = MD5.Create())
            {
                byte[] hash = md5Hash.ComputeHash(data);

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder sb = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }

                Buffer.BlockCopy(Encoding.ASCII.GetBytes(sb.ToString()), 0, fileData, 384, 32);
            }

            // The length is written big-endian by reversing BitConverter's little-endian bytes on
            // usual platforms; 1000 bytes (0x3E8) become 00 00 03 E8.
            Buffer.BlockCopy((BitConverter.GetBytes(data.Length)).Reverse().ToArray(), 0, fileData, 416, 4);

            byte[] response;

            /* 'Add Memory File' packet of 420 bytes, containing file metadata, to Centro */
            PACKET_TYPE packet;
            {
                int responseSize;
                // A copy of the metadata is kept in response because the reply overwrites
                // fileData; response later serves as the finalize reply buffer.
                response = new byte[420];
                Buffer.BlockCopy(fileData, 0, response, 0, 420);

                if (centroComm.SendCommandWithReplyCentro(packet = PACKET_TYPE.ADD_MEMORY_FILE,
                                                          ref fileData, 5,
                                                          out responseSize, true, true, false) != (int)ERROR_CODE.NO_ERROR)
                {
                    return false;
                }
            }

            // The reply holds two big-endian 16-bit values: bytes 1 and 2 give how many blocks go
            // between commits, and bytes 3 and 4 give the payload bytes per block.
            ushort fileBlockSize = (ushort)(fileData[1] << 8);
            fileBlockSize += fileData[2];
            ushort blockPayloadSize = (ushort)(fileData[3] << 8);
            blockPayloadSize += fileData[4];

            int blockCount = 0;

            int bytesRemaining = data.Length;

            // Example with a payload size of 1024 and 2500 data bytes: blocks 0, 1 and 2 carry
            // 1024, 1024 and 452 bytes, and bytesRemaining goes 2500, 1476, 452, -572, so the last
            // block also triggers a commit.
            for (int i = 0; i < data.Length; i += blockPayloadSize)
            {
                int bytesToSend = bytesRemaining > blockPayloadSize ? blockPayloadSize : bytesRemaining;

                byte[] payload = new byte[bytesToSend + 6];    // 6 bytes for block number and payload size

                // Header: the block index as 4 big-endian bytes, then the payload length as 2
                // big-endian bytes; 452 (0x1C4) becomes 01 C4.
                Buffer.BlockCopy((BitConverter.GetBytes(blockCount).Reverse().ToArray()), 0, payload, 0, 4);
                payload[4] = (byte)(bytesToSend >> 8);
                payload[5] = (byte)(bytesToSend - (payload[4] << 8));
                Buffer.BlockCopy(data, i, payload, 6, bytesToSend);

                /* Send payload: Single block of file */
                if (centroComm.SendCommand(packet = PACKET_TYPE.SEND_MEMORY_FILE_BLOCK, payload.Length, payload, true) !=
                    (int)ERROR_CODE.NO_ERROR)
                {
                    ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                    return false;
                }

                bytesRemaining -= blockPayloadSize;

                blockCount++;
                // blockCount is already incremented here; with a group size of 4 the test first
                // holds after block index 2 (blockCount 3, 3 + 1 = 4), then after index 6, and it
                // also holds after the last block.
                if ((blockCount + 1) % fileBlockSize == 0 || bytesRemaining <= 0)
                {
                    /* Commit this packet */
                    byte[] commitResponse = new byte[6];

                    // The commit request is 6 bytes with the first four set to 0xFF and the rest
                    // zero; byte 0 of the reply must be SUCCESS.
                    commitResponse[0] = commitResponse[1] = commitResponse[2] = commitResponse[3] = 0xFF;

                    int dummy;

                    if (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.SEND_FILE_BLOCK, ref commitResponse,
                                                              1, out dummy, true, true, true) != (int)ERROR_CODE.NO_ERROR)
                    {
                        return false;
                    }

                    //  Validate
                    if (commitResponse[0] != (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                    {
                        ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)commitResponse[0]).ToString() + " | Source: " + packet.ToString());
                        return false;
                    }
                }
            }

            // Finalizing runs with 10000 timeouts, which are set back to 1000 on both outcomes.
            centroComm.SetTimeouts(10000, 10000);

            int finalizeResponseSize;
            if (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.FINALIZE_SEND_FILE, ref response,
                                                      1, out finalizeResponseSize, false, false, false) ==
                (int)ERROR_CODE.NO_ERROR)
            {
                centroComm.SetTimeouts(1000, 1000);

                if (response[0] != (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                {
                    ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)response[0]).ToString() + " | Source: " + packet.ToString());
                    return false;
                }

                // Closing here is why EnterDFUMode, the next step in CentroSerialization's
                // sequence, opens the connection again.
                centroComm.Close();
                return true;
            }
            else
            {
                centroComm.SetTimeouts(1000, 1000);
                return false;
            }
        }

        /// <summary>
        /// Sends a 384-byte struct with the ASCII file name at its start and expects SUCCESS in
        /// byte 0 of the reply.
        /// </summary>
        internal static bool DeleteFile(string fileName, ref BaseComms centroComm)
        {
            byte[] filenameArray = Encoding.ASCII.GetBytes(fileName);
            byte[] fileDataStruct = new byte[384];
            Buffer.BlockCopy(filenameArray, 0, fileDataStruct, 0, filenameArray.Length);

            PACKET_TYPE packet;
            int responseSize;
            if (centroComm.SendCommandWithReplyCentro(packet = PACKET_TYPE.DELETE_MEMORY_FILE, ref fileDataStruct,
                1, out responseSize, false, false, false) != (int)ERROR_CODE.NO_ERROR)
            {
                return false;
            }

            if (fileDataStruct[0] != (byte) ACKNOWLEDGMENT_CODE.SUCCESS)
            {
                ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)fileDataStruct[0]).ToString() + " | Source: " + packet.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Repeats the whole switch until GetCurrentMode reports FW_UPDATE: open the connection,
        /// send BREAK_CONNECTION with a fixed 4-byte request, read a 1-byte acknowledgment, close,
        /// wait 10 s, then poll until a Centro is found. Only a send or read failure or a bad
        /// acknowledgment returns false, and there is no retry limit.
        /// </summary>
        internal static bool EnterDFUMode(ref BaseComms centroComm)
        {
            do
            {
                byte[] request = {(byte) '\x54', (byte) '\x65', (byte) '\x53', (byte) '\x76'};

                centroComm.Open();

                PACKET_TYPE packet;
                if (centroComm.SendCommand(packet =PACKET_TYPE.BREAK_CONNECTION, request.Length, request, false) !=
                    (int)ERROR_CODE.NO_ERROR)
                {
                    ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                    return false;
                }

                request = new byte[1];
                int responseSize;
                if (centroComm.ReadFrame(out packet, out responseSize, request, false, false) !=
                    (int)ERROR_CODE.NO_ERROR)
                {
                    ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                    return false;
                }
                else if (request[0] != (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                {
                    ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)request[0]).ToString() + " | Source: " + packet.ToString());
                    return false;
                }

                centroComm.Close();

                Thread.Sleep(10000);

                var numCentroFound = 0;

                // Polls with no delay and no limit until GetNumDevices reports at least one
                // Centro.
                while (numCentroFound < 1)
                {
                    Trigno.TrignoCentro.GetNumDevices(ref numCentroFound);
                }

            } while (GetCurrentMode(ref centroComm) != CENTRO_STATE.FW_UPDATE);    // Wait for DFU mode to be entered, otherwise run through command again

            return true;
        }

        /// <summary>
        /// Same pattern as EnterDFUMode but with SOFT_RESET and its own 4-byte request, repeating
        /// until the mode is IDLE; only the send result is checked, not the reply byte.
        /// </summary>
        internal static bool QuickReset(ref BaseComms centroComm)
        {
            do
            {
                byte[] request = { 0x1A, 0x2B, 0x3C, 0x4D };

                int responseSize;
                if (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.SOFT_RESET, ref request,
                    1, out responseSize, false, false, false) !=
                    (int)ERROR_CODE.NO_ERROR)
                {
                    return false;
                }

                Thread.Sleep(10000);

                centroComm.Close();

                var numCentroFound = 0;

                while (numCentroFound < 1)
                {
                    Trigno.TrignoCentro.GetNumDevices(ref numCentroFound);
                }

            } while (GetCurrentMode(ref centroComm) != CENTRO_STATE.IDLE);

            return true;
        }

        /// <summary>
        /// Sends SOFT_RESET with a 4-byte request that differs from QuickReset's, waits 60 s,
        /// closes, and waits for a Centro to reappear; unlike QuickReset it does not check the mode
        /// afterwards.
        /// </summary>
        internal static bool FullReset(ref BaseComms centroComm)
        {
            byte[] request = { 0xF5, 0xE6, 0xD7, 0xC6 };

            int responseSize;
            if (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.SOFT_RESET, ref request,
                1, out responseSize, false, false, false) !=
                (int)ERROR_CODE.NO_ERROR)
            {
                return false;
            }

            Thread.Sleep(60000);

            centroComm.Close();

            var numCentroFound = 0;

            while (numCentroFound < 1)
            {
                Trigno.TrignoCentro.GetNumDevices(ref numCentroFound);
            }

            return true;
        }

        /// <summary>
        /// Packs the trigger settings into a command of the length TrignoTypes gives for this
        /// packet, and sections whose trigger is disabled stay zero. Byte 0 of the reply must be 0
        /// for success.
        /// </summary>
        internal static bool SetTriggerConfiguration(ref BaseComms comm, ref TrignoTrigger triggers)
        {
            /* Init variables */
            {
                PACKET_TYPE packet = PACKET_TYPE.SET_TRIGGER_CONFIGURATION;
                int responseSize;

                byte[] command = new byte[TrignoTypes.GetLengthOfType(TRIGNO_TYPE.CENTRO, packet)];

                /* Copy over the trigger configuration settings */
                if (triggers.EventButton1)
                {
                    // Byte 0 is a bitmask with bit 0 for event button 1 and bit 1 for event button
                    // 2, so both enabled give 0x03.
                    command[0] = 0x01;
                }
                if (triggers.EventButton2)
                {
                    command[0] |= 0x02; 
                }

                // The input trigger uses bytes 1 to 6: type, channel A, channel B, then the three
                // pulse counts.
                command[1] = (byte)triggers.InTrigger.Type;
                if (triggers.InTrigger.Type != InputTrigger.InputTriggerType.DISABLED)
                {
                    command[2] = triggers.InTrigger.ChannelA.GetTriggerChannelSettings();
                    // Types ordered before A_START_STOP_FALLING use a second input channel;
                    // the remaining types leave byte 3 at zero.
                    if (triggers.InTrigger.Type < InputTrigger.InputTriggerType.A_START_STOP_FALLING)
                    {
                        command[3] = triggers.InTrigger.ChannelB.GetTriggerChannelSettings();
                    }

                    command[4] = triggers.InTrigger.PulseBeforeStart;
                    command[5] = triggers.InTrigger.PulseBetweenStartStop;
                    command[6] = triggers.InTrigger.PulseAfterStop;
                }

                command[7] = (byte)triggers.StartOutTrigger.Type;
                if (triggers.StartOutTrigger.Type != OutputTrigger.OutputTriggerType.DISABLED)
                {
                    // Takes three bytes from offset 1 of the reversed (big-endian) bytes; for a
                    // 4-byte value such as 100000 (0x000186A0) this writes 01 86 A0 to bytes 8 to
                    // 10.
                    Buffer.BlockCopy((BitConverter.GetBytes(triggers.StartOutTrigger.PulseDuration)).Reverse().ToArray(), 1,
                                     command, 8, 3);
                    command[11] = triggers.StartOutTrigger.Channel.GetTriggerChannelSettings();
                }

                // The stop output trigger uses bytes 12 to 16 in the same layout as the start
                // trigger's bytes 7 to 11.
                command[12] = (byte)triggers.StopOutTrigger.Type;
                if (triggers.StopOutTrigger.Type != OutputTrigger.OutputTriggerType.DISABLED)
                {
                    Buffer.BlockCopy((BitConverter.GetBytes(triggers.StopOutTrigger.PulseDuration)).Reverse().ToArray(), 1,
                        command, 13, 3);
                    command[16] = triggers.StopOutTrigger.Channel.GetTriggerChannelSettings();
                }

                if (triggers.BeaconSyncTrigger.IsEnabled)
                {
                    // Bit 7 carries Division and is ORed with PeriodModifier; the phase shift
                    // follows in bytes 18 to 20 and the channel in byte 21.
                    command[17] = (byte)((triggers.BeaconSyncTrigger.Division ? 0x80 : 0x00) |
                        triggers.BeaconSyncTrigger.PeriodModifier);

                    Buffer.BlockCopy((BitConverter.GetBytes(triggers.BeaconSyncTrigger.PhaseShift)).Reverse().ToArray(), 1,
                        command, 18, 3);
                    command[21] = triggers.BeaconSyncTrigger.Channel.GetTriggerChannelSettings();
                }

                /* Attempt to write settings */
                if (comm.SendCommandWithReplyCentro(packet, ref command, 1,
                                              out responseSize, false, false, false) != (int)ERROR_CODE.NO_ERROR)
                {
                    ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                    return false;
                }
                else if (command[0] != 0)
                {
                    ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)command[0]).ToString() + " | Source: " + packet.ToString());
                    return false;
                }

                return true;
            }
        }
    }
}
