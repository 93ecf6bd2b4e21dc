/*
 * Finds how far after the first kept frame a channel starting t0Offset seconds in has its first
 * sample, once the skipped 0.0135 s frames are removed.
 */
using System;

namespace SolmeLix.DataConverters.Utility
{
    public class InitialOffsetCalculator
    {
        private const double FRAME_INTERVAL = 0.0135;

        public double GetInitialOffset(double samplingPeriod, double t0Offset, int numberOfSkippedFrames)
        {
            if (t0Offset <= 0)
            {
                return 0;
            }

            var dataStreamTime = numberOfSkippedFrames * FRAME_INTERVAL;
            if (dataStreamTime < t0Offset)
            {
                return t0Offset - dataStreamTime;
            }

            // Example: t0 0.02 s, period 0.01 s and 3 skipped frames (0.0405 s) give floor(2.05)+1
            // = 3 early samples and an offset of 0.0095 s.
            var samplesThatOccurBeforeDataStream = (int)Math.Floor((dataStreamTime - t0Offset) / samplingPeriod) + 1;
            return t0Offset + (samplingPeriod * samplesThatOccurBeforeDataStream) - dataStreamTime;
        }
    }
}
