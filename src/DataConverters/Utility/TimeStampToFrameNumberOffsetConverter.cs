/*
 * Converts between seconds and a (frame number, microsecond offset) pair using 0.0135 s frames, so
 * a valid offset runs from 0 to 13499.
 */
using System;

namespace SolmeLix.DataConverters.Utility
{
    public class TimeStampToFrameNumberOffsetConverter
    {
        public const int TIME_STAMP_DECIMAL_PRECISION = 6;

        private const int FRAME_NUMBER_DECIMAL_ROUNDING = 6;
        private const double FRAME_INTERVAL = 0.0135;

        private static readonly UnitConverter _unitConverter = new UnitConverter();

        public (uint frameNumber, ushort offset) ConvertToFrameNumberOffset(double timeStamp)
        {
            if (timeStamp < 0)
            {
                throw new ArgumentException($"{nameof(timeStamp)} cannot be negative");
            }

            // Rounding to 6 decimals before the cast stops a quotient like 2.9999999 from
            // truncating to frame 2. Example: 0.02 s gives 1.481481, frame 1 and offset 6500 µs.
            uint frameNumber = (uint)Math.Round(timeStamp / FRAME_INTERVAL, FRAME_NUMBER_DECIMAL_ROUNDING);
            double frameOffsetSeconds = timeStamp - frameNumber * FRAME_INTERVAL;
            int offset = (int)Math.Round(_unitConverter.ToMicroseconds(frameOffsetSeconds));

            // A quotient rounded up past the stamp leaves a negative remainder, which lands here
            // once it rounds to at least one microsecond below zero.
            if (offset < 0)
            {
                throw GetConversionException("Frame offset cannot be negative.", timeStamp, frameNumber, offset);
            }

            // A remainder rounding to 13500 µs or more would reach into the next frame.
            if (offset > 13499)
            {
                throw GetConversionException("Frame offset cannot exceed 13499.", timeStamp, frameNumber, offset);
            }

            return (frameNumber, (ushort)offset);
        }

        private static Exception GetConversionException(string failedCondition, double timeStamp, uint frameNumber, int offset)
        {
            return new System.InvalidOperationException(
                $"{failedCondition}\r\n" +
                $"Failed to convert time '{timeStamp}' to frame number offset format. " +
                $"Calculated frame number as '{frameNumber}' and frame offset as '{offset}'.");
        }

        /// <summary>
        /// Inverse: the frame number times 0.0135 s plus the offset read as microseconds.
        /// </summary>
        public double ConvertToTimeStamp((uint frameNumber, ushort offset) frameNumberOffset)
        {
            double frameTimeStamp = frameNumberOffset.frameNumber * FRAME_INTERVAL;
            double frameOffset = _unitConverter.ToSeconds(frameNumberOffset.offset);
            return frameTimeStamp + frameOffset;
        }
    }
}
