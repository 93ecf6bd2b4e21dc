/*
 * Describes Bluetooth sensors on the link and decodes their frames into channels. The constructor
 * casts the raw type byte to BT_DEVICE_TYPE, sets the display name and builds channels in
 * LoadConfiguration. ParseFrames then reads values at fixed byte offsets for the same type and
 * writes them to channels by index. Types without a case in LoadConfiguration get no channels and
 * have no case in ParseFrames either; the Avanti subclass supplies its own.
 */
using SolmeLix.Channels;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SolmeLix.Frames;
using SolmeLix.Channels.Link;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkBT : SensorTrignoLink
    {
        /// <summary>
        /// Values are the raw type byte. RING and INSOLE_SENSOR_UNUSED have no name case and show
        /// as Link Sensor.
        /// </summary>
        public enum BT_DEVICE_TYPE
        {
            MOXY = 0x01,
            DYNAMOMETER = 0x02,
            PORTABLE_WORKOUT_SENSOR = 0x03,
            VO2_MASK = 0x04,
			HEART_RATE_STRAP = 0x05,
            CADENCE_SENSOR = 0x06,
            SPEED_SENSOR = 0x07,
            SPEED_AND_CADENCE_SENSOR = 0x08,
            INSOLE_SENSOR_UNUSED = 0x09, // Same as combined insole sensor - unused by API
            INSOLE_LEFT_SENSOR = 0x0A,
            INSOLE_RIGHT_SENSOR = 0x0B,
            AVANTI = 0x0C,
            CORE_BODY_TEMPERATURE = 0x0D,
            NIX_HYDRATION = 0x0E,
            RING = 0x0F
        }

        public BT_DEVICE_TYPE DeviceType;
        public ulong MACAddress;
        public byte RSSI;


        public SensorTrignoLinkBT(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, deviceIndex)
        {
            DeviceType = (BT_DEVICE_TYPE)type;
            MACAddress = MAC_Address;
            RSSI = rssi;

            FriendlyName = GetDeviceName();

            // This is a virtual call: for a subclass, it runs the subclass override before the
            // subclass constructor body has run.
            LoadConfiguration();
        }

        private string GetDeviceName()
        {
            switch (DeviceType)
            {
                case BT_DEVICE_TYPE.MOXY: return "Moxy";
                case BT_DEVICE_TYPE.HEART_RATE_STRAP: return "HR Strap";
                case BT_DEVICE_TYPE.CADENCE_SENSOR: return "Cadence Sensor";
                case BT_DEVICE_TYPE.SPEED_SENSOR: return "Speed Sensor";
                case BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR: return "Speed and Cadence";
                case BT_DEVICE_TYPE.VO2_MASK: return "VO2 Master";
                case BT_DEVICE_TYPE.AVANTI: return "Avanti";

				case BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR: return "Moticon Insole (Left)";
                case BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR: return "Moticon Insole (Right)";
                case BT_DEVICE_TYPE.DYNAMOMETER: return "Hand Dynamometer";
                case BT_DEVICE_TYPE.PORTABLE_WORKOUT_SENSOR: return "Portable Workout Sensor";
				case BT_DEVICE_TYPE.CORE_BODY_TEMPERATURE: return "Core Body Temperature";
				case BT_DEVICE_TYPE.NIX_HYDRATION: return "NIX Hydration";
                default: return "Link Sensor";
            }
        }

        /// <summary>
        /// Channel order here is the index order ParseFrames uses, for example wheel at 0 and crank
        /// at 1 for the combined sensor.
        /// </summary>
        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();

            switch (DeviceType)
            {
                case BT_DEVICE_TYPE.DYNAMOMETER:
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.Kilograms, "Force", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case BT_DEVICE_TYPE.HEART_RATE_STRAP:
                    Chans.Add(new ChannelLink(ChannelTypes.HeartRate, Units.BPM, "Heart Rate", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case BT_DEVICE_TYPE.CADENCE_SENSOR:
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Crank Revolutions", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case BT_DEVICE_TYPE.SPEED_SENSOR:
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Wheel Revolutions", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Wheel Revolutions", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Crank Revolutions", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case BT_DEVICE_TYPE.CORE_BODY_TEMPERATURE:
                    Chans.Add(new ChannelLink(ChannelTypes.Temperature, Units.Celsius, "Core Body Temperature", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Temperature, Units.Celsius, "Skin Temperature", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case BT_DEVICE_TYPE.NIX_HYDRATION:
                    Chans.Add(new ChannelLink(ChannelTypes.FluidLoss, Units.Ounces, "Fluid Loss", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ElectrolyteLoss, Units.Milligrams, "Electrolyte Loss", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                default:
                    break;
            }

        }

        internal override void ParseFrames(FwFrame f)
        {
            var buffer = (f as TrignoFrame).GetFrameData();
            // Both accumulators start at zero, and each case uses them only within that case.
            int val = 0;
            int val2 = 0;

            switch (DeviceType)
            {
                case BT_DEVICE_TYPE.DYNAMOMETER:
                    // The payload is text. It is decoded with the system default encoding and
                    // split on commas; the first field is checked for a val 0 or val 1 tag, and
                    // the second holds the number. Every character other than digits and dots is
                    // dropped before parsing.
                    float lbs = 0.0f;

                    // parse raw frame   
                    var strBuffer = System.Text.Encoding.Default.GetString(buffer);
                    var strArray = strBuffer.Split(',');

                    if (strArray[0].ToLower().Contains("val 0")) // Always in lbs
                    {
                        // val 0 readings are in pounds. They are multiplied by 0.45359237 to match
                        // the Kilograms channel and rounded to two places, so 12.5 gives 5.67.
                        lbs = (float)Math.Round(double.Parse(new string(strArray[1].Where(x => Char.IsDigit(x) || x == '.').ToArray()), CultureInfo.InvariantCulture) * 0.45359237, 2);
                        Chans[0].AddSample(lbs);
                    }
                    else if (strArray[0].ToLower().Contains("val 1")) //sensor always transmits in lbs (Platform always converts based on user settings)
                    {
                        // val 1 readings are stored as parsed, only rounded to two places.
                        float number = float.Parse(new string(strArray[1].Where(x => Char.IsDigit(x) || x == '.').ToArray()), CultureInfo.InvariantCulture);
                        Chans[0].AddSample((float)Math.Round((double)number, 2));
                    }
                    break;

                case BT_DEVICE_TYPE.HEART_RATE_STRAP:
                    // Heart rate is byte 1.
                    Chans[0].AddSample(buffer[1]);
                    break;

                case BT_DEVICE_TYPE.SPEED_SENSOR:
                    // Frames whose first byte is not the speed event are skipped. Bytes 1-4 then
                    // form a little-endian 32-bit wheel revolution total.
                    if (buffer[0] != (byte)BT_ASYNC_EVENT_TYPE.BT_ASYNC_EVENT_SPEED) break;

                    val += (buffer[4] << 24);
                    val += (buffer[3] << 16);
                    val += buffer[2] << 8;
                    val += buffer[1];
                    Chans[0].AddSample(val);
                    break;

                case BT_DEVICE_TYPE.CADENCE_SENSOR:
                    if (buffer[0] != (byte)BT_ASYNC_EVENT_TYPE.BT_ASYNC_EVENT_CADENCE) break;

                    // Crank revolutions are a little-endian 16-bit value in bytes 1-2.
                    val2 = buffer[2] << 8;
                    val2 += buffer[1];
                    Chans[0].AddSample(val2);
                    break;

                case BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                    if (buffer[0] != (byte)BT_ASYNC_EVENT_TYPE.BT_ASYNC_EVENT_SPEED_AND_CADENCE) break;

                    // The wheel total comes from bytes 1-4 as in the speed case. The crank total
                    // is read from bytes 7-8, so bytes 5-6 are not used.
                    val += (buffer[4] << 24);
                    val += (buffer[3] << 16);
                    val += buffer[2] << 8;
                    val += buffer[1];
                    Chans[0].AddSample(val);

                    val2 = buffer[8] << 8;
                    val2 += buffer[7];
                    Chans[1].AddSample(val2);
                    break;

                case BT_DEVICE_TYPE.CORE_BODY_TEMPERATURE:
                    // Unlike the revolution cases, buffer[0] is not checked. Bytes 1-2 and 3-4 are
                    // little-endian 16-bit values in hundredths, for core and skin temperature, so
                    // 3700 becomes 37.00.
                    val += (buffer[2] << 8);
                    val += buffer[1];
                    Chans[0].AddSample(val / 100.0);

                    val2 += (buffer[4] << 8);
                    val2 += buffer[3];
                    Chans[1].AddSample(val2 / 100.0);
                    break;

                case BT_DEVICE_TYPE.NIX_HYDRATION:
                    // Same layout as the temperature case: bytes 1-2 give fluid loss and bytes 3-4
                    // electrolyte loss, each divided by 100.
                    val += (buffer[2] << 8);
                    val += buffer[1];
                    Chans[0].AddSample(val / 100.0);

                    val2 += (buffer[4] << 8);
                    val2 += buffer[3];
                    Chans[1].AddSample(val2 / 100.0);
                    break;
            }
        }
    }
}
