using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using SolmeLix.Components.TrignoBT;
using SolmeLix.Configurations;
using SolmeLix.Configurations.DataSource;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// Bluetooth pipelines against the stand-in radio, whose sensors are named by SOLMELIX_BT_SENSORS.
    /// </summary>
    public class BluetoothTests : IDisposable
    {
        public BluetoothTests()
        {
            // Hardware revision 14 has its own class; 29 is named by no case.
            Environment.SetEnvironmentVariable(StandInAdapter.SensorsSetting, "14,29");
        }

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            Environment.SetEnvironmentVariable(StandInAdapter.SensorsSetting, null);
        }

        private static async Task<Pipeline> ScannedPipeline(string id)
        {
            var pipeline = TestPipelines.Create(id, SourceType.TRIGNO_BT);
            var scanned = new TaskCompletionSource<bool>();
            pipeline.TrignoBtManager.ComponentScanComplete += (s, e) => scanned.TrySetResult(true);
            pipeline.TrignoBtManager.ScanTimeout = 200;
            Assert.True(await pipeline.Scan());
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
            Assert.IsType<SensorTrignoBtType30>(sensors[1]);
            Assert.Equal(new[] { "14", "29" }, sensors.Select(s => s.Properties.SensorType));
            Assert.Equal(new[] { "SI00001", "SI00002" }, sensors.Select(s => s.Properties.SerialNumber));
            Assert.All(sensors, s => Assert.Equal("Stand-in", s.Properties.ManufacturerName));
            Assert.All(sensors, s => Assert.Equal(3900, s.Properties.Vbatt));
            Assert.All(sensors, s => Assert.Equal(1, s.DefaultMode));
        }

        [Fact]
        public async Task SelectedSensorStreamsEmgAndStopArmsThePipelineAgain()
        {
            var pipeline = await ScannedPipeline("bt-stream");
            var manager = pipeline.TrignoBtManager;
            var sensor = manager.Components.OfType<SensorTrignoBtType14>().Single();
            Assert.True(sensor.SensorConfiguration.SelectSampleMode("EMG (1867 Hz), ACC and GYRO (133 Hz)"));
            Assert.True(await manager.SelectComponentAsync(sensor));
            pipeline.SetActiveDataSources(SourceType.TRIGNO_BT);
            Assert.True(pipeline.ApplyInputConfigurations(new BTDsConfig()));
            var raw = new TransformRawData();
            raw.ConfigureTransform(sensor.Chans);
            pipeline.TransformManager.AddTransform(raw);
            var output = new OutputConfig();
            sensor.Chans.ForEach(c => output.MapGuid(c.Id, sensor.Id));
            Assert.True(pipeline.ApplyOutputConfigurations(output));

            var emg = sensor.Chans.Single(c => c.Name == "EMG 1");
            var accX = sensor.Chans.Single(c => c.Name == "ACC X");
            var received = new Dictionary<Guid, List<double>> { [emg.Id] = new List<double>(), [accX.Id] = new List<double>() };
            var complete = new TaskCompletionSource<bool>();
            pipeline.CollectionDataReady += (s, e) =>
            {
                lock (received)
                {
                    foreach (var channel in e.Data.SelectMany(f => f.SensorData).Where(d => d.Id == sensor.Id).SelectMany(d => d.ChannelData))
                    {
                        if (received.ContainsKey(channel.Id))
                        {
                            received[channel.Id].AddRange(channel.Data);
                        }
                    }
                }
            };
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            pipeline.RunTime = 60;

            Assert.True(await pipeline.Start());
            for (int i = 0; i < 100 && received[emg.Id].Count < 14 * 40; i++)
            {
                await Task.Delay(100);
            }
            Assert.True(await pipeline.Stop());
            Assert.Same(complete.Task, await Task.WhenAny(complete.Task, Task.Delay(10000)));
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            // The stand-in sends the n-th sample of a channel as 2^15 + n.
            lock (received)
            {
                Assert.True(received[emg.Id].Count >= 14 * 40);
                for (int n = 0; n < received[emg.Id].Count; n++)
                {
                    Assert.Equal(emg.GetScaledSample(32768 + n), received[emg.Id][n], 9);
                }
                Assert.True(received[accX.Id].Count >= 40);
                for (int n = 0; n < received[accX.Id].Count; n++)
                {
                    Assert.Equal(accX.GetScaledSample((short)(32768 + n)), received[accX.Id][n], 9);
                }
            }
        }
    }
}
