/*
 * Applies a windowed-sinc FIR filter to each input. For every channel, ConfigureTransform asks
 * CreateFilterWindow for coefficients at that channel's sample rate. That method also sets the
 * shared field N, which must be read right afterwards for the WindowSettings length. A MovingSum
 * over those coefficients then forms the output, paired with its input by AddInputOutputPair.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using System.Collections.Generic;
using System.Linq;
using Signals;
using Signals.Filters;
using System;
using Signals.Windows;
using Signals.Utilities;
using static Signals.Utilities.PassType;

namespace SolmeLix.Transforms
{
    public class WindowedSincFilter : Windowed
    {
        double Fc, Bandwidth;
        int N;
        PassType pType;
        WindowType wType;

        public WindowedSincFilter(double CutOffFreq, double TransitionBW, PassType passType, WindowType windowType = WindowType.Hamming)
        {
            Name = string.Format("Windowed_{0}_Filter", windowType);
            Fc = CutOffFreq;
            Bandwidth = TransitionBW;
            pType = passType;
            wType = windowType;
        }

        private double[] CreateFilterWindow(double SampleFreq)
        {
            // Length scales with sample rate over transition width and is forced odd: Bandwidth 40
            // at 1000 Hz gives 4/40*1000 = 100, bumped to 101 so a centre tap exists.
            N = (int)Math.Round((4.0 / Bandwidth) * SampleFreq);
            N = (N % 2 == 0) ? N + 1 : N;
            var normalizedFreq = Fc / SampleFreq;
            var window = WindowGenerators.GetWindow(wType, N);
            var sincCoeffs = WindowGenerators.SincCoefficients(N, normalizedFreq);
            double[] windowSincCoeffs = new double[N];

            for (int i = 0; i < N; i++)
            {
                windowSincCoeffs[i] = window[i] * sincCoeffs[i];
            }

            double[] filterCoefficients = new double[N];

            switch (pType)
            {
                case LowPass:
                    filterCoefficients = windowSincCoeffs.Normalize();
                    break;

                // High-pass comes from spectral inversion: the normalized low-pass taps are
                // negated and 1 is added at the centre index, which is 50 when N is 101.
                case HighPass:
                    filterCoefficients = windowSincCoeffs.Normalize();
                    filterCoefficients = filterCoefficients.Select(pt => pt * -1).ToArray();
                    filterCoefficients[(N - 1) / 2] += 1;
                    break;
            }
            return filterCoefficients;
        }

        public override void ConfigureTransform(List<Channel> inputs, List<Guid> outputIDs)
        {
            bool useSetOutputIds = inputs.Count == outputIDs.Count;

            if (!Initialized)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    var filterCoefficients = CreateFilterWindow(inputs[i].SampleRate);

                    // N is overwritten for each channel, so this channel's settings must be built
                    // before the next CreateFilterWindow call.
                    WindowSettings.Add(i, new WindowSettings(N, 1, filterCoefficients));
                    MovingWindows.Add(i, new MovingSum(WindowSettings.Last().Value, "SUM"));

                    AddInputOutputPair(inputs[i], useSetOutputIds ? outputIDs[i] : Guid.NewGuid());
                }

                SetInputChannelCounts(inputs.Count);
                SetOutputChannelCounts(inputs.Count);
                Initialized = true;
            }
        }
    }
}
