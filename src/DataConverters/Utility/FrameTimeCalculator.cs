namespace SolmeLix.DataConverters.Utility
{
    /// <summary>
    /// Calculates the start time of a frame based on the number concatenated frames that have passed.
    /// Values in seconds.
    /// </summary>
    class FrameTimeCalculator
    {
        /// <summary>
        /// One frame lasts 13.5 ms. For example, index 4 with length 2 and start 0.001 gives 4 *
        /// 0.027 - 0.001 = 0.107 s.
        /// </summary>
        public const double FRAME_INTERVAL = 0.0135;

        public double GetFrameStartTime(int concatenatedFrameIndex,
                                        int frameConcatenationLength,
                                        double startTriggerTimeSeconds)
        {
            return (concatenatedFrameIndex * GetFrameTimeLength(frameConcatenationLength)) - startTriggerTimeSeconds;
        }

        public double GetFrameTimeLength(int frameConcatenationLength)
        {
            return frameConcatenationLength * FRAME_INTERVAL;
        }
    }
}
