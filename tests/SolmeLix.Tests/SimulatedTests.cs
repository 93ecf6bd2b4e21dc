/*
 * Runs simulated pipelines from start to finish and checks what they deliver. SinePipeline builds
 * a pipeline with one generated sine channel, scans it, applies the input and output
 * configurations and bounds the run time. Run subscribes to CollectionDataReady and
 * CollectionComplete, starts the pipeline and blocks until completion. It then unsubscribes and
 * returns the frames in frame-number order. The tests cover generator values, frame counts,
 * stopping and re-running, disarm and re-arm, static event markers and replay of recorded frames,
 * and arming through SimLine and AeroBase. Dispose clears the process-wide controller after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Aero.PipeLine;
using Aero.TrignoComms;
using SolmeLix.Channels.Simulated;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations.Component;
using SolmeLix.Configurations.DataSource;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using Xunit;

namespace SolmeLix.Tests
{
    public class SimulatedTests : IDisposable
    {
        /// <summary>
        /// A 13.5 ms frame of 27 samples means 27 / 0.0135 = 2000 samples per second, which sets
        /// the time of every expected sample.
        /// </summary>
        private const double FrameSeconds = 0.0135;

        /// <summary>
        /// xUnit disposes the class instance after each test, so every test starts with no
        /// pipelines registered. Each test's pipeline id can then be registered again, and the
        /// frame throughput is back at 2.
        /// </summary>
        public void Dispose()
        {
            TestPipelines.RemoveAll();
            PipelineController.Instance.SetFrameThroughput(2);
        }

        /// <summary>
        /// The channel is a 10 Hz sine of amplitude 2 on sensor 1 with 27 samples per frame. The
        /// pipeline is scanned before any configuration is applied, and it is returned armed.
        /// </summary>
        internal static Pipeline SinePipeline(string id, double seconds)
        {
            var p = TestPipelines.Create(id, SourceType.SIMULATED);
            p.TrignoSimulatedManager.AddSimulatedChannel(new SimChanConfig
            {
                SensorId = 1, SamplesPerFrame = 27, Unit = Units.VOLTS, ChannelTiming = ChannelTiming.Fixed,
                Signal = SignalType.Sine, SignalFrequency = 10f, Amplitude = 2f
            });
            // Blocks until the scan is done, so the configurations below see its result.
            p.Scan().Wait();
            Assert.True(p.ApplyInputConfigurations(new SimDsConfig { SimulationTime = seconds, SHPFTimeOut = true }));
            Assert.True(p.ApplyOutputConfigurations(new TransformConnector(p).SetupTransforms()));
            // The run ends with the simulation; the run time only bounds it (the cut-off is twice this).
            p.RunTime = seconds + 10;
            return p;
        }

        /// <summary>Starts the pipeline and collects every frame until CollectionComplete.</summary>
        internal static List<FrameData> Run(Pipeline p, Action<Pipeline> onFirstData = null)
        {
            // Events can arrive on other threads, so the list is only touched under its own lock.
            var frames = new List<FrameData>();
            var done = new ManualResetEventSlim();
            EventHandler<Events.ComponentDataReadyEventArgs> data = (s, e) =>
            {
                bool first;
                // The count is read before the frames are added, so only a delivery that finds the
                // list still empty counts as the first one.
                lock (frames) { first = frames.Count == 0; frames.AddRange(e.Data); }
                // The callback runs outside the lock, so a blocking call in it (such as
                // Stop().Wait()) does not keep later deliveries waiting on the lock.
                if (first && onFirstData != null) onFirstData(p);
            };
            EventHandler<Events.CollectionCompleteEvent> complete = (s, e) => done.Set();
            p.CollectionDataReady += data;
            p.CollectionComplete += complete;
            Assert.True(p.Start().Result);
            // A run that never completes fails after 10 s instead of hanging the test.
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "CollectionComplete did not arrive");
            // Unsubscribing lets the same pipeline be run again without the old handlers adding to
            // a stale list.
            p.CollectionDataReady -= data;
            p.CollectionComplete -= complete;
            // Sorting lets the tests index frames by number whatever order the events came in.
            return frames.OrderBy(f => f.FrameNumber).ToList();
        }

        [Fact]
        public void SineChannelStreamsTheGeneratorsValues()
        {
            var p = SinePipeline("sim-sine", 0.5);
            var frames = Run(p);

            // 0.5 s / 0.0135 s = 37.04, so the run delivers 37 whole frames.
            Assert.Equal(37, frames.Count);
            for (int f = 0; f < frames.Count; f++)
            {
                Assert.Equal((uint)f, frames[f].FrameNumber);
                var samples = frames[f].SensorData.Single().ChannelData.Single().Data;
                Assert.Equal(27, samples.Count);
                for (int k = 0; k < 27; k++)
                {
                    // Sample k of frame f lies at (f + k/27) × 0.0135 s. For example, f = 1 and k
                    // = 0 give 0.0135 s, and 2·sin(2π·10·0.0135) ≈ 1.50.
                    Assert.Equal(2 * Math.Sin(2 * Math.PI * 10 * (f + k / 27.0) * FrameSeconds), samples[k], 6);
                }
            }
            // When the simulation ends the pipeline returns to Armed, so it can be started again
            // without reconfiguring.
            Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);
        }

        [Fact]
        public void GeneratorShapesFollowTheirPeriod()
        {
            // Sample 5 of frame 2 (27 samples per 13.5 ms frame) lies at 0.0295 s: 0.295 of a 10 Hz period.
            double At(SignalType type, float phase = 0, List<object> constants = null) =>
                new SignalGenerator { SignalType = type, Frequency = 10, Phase = phase, Amplitude = 3, Offset = 1, Constants = constants }
                    .GetValue(2, FrameSeconds, 27, 5);
            Assert.Equal(3 * Math.Sin(2 * Math.PI * 0.295) + 1, At(SignalType.Sine), 9);
            // A phase of π/2 turns the sine into a cosine. The tolerance is looser because the
            // phase passes through a float.
            Assert.Equal(3 * Math.Cos(2 * Math.PI * 0.295) + 1, At(SignalType.Sine, (float)(Math.PI / 2)), 6);
            // At 0.295 of the period the square is in its high half: 3 + 1 = 4. A phase of π moves
            // the sample into the low half: −3 + 1 = −2.
            Assert.Equal(4, At(SignalType.Square));
            Assert.Equal(-2, At(SignalType.Square, (float)Math.PI));
            // Past a quarter period the triangle falls as 2 − 4x: 2 − 1.18 = 0.82, times 3 plus 1
            // = 3.46.
            Assert.Equal(3 * (2 - 4 * 0.295) + 1, At(SignalType.Triangle), 9);
            // The sawtooth rises as 2x − 1: −0.41 × 3 + 1 = −0.23.
            Assert.Equal(3 * (2 * 0.295 - 1) + 1, At(SignalType.Sawtooth), 9);
            // With no phase this sample lies outside the pulse, leaving only the offset. A phase
            // of 1.5π moves it into the pulse: 3 + 1 = 4.
            Assert.Equal(1, At(SignalType.Pulse));
            Assert.Equal(4, At(SignalType.Pulse, (float)(1.5 * Math.PI)));
            Assert.Equal(4, At(SignalType.Constant));
            Assert.Equal(3 * 7.0 + 1, At(SignalType.UserDefined, 0, new List<object> { 1, 2.5, 7 }));
            // Invert negates the amplitude but keeps the offset: −3 + 1 = −2.
            Assert.Equal(-2, new SignalGenerator { SignalType = SignalType.Constant, Amplitude = 3, Offset = 1, Invert = true }.GetValue(0, FrameSeconds, 27, 0));
            // Fifty draws all land on offset minus or plus amplitude, never between.
            Assert.All(Enumerable.Range(0, 50).Select(i => At(SignalType.DigitalNoise)), v => Assert.Contains(v, new[] { -2.0, 4.0 }));
        }

        [Fact]
        public void StopMidRunThenASecondRunDeliversAFullRun()
        {
            var p = SinePipeline("sim-stop", 1.0);
            // Stop is requested from the first data delivery of a 1 s run.
            var stopped = Run(p, x => x.Stop().Wait());
            // A full 1 s run is 74 frames (1 / 0.0135 = 74.07), so a stopped run delivers at least
            // one frame and fewer than all of them.
            Assert.InRange(stopped.Count, 1, 73);
            Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);

            var second = Run(p);
            // The second run numbers its frames from 0 again and delivers all 74.
            Assert.Equal(Enumerable.Range(0, 74).Select(i => (uint)i), second.Select(f => f.FrameNumber));
        }

        [Fact]
        public void DisarmAndRearmRunsAgain()
        {
            var p = SinePipeline("sim-rearm", 0.2);
            // 0.2 / 0.0135 = 14.81, giving 14 whole frames.
            Assert.Equal(14, Run(p).Count);

            // After a disarm, the sensor is selected again and both configurations are reapplied
            // before the next run.
            Assert.True(p.DisarmPipeline().Result);
            var sensor = p.TrignoSimulatedManager.Components.Single();
            Assert.True(p.TrignoSimulatedManager.SelectComponentAsync(sensor).Result);
            Assert.True(p.ApplyInputConfigurations(new SimDsConfig { SimulationTime = 0.2, SHPFTimeOut = true }));
            Assert.True(p.ApplyOutputConfigurations(new TransformConnector(p).SetupTransforms()));
            var frames = Run(p);
            Assert.Equal(14, frames.Count);
            Assert.All(frames, f => Assert.Equal(27, f.SensorData.Single().ChannelData.Single().Data.Count));
        }

        [Fact]
        public void StaticEventMarkerAppearsAtItsFrame()
        {
            var p = SinePipeline("sim-event", 0.3);
            var marker = new EventData(Guid.NewGuid(), 0.25);
            // Frame 5 lies inside the 22 frames of a 0.3 s run.
            p.TrignoSimulatedManager.AddStaticEvent(5, marker);

            var frames = Run(p);
            // Exactly one frame carries the marker, and it is frame 5.
            Assert.Equal(new uint[] { 5 }, frames.Where(f => f.EventMarkers != null && f.EventMarkers.Contains(marker)).Select(f => f.FrameNumber));
        }

        /// <summary>A recording of n frames of 27 samples, each with its own offset; -1 lets the
        /// sample count come from each recorded frame.</summary>
        private static SensorSim Recording(int n)
        {
            // Frame f gets offset f × 10 and samples f × 100 + k. For example, frame 3 has offset
            // 30 and samples 300 to 326.
            var sensor = new SensorSim(Guid.NewGuid());
            var channel = new ChannelSim(1, -1, Units.VOLTS, ChannelTiming.Fixed, SignalType.SHPF, 2000)
            {
                DataFrames = Enumerable.Range(0, n)
                    .Select(f => ((ushort)(f * 10), Enumerable.Range(0, 27).Select(k => f * 100.0 + k).ToList()))
                    .ToArray()
            };
            sensor.SimChannels.Add(channel);
            return sensor;
        }

        [Fact]
        public void ShpfReplayReturnsEveryRecordedSampleInOrder()
        {
            var p = TestPipelines.Create("sim-shpf", SourceType.SIMULATED);
            p.TrignoSimulatedManager.AddComponent(Recording(30));
            p.Scan().Wait();
            Assert.True(p.ApplyInputConfigurations(new SimDsConfig()));
            // This replay is bounded by TimeoutWithSHPF instead of a simulation time in the input
            // configuration.
            Assert.True(p.TimeoutWithSHPF(0, 0));
            Assert.True(p.ApplyOutputConfigurations(new TransformConnector(p).SetupTransforms()));

            var frames = Run(p);
            Assert.Equal(30, frames.Count);
            var expected = Enumerable.Range(0, 30).SelectMany(f => Enumerable.Range(0, 27).Select(k => f * 100.0 + k));
            // All 30 × 27 = 810 recorded samples come back in recorded order.
            Assert.Equal(expected, frames.SelectMany(f => f.SensorData.Single().ChannelData.Single().Data));
            // Each delivered frame keeps the offset recorded for it.
            Assert.Equal(Enumerable.Range(0, 30).Select(f => (ushort)(f * 10)), frames.Select(f => f.SensorData.Single().FrameOffset));
        }

        [Fact]
        public void ShpfReplayWrapsWhenTheRunOutlastsTheRecording()
        {
            var p = TestPipelines.Create("sim-wrap", SourceType.SIMULATED);
            p.TrignoSimulatedManager.AddComponent(Recording(4));
            p.Scan().Wait();
            // 0.14 s / 0.0135 s = 10.37, so the run asks for 10 frames from a 4-frame recording.
            Assert.True(p.ApplyInputConfigurations(new SimDsConfig { SimulationTime = 0.14, SHPFTimeOut = true }));
            Assert.True(p.ApplyOutputConfigurations(new TransformConnector(p).SetupTransforms()));
            p.RunTime = 10;

            var frames = Run(p);
            Assert.Equal(10, frames.Count);
            // The first sample of frame f is (f mod 4) × 100, giving 0, 100, 200, 300, 0, …, which
            // shows the replay restarting at frame 0.
            Assert.Equal(Enumerable.Range(0, 10).Select(f => f % 4 * 100.0), frames.Select(f => f.SensorData.Single().ChannelData.Single().Data[0]));
        }

        [Fact]
        public void SimLineArmsASimulatedPipelineThatRuns()
        {
            var p = TestPipelines.Create("sim-line", SourceType.SIMULATED);
            p.TrignoSimulatedManager.AddComponent(Recording(20));
            p.Scan().Wait();

            // ConfigurePipeline arms the pipeline by itself, without the Apply calls the other
            // tests make.
            Assert.True(new SimLine(p.TransformManager, p, 0).ConfigurePipeline());
            Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);

            var frames = Run(p);
            // Samples are counted instead of frames: all 20 × 27 = 540 recorded samples arrive.
            Assert.Equal(20 * 27, frames.Sum(f => f.SensorData.Single().ChannelData.Single().Data.Count));
        }

        [Fact]
        public void AeroGetSimDataArmsTheSimulatedPipeline()
        {
            var p = TestPipelines.Create("sim-aero", SourceType.SIMULATED);
            // What LoadDataSource gives AeroBase once AddPipeline's licence check has passed.
            var aero = new AeroBase();
            // The private fields are set by reflection, so AeroBase uses this test's pipeline and
            // its transform manager.
            typeof(AeroBase).GetField("SimPipeline", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(aero, p);
            typeof(AeroBase).GetField("TransformManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(aero, p.TransformManager);
            aero.AddSimComponent(Recording(20));

            // getSimData returns one entry and leaves the simulated pipeline armed.
            Assert.Single(aero.getSimData());
            Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);
        }
    }
}
