using System;
using System.Collections.Generic;
using System.Linq;

using SolmeLix;
using SolmeLix.Channels;
using SolmeLix.Configurations;
using SolmeLix.Configurations.Component;
using SolmeLix.Utils;

using SolmeLix.Exceptions;
using SolmeLix.Components.Trigno;

using SolmeLix.Frames;

using SolmeLix.Channels.Trigno;
using SolmeLix.Channels.Trigno.Legacy;
using System.Collections.Concurrent;
using static SolmeLix.Configurations.Component.TrignoRfCompConfig;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The TrignoRFLegacy class contains properties and methods common to old legacy trigno sensors.
    /// </summary>
    public class TrignoRFLegacy : SensorTrignoRf
    {
        /// <summary>
        /// Sensor type codes that the base reports for the legacy sensors.
        /// </summary>
        public enum LegacySensorType
        {
            Standard = 0,
            Mini = 1,
            Lead = 2,
            IMU = 3,
            ForceFSR = 4,
            EKG = 5,
            LoadCell = 6,
            Goniometer = 7,
            Spring = 9,
            Input = 10,
            DirectionRelative = 12,
            Trigger = 13
        }

        #region private varibles

        /// <summary>
        /// Set by the configuration methods and read by ParseFrames to decide whether the three
        /// accelerometer channels receive samples.
        /// </summary>
        private bool HasAccelerometer;
        /// <summary>
        /// When true, ParseFrames routes the third and sixth packed values of each frame into
        /// channel 1 instead of the accelerometer channels.
        /// </summary>
        private bool IsGoni;
        /// <summary>
        /// Number of channels built into Chans; ParseFrames indexes Chans[1] to Chans[3] directly,
        /// so it relies on this count being large enough for the flags set alongside it.
        /// </summary>
        private int ChannelCount;

        /// <summary>
        /// Types in this list get all-analog channels; every other type gets one muscle channel
        /// followed by three accelerometer channels.
        /// </summary>
        private List<int> AllAnalogTypes = new List<int>()
        { (int)LegacySensorType.ForceFSR,
            (int)LegacySensorType.LoadCell,
            (int)LegacySensorType.Goniometer,
            (int)LegacySensorType.Input,
            (int)LegacySensorType.DirectionRelative,
            (int)LegacySensorType.Trigger
        };

        #endregion

        /// <summary>
		/// Constructor of the TrignoRFLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		/// <param name="type">The legacy type of the legacy sensor.</param>
		protected TrignoRFLegacy(Guid id, string friendlyName, int type)
            : base(id, friendlyName, type)
        {
            this.State = Utils.SelectionState.Available;
        }

        /// <summary>
		/// Overridden method of base Component LoadConfiguration() that is used to configure component's analog and accelerometer channels using its base sampling frequency. 
		/// </summary>
		internal override void LoadConfiguration()
        {
            // Properties.Type selects the channel layout, so it must be set before configuration
            // is loaded.
            if (AllAnalogTypes.Contains(Properties.Type))
                LegacyConfigurationAllAnalog();
            else
                LegacyConfigurationWithAcc();
        }

        /// <summary>
        /// LegacyConfigurationAllAnalog() is used to configure component's channels if consumer is connected with sensor of type all analog.
        /// </summary>
        internal void LegacyConfigurationAllAnalog()
        {
            // Rebuilds the channel list from scratch, so any previously built channels are
            // discarded.
            ApiTrace.Message("Sensor detected as [ALL ANALOG] type " + Properties.Type);
            Chans = new List<Channel>();
            mBoundary = new List<ByteBoundary>();

            //determine # of channels
            switch (this.Properties.Type)
            {
                // Force and input types get four analog channels and also have HasAccelerometer
                // set, so ParseFrames feeds Chans[1] to Chans[3] from the accelerometer bytes as
                // well.
                case (int)LegacySensorType.ForceFSR:
                case (int)LegacySensorType.Input:
                    this.ChannelCount = 4;
                    HasAccelerometer = true;
                    break;

                // Four analog channels with no accelerometer flag, so only Chans[0] receives
                // samples from ParseFrames.
                case (int)LegacySensorType.DirectionRelative:
                    this.ChannelCount = 4;
                    break;

                // A single channel; neither flag is set, so ParseFrames writes only to Chans[0].
                case (int)LegacySensorType.LoadCell:
                case (int)LegacySensorType.Trigger:
                    this.ChannelCount = 1;
                    break;

                // Two channels; IsGoni makes ParseFrames send two packed values per frame into
                // Chans[1].
                case (int)LegacySensorType.Goniometer:
                    this.ChannelCount = 2;
                    IsGoni = true;
                    break;
            }

            //loop and load up channels
            for (int i = 0; i < this.ChannelCount; i++)
            {
                // Only the first channel runs at the main sample rate; all others use the
                // Sample_Rate_4 attribute.
                int channelRate = (i == 0) ? Configuration.Attributes[RfDictionary.Sample_Rate] : Configuration.Attributes[RfDictionary.Sample_Rate_4];
                int boundaryMask = 16;
                ChannelTrignoLegacyAnalog newAnalog = new ChannelTrignoLegacyAnalog(channelRate, boundaryMask, 0, ChannelTrignoLegacyAnalog.OpType.None, Configuration.Attributes[RfDictionary.Mode], this.Properties.Type);

                newAnalog.Name = string.Format("Analog {0}", i + 1);
                newAnalog.InternalName = $"Analog {i + 1}";
                newAnalog.Type = ChannelTypes.ANALOG;
                newAnalog.Unit = Units.MILLIVOLTS;
                // Range is plus or minus 5.5 when the R submode attribute is 0, and plus or minus
                // 11.0 for any other value.
                newAnalog.MinValue = -((Configuration.Attributes[RfSubmodeDictionary.R] == 0) ? (5.5) : (11.0));
                newAnalog.MaxValue = (Configuration.Attributes[RfSubmodeDictionary.R] == 0) ? (5.5) : (11.0);

                Chans.Add(newAnalog);
            }
        }

        /// <summary>
        /// LegacyConfigurationWithAcc() is used to configure component's channels if consumer is connected with sensor of type with ACC.
        /// </summary>
        internal void LegacyConfigurationWithAcc()
        {
            // Every non all-analog type carries an accelerometer, so ParseFrames always fills
            // Chans[1] to Chans[3] for it.
            HasAccelerometer = true;

            ApiTrace.Message("Sensor detected as [WITH ACC] type " + Properties.Type);

            ChannelCount = 4;

            Chans = new List<Channel>();
            mBoundary = new List<ByteBoundary>();
            for (int i = 0; i < ChannelCount; i++)
            {
                int channelRate = (i == 0) ? Configuration.Attributes[RfDictionary.Sample_Rate] : Configuration.Attributes[RfDictionary.Sample_Rate_4];
                int boundaryMask = 16;

                // Channel 0 is the muscle signal; channels 1 to 3 are accelerometer axes, matching
                // the indexes ParseFrames writes to.
                if (i == 0)
                {
                    ChannelTrignoLegacyAnalog newAnalog = new ChannelTrignoLegacyAnalog(channelRate, boundaryMask, 0, ChannelTrignoLegacyAnalog.OpType.None, Configuration.Attributes[RfDictionary.Mode], this.Properties.Type);
                    newAnalog.Name = string.Format("Analog {0}", i + 1);
                    newAnalog.InternalName = $"Analog {i + 1}";
                    newAnalog.Type = ChannelTypes.EMG;
                    newAnalog.Unit = Units.MILLIVOLTS;
                    newAnalog.MinValue = -((Configuration.Attributes[RfSubmodeDictionary.R] == 0) ? (5.5) : (11.0));
                    newAnalog.MaxValue = (Configuration.Attributes[RfSubmodeDictionary.R] == 0) ? (5.5) : (11.0);

                    Chans.Add(newAnalog);
                }
                else
                {
                    // Accelerometer - Acc
                    ChannelTrignoLegacyAcc newAcc = new ChannelTrignoLegacyAcc(channelRate, boundaryMask, Configuration.Attributes[RfDictionary.Mode], this.Properties.Type);
                    newAcc.Name = string.Format("Analog {0}", i + 1);
                    newAcc.InternalName = $"Analog {i + 1}";
                    newAcc.Type = ChannelTypes.ACC;
                    newAcc.Unit = Units.G;
                    // The accelerometer range reuses the same R submode rule as the analog
                    // channel: plus or minus 5.5 for 0, else 11.0.
                    newAcc.MinValue = -((Configuration.Attributes[RfSubmodeDictionary.R] == 0) ? (5.5) : (11.0));
                    newAcc.MaxValue = (Configuration.Attributes[RfSubmodeDictionary.R] == 0) ? (5.5) : (11.0);

                    Chans.Add(newAcc);
                }
            }
        }

        /// <summary>
		/// Overridden method of base Component UnloadConfiguration() that is used to unload component's channels and disable component's channels.
		/// </summary>
		internal override void UnloadConfiguration()
        {
            //remove the analog components            
            Chans.Clear();
        }

        /// <summary>
        /// ParseFrames() is overridden to handle legacy sensors not configured for 16 bit transmissions.
        /// </summary>
        /// <param name="frame">Incoming assigned frame.</param>
        internal override void ParseFrames(FwFrame frame)
        {
            // The frame must be a TrignoFrame; any other type yields null and the first property
            // access throws.
            TrignoFrame inFrame = frame as TrignoFrame;
            short offsetAnalog = 0;
            short offsetAccel = 0;
            // By default a frame delivers all 26 analog samples and both accelerometer sample
            // groups.
            short trimAnalog = 26;
            short trimAccel = 2;

            float frameData;

            //if  its the first frame of a streaming operation, we need to get the offset and trim now
            if (inFrame.FrameNumber == inFrame.StartFrame)
            {
                const int emgSamples = 26;
                const int accSamples = 2;

                // Converts the start time into a count of analog samples to skip at the start of
                // the first frame; the result is truncated to a byte.
                byte startSampleTimesAnalog = (byte)(1e-06 * inFrame.StartTime * 1925.9259259259259);

                if (startSampleTimesAnalog > 0)
                {
                    offsetAnalog = startSampleTimesAnalog;
                    // One accelerometer group spans 26 / 2 = 13 analog samples, so skipping 26
                    // analog samples skips 2 accelerometer groups.
                    offsetAccel = (short)(startSampleTimesAnalog / (emgSamples / accSamples));
                }
            }
            else
            {
                offsetAnalog = 0;
                offsetAccel = 0;
            }

            //if this is the last package of a streaming operation, we need to determine a trim as well
            if (inFrame.FrameNumber == inFrame.StopFrame)
            {
                const int emgSamples = 26;
                const int accSamples = 2;

                // On the stop frame the same conversion gives how many analog samples to keep
                // before the recording ends.
                byte stopSampleTimesAnalog = (byte)(1e-06 * inFrame.StopTime * 1925.9259259259259);
                if (stopSampleTimesAnalog > 0)
                {
                    trimAnalog = stopSampleTimesAnalog;
                    trimAccel = (short)(stopSampleTimesAnalog / (emgSamples / accSamples));
                }
            }
            else if (inFrame.FrameNumber > inFrame.StopFrame && inFrame.StopFrame != 0)
            {
                trimAnalog = 0;
                trimAccel = 0;
            }

            //parse and deliver analog data from the bytestream
            if (inFrame.FrameNumber >= inFrame.StartFrame)
            {
                byte[] tempBytes = inFrame.GetFrameData();
                // The first 52 bytes hold 26 analog samples, each a big-endian 16-bit value.
                for (int i = 0; i < 52; i += 2)
                {
                    if (!inFrame.DroppedFrame)
                    {
                        //need to combine these unsigned bytes to form a legit 16b unsigned integer representing an analog value
                        UInt16 rawAnalogSample = tempBytes[i];
                        rawAnalogSample = (UInt16)(rawAnalogSample << 8);
                        rawAnalogSample += (UInt16)tempBytes[i + 1];

                        // A sample is delivered only after offsetAnalog samples have been skipped
                        // and while trimAnalog samples remain, so both counters are decremented
                        // for every slot, including dropped ones.
                        if ((offsetAnalog <= 0) && (trimAnalog > 0))
                            this.Chans[0].AddSample(rawAnalogSample, false, true);
                    }
                    else
                    {
                        // A dropped frame still emits zero-valued samples flagged as dropped,
                        // keeping the sample count aligned with time.
                        if ((offsetAnalog <= 0) && (trimAnalog > 0))
                            this.Chans[0].AddSample(0, true, true);
                    }

                    offsetAnalog--;
                    trimAnalog--;
                }

                if (!inFrame.DroppedFrame)
                {
                    //parse and deliver accelerometer data from the bytestream - only if there IS an accelerometer
                    byte[] tempBytes2 = new byte[8];
                    // Bytes 52 to 59 hold the accelerometer data; reversing them lets BitConverter
                    // read them as one big-endian 64-bit value on a little-endian host.
                    Array.Copy(tempBytes, 52, tempBytes2, 0, 8);
                    Array.Reverse(tempBytes2);
                    UInt64 rawAccelSample = BitConverter.ToUInt64(tempBytes2, 0);

                    //need to parse this 64bit value into six 10b samples
                    //first, I will calculate the right shift and mask value

                    UInt64 accMask = (UInt64)0xFFC0000000000000;
                    // Each of the six 10-bit values is shifted so it sits in the top 10 bits of a
                    // 16-bit word; this first one comes from bits 63 to 54.
                    frameData = (Int16)(UInt16)((rawAccelSample & accMask) >> 48);
                    if ((offsetAccel <= 0) && (trimAccel > 0) && HasAccelerometer)
                        this.Chans[1].AddSample(frameData, false, true);

                    accMask = accMask >> 20;
                    // Mask shifted by 20 selects bits 43 to 34, moved up to bits 15 to 6.
                    frameData = (Int16)(UInt16)((rawAccelSample & accMask) >> 28);
                    if ((offsetAccel <= 0) && (trimAccel > 0) && HasAccelerometer)
                        this.Chans[2].AddSample(frameData, false, true);

                    accMask = accMask >> 20;
                    // Bits 23 to 14 become the third value of the first group; a goniometer uses
                    // it as its second channel.
                    frameData = (Int16)(UInt16)((rawAccelSample & accMask) >> 8);
                    if ((offsetAccel <= 0) && (trimAccel > 0))
                        if (HasAccelerometer || this.IsGoni)
                            if (this.IsGoni)
                                this.Chans[1].AddSample(frameData, false, true);
                            else
                                this.Chans[3].AddSample(frameData, false, true);

                    // The offset counts accelerometer groups, so it drops by one after each group
                    // of three values.
                    offsetAccel--;

                    // The second group starts at bits 53 to 44, interleaved with the first group's
                    // bit fields.
                    accMask = (UInt64)0x003FF00000000000;
                    frameData = (Int16)(UInt16)((rawAccelSample & accMask) >> 38);
                    if ((offsetAccel <= 0) && (trimAccel > 0) && HasAccelerometer)
                        this.Chans[1].AddSample(frameData, false, true);

                    accMask = accMask >> 20;
                    frameData = (Int16)(UInt16)((rawAccelSample & accMask) >> 18);
                    if ((offsetAccel <= 0) && (trimAccel > 0) && HasAccelerometer)
                        this.Chans[2].AddSample(frameData, false, true);

                    accMask = accMask >> 20;
                    // Bits 13 to 4 need a left shift of 2 to reach bits 15 to 6 like the other
                    // values.
                    frameData = (Int16)(UInt16)((rawAccelSample & accMask) << 2);
                    if ((offsetAccel <= 0) && (trimAccel > 0))
                        if (HasAccelerometer || this.IsGoni)
                            if (this.IsGoni)
                                this.Chans[1].AddSample(frameData, false, true);
                            else
                                this.Chans[3].AddSample(frameData, false, true);

                    offsetAccel--;
                }
                else
                {
                    // For a dropped frame, a goniometer gets two flagged zeros and an
                    // accelerometer sensor gets two flagged zeros per axis, matching what a good
                    // frame would deliver.
                    if ((offsetAccel <= 0) && (trimAccel > 0) && this.IsGoni)
                    {
                        this.Chans[1].AddSample(0, true, true);
                        this.Chans[1].AddSample(0, true, true);
                    }
                    else if ((offsetAccel <= 0) && (trimAccel > 0) && HasAccelerometer)
                    {
                        this.Chans[1].AddSample(0, true, true);
                        this.Chans[2].AddSample(0, true, true);
                        this.Chans[3].AddSample(0, true, true);
                        this.Chans[1].AddSample(0, true, true);
                        this.Chans[2].AddSample(0, true, true);
                        this.Chans[3].AddSample(0, true, true);
                    }

                    offsetAccel--;
                }
            }
        }
    }
}
