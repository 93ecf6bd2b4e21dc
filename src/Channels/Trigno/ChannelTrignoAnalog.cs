/*
 * Analog channel whose scaling depends on an adapter type code and a range index chosen at
 * construction. The constructor picks a gain, two offsets, a conversion factor and the output unit
 * for that type. GetScaledSample then applies them to each raw value, taking a square root first
 * when the channel carries RMS data. A positive operation update rate replaces the number of
 * samples per frame.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoAnalog : ChannelTrigno
    {
        private int NumMuxSignals;
        private OpType Type;
        private int OpWindowSize;
        private int OpUpdateRate;
        private float InternalGain;
        private int ConversionFactor;
        private bool IsRms;
        private float InternalOffset;
        private float ExternalOffset;

        /// <summary>
        /// Each per-range table holds one entry for each range index 0 to 3. Any type other than
        /// 30, 15 or 25 indexes a table, so for those types a range outside 0 to 3 makes the
        /// constructor throw IndexOutOfRangeException.
        /// </summary>
        internal readonly float[] FSRAdapterGain = {
            0.032500003f,
               0.032500003f,
                   0.032500003f,
                       0.032500003f
        };
        internal readonly float[] FSRAdapterInternalOffset = {
            1.6f,
                1.6f,
                    1.6f,
                        1.6f
        };
        internal readonly float[] FSRAdapterExternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] GoniometerAdapterGain =
        {
            1813,
                2221,
                    1413,
                        2221
        };
        internal readonly float[] GoniometerAdapterInternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] GoniometerAdapterExternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] LoadCellSensorGain = 
        {
            1015,
                2025,
                    506,
                        2025
        };
        internal readonly float[] LoadCellSensorInternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] LoadCellSensorExternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] ScaleFactor = 
        {
            150f,
                150f,
                    300f,
                        300f
        };
        internal ChannelTrignoAnalog(int samplesPerFrame, int sampleSize, int opUpdateRate, OpType opType, int range, int type, bool rms, bool enableChannel = true) : base(samplesPerFrame, sampleSize, Units.MILLIVOLTS, enableChannel:enableChannel)
        {
            // Types 30 and 15 apply no gain, offset or conversion, so the output is volts straight
            // from the raw-to-voltage step.
            if (type == 30 || type == 15)
            {
                InternalGain = 1;
                ConversionFactor = 1;
                InternalOffset = 0;
                ExternalOffset = 0;
                Unit = Units.VOLTS;
            }
            else if(type == 20)
            {
                InternalGain = FSRAdapterGain[range];
                InternalOffset = FSRAdapterInternalOffset[range];
                ExternalOffset = FSRAdapterExternalOffset[range];
                ConversionFactor = 1;
                Unit = Units.Percentage;
            }
            else if(type == 22)
            {
                InternalGain = LoadCellSensorGain[range];
                InternalOffset = LoadCellSensorInternalOffset[range];
                ExternalOffset = LoadCellSensorExternalOffset[range];
                ConversionFactor = 1000;
                Unit = Units.MILLIVOLTS;
            }
            else if (type == 23)
            {
                InternalGain = GoniometerAdapterGain[range];
                InternalOffset = GoniometerAdapterInternalOffset[range];
                ExternalOffset = GoniometerAdapterExternalOffset[range];
                ConversionFactor = 1000;
                Unit = Units.MILLIVOLTS;
            }
            else if (type == 25)
            {
                InternalGain = -0.321f;
                InternalOffset = -1.674f;
                ExternalOffset = -5.0f;
                ConversionFactor = 1;
                this.Unit = Units.VOLTS;
            }
            else
            {
                // Any type not listed lands here. For example, range 0 (gain 150) with raw 65535:
                // 32767 × 3.3 / 65535 ≈ 1.649975, then / 150 × 1000 ≈ 11.0 mV.
                InternalGain = ScaleFactor[range];
                ConversionFactor = 1000;
                InternalOffset = 0;
                ExternalOffset = 0;
                Unit = Units.MILLIVOLTS;
            }

            IsRms = rms;
            OpUpdateRate = opUpdateRate;
            Type = opType;
            // SamplesPerFrame, and with it SampleRate, follows OpUpdateRate, while
            // NativeSampleRate is recomputed from the samplesPerFrame argument. With 26 per frame
            // and an update rate of 2, SampleRate ≈ 148.1 and NativeSampleRate ≈ 1925.9.
            if (OpUpdateRate > 0)
            {
                    SamplesPerFrame = OpUpdateRate;
                    NativeSampleRate = samplesPerFrame / FrameInterval;
            }
        }

        public override double GetScaledSample(double sample)
        {
            if (!IsRms)
            {
                // The raw value is recentred at 32768 and cast to short before scaling. For type
                // 20, range 0, raw 32768 gives 0 + 1.6, then 1.6 / 0.0325 ≈ 49.23 percent. For
                // type 25, raw 32768 gives -1.674 / -0.321 - 5 ≈ 0.215 volts.
                double newFrame = ((short)(sample-32768) * 3.3 / 65535.0 + InternalOffset);
                double adjustedFrame = (newFrame / InternalGain)+ExternalOffset;
                return adjustedFrame * ConversionFactor;
            }
            else
            {
                // RMS values get no recentring, no short cast and no offsets. For example, raw
                // 1,000,000 with gain 150 gives 1000 × 3.3 / 65535 / 150 × 1000 ≈ 0.336 mV.
                double pureData = Math.Sqrt(sample) * 3.3 / 65535.0 / InternalGain * ConversionFactor;
                return pureData;
            }
        }

        public enum OpType
        {
            None,
            Mean,
            Rms
        }
    }
}
