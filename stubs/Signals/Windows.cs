// Replacement for the outside package Signals (not served by any registry here), written from the
// project's callers in src/Transforms: window weights and sinc taps, computed with MathNet.Numerics.
using System.Linq;
using MathNet.Numerics;
using Signals.Utilities;

namespace Signals.Windows
{
    public static class WindowGenerators
    {
        public static double[] GetWindow(WindowType type, int length)
        {
            switch (type)
            {
                case WindowType.Hamming:
                    return Window.Hamming(length);
                default:
                    return Window.Dirichlet(length);
            }
        }

        /// <summary>Ideal low-pass taps h[n] = 2fc·sinc(2fc·(n − M)), M = (N − 1)/2, fc in cycles per sample.</summary>
        public static double[] SincCoefficients(int length, double normalizedFreq)
        {
            double middle = (length - 1) / 2.0;
            return Enumerable.Range(0, length)
                             .Select(n => 2 * normalizedFreq * Trig.Sinc(2 * normalizedFreq * (n - middle)))
                             .ToArray();
        }
    }
}
