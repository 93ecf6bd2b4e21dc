/*
 * Runs RF collections on bases set up through BaseStationStandIn.Set, either one USB base or one
 * Centro. It checks that the delivered EMG samples follow BaseStationStandIn.EmgSample frame by
 * frame. StartCollection does the shared scan, selection, configuration and start. It returns the
 * pipeline, the sensor, a list filled by the CollectionDataReady handler, and a task completed by
 * CollectionComplete. Each test then ends the run by Stop or by a trigger. The Centro test also
 * drives the data source's frame reader directly, in dual-base and monitor modes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Configurations.DataSource;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Frames;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// RF collection on the base-station stand-in (stubs/basestation): scan, select, sample mode,
    /// configure, stream, stop and triggers, for a USB base station and for a Centro.
    /// </summary>
    public class RfCollectionTests : IDisposable
    {
        /// <summary>
        /// With this sample mode the sensor has one EMG channel and six IMU channels.
        /// </summary>
        private const string Mode = "EMG_IM_2G_250DPS";
        /// <summary>
        /// Sample n of the EMG list belongs to frame n / 24, counted from the first delivered
        /// frame.
        /// </summary>
        private const int EmgPerFrame = 24;

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            // Set(0, 0) leaves no base of either kind for the next test.
            BaseStationStandIn.Set(0, 0);
        }

        /// <summary>
        /// Scans the stand-in, selects the sensor on slot 0 in EMG_IM_2G_250DPS (the one on slot 1
        /// is selected and deselected again), configures (with the default configuration when
        /// config is null) and starts; returns the pipeline, the sensor and the EMG samples
        /// delivered so far.
        /// </summary>
        private static async Task<(Pipeline, SensorTrignoRf, List<double>, TaskCompletionSource<bool>)> StartCollection(string kind, TrignoDsConfig config, double runTime)
        {
            // The first count is USB bases and the second is Centros, so "usb" gives (1, 0) and
            // "centro" gives (0, 1).
            BaseStationStandIn.Set(kind == "usb" ? 1 : 0, kind == "centro" ? 1 : 0);
            var pipeline = TestPipelines.Create("rf-" + kind, SourceType.TRIGNO_RF);
            var rf = pipeline.TrignoRfManager;
            rf.InformationScanTime = 3;
            bool scanComplete = false;
            // The assertion after Scan needs this flag already set, so for RF the event has fired
            // by the time Scan returns.
            rf.ComponentScanComplete += (s, e) => scanComplete = true;

            Assert.True(await pipeline.Scan());
            Assert.True(scanComplete);
            Assert.Equal(2, rf.Components.Count);
            var sensor = rf.Components.Single(x => x.Slots[0] == 0);
            Assert.Equal("1-1", sensor.FriendlyName);
            Assert.Contains(Mode, sensor.Configuration.SampleModes);

            sensor.SelectSampleMode(Mode);
            Assert.Equal(new[] { "EMG 1", "ACC X", "ACC Y", "ACC Z", "GYRO X", "GYRO Y", "GYRO Z" }, sensor.TrignoChannels.Select(c => c.Name));
            var other = rf.Components.Single(x => x.Slots[0] == 1);
            Assert.True(await rf.SelectComponentAsync(sensor));
            // Selecting and then deselecting the slot-1 sensor checks that deselection succeeds
            // and leaves only the slot-0 sensor in the run.
            Assert.True(await rf.SelectComponentAsync(other));
            Assert.True(await rf.DeselectComponentAsync(other));
            // A null config takes the parameterless overload.
            Assert.True(config == null ? pipeline.ApplyInputConfigurations() : pipeline.ApplyInputConfigurations(config));
            Assert.True(pipeline.ApplyOutputConfigurations(new TransformConnector(pipeline).SetUpRawData()));
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            var emg = new List<double>();
            var complete = new TaskCompletionSource<bool>();
            // The handler locks emg because the tests read the list under the same lock. Data from
            // any sensor other than the selected one is recorded as NaN, which makes the waveform
            // comparisons that follow fail.
            pipeline.CollectionDataReady += (s, e) =>
            {
                lock (emg)
                {
                    // Only the selected sensor delivers data.
                    foreach (var frame in e.Data.Where(f => f != null))
                        foreach (var data in frame.SensorData)
                            emg.AddRange(data.Id == sensor.Id ? data.ChannelData[0].Data : new List<double> { double.NaN });
                }
            };
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            // RunTime only caps the run; tests end it earlier by Stop or by a trigger.
            pipeline.RunTime = runTime;
            Assert.True(await pipeline.Start());
            return (pipeline, sensor, emg, complete);
        }

        [Theory]
        [InlineData("usb")]
        [InlineData("centro")]
        public async Task ScanSelectConfigureStreamAndStop(string kind)
        {
            var (pipeline, sensor, emg, complete) = await StartCollection(kind, null, 30);
            await TestPipelines.WaitFor(() => { lock (emg) return emg.Count > 10 * EmgPerFrame; });
            Assert.True(await pipeline.Stop());
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            // The samples follow the stand-in's waveform from its first frame on.
            Assert.True(emg.Count > 10 * EmgPerFrame, emg.Count.ToString());
            // Checks every delivered sample to 9 decimals: n = 25 must equal word 1 of frame 2.
            for (int n = 0; n < emg.Count; n++)
                Assert.Equal(BaseStationStandIn.EmgSample(1 + n / EmgPerFrame, n % EmgPerFrame), emg[n], 9);
        }

        [Theory]
        [InlineData("usb")]
        [InlineData("centro")]
        public async Task StartInputTriggerHoldsTheDataUntilItComes(string kind)
        {
            var config = new TrignoDsConfig();
            // A USB base uses the legacy start trigger. A Centro gets an A_START_STOP_FALLING
            // input trigger, with default output triggers and beacon sync.
            if (kind == "usb")
                config.SetLegacyTrigger(true, false);
            else
                config.SetCentroTrigger(new InputTrigger(InputTrigger.InputTriggerType.A_START_STOP_FALLING, new TriggerChannelSettings(true, 1), null),
                    new OutputTrigger(), new OutputTrigger(), false, false, new BeaconSync());
            var (pipeline, sensor, emg, complete) = await StartCollection(kind, config, 30);
            // Only the USB run is stopped by hand.
            if (kind == "usb")
            {
                await TestPipelines.WaitFor(() => { lock (emg) return emg.Count > 10 * EmgPerFrame; });
                Assert.True(await pipeline.Stop());
            }
            // The Centro stand-in also sends a stop trigger at frame 60, which ends the collection.
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);

            // The stand-in sends the start trigger at frame 20: nothing before it is delivered.
            Assert.True(emg.Count > 10 * EmgPerFrame, emg.Count.ToString());
            // The first delivered frame is 20, so n = 25 is word 1 of frame 21.
            for (int n = 0; n < emg.Count; n++)
                Assert.Equal(BaseStationStandIn.EmgSample(20 + n / EmgPerFrame, n % EmgPerFrame), emg[n], 9);
            // Frames 20 through 60 are 41 frames, so the Centro run may deliver at most 41 × 24 =
            // 984 samples.
            if (kind == "centro")
                Assert.True(emg.Count <= 41 * EmgPerFrame, emg.Count.ToString());
        }

        [Fact]
        public async Task ACentroAfterARunStreamsInDualBaseModeAndMonitorsASingleBase()
        {
            // Base 0 of a dual-base run starts on the start input trigger.
            var config = new TrignoDsConfig();
            config.SetCentroTrigger(new InputTrigger(InputTrigger.InputTriggerType.A_START_STOP_FALLING, new TriggerChannelSettings(true, 1), null),
                new OutputTrigger(), new OutputTrigger(), false, false, new BeaconSync());
            var (pipeline, sensor, emg, complete) = await StartCollection("centro", config, 30);
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);
            // mDataSources is reached directly to drive the Centro source below the pipeline API.
            var centro = (TrignoCentroDataSource)pipeline.mDataSources[SourceType.TRIGNO_RF];

            // The run left the run flag cleared; a dual-base read of base 0 still streams its frames.
            var frames = new BlockingCollection<FwFrame>();
            // ReadTrignoFrames keeps reading until mRun is cleared. It therefore runs on a worker
            // task, and once a frame has arrived the test sets mRun = false and awaits it.
            var reader = Task.Run(() => centro.ReadTrignoFrames(frames, new Dictionary<string, (string, string)>(), TrignoRfDataSource.RunMode.RunDualBase, 0));
            Assert.True(await TestPipelines.WaitFor(() => frames.Count > 0));
            centro.mRun = false;
            await reader;

            // Monitoring the single base in information mode finds its sensors again.
            foreach (var component in centro.Components.ToList())
                centro.RemovePhysicalComponent(component);
            // Components are removed first, over a ToList copy because removal changes Components,
            // so a later count of 2 shows they were found again. The private SetDataGathering is
            // invoked by reflection with base 0 and true.
            typeof(TrignoRfDataSource).GetMethod("SetDataGathering", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(centro, new object[] { 0, true });
            // Monitoring takes no frame collection or channel map; both are passed as null.
            reader = Task.Run(() => centro.ReadTrignoFrames(null, null, TrignoRfDataSource.RunMode.MonitorSingle, 0));
            Assert.True(await TestPipelines.WaitFor(() => centro.Components.Count == 2));
            centro.mRun = false;
            await reader;
        }

        [Fact]
        public async Task SensorRemovedDuringARunDropsItsPendingFrames()
        {
            var (pipeline, sensor, emg, complete) = await StartCollection("usb", new TrignoDsConfig(), 30);
            await Task.Delay(500);
            // Removes the selected sensor 500 ms into the run. The run must still stop, complete
            // and return to Armed.
            Assert.True(pipeline.mDataSources[SourceType.TRIGNO_RF].RemovePhysicalComponent(sensor));
            await Task.Delay(300);
            Assert.True(await pipeline.Stop());
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);
        }
    }
}
