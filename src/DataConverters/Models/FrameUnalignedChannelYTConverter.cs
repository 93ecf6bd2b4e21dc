/*
 * Timestamps a fixed-rate channel whose sample count need not fill a frame; times are built as in
 * the frame-aligned converter, except that on odd single-frame indexes the samples are pushed to
 * end at the frame's end.
 */
using SolmeLix.DataConverters.Utility;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class FrameUnalignedChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0;

        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly InitialOffsetCalculator _initialOffsetCalculator = new InitialOffsetCalculator();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        private readonly double _samplingPeriod;
        private readonly double _initialOffset;

        public FrameUnalignedChannelYTConverter(double samplingPeriod, double t0Offset, int numberOfSkippedFrames)
        {
            _samplingPeriod = samplingPeriod;
            _initialOffset = _initialOffsetCalculator.GetInitialOffset(samplingPeriod, t0Offset, numberOfSkippedFrames);
        }

        /// <summary>
        /// Dropped packets keep their sample count, filled with zeros.
        /// </summary>
        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples)
        {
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
            double frameStartTime = _initialOffset
                + offset
                + _frameTimeCalculator
                    .GetFrameStartTime(concatenatedFrameIndex, frameConcatenationLength, startTriggerTimeSeconds);

            // special case to fix rounding issues with alternating contact index
            if (frameConcatenationLength == 1 && concatenatedFrameIndex % 2 == 1)
            {
                // Example: 10 samples at 0.001 s span 0.010 s of a 0.0135 s frame, so on frame 1
                // the start moves from 0.0135 to 0.017 and the last sample sits at 0.026, one
                // period before frame 2 begins. Even frames and any concatenation length above 1
                // keep the plain start.
                double lengthOfSamples = samples.Count() * _samplingPeriod;
                double dataLeftInFrame = _frameTimeCalculator.GetFrameTimeLength(frameConcatenationLength) - lengthOfSamples;
                frameStartTime += dataLeftInFrame;
            }

            int index = 0;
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
