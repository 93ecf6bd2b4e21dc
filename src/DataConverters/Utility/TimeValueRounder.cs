using System;

namespace SolmeLix.DataConverters.Utility
{
    /// <summary>
    /// Rounds time values to avoid representation errors without affecting graphing.
    /// </summary>
    class TimeValueRounder
    {
        /// <summary>
        /// Nine decimals are nanosecond resolution, well below any sample spacing.
        /// </summary>
        private const int DECIMAL_PRECISION = 9;

        public double Round(double seconds)
        {
            return Math.Round(seconds, DECIMAL_PRECISION);
        }
    }
}
