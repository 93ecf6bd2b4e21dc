/*
 * Accelerometer channel that converts 16-bit raw counts to g by dividing by a sensitivity chosen
 * from the configured range. The constructor maps the four accepted ImuReferences range values to
 * an index into ScaleFactor. Any other range makes it throw ChannelBindingException.
 */
using System;

using SolmeLix.Interface;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoImAcc : ChannelTrigno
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
            16384,
                8192,
                    4096,
                        2048
        };

        internal ChannelTrignoImAcc(int samplesPerFrame, int sampleSize, int range, bool unsigned=false) : base(samplesPerFrame, sampleSize, Units.G)
        {
            Unsigned = unsigned;
            Range = range;
            if (Range == ImuReferences.Imu_Range2)
                mRange = 0;
            else if (Range == ImuReferences.Imu_Range4)
                mRange = 1;
            else if (Range == ImuReferences.Imu_Range8)
                mRange = 2;
            else if (Range == ImuReferences.Imu_Range16)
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
            // Unsigned raw values are first shifted down by 32768, and the short cast then yields
            // a signed count; e.g. at range index 0, 16384 counts give 1.0 g. When SelfTest is
            // set, the signed count is returned without scaling.
            if (Unsigned)
            {
                sample = sample - 32768;
            }
            return SelfTest ? (short)(sample) : (short)(sample) / ScaleFactor[mRange];
        }
    }
}
