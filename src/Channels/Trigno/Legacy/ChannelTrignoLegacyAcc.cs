/*
 * Accelerometer channel for older sensors that converts a 16-bit raw value to g. It recentres the
 * value at 32768, scales by 3.3 / 65535 and divides by a gain chosen from a type code and a range
 * index.
 */
using SolmeLix.Interface;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno.Legacy
{
    public class ChannelTrignoLegacyAcc : ChannelTrigno
    {
        private int NumMuxSignals;
        private int OpWindowSize;
        private int OpUpdateRate;
        private float InternalGain;
        private int ConversionFactor;
        private float InternalOffset;
        private float ExternalOFfset;
        internal readonly float[] SixGAccGain =
        {
            0.8f,
               0.8f,
                   0.206f,
                     0.206f
        };
        internal readonly float[] NineGAccGain =
        {
            0.8f,
                0.308f,
                    0.206f,
                        0.0836f
        };
        internal ChannelTrignoLegacyAcc(int samplesPerFrame, int sampleSize, int range, int type) : base(samplesPerFrame, sampleSize, Units.G)
        {
            // Types 0, 1, 2, 5 and 9 use SixGAccGain and type 3 uses NineGAccGain, indexed by
            // range 0 to 3. For example, range 0 (0.8) with raw 65535 gives 1.649975 / 0.8 ≈ 2.06
            // g.
            switch (type)
            {
                case 0:
                case 1:
                case 2:
                case 5:
                case 9:
                    InternalGain = SixGAccGain[range];
                    break;
                case 3:
                    InternalGain = NineGAccGain[range];
                    break;
                default:

                    break;
            }
        }

        public override double GetScaledSample(double sample)
        {
            double newFrame = ((short)(sample - 32768) * 3.3 / 65535.0);
            double adjustedFrame = newFrame / InternalGain;
            return adjustedFrame; 
        }
    }
}
