/*
 * Base for wireless channels with fixed timing. The subclass supplies frame size, sample size,
 * frame interval, channel type and unit, and may fill in the public Gain field.
 */
using System;

using SolmeLix.Utils;


namespace SolmeLix.Channels.Wifi
{
    public abstract class ChannelWifi : Channel
    {
        internal int SampleSize;
        public double Gain;
        protected ChannelWifi(int samplesPerFrame, int sampleSize, float frameInterval, ChannelTypes type, Units unit) : base(unit, ChannelTiming.Fixed, true)
        {
            Type = type;
            SamplesPerFrame = samplesPerFrame;
            SampleSize = sampleSize;
            FrameInterval = frameInterval;
        }
    }
}
