/*
 * Channel for 32-bit signed fixed-point values with 30 fractional bits.
 */
using System;

using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    internal class ChannelTrignoImOf : ChannelTrigno
    {
        private int Odr;
        internal ChannelTrignoImOf(int samplesPerFrame, int sampleSize, Units unit) : base(samplesPerFrame, sampleSize, unit)
        {
        }
        public override double GetScaledSample(double sample)
        {
            // Raw values from 2^31 upward wrap to negatives, so 4294967295 becomes -1, while
            // 1073741824 scales to 1.0.
            if (sample >= 2147483648) //== Math.Pow(2, 31)
                sample = sample - 4294967296; //Math.Pow(2, 32);

            return (int)sample* Math.Pow(2, -30);
        }

    }
}
