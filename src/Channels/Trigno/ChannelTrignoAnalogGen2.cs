/*
 * Analog channel that scales signed raw counts through a gain, a power-of-two correction for
 * sample width and range reduction, and a factor of 1000. SampleRate is a fixed value copied from
 * NativeSampleRate in the constructor. That value is the given sample frequency unless a positive
 * operation update rate replaces samples per frame.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoAnalogGen2 : ChannelTrigno
    {
        private int NumMuxSignals;
        private OpType Type;
        private int OpWindowSize;
        private int OpUpdateRate;
        private float InternalGain;
        private int ConversionFactor;
        private bool IsRms;
        private int sampleSize;

        private int bitShiftCorrection = -1;
        
        internal ChannelTrignoAnalogGen2(int sampleFreq, int samplesPerFrame, int sampleSize, int opUpdateRate, OpType opType, int gain, int rangeReduction, int type, bool rms) : base(samplesPerFrame, sampleSize, Units.VOLTS)
        {
            InternalGain = gain * 5;
            ConversionFactor = 1000;
            NativeSampleRate = sampleFreq;
            IsRms = rms;
            OpUpdateRate = opUpdateRate;
            Type = opType;
            this.sampleSize = sampleSize;
            if (OpUpdateRate > 0)
            {
                SamplesPerFrame = OpUpdateRate;
                NativeSampleRate = samplesPerFrame / FrameInterval;
            }
            SampleRate = NativeSampleRate;
            // The correction is 2^shift, where shift is 48 − 2 × rangeReduction − sampleSize for
            // RMS and 24 − (rangeReduction + sampleSize) otherwise. For example, non-RMS with
            // sampleSize 16 and rangeReduction 0 gives 2^8 = 256.
            if (IsRms)
            {
                int shift = (48-2*rangeReduction) - sampleSize;
                bitShiftCorrection = (int)Math.Pow(2, shift);
            }
            else
            {
                int shift = 24 - (rangeReduction+sampleSize);
                bitShiftCorrection = (int)Math.Pow(2, shift);
            }
        }
        public override double SampleRate { get; }
        public override double GetScaledSample(double sample)
        {
            int s_max = (int)Math.Pow(2, (sampleSize-1));
            int s_range = (int)Math.Pow(2, sampleSize);
            int d_range = (int)Math.Pow(2, 23);
            if (IsRms)
            {
                // The correction sits under the square root, so the RMS result scales by
                // 2^(shift/2) rather than 2^shift.
                double pureData = Math.Sqrt(bitShiftCorrection*sample) * (5.0 / d_range / InternalGain) * ConversionFactor;
                return pureData;
            }

            // Values at or above 2^(sampleSize−1) are two's-complement negatives. With sampleSize
            // 16, gain 1 (InternalGain 5) and correction 256, raw 65535 becomes -1 and scales to
            // -256 × 2.5 / 2^23 / 5 × 1000 ≈ -0.0153.
            if (sample >= s_max)
                sample = sample - s_range;

            double newFrame = bitShiftCorrection*sample * (2.5 / d_range / InternalGain);
            return newFrame * ConversionFactor;
        }

        public enum OpType
        {
            None,
            Mean,
            Rms
        }
    }
}
