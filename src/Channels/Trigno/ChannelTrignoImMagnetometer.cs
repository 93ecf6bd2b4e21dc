/*
 * Magnetometer channel that scales signed 16-bit counts to microtesla by 9800 / 65535.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoImMagnetometer : ChannelTrigno
    {
        private bool SelfTest;
        private bool Unsigned;

        internal ChannelTrignoImMagnetometer(int samplesPerFrame, int sampleSize, bool unsigned=false) : base(samplesPerFrame, sampleSize, Units.MICROTESLA)
        {
            Unsigned = unsigned;
        }

        public override double GetScaledSample(double sample)
        {
            if (Unsigned)
            {
                sample = sample - 32768;
            }
            // The short times 9800 is computed in int before the double division. 32767 × 9800
            // fits in int and gives about 4899.9.
            return SelfTest ? (short)(sample) : (short)(sample) * 9800 / 65535.0;
        }
    }
}
