/*
 * Checks that the live and the static Y-T converters both give one time per sample that steps by
 * the 1/2000 s sample period without restarting at frame edges. The data values must come through
 * unchanged. The live test also checks where a static event lands in time. Dispose removes the
 * pipelines the tests create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.DataConverters;
using SolmeLix.DataConverters.Models;
using SolmeLix.Pipelines;
using Xunit;

namespace SolmeLix.Tests
{
    public class DataConverterTests : IDisposable
    {
        public void Dispose()
        {
            TestPipelines.RemoveAll();
        }

        [Fact]
        public void LiveConverterTimesStepBySamplePeriodAcrossFrames()
        {
            var p = SimulatedTests.SinePipeline("yt-live", 0.3);
            var converter = new LiveDataYTConverter(p);
            var yt = new List<List<(double time, double data)>>();
            converter.DataReady += (s, e) => { lock (yt) yt.AddRange(e.YTData.Select(d => d.Values.Single())); };
            var events = new List<List<double>>();
            converter.EventDataReady += (s, e) => { lock (events) events.AddRange(e.EventData); };
            // Frame 5 holds 27 samples of 1/2000 s each, so it starts at 5 × 0.0135 = 0.0675 s.
            // The 250 µs offset puts the event at 0.06775 s, which the last assertion checks.
            p.TrignoSimulatedManager.AddStaticEvent(5, new Transforms.EventData(Guid.NewGuid(), 250));

            var frames = SimulatedTests.Run(p);
            // The converter raises one Y-T list per frame.
            Assert.Equal(frames.Count, yt.Count);
            var pairs = yt.SelectMany(f => f).ToList();
            Assert.Equal(frames.Count * 27, pairs.Count);
            // Times run on across frames: sample 27, the first of frame 1, is at 27/2000 = 0.0135
            // s. Rounding to 9 digits keeps floating-point noise out of the comparison.
            Assert.Equal(Enumerable.Range(0, pairs.Count).Select(k => Math.Round(k / 2000.0, 9)), pairs.Select(x => x.time));
            Assert.Equal(frames.SelectMany(f => f.SensorData.Single().ChannelData.Single().Data), pairs.Select(x => x.data));
            // Event times are microseconds into their frame.
            Assert.Equal(5 * 0.0135 + 0.00025, events.SelectMany(x => x).Single(), 9);
        }

        [Fact]
        public void StaticConverterGivesTheSameTimesForAMadeTrial()
        {
            var id = Guid.NewGuid();
            var trial = new TrialInfo(new Dictionary<Guid, ChannelYTConverterBase> { { id, new FixedSamplingChannelYTConverter(1 / 2000.0, 0, 0) } }, 3, 1);
            // Three frames of 27 values each, numbered f × 27 + k, so the values run 0 to 80 in
            // order.
            var data = Enumerable.Range(0, 3)
                .Select(f => new Dictionary<Guid, (ushort, List<double>)> { { id, (0, Enumerable.Range(0, 27).Select(k => f * 27.0 + k).ToList()) } })
                .ToArray();

            var pairs = new StaticDataYTConverter(trial).GetYTData(data, 0).SelectMany(f => f[id]).ToList();
            // 81 = 3 × 27. The times are the same k/2000 steps the live test expects.
            Assert.Equal(Enumerable.Range(0, 81).Select(k => Math.Round(k / 2000.0, 9)), pairs.Select(x => x.time));
            Assert.Equal(Enumerable.Range(0, 81).Select(k => (double)k), pairs.Select(x => x.data));
        }
    }
}
