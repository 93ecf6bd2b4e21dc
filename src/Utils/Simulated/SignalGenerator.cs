using System;
using System.Collections.Generic;

namespace SolmeLix.Utils.Simulated
{
    /// <summary>
    /// Produces the samples of a simulated channel. The value is Amplitude times the wave, negated
    /// when Invert is set, plus Offset. Phase is in radians.
    /// </summary>
    internal class SignalGenerator
    {
        readonly Random mRandom = new Random();
        List<object> mConstants = new List<object>();

        public SignalType SignalType { get; set; }
        public float Frequency { get; set; }
        public float Phase { get; set; }
        public float Amplitude { get; set; } = 1;
        public float Offset { get; set; }
        public bool Invert { get; set; }

        /// <summary>
        /// The samples a UserDefined signal repeats; never null.
        /// </summary>
        public List<object> Constants
        {
            get { return mConstants; }
            set { mConstants = value ?? new List<object>(); }
        }

        /// <summary>
        /// Sample sampleIndex of frame frameIndex lies at
        /// (frameIndex + sampleIndex / samplesPerFrame) * frameIntervalSeconds, so 27 samples in a
        /// 13.5 ms frame give 2000 Hz.
        /// </summary>
        public double GetValue(int frameIndex, double frameIntervalSeconds, int samplesPerFrame, int sampleIndex)
        {
            double time = (frameIndex + (double)sampleIndex / samplesPerFrame) * frameIntervalSeconds;
            double cycles = Frequency * time + Phase / (2 * Math.PI);
            double fraction = cycles - Math.Floor(cycles);
            double wave;
            switch (SignalType)
            {
                case SignalType.Sine:
                    wave = Math.Sin(2 * Math.PI * cycles);
                    break;
                case SignalType.Square:
                    wave = fraction < 0.5 ? 1 : -1;
                    break;
                case SignalType.Triangle:
                    wave = 2 / Math.PI * Math.Asin(Math.Sin(2 * Math.PI * cycles));
                    break;
                case SignalType.Sawtooth:
                    wave = 2 * fraction - 1;
                    break;
                case SignalType.Pulse:
                    // 1 for the first quarter of each period, 0 for the rest.
                    wave = fraction < 0.25 ? 1 : 0;
                    break;
                case SignalType.WhiteNoise:
                    wave = 2 * mRandom.NextDouble() - 1;
                    break;
                case SignalType.GaussNoise:
                    double p;
                    do { p = mRandom.NextDouble(); } while (p == 0);
                    wave = StatisticFunction.NORMINV(p, 0, 1);
                    break;
                case SignalType.DigitalNoise:
                    wave = mRandom.Next(2) == 0 ? -1 : 1;
                    break;
                case SignalType.Constant:
                    wave = 1;
                    break;
                case SignalType.UserDefined:
                    wave = mConstants.Count == 0 ? 0 : Convert.ToDouble(mConstants[(int)(((long)frameIndex * samplesPerFrame + sampleIndex) % mConstants.Count)]);
                    break;
                default:
                    // SHPF channels replay their recorded frames and never ask the generator.
                    wave = 0;
                    break;
            }
            return (Invert ? -Amplitude : Amplitude) * wave + Offset;
        }
    }
}
