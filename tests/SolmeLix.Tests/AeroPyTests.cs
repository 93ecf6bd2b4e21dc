/*
 * Tests AeroPy's scan, pairing, configure, start, poll, stop and reset calls against
 * BaseStationStandIn. Each test gets a new AeroPy whose AeroBase the constructor wires to a new RF
 * pipeline through Validate, so calls that need a validated base work without BaseConnect. Most
 * tests go through ScanSelectConfigure and then check the polled samples against
 * BaseStationStandIn.EmgSample, where sample n is word n % 24 of frame 1 + n / 24. Dispose removes
 * the pipelines and sets the base count back to zero, so each test starts from a pipeline in the
 * Connected state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Aero;
using Aero.TrignoComms;
using SolmeLix.DataConverters;
using SolmeLix.Events;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// AeroPy's jobs on the base-station stand-in, through AeroPy's own methods.
    /// </summary>
    public class AeroPyTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new test class instance for each test, so each test has its own AeroPy.
        /// </summary>
        private readonly AeroPy mAero = new AeroPy();

        /// <summary>
        /// One base station and no Centro are set before the pipeline is created and handed to
        /// Validate.
        /// </summary>
        public AeroPyTests()
        {
            BaseStationStandIn.Set(1, 0);
            Validate(mAero, TestPipelines.Create("Evrelix Pipeline", SourceType.TRIGNO_RF));
        }

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            BaseStationStandIn.Set(0, 0);
        }

        /// <summary>
        /// Gives AeroBase what BaseConnect gives it once AddPipeline's licence check has passed.
        /// </summary>
        private static void Validate(AeroPy aero, Pipeline pipeline)
        {
            // Reads AeroPy's private baseClass and sets AeroBase's private RFPipeline and
            // TransformManager. If a field name does not match, GetField returns null and the test
            // fails with a null reference.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var aeroBase = (AeroBase)typeof(AeroPy).GetField("baseClass", Private).GetValue(aero);
            typeof(AeroBase).GetField("RFPipeline", Private).SetValue(aeroBase, pipeline);
            typeof(AeroBase).GetField("TransformManager", Private).SetValue(aeroBase, pipeline.TransformManager);
            var ytConverter = new LiveDataYTConverter(pipeline);
            // CollectionStarted, CollectionComplete and ComponentScanComplete are bound by method
            // name with CreateDelegate, and the other handlers are attached directly. YT samples
            // reach AeroBase only through the converter's DataReady.
            pipeline.CollectionStarted += (EventHandler<CollectionStartedEvent>)Delegate.CreateDelegate(typeof(EventHandler<CollectionStartedEvent>), aeroBase, "CollectionStarted");
            pipeline.CollectionComplete += (EventHandler<CollectionCompleteEvent>)Delegate.CreateDelegate(typeof(EventHandler<CollectionCompleteEvent>), aeroBase, "CollectionComplete");
            pipeline.TrignoRfManager.ComponentAdded += aeroBase.ComponentAdded;
            pipeline.TrignoRfManager.ComponentLost += aeroBase.ComponentLost;
            pipeline.TrignoRfManager.ComponentRemoved += aeroBase.ComponentRemoved;
            pipeline.TrignoRfManager.ComponentScanComplete += (EventHandler<ComponentScanCompletedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<ComponentScanCompletedEventArgs>), aeroBase, "ComponentScanComplete");
            pipeline.TrignoRfManager.InformationScanTime = 3;
            ytConverter.DataReady += aeroBase.CollectionDataReadyYT;
            // This flag is set last, once every handler is attached.
            aeroBase.isValidated = true;
        }

        /// <summary>
        /// Fails the test when TestPipelines.WaitFor reports that the condition never became true.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            Assert.True(await TestPipelines.WaitFor(condition));
        }

        /// <summary>
        /// Scans, selects every found sensor, sets sensor 0 to EMG_IM_2G_250DPS and configures
        /// sensors 0 and 1 with the named transform. The callers then expect the pipeline to be
        /// Armed.
        /// </summary>
        private async Task ScanSelectConfigure(string transform)
        {
            await mAero.ScanSensors();
            mAero.SelectAllSensors();
            mAero.SetSampleMode(0, "EMG_IM_2G_250DPS");
            mAero.Configure(new List<int> { 0, 1 }, mAero.CreateTransform(transform), 2);
        }

        [Fact]
        public async Task ScanListsTheStandInSensors()
        {
            await mAero.ScanSensors();
            // A sensor that was not paired in this session has no pair number (-1).
            Assert.Equal(new[] { "(-1) 1-1", "(-1) 1-2" }, mAero.GetSensorNames().OrderBy(x => x));
            Assert.Equal(2, mAero.GetScannedSensorsFound().Length);
            Assert.Contains("EMG_IM_2G_250DPS", mAero.AvailibleSensorModes(0));
        }

        [Fact]
        public async Task PairThenCancelAPairing()
        {
            await mAero.ScanSensors();
            BaseStationStandIn.SensorInPairingMode(true);
            try
            {
                // With the flag set, PairSensor(5) returns true. The finally block clears the flag
                // so that the second pairing below finds no sensor.
                Assert.True(await mAero.PairSensor(5));
            }
            finally
            {
                BaseStationStandIn.SensorInPairingMode(false);
            }
            await WaitFor(() => mAero.GetSensorNames().Length == 3);
            Assert.Contains(mAero.GetSensorNames(), name => name.StartsWith("(5) "));

            // No sensor is in pairing mode now: the pairing waits until it is cancelled.
            var pairing = mAero.PairSensor();
            // CheckPairStatus turns true while the pairing waits. Cancelling it then makes the
            // pending task give false.
            await WaitFor(() => mAero.CheckPairStatus());
            mAero.CancelPair();
            Assert.False(await pairing);
            Assert.False(mAero.CheckPairStatus());
            Assert.Equal(3, mAero.GetSensorNames().Length);
            // Removes the component paired as number 5 and checks that the removal reports
            // success.
            var rf = PipelineController.Instance.PipelineIds[0].TrignoRfManager;
            Assert.True(rf.RemoveTrignoComponent(rf.Components.Single(x => x.PairNumber == 5)));
        }

        /// <summary>Polls in a loop for two seconds, adding each poll's samples of one channel to the first ones.</summary>
        private static List<T> PollFor<T>(Func<Dictionary<Guid, List<T>>> poll, Guid id, List<T> first)
        {
            // The list starts from the first poll's samples so it can be checked from sample 0. A
            // poll that lacks the channel adds nothing, and the loop polls without pausing for
            // 2000 ms.
            var all = new List<T>(first);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 2000)
                if (poll().TryGetValue(id, out var more))
                    all.AddRange(more);
            return all;
        }

        [Fact]
        public async Task ConfigureStartPollStopReset()
        {
            await ScanSelectConfigure("raw");
            Assert.True(mAero.IsPipelineConfigured());
            Assert.Equal("Armed", mAero.GetPipelineState());
            Assert.Equal("EMG_IM_2G_250DPS", mAero.GetCurrentSensorMode(0));
            mAero.Start(false);
            await WaitFor(() => mAero.CheckDataQueue());
            // The extra 500 ms lets more than one 24-word frame pile up, which the Count > 24
            // check needs.
            await Task.Delay(500);
            var data = mAero.PollData();
            var emg = mAero.GetSensorObject(0).TrignoChannels[0];
            Assert.True(data[emg.Id].Count > 24);
            for (int n = 0; n < data[emg.Id].Count; n++)
                Assert.Equal(BaseStationStandIn.EmgSample(1 + n / 24, n % 24), data[emg.Id][n], 9);
            Assert.True(mAero.GetTotalPackets() > 0);
            // Polling while samples arrive loses none of them.
            var all = PollFor(() => mAero.PollData(), emg.Id, data[emg.Id]);
            for (int n = 0; n < all.Count; n++)
                Assert.Equal(BaseStationStandIn.EmgSample(1 + n / 24, n % 24), all[n], 9);
            mAero.Stop();
            await WaitFor(() => mAero.GetPipelineState() == "Armed");
            mAero.ResetPipeline();
            await WaitFor(() => mAero.GetPipelineState() == "Connected");
        }

        [Fact]
        public async Task StartWithYTDataGivesTimeValuePairs()
        {
            await ScanSelectConfigure("raw");
            mAero.Start(true);
            await WaitFor(() => mAero.CheckYTDataQueue());
            await Task.Delay(500);
            var emg = mAero.GetSensorObject(0).TrignoChannels[0];
            var data = mAero.PollYTData()[emg.Id];
            Assert.True(data.Count > 24);
            for (int n = 0; n < data.Count; n++)
            {
                // Times start at 0 and step by 1 / SampleRate, so sample n sits at n / SampleRate.
                // Checking the joined list the same way shows that later polls carry on the time
                // base with no gaps or repeats.
                Assert.Equal(n / emg.SampleRate, data[n].Item1, 1e-8);
                Assert.Equal(BaseStationStandIn.EmgSample(1 + n / 24, n % 24), data[n].Item2, 9);
            }
            var all = PollFor(() => mAero.PollYTData(), emg.Id, data);
            for (int n = 0; n < all.Count; n++)
                Assert.Equal(n / emg.SampleRate, all[n].Item1, 1e-8);
            mAero.Stop();
            await WaitFor(() => mAero.GetPipelineState() == "Armed");
        }

        [Fact]
        public async Task ConfigureWithRmsGivesRmsValues()
        {
            await ScanSelectConfigure("rms");
            Assert.Equal("Armed", mAero.GetPipelineState());
            mAero.Start(false);
            await WaitFor(() => mAero.CheckDataQueue());
            await Task.Delay(500);
            // The RMS outputs are the channels that no sensor holds.
            var raw = mAero.GetScannedSensorsFound().SelectMany(x => x.TrignoChannels).Select(c => c.Id).ToList();
            var rms = mAero.PollData().Where(c => !raw.Contains(c.Key)).ToList();
            Assert.Equal(mAero.GetSensorObject(0).Chans.Count + mAero.GetSensorObject(1).Chans.Count, rms.Count);
            // RMS is never negative, and the Contains check rules out outputs that are all zero.
            Assert.All(rms.SelectMany(c => c.Value), v => Assert.True(v >= 0));
            Assert.Contains(rms.SelectMany(c => c.Value), v => v > 0);
            mAero.Stop();
            await WaitFor(() => mAero.GetPipelineState() == "Armed");
        }

        [Fact]
        public async Task CallsFromTheWrongStateWarnAndChangeNothing()
        {
            await mAero.ScanSensors();
            var output = new StringWriter();
            // Console.Out is swapped for a StringWriter to catch the warnings. The finally block
            // restores it even if a call throws, so later output is not captured.
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                mAero.Start();
                mAero.Stop();
                mAero.ResetPipeline();
                // With no sensor selected the pipeline cannot be configured.
                mAero.Configure(new List<int> { 0, 1 }, mAero.CreateTransform("raw"), 2);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The unchanged state and configured flag show that the refused calls changed nothing.
            Assert.Equal("Connected", mAero.GetPipelineState());
            Assert.False(mAero.IsPipelineConfigured());
            Assert.Contains("cannot run start command from Connected", output.ToString());
            Assert.Contains("cannot run stop command from Connected", output.ToString());
            Assert.Contains("cannot reset pipeline from Connected", output.ToString());
        }
    }
}
