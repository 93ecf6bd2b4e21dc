using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Linq;
using System.Runtime.ConstrainedExecution;

namespace SolmeLix.Utils.Trigno
{

    internal class TrignoUtils
    {
        /// <summary>
        /// Pairs one sensor slot. It opens the link and closes it on every return, and reports the
        /// sensor's SID, firmware text and type only on success. A cancelled token ends the wait.
        /// </summary>
        internal static bool PairSensor(int sensor, out string fw, out int sid, out int sensorType,
                                        ref BaseComms trignoComms, System.Threading.CancellationToken cancellationToken = default)
        {
            // Failure values: sid -1, type 31 and empty firmware text are what callers see when
            // pairing fails.
            sid = -1;
            int sidByte;
            sidByte = -1;
            sensorType = 31;
            fw = "";
            PACKET_TYPE packetType;
            int packetSize;
            byte[] message = new byte[128];
            trignoComms.Open();

            // Ask to pair with the sensor.

            if (!trignoComms.PairRequest(sensor))
            {
                trignoComms.Close();
                return false;
            }

            // Confirm we received the message.

            if (trignoComms.ReadFrame(out packetType, out packetSize, message, false, false) != 0)
            {
                trignoComms.Close();
                return false;
            }

            // The first frame after the request must be the pairing acknowledgement, or pairing is
            // abandoned.
            if (packetType != PACKET_TYPE.PAIR_SENSOR_ACK)
            {
                trignoComms.Close();
                return false;
            }

            // After the acknowledgement, read failures and unrelated frames are skipped, and the
            // loop ends when a paired response arrives or the token is cancelled.
            bool waiting = true;
            while (waiting && !cancellationToken.IsCancellationRequested)
            {
                if (trignoComms.ReadFrame(out packetType, out packetSize, message, false, false) != 0)
                {
                    continue;
                }
                else if (packetType == PACKET_TYPE.SENSOR_PAIRED_RESPONSE)
                {
                    // The SID is three bytes, most significant first. For example, bytes 0x01,
                    // 0x02 and 0x03 give 0x010203, which is 66051.
                    sidByte = message[1];
                    sidByte <<= 8;
                    sidByte += message[2];
                    sidByte <<= 8;
                    sidByte += message[3];
                    // Firmware is two hex bytes. For example, 1 and 10 give "01-0a".
                    fw = String.Format("{0:x2}-{1:x2}", message[4], message[5]);
                    sensorType = message[6];

                    waiting = false;
                    trignoComms.Close();
                    sid = sidByte;
                    return true;

                }
                else
                {
                    //unknown packet - just continue to check if next packet is waited for one.
                    continue;
                }
            }

            trignoComms.Close();
            return false;
        }

        /// <summary>
        /// Reads the current base configuration for the detected model, rebuilds it from the flags,
        /// then writes base, sensor and per-slot settings. The four per-slot bool arrays need at
        /// least 32 entries. sensorSamplingMode may be shorter, and missing slots are written as 0.
        /// </summary>
        internal static bool SetDataGatheringConfiguration(bool rfBitrateControl, bool baseUsbDataOutput,
                                                           bool baseCollectedDataSelection, bool globalTransmittedDataSelect,
                                                           bool baseTransmitPowerReduced, bool sensorTransmitPowerReduced,
                                                           bool[] sensorAnalogPwr, bool[] sensorDigitalOutput0, bool[] sensorDigitalOutput1,
                                                           bool[] sensorDigitalOutput2, int[] sensorSamplingMode,
                                                           ref BaseComms trignoComms, float brightnessPct = 1.0f)
        {
            int retVal;
            byte[] baseInfo;
            byte[] sensorInfo = new byte[1];
            PACKET_TYPE command;

            // *******  Get configuration commands  *****
            // 
            if (trignoComms.IsType(TRIGNO_TYPE.LITE))
            {
                // The Lite reply is four bytes. Bytes 1 to 3 are later overwritten with the master
                // serial ID before the write-back.
                baseInfo = new byte[4];
                command = PACKET_TYPE.GET_MASTER_AND_COMMS_INFO;
                if (trignoComms.SendCommandWithReply(command, 0, baseInfo, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_LITE] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
                // we need to remember the master serial number, so that we can set the same on the base and avoid confusing the configuring cable
                // master serial number is not part of our configuration
                command = PACKET_TYPE.GET_SENSOR_CONFIG;
                if (trignoComms.SendCommandWithReply(command, 0, sensorInfo, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_LITE] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else if (trignoComms.IsType(TRIGNO_TYPE.BASESTATION))
            {
                baseInfo = new byte[2];
                command = PACKET_TYPE.GET_BASE_STATION_INFO;
                if (trignoComms.SendCommandWithReply(command, 0, baseInfo, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_TRIGNO] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else if (trignoComms.IsType(TRIGNO_TYPE.CENTRO))
            {
                // The Centro call fills the ref buffer itself, so an empty array is passed with
                // the expected reply length.
                baseInfo = new byte[0];
                command = PACKET_TYPE.CENTRO_GET_SEL_CFG_A;
                if (trignoComms.SendCommandWithReplyCentro(command, ref baseInfo, 4, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_CENTRO] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
                sensorInfo = new byte[0];
                command = PACKET_TYPE.GET_SENSOR_CONFIG;
                if (trignoComms.SendCommandWithReplyCentro(command, ref sensorInfo, 1, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_CENTRO] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else
            {
                // Any other base model is refused before anything is written.
                return false;
            }

            // Brightness is scaled to 0..7, truncated, and placed in bits 2 to 4. For example, 1.0
            // gives 7<<2 = 28 and 0.5 gives 3<<2 = 12.
            byte sensorBrightness = (byte)((int)(brightnessPct * 7) << 2);

            // **********  Update configuration based on api call  ********

            if (trignoComms.IsType(TRIGNO_TYPE.LITE))
            {
                // The flag byte is rebuilt from zero, so none of the bits read from the device are
                // kept.
                baseInfo[0] = 0;

                if (baseTransmitPowerReduced)
                {
                    baseInfo[0] |= 16;
                }

                if (rfBitrateControl)
                {
                    baseInfo[0] |= 8;
                }

                if (baseCollectedDataSelection)
                {
                    baseInfo[0] |= 1;
                }

                sensorInfo[0] = 0;

                if (sensorTransmitPowerReduced)
                {
                    sensorInfo[0] |= 32;
                }

                if (globalTransmittedDataSelect)
                {
                    sensorInfo[0] |= 1;
                }
                sensorInfo[0] |= sensorBrightness;

            }
            else if (trignoComms.IsType(TRIGNO_TYPE.BASESTATION))
            {
                // The reply buffer is replaced, so the base station's flags come only from the
                // arguments. Byte 1 carries the sensor-side flags for this model.
                baseInfo = new byte[2];
                if (baseTransmitPowerReduced)
                {
                    baseInfo[0] |= 16;
                }

                if (rfBitrateControl)
                {
                    baseInfo[0] |= 8;
                }

                if (baseUsbDataOutput)
                {
                    baseInfo[0] |= 2;
                }

                if (baseCollectedDataSelection)
                {
                    baseInfo[0] |= 1;
                }

                if (sensorTransmitPowerReduced)
                {
                    baseInfo[1] |= 32;
                }

                if (globalTransmittedDataSelect)
                {
                    baseInfo[1] |= 1;
                }
                baseInfo[1] |= sensorBrightness;
            }
            else if (trignoComms.IsType(TRIGNO_TYPE.CENTRO))
            {
                // Centro keeps its base flags in byte 3 with different bit values from the other
                // models.
                baseInfo = new byte[4];
                if (baseTransmitPowerReduced)
                {
                    baseInfo[3] |= 4;
                }

                if (rfBitrateControl)
                {
                    baseInfo[3] |= 2;
                }

                if (baseCollectedDataSelection)
                {
                    baseInfo[3] |= 1;
                }

                sensorInfo = new byte[1];
                if (sensorTransmitPowerReduced)
                {
                    sensorInfo[0] |= 32;
                }

                if (globalTransmittedDataSelect)
                {
                    sensorInfo[0] |= 1;
                }
                sensorInfo[0] |= sensorBrightness;

            }

            // Set Base station configuration
            if (trignoComms.IsType(TRIGNO_TYPE.LITE))
            {
                // The master serial is copied into bytes 1 to 3 so the base keeps the same serial.
                System.Buffer.BlockCopy(trignoComms.GetMasterSerialID(), 0, baseInfo, 1,
                                 3);

                command = PACKET_TYPE.SET_MASTER_AND_COMMS_INFO;
                if (trignoComms.SendCommandWithReply(command, 4, baseInfo, out retVal) !=
                    0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_LITE] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
                command = PACKET_TYPE.SET_SENSOR_CONFIG_INFO;
                if (trignoComms.SendCommandWithReply(command, 1, sensorInfo, out retVal) !=
                   0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_LITE] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else if (trignoComms.IsType(TRIGNO_TYPE.BASESTATION))
            {
                command = PACKET_TYPE.SET_BASE_STATION_INFO;

                if (trignoComms.SendCommandWithReply(command, 2, baseInfo, out retVal) !=
                    0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_TRIGNO] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else if (trignoComms.IsType(TRIGNO_TYPE.CENTRO))
            {
                command = PACKET_TYPE.CENTRO_SEL_SET_CFG_A;
                if (trignoComms.SendCommandWithReplyCentro(command, ref baseInfo, 1,
                                                          out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_CENTRO] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
                command = PACKET_TYPE.SET_SENSOR_CONFIG_INFO;
                if (trignoComms.SendCommandWithReplyCentro(command ,ref sensorInfo , 1, 
                                                           out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[ErrorMessageIdx.ERR_CENTRO] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else
            {
                return false;
            }

            // Slots 0 to 15 use two bytes each. The first byte holds the flags in bits 4 to 7 and
            // the high part of the sampling register in bits 0 to 3. The second byte holds the low
            // part.
            baseInfo = new byte[32];

            for (int sensor = 0; sensor < 16; sensor++)
            {
                int counter0 = sensor * 2;
                int counter1 = sensor * 2 + 1;

                if (!sensorAnalogPwr[sensor])
                {
                    baseInfo[counter0] |= 128; // VCC off
                }

                if (sensorDigitalOutput0[sensor])
                {
                    baseInfo[counter0] |= 64; // DO0 yes trigger enabled
                }

                if (sensorDigitalOutput1[sensor])
                {
                    baseInfo[counter0] |= 32; // DO1 yes trigger enabled
                }

                if (sensorDigitalOutput2[sensor])
                {
                    baseInfo[counter0] |= 16; // DO2 yes trigger enabled
                }

                int samplingreg;
                // Modes of 2000 and above are stored as an offset from 2000. For example, 2259
                // gives register 259, which is hi 1 and lo 3.
                if (sensorSamplingMode.Length > sensor)
                    if (sensorSamplingMode[sensor] >= 2000)
                        samplingreg = sensorSamplingMode[sensor] - 2000;
                    else
                        samplingreg = sensorSamplingMode[sensor];
                else   //we don't know the current configured sensors (call came from GetDataGathererConfig)
                    samplingreg = 0;

                int hi = samplingreg >> 8;
                int lo = (samplingreg % 256) & 0xff;

                // hi is OR-ed into the flag byte, so only register values below 4096 leave bits 4
                // to 7 intact.
                baseInfo[counter0] |= (byte)hi;
                baseInfo[counter1] = (byte)lo;
            }

            // First block 0 - 15
            byte[] sensorTuningData = new byte[64];

            // Centro takes both 32-byte blocks in one 64-byte command, so this block is only
            // buffered here. The other models send each block separately.
            if (trignoComms.IsType(TRIGNO_TYPE.CENTRO))
            {
                System.Buffer.BlockCopy(baseInfo, 0, sensorTuningData, 0, 32);
            }
            else
            {
                command = PACKET_TYPE.SET_SENSOR_CONFIG_BLOCK_A;
                if (trignoComms.SendCommandWithReply(command, 32, baseInfo, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[3] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }

            // Slots 16 to 31 use the same layout, offset so that slot 16 lands at byte 0.
            baseInfo = new byte[32];
            for (int sensor = 16; sensor < 32; sensor++)
            {
                int counter0 = (sensor - 16) * 2;
                int counter1 = (sensor - 16) * 2 + 1;

                if (!sensorAnalogPwr[sensor])
                {
                    baseInfo[counter0] |= 128; // VCC off
                }

                if (sensorDigitalOutput0[sensor])
                {
                    baseInfo[counter0] |= 64; // DO0 yes trigger enabled
                }

                if (sensorDigitalOutput1[sensor])
                {
                    baseInfo[counter0] |= 32; // DO1 yes trigger enabled
                }
                if (sensorDigitalOutput2[sensor])
                {
                    baseInfo[counter0] |= 16; // DO2 yes trigger enabled
                }

                int samplingreg;
                if (sensorSamplingMode.Length > sensor)
                    if (sensorSamplingMode[sensor] >= 2000)
                        samplingreg = sensorSamplingMode[sensor] - 2000;
                    else
                        samplingreg = sensorSamplingMode[sensor];
                
                else   //we don't know the current configured sensors (call came from GetDataGathererConfig)
                    samplingreg = 0;

                int hi2 = samplingreg >> 8;
                int lo2 = (samplingreg % 256) & 0xff;

                baseInfo[counter0] |= (byte)hi2;
                baseInfo[counter1] = (byte)lo2;
            }

            // Second block 16 - 31
            if (trignoComms.IsType(TRIGNO_TYPE.CENTRO))
            {
                // The second block fills bytes 32 to 63, and then the combined buffer is sent.
                Buffer.BlockCopy(baseInfo, 0, sensorTuningData, 32, 32);
                command = PACKET_TYPE.CENTRO_SEL_SET_CFG_SENSOR_A;
                if (trignoComms.SendCommandWithReplyCentro(command ,ref sensorTuningData, 1, out retVal) != 0)
                {
                    ApiTrace.Message(ErrorMessage[1] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            else
            {
                command = PACKET_TYPE.SET_SENSOR_CONFIG_BLOCK_B;
                if (trignoComms.SendCommandWithReply(command, 32, baseInfo, out retVal) != 0)

                {
                    ApiTrace.Message(ErrorMessage[3] + " | Source: " + command, Array.Empty<object>());
                    return false;
                }
            }
            return true;
        }

        // Assume that the configuration has been set
        internal static bool CommunicateWithSensors(int maxSensorNum,
                                                     ref BaseComms trignoComms)
        {
            // Support for all possible sensors

            bool[] sensorReporting = new bool[16];

            for (int sensor = 0; sensor < 16; sensor++)
            {
                sensorReporting[sensor] = false;
            }

            // Configure the base station and sensors.
            // Start acquiring data.

            if (trignoComms.Open())
            {
                trignoComms.StartWithNoTriggers();
            }

            // Wait for data to come in on all channels.
            // This ideally streamlines the dropped packet report
            // because we update the list at the receipt of the
            // drop packet report and the trial being set up
            // Wait to 5 seconds for the return

            var sw = Stopwatch.StartNew();
            // Stays false if the time runs out or a read fails before all slots are seen.
            bool allSensorReporting = false;

            while (sw.ElapsedMilliseconds < 5000)
            {
                byte[] buffer1 = new byte[256];

                if (trignoComms.ReadFrame(out PACKET_TYPE packetType, out int numOfBytesRead, buffer1, false, false) != 0)
                {
                    // On a read error the loop ends, and the stop and close after the loop run
                    // again.
                    trignoComms.Stop();
                    trignoComms.Close();
                    break;
                }
                else if (packetType == PACKET_TYPE.WIRELESS_SENSOR_DATA)
                {
                    // The slot follows the frame number and a zero byte ([fn hi][fn lo][0][slot]); only
                    // the low four bits select it, so the index is always 0 to 15.
                    int sensorID = (buffer1[3] & 15);
                    sensorReporting[sensorID] = true;
                }

                // Check to see if we should continue

                allSensorReporting = true;

                for (int sensor = 0; sensor <= maxSensorNum; sensor++)
                {
                    allSensorReporting &= sensorReporting[sensor];
                }

                if (allSensorReporting)
                {
                    break;
                }
            }

            // Stop the data transmission.

            trignoComms.Stop();
            trignoComms.Flush();
            trignoComms.Close();

            return allSensorReporting;
        }

        /// <summary>
        /// Streams for about 6 seconds and fills dfRatio with each slot's dropped-frame reports
        /// divided by all reports received.
        /// </summary>
        internal static void MeasureDroppedFrameCounts(ref float[] dfRatio, ref BaseComms trignoComms)
        {
            // Configure the base station and sensors.
            // Start acquiring data.

            if (trignoComms.Open())
            {
                trignoComms.StartWithNoTriggers();
            }

            // Wait for data to come in on all channels.
            int totalNumReports = 0;
            int[] numReports = new int[dfRatio.Length];
            int[] initReports = new int[dfRatio.Length];
            var sw = Stopwatch.StartNew();

            // Elapsed.Seconds is the seconds component, which matches the total only while under a
            // minute.
            while (sw.Elapsed.Seconds < 6)
            {
                byte[] buffer1 = new byte[256];

                if (trignoComms.ReadFrame(out PACKET_TYPE packetType, out int numOfBytesRead, buffer1, false, false) != 0)
                {
                    trignoComms.Stop();
                    trignoComms.Close();
                    break;
                }
                else if (packetType == PACKET_TYPE.DROPPED_FRAME)
                {
                    ushort basestationData;

                    // Compute Packets

                    basestationData = buffer1[2];
                    basestationData <<= 8;
                    basestationData |= buffer1[3];
                    totalNumReports++;

                    // Break down the received data, bit by bit

                    for (int sensor = 0; sensor < dfRatio.Length; sensor++)
                    {
                        if ((basestationData & 1) != 0)
                        {
                            // The first 50 flagged reports per slot are discarded, but they still
                            // count in the total.
                            if (initReports[sensor] < 50)
                            { // skip initial 50 ticks because it's not correlated 
                                ++initReports[sensor];
                            }
                            else
                            {
                                ++numReports[sensor];
                            }
                        }

                        basestationData >>= 1;
                    }
                }
            }

            // Stop the data transmission.

            trignoComms.Stop();
            trignoComms.Flush();
            trignoComms.Close();

            // Generate the Percentages

            for (int sensor = 0; sensor < dfRatio.Length; sensor++)
            {
                // For example, 200 reports with a slot flagged 80 times gives (80-50)/200 = 0.15.
                // With no reports the result is 0/0, which is NaN.
                dfRatio[sensor] = (float)numReports[sensor] / (float)totalNumReports;
            }
        }

        /// <summary>
        /// Keeps the base streaming for ms milliseconds and discards every frame read.
        /// </summary>
        internal static void Wait(int ms, ref BaseComms trignoComms)
        {
            // Configure the base station and sensors.
            // Start acquiring data.

            Stopwatch sw = null;

            if (trignoComms.Open())
            {
                trignoComms.StartWithNoTriggers();
            }

            sw = Stopwatch.StartNew();

            // Wait for data to come in on all channels.

            while (sw.ElapsedMilliseconds < ms)
            {
                var buffer1 = new byte[256];

                if (trignoComms.ReadFrame(out PACKET_TYPE packetType, out int numOfBytesRead, buffer1, false, false) != 0)
                {
                    trignoComms.Stop();
                    trignoComms.Close();
                    break;
                }
            }

            // Stop the data transmission.

            trignoComms.Stop();
            trignoComms.Flush();
            trignoComms.Close();
        }

        /// <summary>
        /// Order must match ErrorMessageIdx.
        /// </summary>
        public static string[] ErrorMessage =
        {
            "Could not acquire trigno status",
            "Could not acquire centro status",
            "Could not acquire lite status",
            "Could not acquire device status",
        };

        public struct ErrorMessageIdx {
            public const int ERR_TRIGNO = 0;
            public const int ERR_CENTRO = 1;
            public const int ERR_LITE = 2;
            public const int ERR_DEVICE = 3;
        }

        #region Helper methods for charts
        /// <summary>
        /// Converts an integer into a guid id
        /// </summary>
        /// <param name="value"></param>
        /// <returns>guid interpretation of the passed in value</returns>
        public static Guid IntToGuid(int value)
        {
            // The int fills the first four bytes in BitConverter byte order and the rest stay
            // zero, so GuidToInt returns the same value.
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(value).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        /// <summary>
        /// converts a guid object to int
        /// </summary>
        /// <param name="guid">guid object containing id information</param>
        /// <returns>integer interpretation of guid</returns>
        public static int GuidToInt(Guid guid)
        {
            return BitConverter.ToInt32(guid.ToByteArray(), 0);
        }
        #endregion
    }

    public class EventMarkerSettings
    {
        /// <summary>
        /// Gets or sets an array of the marker settings requested.
        /// </summary>
        internal EventMarker[] EventMarkers;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventMarkerSettings"/> class.
        /// </summary>
        public EventMarkerSettings()
        {
            // Defaults to an empty array rather than null, so callers can iterate without a check.
            EventMarkers = new EventMarker[0];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventMarkerSettings"/> class.
        /// </summary>
        /// <param name="markers">The requested markers to make possible trial capture for.</param>
        public EventMarkerSettings(EventMarker[] markers)
        {
            // The array is stored as given, so later changes by the caller are visible here.
            EventMarkers = markers;
        }

        /// <summary>
        /// A class containing an individual marker setting (source and type of marker capable).
        /// </summary>
        public class EventMarker
        {
            /// <summary>
            /// The Source of where the trigger can be sent.
            /// </summary>
            internal MarkerSource Source;

            /// <summary>
            /// The type of event marker to be recieved.
            /// </summary>
            internal MarkerType Type;

            /// <summary>
            /// Initializes a new instance of the <see cref="EventMarker"/> class.
            /// </summary>
            /// <param name="source">source of event</param>
            /// <param name="type">event type</param>
            public EventMarker(MarkerSource source, MarkerType type)
            {
                Source = source;
                Type = type;
            }
        }

    }
}
