/*
 * One channel's samples for one frame, with an offset that YTDataConverter reads as microseconds
 * and a dropped flag that makes the channel converter substitute placeholder values.
 */
using System;
using System.Collections.Generic;

namespace SolmeLix.DataConverters.Models
{
    public class ChannelFrameData
    {
        public ChannelFrameData(Guid guid, ushort offset, IEnumerable<double> samples, bool isDropped = false)
        {
            Guid = guid;
            Offset = offset;
            Samples = samples;
            IsDropped = isDropped;
        }

        public Guid Guid { get; }
        public ushort Offset { get; }
        public IEnumerable<double> Samples { get; }
        public bool IsDropped { get; }
    }
}
