// Replacement for the outside package Signals (not served by any registry here), written from the
// project's callers in src/Transforms: RMS and a one-sided amplitude spectrum (MathNet.Numerics FFT).
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Statistics;

namespace Signals.Features
{
    public static class TimeDomain
    {
        public static double RMS(double[] signal) => ArrayStatistics.RootMeanSquare(signal);
    }

    public static class FrequencyDomain
    {
        /// <summary>
        /// Amplitudes and frequencies (Hz) of bins 0..N/2 for a signal sampled every samplingInterval
        /// seconds; a sine of amplitude A gives A at its bin.
        /// </summary>
        public static (double[] magnitudes, double[] frequencies) FFT(double[] signal, double samplingInterval)
        {
            int n = signal.Length;
            var spectrum = signal.Select(x => new Complex(x, 0)).ToArray();
            Fourier.Forward(spectrum, FourierOptions.NoScaling);

            int bins = n / 2 + 1;
            var magnitudes = new double[bins];
            var frequencies = new double[bins];
            for (int k = 0; k < bins; k++)
            {
                bool single = k == 0 || 2 * k == n;
                magnitudes[k] = spectrum[k].Magnitude / n * (single ? 1 : 2);
                frequencies[k] = k / (n * samplingInterval);
            }
            return (magnitudes, frequencies);
        }
    }
}
