/*
 * Turns frames from ANT-linked sensors into channel samples. The constructor casts the raw type
 * byte to the device type, sets the display name and calls LoadConfiguration, which builds the
 * channel list for that type and clears InternalFields. ParseFrames switches on the same type. It
 * drops extended-response frames, sends ANT status events to ParseBatteryFrame and decodes the
 * other frames into channels by index. InternalFields carries previous readings and counters from
 * one frame to the next, so channel order in LoadConfiguration must match the indices ParseFrames
 * writes to. Running LoadConfiguration again resets all accumulated state.
 */
using SolmeLix.Utils.TrignoLink;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkANT : SensorTrignoLink
    {
        /// <summary>
        /// Counts the enum members, which gives 6 for the six device types below; adding a type
        /// changes it.
        /// </summary>
        public static int NUM_ANT_DEVICES = Enum.GetValues(typeof(SensorTrignoLinkANT.ANT_DEVICE_TYPE)).Length;

        /// <summary>
        /// Values are the raw type byte given to the constructor. A byte matching none of them
        /// still casts, then falls through every switch: the name is Link Sensor, there are no
        /// channels and no frame is parsed.
        /// </summary>
        public enum ANT_DEVICE_TYPE
        {
            BIKE_POWER = 11,
            MOXY = 31,
            HEART_RATE_STRAP = 120,
            SPEED_AND_CADENCE_SENSOR = 121,
            CADENCE_SENSOR = 122,
            SPEED_SENSOR = 123
        }

        public ANT_DEVICE_TYPE DeviceType;
        public uint SensorNumber;
        public byte RSSI;

        /// <summary>
        /// The type byte is both passed to the base class and cast to ANT_DEVICE_TYPE; sensorNumber
        /// and rssi are only stored.
        /// </summary>
        public SensorTrignoLinkANT(Guid id, byte type, uint sensorNumber, int deviceIndex, byte rssi) : base(id, type, deviceIndex)
        {
            DeviceType = (ANT_DEVICE_TYPE)type;
            SensorNumber = sensorNumber;
            RSSI = rssi;

            FriendlyName = GetDeviceName();

            // Must follow the DeviceType assignment, because its switch reads DeviceType to choose
            // the channels.
            LoadConfiguration();
        }

        private string GetDeviceName()
        {
            switch (DeviceType)
            {
                case ANT_DEVICE_TYPE.MOXY: return "Moxy";
                case ANT_DEVICE_TYPE.HEART_RATE_STRAP: return "HR Strap";
                case ANT_DEVICE_TYPE.CADENCE_SENSOR: return "Cadence Sensor";
                case ANT_DEVICE_TYPE.SPEED_SENSOR: return "Speed Sensor";
                case ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR: return "Speed and Cadence";
                case ANT_DEVICE_TYPE.BIKE_POWER: return "Bike Ergometer";
                default: return "Link Sensor";
            }
        }

        /// <summary>
        /// Replaces the channel list and empties InternalFields, so the previous-frame values used
        /// by the power and revolution math start fresh. The positions channels get here are the
        /// indices ParseFrames writes to.
        /// </summary>
        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
            InternalFields.Clear();


            switch (DeviceType)
            {
                case ANT_DEVICE_TYPE.BIKE_POWER:
                    // Order matters: ParseFrames writes cadence, angular velocity, torque and
                    // power to Chans[0] through Chans[3] in this order.
                    Chans.Add(new ChannelLink(ChannelTypes.AverageCadence, Units.RPM, "Cadence", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.AverageAngularVelocity, Units.RADIANS_S, "Angular Velocity", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.AverageTorque, Units.Nm, "Torque", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.AveragePower, Units.WATTS, "Power", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case ANT_DEVICE_TYPE.MOXY:
                    // SmO2 at index 0 and THb at index 1 match the two AddSample calls in the Moxy
                    // branch of ParseFrames.
                    Chans.Add(new ChannelLink(ChannelTypes.SaturatedHemoglobinPercentage, Units.Percentage, "SmO2", true, -1, 1.0, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.TotalHemoglobinConcentration, Units.g_dl, "THb", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case ANT_DEVICE_TYPE.HEART_RATE_STRAP:
                    Chans.Add(new ChannelLink(ChannelTypes.HeartRate, Units.BPM, "Heart Rate", true, -1, 1.0, ChannelTiming.Variable));
                    break;

                case ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.SPEED_SENSOR:
                    // Use RevCount if Circumference is the default 
                    if (!UserDefinedFields.ContainsKey("Circumference"))
                    {
                        // The choice is made once, here. If Circumference is set later,
                        // LoadConfiguration must run again, because ParseFrames would then write
                        // Speed to Chans[0] and Distance to Chans[1].
                        Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Revolution Count", true, -1, 1.0, ChannelTiming.Variable));
                    }
                    else
                    {
                        Chans.Add(new ChannelLink(ChannelTypes.Speed, Units.METERS_SECOND, "Speed", true, -1, 1.0, ChannelTiming.Variable));
                        Chans.Add(new ChannelLink(ChannelTypes.Distance, Units.METERS, "Distance", true, -1, 1.0, ChannelTiming.Variable));
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads fixed offsets up to buffer[7] for every ANT type. buffer[0] marks extended
        /// responses and status events, and the other frames are decoded according to DeviceType.
        /// </summary>
        internal override void ParseFrames(FwFrame f)
        {
            var buffer = (f as TrignoFrame).GetFrameData();
            double val = 0;
            double val2 = 0;
            double val3 = 0;

            switch (DeviceType)
            {
                case ANT_DEVICE_TYPE.BIKE_POWER:
                    // Extended responses carry no measurement and are dropped; status events only
                    // update battery state.
                    if (buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE || buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE_NEW) break;
                    else if(buffer[0] == (byte)TrignoLinkHostCommands.ANT_STATUS_EVENT)
                    {
                        ParseBatteryFrame(buffer);
                        break;
                    }

                    // CSP
                    if (buffer[0] == 0x12)  // Standard Power Broadcast Event - Datasheet P.12
                    {
                        // Byte 1 is the event count, and bytes 4-5 and 6-7 are little-endian
                        // 16-bit period and torque totals.
                        int updateEventCount = buffer[1];
                        int crankTicks = buffer[2];
                        int instantaneousCadence = buffer[3];
                        int crankPeriod = (buffer[5] << 8) + buffer[4];
                        int accumulatedTorque = (buffer[7] << 8) + buffer[6];

                        // Compute the values for the other channels
                        if (InternalFields.ContainsKey("updateEventCount") && InternalFields.ContainsKey("crankTicks") && InternalFields.ContainsKey("instantaneousCadence") && InternalFields.ContainsKey("accumulatedTorque"))
                        {
                            // All three values are differences against the previous frame kept in
                            // InternalFields. Cadence is 60 times the event delta over (period
                            // delta / 2048), angular velocity is 2π times the same ratio, and
                            // torque is the torque delta over 32 times the event delta. Example:
                            // events 10→12, period 4096→8192 and torque 100→164 give 60·2/2 = 60,
                            // 2π·2/2 ≈ 6.28 and 64/(32·2) = 1, so power is about 6.28.
                            val = (60.0 * (updateEventCount - (int)InternalFields["updateEventCount"])) / ((crankPeriod - (int)InternalFields["crankPeriod"]) / 2048.0);
                            val2 = (2.0 * Math.PI * (updateEventCount - (int)InternalFields["updateEventCount"])) / ((crankPeriod - (int)InternalFields["crankPeriod"]) / 2048.0);
                            val3 = (double)(accumulatedTorque - (int)InternalFields["accumulatedTorque"]) / (32.0 * (updateEventCount - (int)InternalFields["updateEventCount"]));

                            // Samples are emitted only when the event count has advanced and all
                            // three results are positive; that also resets the idle counter to 0.
                            if (updateEventCount > (int)InternalFields["updateEventCount"])
                            {
                                if (val > 0 && val2 > 0 && val3 > 0)
                                {
                                    // Reset idle count
                                    InternalFields["idleCount"] = 0;

                                    Chans[0].AddSample(val);
                                    Chans[1].AddSample(val2);
                                    Chans[2].AddSample(val3);
                                    Chans[3].AddSample(val2 * val3);
                                }
                            }
                            else if (updateEventCount == (int)InternalFields["updateEventCount"])
                            {
                                // Try to detect idle situation
                                if (!InternalFields.ContainsKey("idleCount"))
                                {
                                    // The first repeated event count creates idleCount at 0; each
                                    // later repeat adds one.
                                    InternalFields.Add("idleCount", 0);
                                }
                                else
                                {
                                    InternalFields["idleCount"] = (int)InternalFields["idleCount"] + 1;
                                }

                                // Once idleCount passes 5, every further repeat emits zeros on all
                                // four channels. That is the seventh repeat in a row when
                                // idleCount was just created, or the sixth after a positive sample
                                // reset it, since the key then already exists.
                                if ((int)InternalFields["idleCount"] > 5)
                                {
                                    Chans[0].AddSample(0.0);
                                    Chans[1].AddSample(0.0);
                                    Chans[2].AddSample(0.0);
                                    Chans[3].AddSample(0.0);
                                }

                            }
                        }

                        // Save the cumulative values
                        if (!InternalFields.ContainsKey("updateEventCount")) InternalFields.Add("updateEventCount", updateEventCount); else InternalFields["updateEventCount"] = updateEventCount;
                        // Like the updateEventCount save above, these run after the computation so
                        // the next frame is compared against this one. The first frame only seeds
                        // them and emits nothing.
                        if (!InternalFields.ContainsKey("crankTicks")) InternalFields.Add("crankTicks", crankTicks); else InternalFields["crankTicks"] = crankTicks;
                        if (!InternalFields.ContainsKey("instantaneousCadence")) InternalFields.Add("instantaneousCadence", instantaneousCadence); else InternalFields["instantaneousCadence"] = instantaneousCadence;
                        if (!InternalFields.ContainsKey("crankPeriod")) InternalFields.Add("crankPeriod", crankPeriod); else InternalFields["crankPeriod"] = crankPeriod;
                        if (!InternalFields.ContainsKey("accumulatedTorque")) InternalFields.Add("accumulatedTorque", accumulatedTorque); else InternalFields["accumulatedTorque"] = accumulatedTorque;
                    }
                    break;

                case ANT_DEVICE_TYPE.MOXY:
                    if (buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE || buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE_NEW) break;
                    else if (buffer[0] == (byte)TrignoLinkHostCommands.ANT_STATUS_EVENT)
                    {
                        ParseBatteryFrame(buffer);
                        break;
                    }


                    // Per documentation
                    // skO2 = d1 * 0.1

                    val2 = (buffer[5] & 0x0F) << 8;
                    // val2 is a 12-bit value made of the low four bits of byte 5 above byte 4.
                    // Readings of 4094 or 4095 end the frame without a sample.
                    val2 += buffer[4];

                    if (val2 >= 4094) {
                        break;
                    }

                    // val is a 10-bit value: byte 7 shifted up two bits plus the top two bits of
                    // byte 6; 1022 and 1023 are skipped. Example: byte 7 = 100 and byte 6 = 0x80
                    // give 400 + 2 = 402, reported as 40.2.
                    val = buffer[7] << 2;
                    val += (buffer[6] & 0xC0) >> 6;

                    if (val >= 1022)
                    {
                        break;
                    }

                    // The values are scaled by 0.1 for SmO2 and 0.01 for THb. A frame with either
                    // reading out of range is dropped whole, so the two channels always get
                    // samples in pairs.
                    Chans[0].AddSample(val * 0.1);
                    Chans[1].AddSample(val2 * 0.01);
                    break;

                case ANT_DEVICE_TYPE.HEART_RATE_STRAP:
                    if (buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE || buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE_NEW) break;
                    else if (buffer[0] == (byte)TrignoLinkHostCommands.ANT_STATUS_EVENT)
                    {
                        ParseBatteryFrame(buffer);
                        break;
                    }

                    // Heart rate is taken directly from byte 7.
                    Chans[0].AddSample(buffer[7]);
                    break;

                case ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.SPEED_SENSOR:
                    if (buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE || buffer[0] == (byte)TrignoLinkHostCommands.EXTENDED_RESPONSE_NEW) break;
                    else if (buffer[0] == (byte)TrignoLinkHostCommands.ANT_STATUS_EVENT)
                    {
                        ParseBatteryFrame(buffer);
                        break;
                    }


                    // Bytes 4-5 are a little-endian 16-bit time and bytes 6-7 a 16-bit revolution
                    // count; both wrap at 65536.
                    double measTime = buffer[5] << 8;
                    measTime += buffer[4];

                    int revCount = buffer[7] << 8;
                    revCount += buffer[6];

                    if (!InternalFields.ContainsKey("initialRevolutions"))
                    {
                        // The first frame only stores a baseline and emits nothing; later totals
                        // are counted from initialRevolutions.
                        InternalFields.Add("initialRevolutions", revCount);
                        InternalFields.Add("revCount", revCount);
                        InternalFields.Add("measTime", measTime);

                        // Used to ensure Distance and Speed matches what is shown in S4S Win App
                        InternalFields.Add("timeRolloverCount", 0);
                        InternalFields.Add("revolutionRolloverCount", 0);
                    }
                    else
                    {
                        // Rollover 2^16
                        if (revCount < (int)InternalFields["revCount"])
                        {
                            // A count lower than the previous one is taken as one wrap of the
                            // 16-bit counter.
                            InternalFields["revolutionRolloverCount"] = (int)InternalFields["revolutionRolloverCount"] + 1;
                        }
                        // Example: initial 65000, one wrap and a current count of 500 give 65536 +
                        // (500 - 65000) = 1036 revolutions.
                        int totalRevolutions = ((int)InternalFields["revolutionRolloverCount"] * ((int)Math.Pow(2, 16))) + (revCount - (int)InternalFields["initialRevolutions"]);

                        // Rollover 1024 * 64
                        if (measTime < (double)InternalFields["measTime"])
                        {
                            InternalFields["timeRolloverCount"] = (int)InternalFields["timeRolloverCount"] + 1;
                            // Unwrapping here keeps timeDelta positive across the wrap; the stored
                            // time is reduced modulo 65536 again at the end.
                            measTime = measTime + (1024 * 64);
                        }

                        if (UserDefinedFields.ContainsKey("Circumference"))
                        {
                            // Speed
                            double timeDelta = measTime - (double)InternalFields["measTime"];
                            // revDelta adds 65536 when the count wrapped. Speed is
                            // circumference·1024·revDelta / timeDelta, and a zero time delta gives
                            // 0. Example: circumference 2.1, 2 revolutions and time 1024→3072 give
                            // 2.1·1024·2/2048 = 2.1. Circumference must be stored as a boxed
                            // double, since the cast unboxes it.
                            int revDelta = revCount - (int)InternalFields["revCount"] + (revCount < (int)InternalFields["revCount"] ? (int)Math.Pow(2, 16) : 0);
                            val = timeDelta > 0 ? ((double)UserDefinedFields["Circumference"] * 1024) * revDelta / timeDelta : 0;
                            Chans[0].AddSample(val);

                            // Distance
                            val2 =  (double)UserDefinedFields["Circumference"] * totalRevolutions;
                            // Distance is circumference times the total since the first frame, so
                            // it keeps growing across counter wraps.
                            Chans[1].AddSample(val2);
                        }
                        else
                        {
                            // Revolution Count
                            Chans[0].AddSample(totalRevolutions);
                        }
                    }

                    // Saved for every frame, the first included. measTime may still carry the
                    // 65536 added above, and the modulo brings it back into range before the next
                    // comparison.
                    InternalFields["revCount"] = revCount;
                    InternalFields["measTime"] = measTime % (1024 * 64);
                    break;
            }

        }

        /// <summary>
        /// Battery status sits in bits 4-6 of byte 7, and only values 1 to 5 are written; any other
        /// value keeps the previous status. Example: byte 7 = 0x35 gives 3.
        /// </summary>
        internal virtual void ParseBatteryFrame(byte[] buffer)
        {
            int batteryByte = (buffer[7] & 0x70) >> 4;

            if ((batteryByte > 0) && (batteryByte < 6))
            {
                (this.InternalProperties as TrignoLinkProperties).mBatteryStatus = (TrignoLinkProperties.AntBatteryStatus)batteryByte;
            }
        }
    }
}
