/*
 * Event channel that records marker values with variable timing and no unit. Each raw value is
 * divided by one million, e.g. 2500000 becomes 2.5. No fixed count is given, because -1 is passed
 * for both samples per frame and sample size.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelEventMarker : ChannelTrigno
    {

        public MarkerSource EventSource;
        public MarkerType EventType;

        public ChannelEventMarker(string channelName, MarkerSource source, MarkerType type) : base(-1, -1, Units.UNKNOWN, ChannelTiming.Variable, true)
        {
            this.Name = channelName;
            this.InternalName = channelName;
            this.Type = ChannelTypes.Event;
            this.EventType = type;
            this.EventSource = source;
        }

        public override double GetScaledSample(double sample)
        {
            return sample/1000000;
        }
    }
}
