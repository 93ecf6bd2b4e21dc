/*
 * Base for per-channel strategies that turn one frame's samples into (time, value) pairs;
 * YTDataConverter calls ConvertDroppedSamples first for dropped packets, then ConvertSamples.
 */
using System.Collections.Generic;

namespace SolmeLix.DataConverters.Models
{
    public abstract class ChannelYTConverterBase
    {
        internal ChannelYTConverterBase()
        {
        }

        internal abstract IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples);

        internal abstract List<(double time, double data)> ConvertSamples(
            int concatenatedFrameIndex,
            int frameConcatenationLength,
            double startTriggerTimeSeconds,
            double offset,
            IEnumerable<double> samples);
    }
}
