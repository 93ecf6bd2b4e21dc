/*
 * Drives TRIGNO_RF and TRIGNO_LINK pipelines against serial bases registered through
 * SerialBaseStandIn.Use, and compares every delivered sample with the value the base sends. Each
 * test first builds its bases and registers the whole mBases list, and only then creates the
 * pipeline through TestPipelines.Create, so registration must come before creation. A test waits
 * for a scan either through Scan's result or through ComponentScanComplete. A run ends with Stop,
 * after which CollectionComplete must fire and the pipeline must return to Armed. The last test
 * parses hand-built ANT frames directly, with no pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Configurations.DataSource;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// IDisposable lets xUnit call Dispose after each test, tearing down the pipelines and bases
    /// that test created.
    /// </summary>
    public class LinkTests : IDisposable
    {
        /// <summary>
        /// Every base a test creates, kept so Use can register them all together and Dispose can
        /// release them.
        /// </summary>
        private readonly List<SerialBaseStandIn> mBases = new List<SerialBaseStandIn>();

        public void Dispose()
        {
            // Pipelines are removed first, then Use is called with no bases, and only after that
            // is each base disposed, so no pipeline or registration still refers to a base when it
            // goes away.
            TestPipelines.RemoveAll();
            SerialBaseStandIn.Use();
            mBases.ForEach(b => b.Dispose());
        }

        /// <summary>
        /// Adds links bases created with "link", registers all of mBases (including any added
        /// earlier) and creates a pipeline with only the TRIGNO_LINK source; links = 2 gives the
        /// two-link setups below, addressed as links 0 and 1 by the manager calls.
        /// </summary>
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
        public async Task LiteBaseStreamsASensorThroughTheRfSource()
        {
            // A single "lite" base is registered before the pipeline exists, and the RF source
            // then reports it as Trigno Lite.
            mBases.Add(new SerialBaseStandIn("lite"));
            SerialBaseStandIn.Use(mBases.ToArray());
            var pipeline = TestPipelines.Create("lite", SourceType.TRIGNO_RF);
            var rf = pipeline.TrignoRfManager;
            Assert.Equal("Trigno Lite", pipeline.DataSourceInfo[SourceType.TRIGNO_RF].Single()["Hardware Name"]);
            // A one-unit information scan keeps Scan short; after it the base shows two
            // components, and only the slot-0 sensor is given a sample mode and selected.
            rf.InformationScanTime = 1;
            Assert.True(await pipeline.Scan());
            Assert.Equal(2, rf.Components.Count);
            var sensor = rf.Components.Single(x => x.Slots[0] == 0);
            sensor.SelectSampleMode("EMG_IM_2G_250DPS");
            Assert.True(await rf.SelectComponentAsync(sensor));
            Assert.True(pipeline.ApplyInputConfigurations());
            var output = new RawOutput(pipeline);
            Assert.True(output.Applied);
            var complete = new TaskCompletionSource<bool>();
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            pipeline.RunTime = 30;

            Assert.True(await pipeline.Start());
            // Waits for more than 10 * 24 = 240 EMG samples, that is more than ten full frames,
            // before stopping.
            await TestPipelines.WaitFor(() => output.Samples(sensor.TrignoChannels[0]).Count > 10 * 24);
            Assert.True(await pipeline.Stop());
            // Stop returning true is not enough: CollectionComplete must also fire within 10 s,
            // and the pipeline must be back in Armed.
            Assert.Same(complete.Task, await Task.WhenAny(complete.Task, Task.Delay(10000)));
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            // The stand-in's sawtooth from its first frame on; 24 EMG words a frame.
            var emg = output.Samples(sensor.TrignoChannels[0]);
            Assert.True(emg.Count > 10 * 24, emg.Count.ToString());
            // Sample n is word n % 24 of frame 1 + n / 24, since the count starts at frame 1; for
            // n = 50 that is frame 3, word 2. Both sides are rounded to 9 decimals, so differences
            // below that do not fail the comparison.
            var sent = Enumerable.Range(0, emg.Count).Select(n => BaseStationStandIn.EmgSample(1 + n / 24, n % 24));
            Assert.Equal(sent.Select(v => Math.Round(v, 9)), emg.Select(v => Math.Round(v, 9)));
        }

        [Fact]
        public void LinkOnlyPipelineListsTheLink()
        {
            var pipeline = LinkPipeline("link-info", 1);

            var info = Assert.Single(pipeline.DataSourceInfo[SourceType.TRIGNO_LINK]);
            Assert.Equal("Trigno Link", info["Hardware Name"]);
            // The three firmware groups of the one link are joined with " | ".
            Assert.Equal("01-02 | 03-04 | 05-06", info["Firmware Version"]);
            // ToString renders the hex literal in decimal, so the expected Link ID string is
            // "1193046".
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
            // AdaptiveScanTime, set just above, lives on the concrete TrignoLinkDataSource, hence
            // the cast. Each link then gets its own device list by index: ANT types for link 0 and
            // BLE types for link 1.
            Assert.True(manager.SetANTDevices(0, new[] { SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP, SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER }));
            Assert.True(manager.SetBTDevices(1, new[] { SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR, SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR }));
            var scanned = new TaskCompletionSource<bool>();
            manager.ComponentScanComplete += (s, e) => scanned.TrySetResult(true);
            // Scan returning true is not relied on alone; the test also waits up to 60 s for
            // ComponentScanComplete before it looks for components.
            Assert.True(await pipeline.Scan());
            Assert.Same(scanned.Task, await Task.WhenAny(scanned.Task, Task.Delay(60000)));

            // The heart-rate strap is picked by its sensor number. The BLE insole is picked by its
            // class SensorTrignoLinkMoticon, not by a device type.
            var heartRate = manager.Components.OfType<SensorTrignoLinkANT>().Single(c => c.SensorNumber == 0x1234);
            // The Link reports the bike power meter as type 17, found and streamed as BIKE_POWER.
            var power = manager.Components.OfType<SensorTrignoLinkANT>().Single(c => c.DeviceType == SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER);
            var cadence = manager.Components.Single(c => c is SensorTrignoLinkBT bt && bt.DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR);
            var insole = manager.Components.OfType<SensorTrignoLinkMoticon>().Single();
            Assert.True(await manager.SelectComponentAsync(heartRate));
            Assert.True(await manager.SelectComponentAsync(power));
            // Only the two ANT sensors were selected, yet every component, the BLE ones included,
            // must be Allocated, so the BLE sensors need no SelectComponentAsync here.
            Assert.All(manager.Components, c => Assert.Equal(SelectionState.Allocated, c.State));

            // Restricts the run to the link source before it is configured with a default
            // LinkDsConfig.
            pipeline.SetActiveDataSources(SourceType.TRIGNO_LINK);
            Assert.True(pipeline.ApplyInputConfigurations(new LinkDsConfig()));
            var output = new RawOutput(pipeline);
            Assert.True(output.Applied);
            var complete = new TaskCompletionSource<bool>();
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            pipeline.RunTime = 60;
            // Looks up a channel by name with Single, so each checked name must occur exactly once
            // on its sensor.
            List<double> Samples(SensorTrignoLink sensor, string name) => output.Samples(sensor.Chans.Single(c => c.Name == name));

            var checkedChannels = new (SensorTrignoLink, string)[]
            {
                (heartRate, "Heart Rate"), (power, "Power"), (cadence, "Cumulative Wheel Revolutions"), (cadence, "Cumulative Crank Revolutions"),
                (insole, "Pressure A"), (insole, "Ground Reaction Force"), (insole, "COP X"), (insole, "COP Y")
            };

            Assert.True(await pipeline.Start());
            // Waits up to 30 s for all eight channels in checkedChannels to hold at least ten
            // samples. RunTime 60 only caps the run, which is ended by Stop.
            await TestPipelines.WaitFor(() => checkedChannels.All(c => Samples(c.Item1, c.Item2).Count >= 10), 30000);
            Assert.True(await pipeline.Stop());
            Assert.Same(complete.Task, await Task.WhenAny(complete.Task, Task.Delay(10000)));
            Assert.Equal(Pipeline.ProcessState.Armed, pipeline.CurrentState);

            // What the stand-in sends in its n-th packet of each sensor (stubs/serialbase/serialbase.py).
            void Sent(SensorTrignoLink sensor, string name, Func<int, double> value)
            {
                // Compares the whole delivered list exactly, without rounding, with value(0),
                // value(1) and so on. Every packet from the first must therefore arrive in order,
                // with none missing or repeated.
                var samples = Samples(sensor, name);
                Assert.True(samples.Count >= 10, $"{name}: {samples.Count} samples");
                Assert.Equal(Enumerable.Range(0, samples.Count).Select(value), samples);
            }
            // Heart rate cycles through 60 to 159: packet 105 gives 60 + 5 = 65.
            Sent(heartRate, "Heart Rate", n => 60 + n % 100);
            // Power is the constant 40π in every packet, matched exactly as a double.
            Sent(power, "Power", n => 40 * Math.PI);
            Sent(cadence, "Cumulative Wheel Revolutions", n => n);
            // Crank revolutions advance twice as fast as wheel revolutions: packet 3 gives 3 and
            // 6.
            Sent(cadence, "Cumulative Crank Revolutions", n => 2 * n);
            // Every insole frame is split over two packets.
            Sent(insole, "Pressure A", n => n);
            Sent(insole, "Ground Reaction Force", n => 500 + n);
            // The centre-of-pressure values are fractional: for n = 3, COP X is 1.5 and COP Y is
            // -0.75.
            Sent(insole, "COP X", n => n / 2.0);
            Sent(insole, "COP Y", n => -n / 4.0);
        }

        [Fact]
        public async Task ASecondScanKeepsEachLinksSensorsAndSlotsAndLeavesOutWhatDoesNotConnect()
        {
            var pipeline = LinkPipeline("link-rescan", 2);
            var manager = pipeline.TrignoLinkManager;
            var source = (TrignoLinkDataSource)manager;
            // Runs one scan and waits for all of it. It subscribes a fresh handler, resets
            // AdaptiveScanTime and waits up to 60 s for ComponentScanComplete. It then
            // unsubscribes, so handlers do not pile up across scans, and waits for DatasourceState
            // to return to NONE before the test goes on.
            async Task Scan()
            {
                var scanned = new TaskCompletionSource<bool>();
                EventHandler<ComponentScanCompletedEventArgs> done = (s, e) => scanned.TrySetResult(true);
                manager.ComponentScanComplete += done;
                source.AdaptiveScanTime = 1;
                Assert.True(await pipeline.Scan());
                Assert.Same(scanned.Task, await Task.WhenAny(scanned.Task, Task.Delay(60000)));
                manager.ComponentScanComplete -= done;
                Assert.True(await TestPipelines.WaitFor(() => source.DatasourceState == EXCLUSIVE_STATE.NONE));
            }
            Assert.True(manager.SetANTDevices(0, new[] { SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP, SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER }));
            Assert.True(manager.SetBTDevices(1, new[] { SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR, SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR }));
            await Scan();
            // Every ANT sensor found is selected. Then the BLE cadence sensor is removed, which
            // leaves link 0's two ANT sensors and link 1's insole.
            foreach (var ant in manager.Components.OfType<SensorTrignoLinkANT>())
            {
                Assert.True(await manager.SelectComponentAsync(ant));
            }
            Assert.True(manager.RemoveLinkComponent(manager.Components.Single(c => c is SensorTrignoLinkBT bt && bt.DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR)));
            // The insole takes one of link 1's 3 slots; link 0 holds the two ANT sensors.
            Assert.Equal(3, manager.SupportedNumberOfSlots(1));

            // The stand-in's BLE heart-rate strap is found but never connects; its right insole
            // connects but never answers a command.
            Assert.True(manager.SetBTDevices(1, new[] { SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR, SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP, SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR }));
            // Rescans with link 1's new list of three BLE types while the earlier components stay
            // in place.
            await Scan();
            // Six components: the three kept from the first scan (two ANT sensors and the left
            // insole), plus the re-found cadence sensor, the strap and the right insole.
            Assert.Equal(6, manager.Components.Count);
            var strap = manager.Components.Single(c => c is SensorTrignoLinkBT bt && bt.DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP);
            // Only the strap, which never connects, stays Available; every other component is
            // Allocated.
            Assert.Equal(SelectionState.Available, strap.State);
            Assert.All(manager.Components.Where(c => c != strap), c => Assert.Equal(SelectionState.Allocated, c.State));

            pipeline.SetActiveDataSources(SourceType.TRIGNO_LINK);
            // Configuration runs on a worker task and only has to finish within 20 s; its result
            // is not asserted. The check is that the silent right insole does not hold
            // ApplyInputConfigurations past 20 s.
            var applied = Task.Run(() => pipeline.ApplyInputConfigurations(new LinkDsConfig()));
            Assert.Same(applied, await Task.WhenAny(applied, Task.Delay(20000)));
        }

        [Fact]
        public void TheBleFrequencySetReachesEveryLink()
        {
            var pipeline = LinkPipeline("link-frequencies", 2);
            var manager = pipeline.TrignoLinkManager;
            // Link 1's map is read before the change so the test can show that the new set
            // replaced it.
            var before = manager.GetBLEchannelMap(1);

            // One call on the data source, with no link index, sets the BLE frequency set.
            // Afterwards link 0's map differs from link 1's earlier one, and both links report the
            // same map.
            Assert.True(((TrignoLinkDataSource)manager).SetBLEfrequencySet(2, 14, 20, 42));
            Assert.NotEqual(before, manager.GetBLEchannelMap(0));
            Assert.Equal(manager.GetBLEchannelMap(0), manager.GetBLEchannelMap(1));
        }

        [Fact]
        public void AntSpeedAcrossTheCounterWrapsAndAtStandstill()
        {
            // Built directly as a SPEED_SENSOR. The circumference 2.0 is set in UserDefinedFields
            // before LoadConfiguration, and before any frame is parsed.
            var wheel = new SensorTrignoLinkANT(Guid.NewGuid(), (byte)SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_SENSOR, 1, 0, 0);
            wheel.UserDefinedFields["Circumference"] = 2.0;
            wheel.LoadConfiguration();
            // Event time in 1/1024 s and revolution count, both 16 bits: one turn a second over the
            // wrap of each counter, then a repeated event while the wheel stands.
            foreach (var (time, revolutions) in new[] { (65000, 65535), (488, 0), (1512, 1), (1512, 1) })
            {
                // Bytes 4-5 carry the event time and bytes 6-7 the revolution count, each low byte
                // first; the first four bytes are zero.
                var data = new byte[] { 0, 0, 0, 0, (byte)time, (byte)(time >> 8), (byte)revolutions, (byte)(revolutions >> 8) };
                wheel.ParseFrames(new TrignoFrame(wheel.Id, 0, 0, 0, 0, 0, false, SourceType.TRIGNO_LINK, data));
            }
            // Four frames give three samples, since the first only sets the reference. Frame 2:
            // time 488 - 65000 + 65536 = 1024 ticks (1 s) and revolutions 0 - 65535 + 65536 = 1,
            // so speed is 1 × 2.0 / 1 = 2 and distance is 2. Frame 3 adds 1024 ticks and one turn:
            // speed 2, distance 4. Frame 4 repeats both counters: speed 0, distance stays 4.
            Assert.Equal(new List<double> { 2, 2, 0 }, wheel.Chans[0].Samples);
            Assert.Equal(new List<double> { 2, 4, 4 }, wheel.Chans[1].Samples);
        }
    }
}
