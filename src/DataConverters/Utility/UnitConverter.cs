/*
 * Converts between seconds and microseconds by a factor of 1,000,000.
 */
namespace SolmeLix.DataConverters.Utility
{
    class UnitConverter
    {
        public double ToSeconds(ushort microseconds)
        {
            return microseconds / 1_000_000d;
        }

        public double ToMicroseconds(double seconds)
        {
            return seconds * 1_000_000d;
        }
    }
}
