// Replacement for the outside package Signals (not served by any registry here), written from the
// project's callers in src/Transforms: pass and window types, window settings and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Signals.Filters;

namespace Signals.Utilities
{
    public enum PassType
    {
        Lowpass,
        Highpass,
        Bandpass,
        Bandstop,
        LowPass = Lowpass,
        HighPass = Highpass
    }

    public enum WindowType
    {
        Rectangular,
        Hamming
    }

    /// <summary>
    /// A moving window of NumberOfSamples samples that advances SampleIncrement samples per pass.
    /// CreateWindow stays true until the caller has gathered one full window.
    /// </summary>
    public class WindowSettings
    {
        public int NumberOfSamples { get; }
        public int SampleIncrement { get; }
        public bool CreateWindow { get; set; } = true;
        public bool UseWeights { get; private set; }
        public double[] Weights { get; private set; }

        public WindowSettings(int numberOfSamples, int sampleIncrement)
        {
            NumberOfSamples = numberOfSamples;
            SampleIncrement = sampleIncrement;
        }

        /// <summary>Overlap is the fraction of a window shared by two passes; 0 gives back-to-back windows.</summary>
        public WindowSettings(int numberOfSamples, double overlap)
            : this(numberOfSamples, Math.Max(1, (int)Math.Round(numberOfSamples * (1.0 - overlap))))
        {
        }

        public WindowSettings(double seconds, int sampleIncrement, double sampleRate)
            : this((int)Math.Round(seconds * sampleRate), sampleIncrement)
        {
        }

        public WindowSettings(double seconds, double overlap, double sampleRate)
            : this((int)Math.Round(seconds * sampleRate), overlap)
        {
        }

        public WindowSettings(int numberOfSamples, int sampleIncrement, double[] weights)
            : this(numberOfSamples, sampleIncrement)
        {
            FillWeights(weights);
        }

        public void FillWeights(double[] weights)
        {
            Weights = weights;
            UseWeights = true;
        }
    }

    public static class Utilities
    {
        public static Dictionary<int, WindowSettings> GetAllWindowSettings(Dictionary<int, MovingWindow> movingWindows)
        {
            return movingWindows.ToDictionary(mw => mw.Key, mw => mw.Value.WindowSettings);
        }

        /// <summary>Scales the values so they sum to 1 (unity gain at DC for filter taps).</summary>
        public static double[] Normalize(this double[] values)
        {
            double sum = values.Sum();
            return values.Select(v => v / sum).ToArray();
        }
    }
}
