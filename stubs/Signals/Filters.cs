// Replacement for the outside package Signals (not served by any registry here), written from the
// project's callers in src/Transforms: moving windows that slide over a signal and give one value
// (or, for MovingRaw, one window) per pass.
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;
using Signals.Utilities;

namespace Signals.Filters
{
    public abstract class MovingWindow
    {
        public WindowSettings WindowSettings { get; }

        protected MovingWindow(WindowSettings windowSettings, string name)
        {
            WindowSettings = windowSettings;
        }

        /// <summary>
        /// Slides the window from index 0 in steps of SampleIncrement while a whole window fits.
        /// numberOfPasses is the number of windows, startId the index where the next window would
        /// start. The result holds the outputs followed by the frame the caller keeps as the last one.
        /// </summary>
        public List<double[]> Filter(double[] signal, ref int startId, ref int numberOfPasses, ref bool noPassesOccured,
                                     bool realTime, bool noDelay, bool isDownSampled)
        {
            int length = WindowSettings.NumberOfSamples;
            int increment = WindowSettings.SampleIncrement;
            var windows = new List<double[]>();
            for (int start = 0; start + length <= signal.Length; start += increment)
            {
                var window = new double[length];
                Array.Copy(signal, start, window, 0, length);
                if (WindowSettings.UseWeights)
                {
                    for (int k = 0; k < length; k++)
                    {
                        window[k] *= WindowSettings.Weights[k];
                    }
                }
                windows.Add(window);
            }

            numberOfPasses = windows.Count;
            startId = numberOfPasses * increment;
            noPassesOccured = numberOfPasses == 0;
            return Output(windows, increment, isDownSampled);
        }

        protected virtual List<double[]> Output(List<double[]> windows, int increment, bool isDownSampled)
        {
            double[] values = windows.Select(Feature).ToArray();
            double[] last = isDownSampled ? values : values.SelectMany(v => Enumerable.Repeat(v, increment)).ToArray();
            return new List<double[]> { values, last };
        }

        protected abstract double Feature(double[] window);
    }

    /// <summary>Each window itself, one output per pass.</summary>
    public class MovingRaw : MovingWindow
    {
        public MovingRaw(WindowSettings windowSettings, string name = "Raw") : base(windowSettings, name) { }

        protected override List<double[]> Output(List<double[]> windows, int increment, bool isDownSampled)
        {
            var result = new List<double[]>(windows);
            result.Add(windows.Count > 0 ? windows.Last() : new double[0]);
            return result;
        }

        protected override double Feature(double[] window) => throw new NotSupportedException();
    }

    public class MovingRMS : MovingWindow
    {
        public MovingRMS(WindowSettings windowSettings, string name = "RMS") : base(windowSettings, name) { }

        protected override double Feature(double[] window) => ArrayStatistics.RootMeanSquare(window);
    }

    /// <summary>Mean absolute value.</summary>
    public class MovingMAV : MovingWindow
    {
        public MovingMAV(WindowSettings windowSettings, string name = "MAV") : base(windowSettings, name) { }

        protected override double Feature(double[] window) => window.Average(Math.Abs);
    }

    public class MovingAverage : MovingWindow
    {
        public MovingAverage(WindowSettings windowSettings, string name = "Average") : base(windowSettings, name) { }

        protected override double Feature(double[] window) => ArrayStatistics.Mean(window);
    }

    /// <summary>Integrated absolute value (sum of |x| over the window).</summary>
    public class MovingIntegral : MovingWindow
    {
        public MovingIntegral(WindowSettings windowSettings, string name = "Integral") : base(windowSettings, name) { }

        protected override double Feature(double[] window) => window.Sum(Math.Abs);
    }

    /// <summary>The newest sample of the window minus the window's mean.</summary>
    public class MovingRemoveMean : MovingWindow
    {
        public MovingRemoveMean(WindowSettings windowSettings, string name = "Detrend") : base(windowSettings, name) { }

        protected override double Feature(double[] window) => window[window.Length - 1] - ArrayStatistics.Mean(window);
    }

    /// <summary>Sum of the (weighted) window; with FIR taps as weights this is the FIR output.</summary>
    public class MovingSum : MovingWindow
    {
        public MovingSum(WindowSettings windowSettings, string name = "SUM") : base(windowSettings, name) { }

        protected override double Feature(double[] window) => window.Sum();
    }

    /// <summary>
    /// One IIR step per pass on the newest sample of the window (window length = number of
    /// coefficients); the past outputs are kept across passes and calls.
    /// </summary>
    public class MovingButterworth : MovingWindow
    {
        private readonly double[] _numerator;
        private readonly double[] _denominator;
        private readonly double[] _pastOutputs;

        public MovingButterworth(WindowSettings windowSettings, (double[] numerator, double[] denominator) coefficients, string name = "Butterworth")
            : base(windowSettings, name)
        {
            _numerator = coefficients.numerator;
            _denominator = coefficients.denominator;
            _pastOutputs = new double[_denominator.Length - 1];
        }

        protected override double Feature(double[] window)
        {
            int newest = window.Length - 1;
            double y = 0;
            for (int k = 0; k < _numerator.Length; k++)
            {
                y += _numerator[k] * window[newest - k];
            }
            for (int k = 1; k < _denominator.Length; k++)
            {
                y -= _denominator[k] * _pastOutputs[k - 1];
            }
            y /= _denominator[0];

            if (_pastOutputs.Length > 0)
            {
                Array.Copy(_pastOutputs, 0, _pastOutputs, 1, _pastOutputs.Length - 1);
                _pastOutputs[0] = y;
            }
            return y;
        }
    }
}
