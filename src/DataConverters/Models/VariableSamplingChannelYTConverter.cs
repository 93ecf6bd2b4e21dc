/*
 * Timestamps a channel with no fixed rate by spreading each frame's samples evenly from the frame
 * offset to the end of the frame; no initial offset applies.
 */
using SolmeLix.DataConverters.Utility;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class VariableSamplingChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0;

        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples)
        {
            var numSamples = samples.Count();

            // An empty dropped packet still yields one zero, so the frame contributes a point.
            if (numSamples <= 0)
                return new double[] { DROPPED_SAMPLE_VALUE };

            return Enumerable.Repeat(DROPPED_SAMPLE_VALUE, numSamples);
        }

        internal override List<(double time, double data)> ConvertSamples(
            int concatenatedFrameIndex,
            int frameConcatenationLength,
            double startTriggerTimeSeconds,
            double offset,
            IEnumerable<double> samples)
        {
            var numSamples = samples.Count();
            // Example: concatenation length 1 gives 0.0135 s; offset 0.0035 s and 4 samples give a
            // period of 0.0025 s, so samples sit at the frame start plus 0.0035, 0.006, 0.0085 and
            // 0.011. With zero samples the double division does not throw and the loop returns an
            // empty list.
            double samplingPeriod = (_frameTimeCalculator.GetFrameTimeLength(frameConcatenationLength) - offset) / numSamples;
            var frameStartTime = _frameTimeCalculator
                    .GetFrameStartTime(concatenatedFrameIndex: concatenatedFrameIndex, 
                    frameConcatenationLength: frameConcatenationLength, 
                    startTriggerTimeSeconds: startTriggerTimeSeconds) + offset;

            var convertedSamples = new List<(double time, double data)>();
            var index = 0;
            foreach (var sample in samples)
            {
                var time = samplingPeriod * index++;
                var totalTime = frameStartTime + time;
                totalTime = _timeValueRounder.Round(totalTime);
                var data = sample;
                convertedSamples.Add((totalTime, data));
            }

            return convertedSamples;
        }
    }
}
