/*
 * EMG channel in volts that recentres 16-bit raw values at 32768, scales them by 3.3 / 65535 and
 * divides by a range-dependent sensitivity. Each range index 0 to 3 also sets MinValue and
 * MaxValue.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Wifi
{
    class ChannelWifiEMG : ChannelWifi
    {
        private float InternalGain;
        private readonly float[] _MinRange = new float[] {
            -0.012f,
            -0.012f,
            -0.0055f,
            -0.0055f
        };
        private readonly float[] _MaxRange = new float[] {
            0.012f,
            0.012f,
            0.0055f,
            0.0055f,
        };
        private readonly float[] _SensitivityScaleFactor = new float[]{150f, 150f, 300f, 300f};
        internal ChannelWifiEMG(int samplesPerFrame, int sampleSize, float frameInterval, int range) : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.EMG, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
        }

        /// <summary>
        /// Type 30 uses a gain of 1, and every other type takes the sensitivity for the range. This
        /// constructor also copies the gain into the public Gain field, which the other constructor
        /// does not assign.
        /// </summary>
        internal ChannelWifiEMG(int samplesPerFrame, int sampleSize, float frameInterval, int range, int type) : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.EMG, Units.VOLTS)
        {
            if(type == 30)
            {
                InternalGain = 1;
                Gain = 1;
            }
            else
            {
                InternalGain = _SensitivityScaleFactor[range];
                Gain = _SensitivityScaleFactor[range];
            }
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
        }
        public override double GetScaledSample(double sample)
        {
            // For example, range 2 (300) with raw 65535 gives 1.649975 / 300 ≈ 0.0055, the
            // MaxValue for that range.
            double newFrame = (short)(sample - 32768);
            double newFrame2 = newFrame * 3.3 / 65535.0;
            double adjustedFrame = newFrame2 / InternalGain;
            return adjustedFrame;
        }
    }
}
