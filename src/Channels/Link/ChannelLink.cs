/*
 * Wraps a channel whose values arrive already scaled: GetScaledSample returns its input unchanged,
 * and the constructor copies the name into both InternalName and Name.
 */
namespace SolmeLix.Channels.Link
{
    using SolmeLix.Utils;

    public class ChannelLink : Channel
    {
        /*
         * WARNING:
         * The majority of the parameters will be set by the Sensor Link
         */

        internal ChannelLink(ChannelTypes type, Units unit, string channelName, bool enableChannel = true,
            int samplesPerFrame = -1, double frameInterval = 1, ChannelTiming channelTiming = ChannelTiming.Variable)
            : base(unit, channelTiming, enableChannel)
        {
            Type = type;
            InternalName = channelName;
            Name = channelName;
            // The defaults are -1 samples per frame and variable timing.
            SamplesPerFrame = samplesPerFrame;
            FrameInterval = frameInterval;
        }

        public override double GetScaledSample(double sample)
        {
            return sample;
        }
    }
}
