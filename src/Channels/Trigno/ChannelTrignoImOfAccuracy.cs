/*
 * Channel scaling integer values by 2^-13, e.g. 8192 gives 1.0 and 4096 gives 0.5. No sign wrap is
 * applied.
 */
using System;

using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    internal class ChannelTrignoImOfAccuracy : ChannelTrigno
    {
        internal ChannelTrignoImOfAccuracy(int samplesPerFrame, int sampleSize, Units unit) : base(samplesPerFrame, sampleSize, unit)
        {
        }
        public override double GetScaledSample(double sample)
        {
            return ((int)sample) * Math.Pow(2, -13);
        }
    }
}
