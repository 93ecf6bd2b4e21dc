/*
 * Common base for these device channels. It fixes the frame interval at 0.0135 and derives
 * NativeSampleRate from samples per frame, e.g. 26 per frame gives about 1925.9.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public abstract class ChannelTrigno : Channel
    {
        protected ChannelTrigno(int samplesPerFrame, int sampleSize, Units unit, ChannelTiming timing = ChannelTiming.Fixed, bool enableChannel = true) : base(unit, timing, enableChannel)
        {
            FrameInterval = 0.0135;
            SamplesPerFrame = samplesPerFrame;
            SampleSize = sampleSize;
            NativeSampleRate = SamplesPerFrame / FrameInterval;
        }
    }
}
