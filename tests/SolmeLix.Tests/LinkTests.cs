using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RJCP.IO.Ports;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Configurations.DataSource;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    public class LinkTests : IDisposable
    {
        private readonly List<SerialBaseStandIn> mBases = new List<SerialBaseStandIn>();

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            Environment.SetEnvironmentVariable(SerialPortStream.PortsVariable, null);
            mBases.ForEach(b => b.Dispose());
        }

        private Pipeline LinkPipeline(string id, int links)
        {
            for (int i = 0; i < links; i++)
            {
                mBases.Add(new SerialBaseStandIn("link"));
            }
            SerialBaseStandIn.Use(mBases.ToArray());
            return TestPipelines.Create(id, SourceType.TRIGNO_LINK);
        }

        [Fact]
        public void LinkOnlyPipelineListsTheLink()
        {
            var pipeline = LinkPipeline("link-info", 1);

            var info = Assert.Single(pipeline.DataSourceInfo[SourceType.TRIGNO_LINK]);
            Assert.Equal("Trigno Link", info["Hardware Name"]);
            Assert.Equal("01-02 | 03-04 | 05-06", info["Firmware Version"]);
            Assert.Equal((0x123456).ToString(), info["Link ID"]);
            Assert.Equal(1, pipeline.TrignoLinkManager.LinkCount());
        }

        [Fact]
        public async Task AntAndBleSensorsAreFoundSelectedAndStreamed()
        {
            // Link 0 works in ANT mode, link 1 in BLE mode (TrignoLinkDataSource.LoadDeviceInfo).
            var pipeline = LinkPipeline("link-stream", 2);
            var manager = pipeline.TrignoLinkManager;
            ((TrignoLinkDataSource)manager).AdaptiveScanTime = 1;
            Assert.True(manager.SetANTDevices(0, new[] { SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP }));
            Assert.True(manager.SetBTDevices(1, new[] { SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR, SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR }));
            var scanned = new TaskCompletionSource<bool>();
            manager.ComponentScanComplete += (s, e) => scanned.TrySetResult(true);
            Assert.True(await pipeline.Scan());
            Assert.Same(scanned.Task, await Task.WhenAny(scanned.Task, Task.Delay(60000)));

            var heartRate = manager.Components.OfType<SensorTrignoLinkANT>().Single();
            var cadence = manager.Components.Single(c => c is SensorTrignoLinkBT bt && bt.DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR);
            var insole = manager.Components.OfType<SensorTrignoLinkMoticon>().Single();
            Assert.Equal(0x1234u, ((SensorTrignoLinkANT)heartRate).SensorNumber);
            Assert.True(await manager.SelectComponentAsync(heartRate));
            Assert.All(manager.Components, c => Assert.Equal(SelectionState.Allocated, c.State));

            pipeline.SetActiveDataSources(SourceType.TRIGNO_LINK);
            Assert.True(pipeline.ApplyInputConfigurations(new LinkDsConfig()));
            var output = new RawOutput(pipeline, heartRate, cadence, insole);
            Assert.True(output.Applied);
            var complete = new TaskCompletionSource<bool>();
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            pipeline.RunTime = 60;
            List<double> Samples(SensorTrignoLink sensor, string name) => output.Samples(sensor.Chans.Single(c => c.Name == name));

            Assert.True(await pipeline.Start());
            for (int i = 0; i < 100 && Samples(insole, "COP X").Count < 10; i++)
            {
                await Task.Delay(100);
            }
            Assert.True(await pipeline.Stop());
            Assert.Same(complete.Task, await Task.WhenAny(complete.Task, Task.Delay(10000)));
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            // What the stand-in sends in its n-th packet of each sensor (stubs/serialbase/serialbase.py).
            void Sent(SensorTrignoLink sensor, string name, Func<int, double> value)
            {
                var samples = Samples(sensor, name);
                Assert.True(samples.Count >= 10, $"{name}: {samples.Count} samples");
                Assert.Equal(Enumerable.Range(0, samples.Count).Select(value), samples);
            }
            Sent(heartRate, "Heart Rate", n => 60 + n % 100);
            Sent(cadence, "Cumulative Wheel Revolutions", n => n);
            Sent(cadence, "Cumulative Crank Revolutions", n => 2 * n);
            // Every insole frame is split over two packets.
            Sent(insole, "Pressure A", n => n);
            Sent(insole, "Ground Reaction Force", n => 500 + n);
            Sent(insole, "COP X", n => n / 2.0);
            Sent(insole, "COP Y", n => -n / 4.0);
        }
    }
}
