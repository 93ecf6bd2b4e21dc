using System;
using System.Collections.Generic;

namespace SolmeLix.DataConverters.Models
{
    /// <summary>
    /// Describes a recorded trial. The stop offset defaults to the largest value, and the start
    /// offset defaults to 0.
    /// </summary>
    public class TrialInfo
    {
        internal IReadOnlyDictionary<Guid, ChannelYTConverterBase> ChannelInfo { get; }
        /// <summary>
        /// This is used to decide which global frame gets stop-trigger trimming.
        /// </summary>
        internal int TotalNumConcatenatedFrames { get; }
        internal int FrameConcatenationLength { get; }
        internal ushort StartTriggerOffset { get; private set; }
        internal ushort StopTriggerOffset { get; private set; } = YTDataConverter.NO_STOP_TRIGGER;

        public TrialInfo(IReadOnlyDictionary<Guid, ChannelYTConverterBase> channelInfo, int totalNumConcatenatedFrames, 
            int frameConcatenationLength)
        {
            ChannelInfo = channelInfo;
            TotalNumConcatenatedFrames = totalNumConcatenatedFrames;
            FrameConcatenationLength = frameConcatenationLength;
        }

        public void SetStartTriggerOffset(ushort offset)
        {
            StartTriggerOffset = offset;
        }

        public void SetStopTriggerOffset(ushort offset)
        {
            StopTriggerOffset = offset;
        }
    }
}
