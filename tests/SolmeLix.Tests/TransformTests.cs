/*
 * Checks transforms numerically by pushing known inputs through StaticTransform. A transform can
 * run in a single pass: RunStaticTransforms takes transforms, a sample rate and data, and returns
 * one list per output. It can also run as a configured chain, where a TransformSet is configured
 * once and ProcessStaticTransforms is called repeatedly with data keyed by input channel id.
 * Buffered samples then carry over from one call to the next, and the FFT and windowed-raw tests
 * depend on this. Expected values are worked out from tones, ramps and small frames. The last test
 * runs an RMS chain on a live simulated pipeline and removes its pipeline itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Signals.Utilities;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Configurations.Component;
using SolmeLix.Configurations.DataSource;
using SolmeLix.EvrelixDevices;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Functions;
using SolmeLix.Utils.Simulated;
using Xunit;

namespace SolmeLix.Tests
{
    public class TransformTests
    {
        /// <summary>
        /// Sample n is amplitude · sin(2π·f·n / fs). For example, 50 Hz at 1000 Hz gives 20 samples
        /// per cycle.
        /// </summary>
        private static List<double> Sine(double frequency, double sampleRate, int count, double amplitude = 1.0) =>
            Enumerable.Range(0, count).Select(n => amplitude * Math.Sin(2 * Math.PI * frequency * n / sampleRate)).ToList();

        /// <summary>
        /// Single makes this helper fit only transforms with exactly one output list.
        /// </summary>
        private static List<double> Run(Transform transform, double sampleRate, List<double> data) =>
            StaticTransform.RunStaticTransforms(new List<Transform> { transform }, sampleRate, data).Single();

        /// <summary>Amplitude of a settled sine output, from the RMS of its last 500 samples (whole cycles here).</summary>
        private static double Amplitude(List<double> output) =>
            Math.Sqrt(2 * output.Skip(output.Count - 500).Average(v => v * v));

        /// <summary>
        /// The first argument is samplesPerFrame / sampleRate. For example, 8 samples at 100 Hz
        /// give 0.08 s.
        /// </summary>
        private static ChannelTransform Input(double sampleRate, int samplesPerFrame = -1) =>
            new ChannelTransform(samplesPerFrame / sampleRate, samplesPerFrame, Units.VOLTS, ChannelTiming.Fixed, sampleRate);

        [Fact]
        public void MovingWindowFeaturesFollowTheirDefinitions()
        {
            // 0.25 s windows at 100 Hz = 25 samples, one value per sample step.
            var constant = Enumerable.Repeat(-3.0, 200).ToList();
            var rms = Run(new WindowedRMS(), 100, constant);
            // 200 samples in 25-sample windows, moving one sample at a time, give 200 − 25 + 1 =
            // 176 values.
            Assert.Equal(200 - 25 + 1, rms.Count);
            // The RMS of a constant −3 is its magnitude, 3.
            Assert.All(rms, v => Assert.Equal(3.0, v, 9));
            Assert.All(Run(new WindowedMAV(), 100, constant), v => Assert.Equal(3.0, v, 9));
            Assert.All(Run(new WindowedAverage(), 100, constant), v => Assert.Equal(-3.0, v, 9));
            // The integral here is the plain sum of magnitudes over the window, 25 × 3 = 75, with
            // no scaling by the sample period.
            Assert.All(Run(new WindowedIntegral(), 100, constant), v => Assert.Equal(25 * 3.0, v, 9));
            // Remove-mean: 0.1 s = 10 samples of a ramp; the newest sample lies 4.5 above the mean.
            var ramp = Enumerable.Range(0, 50).Select(n => (double)n).ToList();
            // In a 10-sample window of a ramp ending at n, the mean is n − 4.5, so every output is
            // 4.5.
            Assert.All(Run(new WindowedRemoveMean(), 100, ramp), v => Assert.Equal(4.5, v, 9));
        }

        [Fact]
        public void ButterworthDesignsGiveTheButterworthResponse()
        {
            const double fs = 1000;
            var lowPass = new ButterworthFilter(4, 50);
            // After 2000 samples, a DC input passes the fourth-order 50 Hz low-pass with a gain of
            // 1.
            Assert.Equal(1.0, Run(lowPass, fs, Enumerable.Repeat(1.0, 2000).ToList()).Last(), 6);
            Assert.True(Amplitude(Run(new ButterworthFilter(4, 50), fs, Sine(450, fs, 2000))) < 1e-3);
            // Every design is 3 dB down at its cut-offs.
            Assert.Equal(Math.Sqrt(0.5), Amplitude(Run(new ButterworthFilter(4, 50), fs, Sine(50, fs, 4000))), 2);
            Assert.Equal(Math.Sqrt(0.5), Amplitude(Run(new ButterworthFilter(4, 50, PassType.Highpass), fs, Sine(50, fs, 4000))), 2);
            Assert.Equal(Math.Sqrt(0.5), Amplitude(Run(new ButterworthFilter(2, 50, 200), fs, Sine(200, fs, 4000))), 2);
            Assert.Equal(Math.Sqrt(0.5), Amplitude(Run(new ButterworthFilter(2, 50, 200, PassType.Bandstop), fs, Sine(50, fs, 4000))), 2);
            // 100 Hz lies well inside the 50–200 Hz pass band, so it passes almost unchanged.
            Assert.True(Amplitude(Run(new ButterworthFilter(2, 50, 200), fs, Sine(100, fs, 4000))) > 0.99);
        }

        [Fact]
        public void WindowedSincFiltersPassAndStopTheirBands()
        {
            const double fs = 1000;
            var dc = Enumerable.Repeat(1.0, 500).ToList();
            // Every output value is checked, so no output sample shows a start-up ramp: the
            // low-pass keeps DC whole and the high-pass removes it fully.
            Assert.All(Run(new WindowedSincFilter(50, 50, PassType.Lowpass), fs, dc), v => Assert.Equal(1.0, v, 9));
            Assert.All(Run(new WindowedSincFilter(50, 50, PassType.Highpass), fs, dc), v => Assert.Equal(0.0, v, 9));
            // At 300 Hz, six times the 50 Hz corner, the low-pass leaves less than 1 % and the
            // high-pass passes the tone whole.
            Assert.True(Amplitude(Run(new WindowedSincFilter(50, 50, PassType.Lowpass), fs, Sine(300, fs, 1000))) < 0.01);
            Assert.Equal(1.0, Amplitude(Run(new WindowedSincFilter(50, 50, PassType.Highpass), fs, Sine(300, fs, 1000))), 2);
        }

        [Fact]
        public void WindowedFftFindsTheToneOfALongInput()
        {
            // 5 s of a 50 Hz tone against the default 2 s window: one spectrum of the last window.
            var outputs = StaticTransform.RunStaticTransforms(new List<Transform> { new WindowedFFT() }, 1000, Sine(50, 1000, 5000, 2.0));
            var magnitudes = outputs[0];
            var frequencies = outputs[1];
            // A 2000-sample window gives 2000 / 2 + 1 = 1001 bins, 0.5 Hz apart at 1000 Hz, so 50
            // Hz falls exactly on bin 100.
            Assert.Equal(1001, magnitudes.Count);
            int peak = magnitudes.IndexOf(magnitudes.Max());
            Assert.Equal(50.0, frequencies[peak], 9);
            // The peak equals the tone's amplitude, so the magnitudes are scaled to signal
            // amplitude.
            Assert.Equal(2.0, magnitudes[peak], 6);
        }

        [Fact]
        public async System.Threading.Tasks.Task WindowedFftWeightsEachSpectrumOnce()
        {
            // Hamming-weighted spectra of a steady tone must not change from one spectrum to the next.
            var input = Input(1000);
            var fft = new WindowedFFT(WindowType.Hamming);
            var chain = new StaticTransform();
            chain.ConfigureStaticTransforms(new TransformSet(input, fft));
            var tone = Sine(50, 1000, 3000);
            // The first call fills the 2000-sample window. The second call adds the last 1000
            // samples to the buffered ones to make the next spectrum.
            var first = await chain.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, tone.Take(2000).ToList() } });
            var second = await chain.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, tone.Skip(2000).ToList() } });
            // The Hamming window averages 0.54, so a unit tone peaks at 0.54. If the window were
            // applied twice, the second peak would differ.
            Assert.Equal(0.54, first[0].Data.Max(), 2);
            Assert.Equal(first[0].Data.Max(), second[0].Data.Max(), 3);
        }

        [Fact]
        public async System.Threading.Tasks.Task WindowedFftGivesASpectrumForEveryLongChunk()
        {
            // Chunks longer than the 1000-sample increment, one of them longer than the 2000-sample window.
            var input = Input(1000);
            var chain = new StaticTransform();
            chain.ConfigureStaticTransforms(new TransformSet(input, new WindowedFFT()));
            // The sizes mix chunks that reach the increment and one that exceeds the whole window.
            // Each call must still give one full 1001-bin spectrum with a unit peak.
            foreach (int count in new[] { 2000, 1500, 1500, 1500, 1500, 3500, 1500 })
            {
                var spectrum = await chain.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, Sine(50, 1000, count) } });
                Assert.Equal(1001, spectrum[0].Data.Count);
                Assert.Equal(1.0, spectrum[0].Data.Max(), 6);
            }
        }

        [Fact]
        public void FrameStatisticsOfAKnownFrame()
        {
            var frame = new List<double> { 1, -3, 2, 0 };
            // The mean square of {1, −3, 2, 0} is (1 + 9 + 4 + 0) / 4 = 3.5, and the peak-to-peak
            // value is 2 − (−3) = 5.
            Assert.Equal(Math.Sqrt(3.5), Run(new TransformRMS(), 10, frame).Single(), 9);
            Assert.Equal(5.0, Run(new TransformPeakToPeak(), 10, frame).Single(), 9);
            var peak = StaticTransform.RunStaticTransforms(new List<Transform> { new TransformPeakValue() }, 10, frame);
            // The peak is the largest value, 2 at index 2, not the largest magnitude (−3). Its
            // time is 2 / 10 Hz = 0.2 s.
            Assert.Equal(2.0, peak[0].Single(), 6);
            Assert.Equal(0.2, peak[1].Single(), 9);
            // The time output is in seconds, under its own name.
            var peakValue = new TransformPeakValue();
            // The output channels exist only once the transform is configured with an input.
            peakValue.ConfigureTransform(new List<Channel> { Input(10) }, new List<Guid>());
            Assert.Equal(Units.Seconds, peakValue.OutputChannels[1].Unit);
            Assert.NotEqual(peakValue.OutputChannels[0].Name, peakValue.OutputChannels[1].Name);
        }

        [Fact]
        public void ArithmeticAndCalibrationTransforms()
        {
            var data = new List<double> { 1, 2, 5 };
            var chain = new List<Transform> { new TransformScale(2), new TransformOffset(1) };
            // Scaling runs before the offset, so 2x + 1 maps 1, 2, 5 to 3, 5, 11. In the other
            // order the results would be 4, 6, 12.
            Assert.Equal(new List<double> { 3, 5, 11 }, StaticTransform.RunStaticTransforms(chain, 10, data).Single());
            // The line through (0, 1) and (2, 5) is also 2x + 1, so it must match the chain above.
            var line = new LinearFunction(Tuple.Create(0.0, 1.0), Tuple.Create(2.0, 5.0));
            Assert.Equal(new List<double> { 3, 5, 11 }, Run(new TransformCalibratedData(line, Units.VOLTS), 10, data));
            var points = new List<Tuple<double, double>> { Tuple.Create(0.0, 0.0), Tuple.Create(1.0, 2.0), Tuple.Create(3.0, 3.0) };
            // 1 hits a point (2). 2 lies halfway along the segment from (1, 2) to (3, 3), giving
            // 2.5. 5 lies beyond the last point, and following the last segment's slope of 0.5
            // gives 3 + 2 × 0.5 = 4.
            Assert.Equal(new List<double> { 2, 2.5, 4 }, Run(new TransformCalibratedData(new PiecewiseLinearFunction(points), Units.VOLTS), 10, data));
        }

        [Fact]
        public async System.Threading.Tasks.Task OrientationTurnsAQuaternionIntoEulerAngles()
        {
            // Four orientation channels, one per quaternion component, with one sample per frame
            // at 100 Hz.
            var quaternion = Enumerable.Range(0, 4).Select(_ => (Channel)new ChannelTransform(0.01, 1, Units.UNKNOWN, ChannelTiming.Fixed, 100) { Type = ChannelTypes.ORIENTATION }).ToList();
            var chain = new StaticTransform();
            chain.ConfigureStaticTransforms(new TransformSet(quaternion, new TransformOrientation()));
            // 90 degrees about x, then 90 degrees about z.
            double c = Math.Sqrt(0.5);
            // values[i] holds channel i's samples, so the two samples read across the lists are
            // (c, c, 0, 0) and (c, 0, 0, c). c = √0.5 is both cos 45° and sin 45°, the half-angle
            // of a 90° turn.
            var values = new[] { new List<double> { c, c }, new List<double> { c, 0 }, new List<double> { 0, 0 }, new List<double> { 0, c } };
            var angles = await chain.ProcessStaticTransforms(Enumerable.Range(0, 4).ToDictionary(i => quaternion[i].Id, i => values[i]));
            // Output i holds one angle per sample. Rounding to 6 places removes floating-point
            // noise around 0 and 90.
            Assert.Equal(new[] { 90.0, 0.0 }, angles[0].Data.Select(a => Math.Round(a, 6)));
            Assert.Equal(new[] { 0.0, 0.0 }, angles[1].Data.Select(a => Math.Round(a, 6)));
            Assert.Equal(new[] { 0.0, 90.0 }, angles[2].Data.Select(a => Math.Round(a, 6)));
        }

        [Fact]
        public void ThresholdCrossingsBecomeEventTimes()
        {
            var data = new List<double> { 0, 0, 0, 1, 1, 0, 0, 1, 0 };
            // At 10 Hz, the rising crossings at indices 3 and 7 give 0.3 s and 0.7 s. The falling
            // crossing at index 5 is not reported in this mode.
            Assert.Equal(new List<double> { 0.3, 0.7 }, Run(new TransformThreshold(0.5), 10, data).Select(t => Math.Round(t, 9)).ToList());
            // Both directions: a falling crossing takes the offset off, a rising one adds it, also
            // when the first crossing falls.
            var falling = new List<double> { 1, 1, 1, 0, 0, 1, 1, 1, 1, 1 };
            var both = new TransformThreshold(0.5, 0, TransformThreshold.ThresholdDirection.Both, 0.05);
            // The falling crossing at index 3 gives 0.3 − 0.05 = 0.25, and the rising crossing at
            // index 5 gives 0.5 + 0.05 = 0.55.
            Assert.Equal(new List<double> { 0.25, 0.55 }, Run(both, 10, falling).Select(t => Math.Round(t, 9)).ToList());
        }

        [Fact]
        public void GeneratorsAreClockedByTheirInput()
        {
            // Only the clock's length and sample rate matter; its values are all zero.
            var clock = Enumerable.Repeat(0.0, 100).ToList();
            var sine = Run(new TransformSineWave(10, 2), 1000, clock);
            // At 1000 Hz, sample 25 is 0.025 s, a quarter of a 10 Hz period (a crest), and sample
            // 75 is three quarters (a trough).
            Assert.Equal(2.0, sine[25], 6);
            Assert.Equal(-2.0, sine[75], 6);
            var square = Run(new TransformSquareWave(10), 1000, clock);
            // The square wave is +1 in the first half of each period and −1 in the second.
            Assert.Equal(new[] { 1.0, -1.0 }, new[] { square[25], square[75] });
        }

        [Fact]
        public async System.Threading.Tasks.Task WindowedRawCutsAFrameIntoWindows()
        {
            // Frames of 8 samples at 100 Hz.
            var input = Input(100, 8);
            // Down-sampling belongs to each windowed transform: another one's setting changes nothing here.
            new WindowedRMS().SetDownSampling(false);
            // As the results show, the outputs are windows of four samples without overlap.
            var raw = new WindowedRaw(new Signals.Filters.MovingRaw(new WindowSettings(4, 4)), 1, 2);
            var chain = new StaticTransform();
            chain.ConfigureStaticTransforms(new TransformSet(input, raw));
            var windows = await chain.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, new List<double> { 0, 1, 2, 3, 4, 5, 6, 7 } } });
            // One 8-sample frame yields two whole windows.
            Assert.Equal(new List<double> { 0, 1, 2, 3 }, windows[0].Data);
            Assert.Equal(new List<double> { 4, 5, 6, 7 }, windows[1].Data);

            // A frame of a window or more after a shorter one: the buffered samples come first.
            var fill = new WindowedRaw(new Signals.Filters.MovingRaw(new WindowSettings(4, 4)), 1, 2);
            var filling = new StaticTransform();
            filling.ConfigureStaticTransforms(new TransformSet(input, fill));
            // Two samples are fewer than a window, so they are only buffered.
            await filling.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, new List<double> { 0, 1 } } });
            // The buffered 0 and 1 lead the windows, so 8 and 9 appear in neither of the checked
            // outputs.
            windows = await filling.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, new List<double> { 2, 3, 4, 5, 6, 7, 8, 9 } } });
            Assert.Equal(new List<double> { 0, 1, 2, 3 }, windows[0].Data);
            Assert.Equal(new List<double> { 4, 5, 6, 7 }, windows[1].Data);
        }

        [Fact]
        public async System.Threading.Tasks.Task StoredChainOfTwoTransforms()
        {
            var input = Input(100);
            var chain = new StaticTransform();
            chain.ConfigureStaticTransforms(new TransformSet(input, new List<Transform> { new WindowedRMS(), new TransformScale(2) }));
            var result = await chain.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, Enumerable.Repeat(3.0, 100).ToList() } });
            // RMS gives 76 values of 3, and scaling doubles each to 6.
            Assert.Equal(100 - 25 + 1, result.Single().Data.Count);
            Assert.All(result.Single().Data, v => Assert.Equal(6.0, v, 6));
        }

        [Fact]
        public void ReconfiguredWindowedChainsStillCompute()
        {
            var input = Input(100);
            var set = new TransformSet(input, new List<Transform> { new WindowedRMS(), new ButterworthFilter(2, 10), new TransformScale(2) });
            var chain = new StaticTransform();
            // Configuring twice, resetting and configuring again must leave a chain that still
            // computes.
            chain.ConfigureStaticTransforms(set);
            chain.ConfigureStaticTransforms(set);
            // A pipeline's disarm resets its transforms before they are configured again.
            set.mTransformPath.ForEach(t => t.Reset());
            chain.ConfigureStaticTransforms(set);
            var run = chain.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { { input.Id, Enumerable.Repeat(3.0, 400).ToList() } });
            // The wait is bounded, so a chain that hangs fails instead of blocking the run.
            Assert.True(run.Wait(TimeSpan.FromSeconds(20)));
            // RMS turns the constant 3 into 3, the 10 Hz low-pass settles on 3 over the remaining
            // values, and scaling gives 6.
            Assert.Equal(6.0, run.Result.Single().Data.Last(), 3);
        }

        [Fact]
        public async System.Threading.Tasks.Task LiveRmsChainOnASimulatedPipeline()
        {
            var pipeline = TestPipelines.Create("dsp-live", SourceType.SIMULATED);
            // This class has no Dispose, so the pipeline is removed in finally even when an assert
            // fails.
            try
            {
                // A 20 Hz sine at 2000 Hz: 0.25 s RMS windows hold whole cycles, RMS = 1/sqrt(2).
                pipeline.TrignoSimulatedManager.AddSimulatedChannel(new SimChanConfig
                {
                    SamplesPerFrame = 27, Unit = Units.VOLTS, ChannelTiming = ChannelTiming.Fixed,
                    Signal = SignalType.Sine, SignalFrequency = 20, Amplitude = 1
                });
                await pipeline.Scan();
                pipeline.ApplyInputConfigurations(new SimDsConfig { SimulationTime = 1.0, SHPFTimeOut = true });
                // The chain is attached to the first channel of the first simulated component.
                var sine = pipeline.TrignoSimulatedManager.Components[0].Chans[0];
                var scale = new TransformScale(2);
                var chain = new TransformSet(sine, new List<Transform> { new WindowedRMS(), scale });
                pipeline.ApplyOutputConfigurations(new TransformConnector(pipeline).SetupTransforms(new List<TransformSet> { chain }));
                pipeline.RunTime = 10;
                var values = new List<double>();
                var done = new ManualResetEventSlim();
                pipeline.CollectionDataReady += (s, e) =>
                {
                    lock (values)
                    {
                        // Only the samples of the scale transform's output channel are kept.
                        values.AddRange(e.Data.SelectMany(frame => frame.TransformData).Where(t => t.Id == scale.OutputChannels[0].Id).SelectMany(t => t.Data));
                    }
                };
                pipeline.CollectionComplete += (s, e) => done.Set();
                await pipeline.Start();
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(values.Count > 100);
                // 1/√2 × 2 = √2 ≈ 1.414, within 0.03.
                Assert.All(values, v => Assert.Equal(Math.Sqrt(2), v, 0.03));
            }
            finally
            {
                TestPipelines.RemoveAll();
            }
        }
    }
}
