/*
 * Tests Bluetooth pipelines against StandInAdapter, with sensors chosen by hardware revision
 * through StandInAdapter.SensorsSetting. ScannedPipeline creates a pipeline, scans it and waits
 * for the scan-complete event. One test checks the types and properties of the found sensors. The
 * other selects a sample mode, streams, stops and checks each collected EMG and ACC sample against
 * the counter the adapter sends. Dispose removes the pipelines and clears the sensor setting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using SolmeLix.Components.TrignoBT;
using SolmeLix.Configurations.DataSource;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// Bluetooth pipelines against the stand-in radio, whose sensors are named by SOLMELIX_BT_SENSORS.
    /// </summary>
    public class BluetoothTests : IDisposable
    {
        /// <summary>
        /// The list gives one sensor per entry, so there are two here, as the scan test checks.
        /// </summary>
        public BluetoothTests()
        {
            // Hardware revision 14 has its own class; 29 is named by no case.
            Environment.SetEnvironmentVariable(StandInAdapter.SensorsSetting, "14,29");
        }

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            // Setting the value to null removes the variable for the tests that follow.
            Environment.SetEnvironmentVariable(StandInAdapter.SensorsSetting, null);
        }

        private static async Task<Pipeline> ScannedPipeline(string id)
        {
            var pipeline = TestPipelines.Create(id, SourceType.TRIGNO_BT);
            var scanned = new TaskCompletionSource<bool>();
            // The handler is attached before Scan so that a quick completion is not missed.
            // ScanTimeout is lowered to keep the scan short.
            pipeline.TrignoBtManager.ComponentScanComplete += (s, e) => scanned.TrySetResult(true);
            pipeline.TrignoBtManager.ScanTimeout = 200;
            Assert.True(await pipeline.Scan());
            // WhenAny with a 10-second delay acts as a timeout: Assert.Same passes only if the
            // scan event finished first.
            Assert.Same(scanned.Task, await Task.WhenAny(scanned.Task, Task.Delay(10000)));
            return pipeline;
        }

        [Fact]
        public async Task ScanFindsTheSensorsWithTheirTypesAndProperties()
        {
            var pipeline = await ScannedPipeline("bt-scan");
            var sensors = pipeline.TrignoBtManager.Components.OrderBy(c => c.Name).ToList();

            Assert.Equal(2, sensors.Count);
            Assert.IsType<SensorTrignoBtType14>(sensors[0]);
            // Sorted by name, the first sensor is revision 14 and the second is revision 29, which
            // the scan turns into a SensorTrignoBtType30.
            Assert.IsType<SensorTrignoBtType30>(sensors[1]);
            Assert.Equal(new[] { "14", "29" }, sensors.Select(s => s.Properties.SensorType));
            Assert.Equal(new[] { "SI00001", "SI00002" }, sensors.Select(s => s.Properties.SerialNumber));
            Assert.All(sensors, s => Assert.Equal("Stand-in", s.Properties.ManufacturerName));
            Assert.All(sensors, s => Assert.Equal("Trigno stand-in", s.Properties.ModelName));
            Assert.All(sensors, s => Assert.Equal(3900, s.Properties.Vbatt));
            Assert.All(sensors, s => Assert.Equal(1, s.DefaultMode));
        }

        [Fact]
        public async Task SelectedSensorStreamsEmgAndStopArmsThePipelineAgain()
        {
            var pipeline = await ScannedPipeline("bt-stream");
            var manager = pipeline.TrignoBtManager;
            var sensor = manager.Components.OfType<SensorTrignoBtType14>().Single();
            // This mode runs EMG at 1867 Hz and ACC and GYRO at 133 Hz, which is about 14 EMG
            // samples per ACC sample.
            Assert.True(sensor.SensorConfiguration.SelectSampleMode("EMG (1867 Hz), ACC and GYRO (133 Hz)"));
            Assert.True(await manager.SelectComponentAsync(sensor));
            pipeline.SetActiveDataSources(SourceType.TRIGNO_BT);
            Assert.True(pipeline.ApplyInputConfigurations(new BTDsConfig()));
            var output = new RawOutput(pipeline);
            Assert.True(output.Applied);
            var emg = sensor.Chans.Single(c => c.Name == "EMG 1");
            var accX = sensor.Chans.Single(c => c.Name == "ACC X");
            var complete = new TaskCompletionSource<bool>();
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            pipeline.RunTime = 60;

            Assert.True(await pipeline.Start());
            // Waiting for 14 × 40 = 560 EMG samples gives about 40 ACC samples at the 14:1 rate,
            // which the ACC count check below relies on.
            await TestPipelines.WaitFor(() => output.Samples(emg).Count >= 14 * 40);
            Assert.True(await pipeline.Stop());
            Assert.Same(complete.Task, await Task.WhenAny(complete.Task, Task.Delay(10000)));
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            // The stand-in sends the n-th sample of a channel as 2^15 + n.
            var emgSamples = output.Samples(emg);
            Assert.True(emgSamples.Count >= 14 * 40);
            // Sample n is compared with the channel's scaling of 32768 + n, so the list shows no
            // lost, repeated or reordered samples from the first one on.
            Assert.Equal(Enumerable.Range(0, emgSamples.Count).Select(n => emg.GetScaledSample(32768 + n)), emgSamples);
            var accSamples = output.Samples(accX);
            Assert.True(accSamples.Count >= 40);
            // The short cast makes the ACC raw value wrap: n = 0 gives −32768 and n = 1 gives
            // −32767.
            Assert.Equal(Enumerable.Range(0, accSamples.Count).Select(n => accX.GetScaledSample((short)(32768 + n))), accSamples);
        }
    }
}
