/*
 * Timestamps a fixed-rate channel whose samples align with frames: each sample's time is the
 * initial offset plus the frame offset plus the frame's start time plus the period times the
 * sample index, rounded to 9 decimals.
 */
using SolmeLix.DataConverters.Utility;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class FixedSamplingChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0;

        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly InitialOffsetCalculator _initialOffsetCalculator = new InitialOffsetCalculator();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        private readonly double _samplingPeriod;
        private readonly double _initialOffset;

        public FixedSamplingChannelYTConverter(double samplingPeriod, double t0Offset, int numberOfSkippedFrames)
        {
            _samplingPeriod = samplingPeriod;
            // Computed once from the channel's t0 offset and the skipped frames, so every frame of
            // the stream shares it.
            _initialOffset = _initialOffsetCalculator.GetInitialOffset(samplingPeriod, t0Offset, numberOfSkippedFrames);
        }

        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples)
        {
            // Dropped packets keep their sample count, filled with zeros, so the times of later
            // samples are unaffected.
            var numSamples = samples.Count();
            return Enumerable.Repeat(DROPPED_SAMPLE_VALUE, numSamples);
        }

        internal override List<(double time, double data)> ConvertSamples(
            int concatenatedFrameIndex,
            int frameConcatenationLength,
            double startTriggerTimeSeconds,
            double offset,
            IEnumerable<double> samples)
        {
            int index = 0;
            // Example: period 0.001 s, no offsets, frame index 2, concatenation length 1 and start
            // trigger 0 give a start of 0.027 s, so samples fall at 0.027, 0.028, 0.029 and on.
            double frameStartTime = _initialOffset
                + offset
                + _frameTimeCalculator
                    .GetFrameStartTime(concatenatedFrameIndex, frameConcatenationLength, startTriggerTimeSeconds);

            var convertedSamples = new List<(double time, double data)>();
            foreach (var sample in samples)
            {
                double timeOfSample = frameStartTime + (_samplingPeriod * index++);
                timeOfSample = _timeValueRounder.Round(timeOfSample);
                double data = sample;
                convertedSamples.Add((timeOfSample, data));
            }

            return convertedSamples;
    }
    }
}
