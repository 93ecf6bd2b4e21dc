using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Configurations;
using SolmeLix.Frames;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkVO2 : SensorTrignoLinkBT
    {
        /// <summary>
        /// At rest, the exhalation wave will begin on frame 2
        /// In exercise, the exhalation wave will begin on frame 15
        /// This helper field is used to correctly place inhale wave on proper frame
        /// </summary>
        uint InhaleFrameNumber;
        /// <summary>
        /// Start time of the frame on which the last inhale was detected
        /// </summary>
        int InhaleFrameOffset;
        /// <summary>
        /// Helper field to determine if we have moved past the rest frames to exercise, because when detecting an inhale, 
        /// we want to discard the first set to exercise (which will start on frame 15 - exhalation)
        /// </summary>
        bool CalibrationComplete;
        public float Weight { get { return (float)base.UserDefinedFields["Weight"]; } set { base.UserDefinedFields["Weight"] = value; } }
        /// <summary>
        /// Flow calibration assumes a linear relationship between the sFlow signal and actual gas flow. 
        /// To determine the best slope of the line, flow calibration is performed on the sensor board flow hardware
        /// using a 2-point calibration process (offset and gain correction). During calibration, known volumes are
        /// delivered to the sensor board. As the volume is delivered, there are times when gains and/or changes
        /// to the offset are computed from the different test volume, and other times when they are left unchanged.
        /// Calibration changes only happen during expirations. A calibration change computed from an expiration may
        /// not immediately be applied. Instead, the calibration change is applied on the next inhalation. This
        /// prevents a jump in V E due to a change in flow calibration in the middle of an expiration, and is
        /// mathematically analogous to computing the calibration change from an inspiration instead of an expiration
        /// but being applied on the following expiration.
        /// Once the slope and offset parameters of the correction line are found, we apply the line to our raw flow
        /// signal to make a new calibrated flow signal. Volume calibration is computed by integrating this
        /// calibrated flow signal.
        /// </summary>
        public CALIBRATION_VOLUME CalibrationVolume { get { return (CALIBRATION_VOLUME)base.UserDefinedFields["Calibration Volume"]; } set { base.UserDefinedFields["Calibration Volume"] = value; } }
        /// <summary>
        /// Custom list of calibration volumes, slightly higher
        /// </summary>
        public enum CALIBRATION_VOLUME : byte 
        {
            /// <summary>
            /// 1.53L
            /// </summary>
            L1 = 0,
            /// <summary>
            /// 1.67L
            /// </summary>
            L2 = 1,
            /// <summary>
            /// 1.8L
            /// </summary>
            L3 = 2,
            /// <summary>
            /// 1.92L
            /// </summary>
            L4 = 3,
            /// <summary>
            /// 2.07L
            /// </summary>
            L5 = 4,
            /// <summary>
            /// 2.065L
            /// </summary>
            L6 = 5,
            /// <summary>
            /// 2.294L
            /// </summary>
            L7 = 6,
            /// <summary>
            /// 2.85L
            /// </summary>
            L8 = 7,
            /// <summary>
            /// 3.319L
            /// </summary>
            L9 = 8,
            /// <summary>
            /// 4L
            /// </summary>
            L10 = 9,
        }
        public MASK_SIZE MaskSize { get { return (MASK_SIZE)base.UserDefinedFields["Mask Size"]; } set { base.UserDefinedFields["Mask Size"] = value; } }
        public enum MASK_SIZE : byte { Petite, Extra_Small, Small, Medium, Large }
        public VENT_SIZE VentSize { get { return (VENT_SIZE)base.UserDefinedFields["Vent Size"]; } set { base.UserDefinedFields["Vent Size"] = value; } }
        public enum VENT_SIZE : byte { Small, Medium, Large, Extra_Large, Resting }
        public override byte LinkMode
        {
            // Mask size sits in bits 4-6 and vent size in bits 0-2, each kept to 3 bits. Medium
            // mask (3) with Resting vent (4) gives 0x34 = 52.
            get { return (byte)((((byte)base.UserDefinedFields["Mask Size"] & 7) << 4) + (byte)((byte)base.UserDefinedFields["Vent Size"] & 7)); }
            set
            {
                // Shift binds before AND, so this masks 0x70 and then shifts down. 0x34 gives mask
                // size 3.
                base.UserDefinedFields["Mask Size"] = (byte)((value & (4 + 2 + 1) << 4) >> 4);
                base.UserDefinedFields["Vent Size"] = (byte)(value & (4 + 2 + 1));
            }
        }
        /// <summary>
        /// Helper array of held values in memory to push forward in frames being dependent on every 4th frame of 10-length, so we need to hold these values
        /// </summary>
        float[] HeldVentilatoryAndGasExchangeData = new float[5];
        /// <summary>
        /// The dictionary keys added here must match the strings the properties and ParseFrames
        /// read. Weight defaults to 62 kg and is a divisor for VO2.
        /// </summary>
        internal SensorTrignoLinkVO2(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, MAC_Address, deviceIndex, rssi) {
            base.UserDefinedFields.Add("Calibration Volume", CALIBRATION_VOLUME.L3);
            base.UserDefinedFields.Add("Mask Size", MASK_SIZE.Medium);
            base.UserDefinedFields.Add("Vent Size", VENT_SIZE.Resting);
            base.UserDefinedFields.Add("Weight", 62f);
        }
        internal override void LoadConfiguration()
        {
            // ParseFrames writes by index, so this order fixes which channel gets which value.
            // Progress is 0, breath state 1, rate through VO2 2-6, and ambient readings 7-9.
            Chans = new List<Channel>();
            Chans.Add(new ChannelLink(ChannelTypes.Progress, Units.Percentage, "Calibration Progress", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.BreathState, Units.Cycle, "Breathing Cycle", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.RF, Units.BrPM, "Resp. Rate", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Tv, Units.L, "Tidal Vol.", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Ve, Units.L_min, "Ventilation", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.FeO2, Units.Percentage, "FeO2", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.VO2, Units.mL_min, "VO2 Absolute", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.UNKNOWN, "Ambient Pressure", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Temperature, Units.UNKNOWN, "Flow Sensor Temperature", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Humidity, Units.UNKNOWN, "Oxygen Sensor Humidity", true, -1, 1, ChannelTiming.Variable));
        }

        internal override void ParseFrames(FwFrame f)
        {
            //convert the payload of the fw frame back into a byte array
            byte[] data = (f as TrignoFrame).GetFrameData();
            if (data.Length == 0)
                return;
            // A first word of 5 marks calibration progress, with the value in the second word.
            if (BitConverter.ToUInt16(data, 0) == 5)
                Chans[0].AddSample(BitConverter.ToUInt16(data, 2), false, true);
            // A first word of 15 marks a breath phase report, with the phase in the second word.
            if (BitConverter.ToUInt16(data, 0) == 15)
            {
                ushort val = BitConverter.ToUInt16(data, 2);
                // Phase 2 is always logged. Other phases are logged only until the first
                // ventilation frame arrives. After that they only record where the inhale started,
                // for the next 10-byte frame.
                if (val == 2)
                    Chans[1].AddSample(val, false, true);
                else
                    if (!CalibrationComplete)
                        Chans[1].AddSample(val, false, true);
                else
                {
                    InhaleFrameNumber = f.FrameNumber;
                    InhaleFrameOffset = (f as TrignoFrame).StartTime;
                }
            }
            else if (data.Length == 6)
            {
                // The first ventilation frame ends the calibration stage, so later phase reports
                // are held as inhale timing instead of being logged.
                CalibrationComplete = true;
                // Words are hundredths. A word of 1850 gives 18.5. The values are only held here
                // and are pushed out on the next 10-byte frame.
                HeldVentilatoryAndGasExchangeData[0] = BitConverter.ToUInt16(data, 0) * 0.01f; //set the respiratory rate
                HeldVentilatoryAndGasExchangeData[1] = BitConverter.ToUInt16(data, 2) * 0.01f; //second word in held array is tidal volume
                HeldVentilatoryAndGasExchangeData[2] = BitConverter.ToUInt16(data, 4) * 0.01f; //third, last word in held array is ventilation
            }
            else if(data.Length == 8)
            {
                float feo2 = BitConverter.ToUInt16(data, 0) * 0.01f;
                // The word times 10/60 gives L/min, then divided by kg. A word of 600 with 62 kg
                // gives 100 / 62 ≈ 1.61.
                float vo2 = BitConverter.ToUInt16(data, 4) * (10f/60f) / (float)UserDefinedFields["Weight"]; // times 10 / 60 gives us L/min, then divide by Kg we get L/min/kg
                // A reading equal to 22 is not stored, so the previously held FeO2 and VO2 are
                // pushed again.
                if (feo2 != 22 && vo2 != 22)
                {
                    HeldVentilatoryAndGasExchangeData[3] = feo2;
                    HeldVentilatoryAndGasExchangeData[4] = vo2;
                }
            }
            else if (data.Length == 10)
            {
                // The frame is moved back to the last detected inhale, so the breath values are
                // placed at its start rather than at arrival.
                f.FrameNumber = InhaleFrameNumber;
                (f as TrignoFrame).StartTime = InhaleFrameOffset;
                // Breath state 0 is written at the inhale position, ahead of the held values.
                Chans[1].AddSample(0, false, true);
                // Held slots 0-4 map in order to channels 2-6: rate, tidal volume, ventilation,
                // FeO2 and VO2.
                for (int i = 0; i < 5; i++)
                    Chans[2 + i].AddSample(HeldVentilatoryAndGasExchangeData[i], false, true);
                //the remaining words get their same treatment of dividing by 100 - no extra crunching
                Chans[7].AddSample(BitConverter.ToUInt16(data, 0) * 0.01f, false, true);
                Chans[8].AddSample(BitConverter.ToUInt16(data, 2) * 0.01f, false, true);
                Chans[9].AddSample(BitConverter.ToUInt16(data, 4) * 0.01f, false, true);
            }
        }
    }
}
