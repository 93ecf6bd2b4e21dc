/*
 * Gyroscope channel that converts 16-bit raw counts to degrees per second by dividing by a
 * sensitivity chosen from the configured range. The constructor maps the four accepted
 * ImuReferences range values to an index into ScaleFactor. Any other range makes it throw
 * ChannelBindingException.
 */
using System;

using SolmeLix.Interface;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoImGyro : ChannelTrigno
    {
        private int Range;
        private int mRange;
        private int OdrDivider;
        private int Odr;
        private int DLPF;
        private int Decimator;
        private bool SelfTest;
        private bool Unsigned;
        internal readonly float[] ScaleFactor = new float[]
        {
            131,
                65.5f,
                    32.8f,
                        16.4f
        };

        internal ChannelTrignoImGyro(int samplesPerFrame, int sampleSize, int range, bool unsigned = false) : base(samplesPerFrame, sampleSize, Units.DEG_S)
        {
            Unsigned = unsigned;
            Range = range;
            if (Range == ImuReferences.Imu_Range250)
                mRange = 0;
            else if (Range == ImuReferences.Imu_Range500)
                mRange = 1;
            else if (Range == ImuReferences.Imu_Range1000)
                mRange = 2;
            else if (Range == ImuReferences.Imu_Range2000)
                mRange = 3;
            else
            {
                throw new Exceptions.ChannelBindingException("Error: mode not available");
            }
        }

        public int ChannelRange
        {
            get { return Range; }
        }
        public override double GetScaledSample(double sample)
        {
            // Unsigned raw values are first shifted down by 32768 and then cast to short. For
            // example, 13100 counts at index 0 (131) give 100 deg/s, and 1640 at index 3 (16.4)
            // also give 100. With SelfTest set, the signed count is returned unscaled.
            if (Unsigned)
            {
                sample = sample - 32768;
            }
            return SelfTest ? (short)(sample) : (short)(sample) / ScaleFactor[mRange];

        }
    }
}
