/*
 * Wraps a Butterworth IIR filter as a windowed transform. The constructors check that the pass
 * type matches the number of cut-off frequencies given. ConfigureTransform runs only on its first
 * call. For each input index it computes coefficients from that channel's sample rate, registers a
 * window setting and a MovingButterworth under the same index, and creates one output channel that
 * keeps the input's timing, unit and rate. Coefficients can only be built once the input channels
 * are known, because the cut-offs are normalised against each channel's own sample rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Exceptions;
using SolmeLix.Pipelines;
using SolmeLix.Channels.Transform;
using SolmeLix.Utils;
using MathNet.Filtering.Butterworth;
using Signals;
using Signals.Filters;
using Signals.Utilities;

namespace SolmeLix.Transforms
{
    public class ButterworthFilter : Windowed
    {
        /// <summary>
        /// Selects which coefficient routine FindCoefficients calls.
        /// </summary>
        private readonly PassType Ftype;
        /// <summary>
        /// Set from an int by a byte cast; in the default unchecked context only the low 8 bits
        /// survive, so 260 becomes 4.
        /// </summary>
        private readonly byte Order;

        // 1st and second cut off frequency
        private readonly double Fc1;
        /// <summary>
        /// Stays 0.0 for lowpass and highpass filters, whose coefficient calls read only Fc1.
        /// </summary>
        private readonly double Fc2;

        /// <summary>
        /// Create a Butterworth Filter
        /// </summary>
        /// <param name="order">Filter order</param>
        /// <param name="cutoffFreq">Cut-off frequency in Hz</param>
        /// <param name="passType">Filter pass type</param>
        public ButterworthFilter(int order, double cutoffFreq, PassType passType = PassType.Lowpass)
        {
            // Band filters need both edges, so this single-cut-off constructor rejects them.
            if (passType == PassType.Bandpass || passType == PassType.Bandstop)
            {
                throw new TransformChainException($"Error, must specify lower and upper cut off frequency for {passType}.");
            }

            // Also used as the suffix of every output channel name built in ConfigureTransform.
            Name = $"Windowed_Butterworth_{passType}";
            Order = (byte) order;
            Fc1 = cutoffFreq;
            Fc2 = 0.0;
            Ftype = passType;
        }

        /// <summary>
        ///  Create a Butterworth Filter with a lower and an upper cut-off frequency
        /// </summary>
        /// <param name="order">Filter order</param>
        /// <param name="cutoffFreqLower">Lower cut-off frequency in Hz</param>
        /// <param name="cutOffFreqUpper">Upper cut-off frequency in Hz</param>
        /// <param name="passType">Filter pass type</param>
        public ButterworthFilter(int order, double cutoffFreqLower, double cutOffFreqUpper, PassType passType = PassType.Bandpass)
        {
            // Lowpass and highpass take one edge only, so this two-edge constructor rejects them.
            if (passType == PassType.Lowpass || passType == PassType.Highpass)
            {
                throw new TransformChainException($"Error, cannot set two cut off frequencies for {passType}.");
            }

            Name = $"Windowed_Butterworth_{passType}";
            Fc1 = cutoffFreqLower;
            Fc2 = cutOffFreqUpper;
            Order = (byte) order;
            Ftype = passType;
        }

        /// <summary>
        /// Normalises each cut-off to the Nyquist frequency before requesting coefficients; for
        /// example, 50 Hz at a 1000 Hz sample rate gives 50 / 500 = 0.1. If Ftype matches none of
        /// the cases, the default tuple with null arrays is returned.
        /// </summary>
        private (double[], double[]) FindCoefficients(double sampleRate)
        {
            (double[] a, double[] b) coeffs = default;
            switch (Ftype)
            {
                case PassType.Lowpass:
                        coeffs = MathNet.Filtering.Butterworth.IirCoefficients.LowPass(Order, Fc1 / (sampleRate / 2.0));
                    break;
                case PassType.Highpass:
                        coeffs = MathNet.Filtering.Butterworth.IirCoefficients.HighPass(Order, Fc1 / (sampleRate / 2.0));
                    break;
                case PassType.Bandpass:
                        coeffs = MathNet.Filtering.Butterworth.IirCoefficients.BandPass(Order, Fc1 / (sampleRate / 2.0), Fc2 / (sampleRate / 2.0));
                    break;
                case PassType.Bandstop:
                        coeffs = MathNet.Filtering.Butterworth.IirCoefficients.BandStop(Order, Fc1 / (sampleRate / 2.0), Fc2 / (sampleRate / 2.0));
                    break;
            }

            return coeffs;
        }

        /// <summary>
        /// The Initialized guard makes repeated calls a no-op, so windows, channels and parent
        /// links are not added twice.
        /// </summary>
        public override void ConfigureTransform(List<Channel> inputs, List<Guid> outputIDs)
        {
            if (!Initialized)
            {
                for (var i = 0; i < inputs.Count; ++i)
                {
                    // Computed per input, because inputs with different sample rates need
                    // different normalised cut-offs.
                    var coeff = FindCoefficients(inputs[i].SampleRate);

                    // The window length is the length of the first coefficient array, with a step
                    // of 1; it is keyed by the input index i.
                    WindowSettings.Add(i, new WindowSettings(coeff.Item1.Length, 1));

                    // The moving filter is stored under the same index i as its window setting,
                    // pairing it with input i.
                    MovingWindows.Add(i,
                        new MovingButterworth(WindowSettings.Last().Value, coeff,
                            "Butterworth"));

                    AddIChan(inputs[i]);

                    // The output copies the input's frame interval, unit and sample rate, and
                    // marks its timing as variable.
                    ChannelTransform ochan = new ChannelTransform(inputs[i].FrameInterval, -1, inputs[i].Unit,
                        ChannelTiming.Variable, inputs[i].SampleRate);
                    ochan.Name = $"{inputs[i].Name}_{Name}";
                    ochan.InternalName = $"{inputs[i].Name}_{Name}";
                    AddOChan(ochan);

                    // Links each filtered output back to the single input it was derived from.
                    ChannelParentMap.Add(ochan.Id, new[] { inputs[i].Id });
                }

                // The filter maps one output to each input, so both counts equal the number of
                // inputs.
                SetInputChannelCounts(inputs.Count);
                SetOutputChannelCounts(inputs.Count);
                Initialized = true;
            }
        }
    }
}
