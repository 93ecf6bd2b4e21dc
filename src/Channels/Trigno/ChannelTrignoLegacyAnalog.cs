/*
 * Analog channel for older adapters. A type code selects a gain and, for some types, internal and
 * external offsets from per-range tables; GetScaledSample then turns each raw 16-bit value into a
 * reading with them. The unit stays millivolts for every type, and there is no conversion factor
 * or RMS path. An operation update rate replaces samples per frame only when an operation type
 * other than None is also given.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    internal class ChannelTrignoLegacyAnalog : ChannelTrigno
    {
        private int NumMuxSignals;
        private OpType Type;
        private int OpWindowSize;
        private int OpUpdateRate;
        private float InternalGain;
        private int ConversionFactor;
        private float InternalOffset;
        private float ExternalOFfset;
        /// <summary>
        /// Each table has one entry per range index 0 to 3. A range outside that makes the
        /// constructor throw IndexOutOfRangeException for any type that reads a table.
        /// </summary>
        internal readonly float[] FSRAdapterGain = {
            30.769232f,
                30.769232f,
                    30.769232f,
                        30.769232f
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
        internal readonly float[] TriggerAdapterGain =
            {
            -0.32100052f,
               -0.32100052f,
                   -0.32100052f,
                       -0.32100052f
        };
        internal readonly float[] TriggerAdapterInternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] TriggerAdapterExternalOffset = {
            0.0747664f,
                0.0747664f,
                    0.0747664f,
                        0.0747664f
        };
        internal readonly float[] AnalogInputAdapterGain = {
            -0.321f,
                -0.321f,
                    -0.321f,
                        -0.321f
        };
        internal readonly float[] AnalogInputAdapterInternalOffset =
        {
            -1.674f,
                -1.674f,
                    -1.674f,
                        -1.674f
        };
        internal readonly float[] AnalogInputAdapterExternalOffset =
        {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] GoniometerAdapterGain = {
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
        internal readonly float[] DRSensorGain = {
            150,
                300,
                    150,
                        300
        };
        internal readonly float[] DRSensorInternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal readonly float[] DRSensorExternalOffset = {
            0,
                0,
                    0,
                        0
        };
        internal ChannelTrignoLegacyAnalog(int samplesPerFrame, int sampleSize, int opUpdateRate, OpType opType, int range, int type) : base(samplesPerFrame, sampleSize, Units.MILLIVOLTS)
        {
            // Types 0 to 3 and 9 share a gain of 0.3 and type 5 uses 0.27; both offsets stay at
            // zero and range is ignored. For example, type 0 with raw 65535 gives 1.649975 / 0.3 ≈
            // 5.50.
            switch (type)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 9:
                    InternalGain = 0.3f;
                    break;
                case 5:
                    InternalGain = 0.27f;
                    break;
                // For type 4 at any range, raw 32768 gives (0 + 1.6) / 30.769232 ≈ 0.052.
                case 4:
                    InternalGain = FSRAdapterGain[range];
                    InternalOffset = FSRAdapterInternalOffset[range];
                    ExternalOFfset = FSRAdapterExternalOffset[range];
                    break;
                case 6:
                    InternalGain = LoadCellSensorGain[range];
                    InternalOffset = LoadCellSensorInternalOffset[range];
                    ExternalOFfset = LoadCellSensorExternalOffset[range];
                    break;
                case 7:
                    InternalGain = GoniometerAdapterGain[range];
                    InternalOffset = GoniometerAdapterInternalOffset[range];
                    ExternalOFfset = GoniometerAdapterExternalOffset[range];
                    break;
                // Type 10 has a negative gain and a negative internal offset, so raw 32768 gives
                // -1.674 / -0.321 ≈ 5.215, and larger raw values give smaller results.
                case 10:
                    InternalGain = AnalogInputAdapterGain[range];
                    InternalOffset = AnalogInputAdapterInternalOffset[range];
                    ExternalOFfset = AnalogInputAdapterExternalOffset[range];
                    break;
                case 12:
                    InternalGain = DRSensorGain[range];
                    InternalOffset = DRSensorInternalOffset[range];
                    ExternalOFfset = DRSensorExternalOffset[range];
                    break;
                // Type 13 also has a negative gain but only an external offset: raw 32768 gives 0
                // / -0.321 + 0.0747664 ≈ 0.0748.
                case 13:
                    InternalGain = TriggerAdapterGain[range];
                    InternalOffset = TriggerAdapterInternalOffset[range];
                    ExternalOFfset = TriggerAdapterExternalOffset[range];
                    break;
            }
            OpUpdateRate = opUpdateRate;
            Type = opType;
            // Both a positive update rate and an operation type other than None are required.
            // NativeSampleRate is recomputed from the samplesPerFrame argument, so with 26 per
            // frame and update rate 2, SampleRate ≈ 148.1 while NativeSampleRate stays ≈ 1925.9.
            if (OpUpdateRate > 0 && Type != OpType.None)
            {
                SamplesPerFrame = OpUpdateRate;
                NativeSampleRate = samplesPerFrame / FrameInterval;
            }
        }

        public override double GetScaledSample(double sample)
        {
            // The raw value is recentred at 32768 and cast to short, so 0 maps to -32768 and 65535
            // to 32767 before the 3.3 / 65535 step.
            double newFrame = ((short)(sample-32768) * 3.3 / 65535.0 + InternalOffset);
            return (newFrame / InternalGain) + ExternalOFfset ;
        }

        public enum OpType
        {
            None,
            Mean,
            Rms
        }
    }
}
