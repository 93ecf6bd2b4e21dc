// Replacement for the outside package MathNet.Filtering (not served by any registry here), written
// from the project's callers (ButterworthFilter): Butterworth designs by order and cut-offs normalised
// to the Nyquist frequency, handed on to NWaves, which normalises to the sample rate (hence / 2).
using NWaves.Filters.Base;
using NWaves.Filters.Butterworth;

namespace MathNet.Filtering.Butterworth
{
    public static class IirCoefficients
    {
        public static (double[] numerator, double[] denominator) LowPass(byte order, double wn)
            => Split(new LowPassFilter(wn / 2, order).Tf);

        public static (double[] numerator, double[] denominator) HighPass(byte order, double wn)
            => Split(new HighPassFilter(wn / 2, order).Tf);

        public static (double[] numerator, double[] denominator) BandPass(byte order, double wn1, double wn2)
            => Split(new BandPassFilter(wn1 / 2, wn2 / 2, order).Tf);

        public static (double[] numerator, double[] denominator) BandStop(byte order, double wn1, double wn2)
            => Split(new BandStopFilter(wn1 / 2, wn2 / 2, order).Tf);

        private static (double[], double[]) Split(TransferFunction tf) => (tf.Numerator, tf.Denominator);
    }
}
