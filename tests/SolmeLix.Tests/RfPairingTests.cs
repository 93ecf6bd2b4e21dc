using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Contracts;
using SolmeLix.EvrelixDevices;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// Pairing, information mode and the base memory on the USB base-station stand-in
    /// (stubs/basestation; pairing on the Centro too), which holds sensors in slots 0 and 1.
    /// Each test leaves the stand-in's slots and flash as it found them.
    /// </summary>
    public class RfPairingTests : IDisposable
    {
        /// <summary>
        /// Every test starts with one base station and no Centro, with no sensor in pairing mode;
        /// the theory changes this itself before scanning.
        /// </summary>
        public RfPairingTests()
        {
            BaseStationStandIn.Set(1, 0);
            BaseStationStandIn.SensorInPairingMode(false);
        }

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            BaseStationStandIn.SensorInPairingMode(false);
            BaseStationStandIn.Set(0, 0);
        }

        /// <summary>
        /// A pipeline with a fresh local memory folder, optionally with base memory switched off,
        /// after a one-second scan.
        /// </summary>
        private static async Task<(Pipeline, ITrignoRfManager, string)> Scanned(string id, bool baseMemory = true)
        {
            var folder = TestPipelines.MemoryFolder(id, true);
            // MemoryFolder only deletes the old folder, so it is created here; settings.json must
            // exist before Create for the pipeline to pick up the base-memory flag.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"Version\":1,\"IsBaseMemoryEnabled\":" + (baseMemory ? "true" : "false") + "}");
            var pipeline = TestPipelines.Create(id, SourceType.TRIGNO_RF);
            var rf = pipeline.TrignoRfManager;
            rf.InformationScanTime = 1;
            // Returns the path of system-state.json next to settings.json, which the base-memory
            // tests read.
            Assert.True(await pipeline.Scan());
            return (pipeline, rf, Path.Combine(folder, "system-state.json"));
        }

        private static async Task<SensorTrignoRf> Pair(ITrignoRfManager rf, int pairNumber = -1)
        {
            BaseStationStandIn.SensorInPairingMode(true);
            Assert.True(await rf.AddTrignoComponent(CancellationToken.None, pairNumber));
            BaseStationStandIn.SensorInPairingMode(false);
            // The expected slot is pairNumber − 1, or slot 2 when no number is given: pair number
            // 3 lands in slot 2, and −1 takes the first free slot after 0 and 1. Single fails if
            // not exactly one sensor sits there.
            return rf.Components.Single(x => x.Slots[0] == (pairNumber > 0 ? pairNumber - 1 : 2));
        }

        /// <summary>
        /// Selects the sensor, arms and streams for half a second.
        /// </summary>
        private static async Task Run(Pipeline pipeline, SensorTrignoRf sensor)
        {
            var complete = new TaskCompletionSource<bool>();
            // The handler is attached before Start so a quick completion cannot be missed;
            // TrySetResult tolerates repeated events.
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            Assert.True(await pipeline.TrignoRfManager.SelectComponentAsync(sensor));
            Assert.True(pipeline.ApplyInputConfigurations(new TrignoDsConfig()));
            Assert.True(pipeline.ApplyOutputConfigurations(new TransformConnector(pipeline).SetUpRawData()));
            // RunTime is only an upper bound here, because Stop is called after 500 ms.
            pipeline.RunTime = 30;
            Assert.True(await pipeline.Start());
            await Task.Delay(500);
            Assert.True(await pipeline.Stop());
            // Waits at most 10 s for CollectionComplete so that a collection which never completes
            // fails the test rather than hanging it.
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);
        }

        [Theory]
        [InlineData(1, 0)]
        [InlineData(0, 1)]
        public async Task PairingPutsTheNewSensorInTheNextFreeSlot(int baseStations, int centros)
        {
            BaseStationStandIn.Set(baseStations, centros);
            var (pipeline, rf, _) = await Scanned("rf-pair");
            // The scan finds the two sensors already paired in slots 0 and 1.
            Assert.Equal(new[] { 0, 1 }, rf.Components.Select(x => x.Slots[0]).OrderBy(x => x));
            SensorTrignoRf added = null;
            rf.ComponentAdded += (s, e) => added = (SensorTrignoRf)e.Component;
            rf.PostPairScanTime = 1;
            rf.SlotAllocationTime = 500;

            BaseStationStandIn.SensorInPairingMode(true);
            Assert.True(await rf.AddTrignoComponent(CancellationToken.None, -1, true));
            Assert.NotNull(added);
            // The added sensor takes slot 2, the first free one, and its Sid also appears at index
            // 2 of the assignment packet.
            Assert.Equal(new[] { 2 }, added.Slots);
            Assert.Equal(0x020002, added.Properties.Sid);
            Assert.Equal(3, rf.Components.Count);
            Assert.Equal(0x020002, rf.GetAssignmentPacket()[2]);
            Assert.True(rf.RemoveTrignoComponent(added));
        }

        [Fact]
        public async Task AnOccupiedSlotIsTakenOverOnlyWithPairingNumberOverwrite()
        {
            var (pipeline, rf, _) = await Scanned("rf-pair-number");
            var first = await Pair(rf, 3);
            BaseStationStandIn.SensorInPairingMode(true);
            // Pair number 3 is held by the first sensor, so with neither dynamic allocation nor
            // overwrite the pairing is refused.
            Assert.False(await rf.AddTrignoComponent(CancellationToken.None, 3));
            rf.PerformDynamicSlotAllocation = true;
            Assert.True(await rf.AddTrignoComponent(CancellationToken.None, 3));
            // With dynamic slot allocation the pairing succeeds, and the sensor in slot 3 carries
            // pair number 3.
            Assert.Equal(3, rf.Components.Single(x => x.Slots[0] == 3).PairNumber);

            rf.PerformDynamicSlotAllocation = false;
            rf.PairingNumberOverwrite = true;
            // With PairingNumberOverwrite the holder of number 3 is dropped: the first sensor is
            // no longer among the components.
            Assert.True(await rf.AddTrignoComponent(CancellationToken.None, 3));
            Assert.DoesNotContain(first, rf.Components);
            // Removing everything from slot 2 up leaves only the two original sensors.
            foreach (var paired in rf.Components.Where(x => x.Slots[0] >= 2))
                Assert.True(rf.RemoveTrignoComponent(paired));
        }

        [Fact]
        public async Task ACancelledPairingEndsAndLeavesTheSlots()
        {
            var (pipeline, rf, _) = await Scanned("rf-pair-cancel");
            var slots = rf.GetAssignmentPacket();

            // No sensor is in pairing mode: the pairing waits until its token is cancelled, or
            // until CancelledPairingCleanup.
            var cts = new CancellationTokenSource();
            // Pairing is started without awaiting it; with no sensor in pairing mode it keeps
            // waiting.
            var pairing = rf.AddTrignoComponent(cts.Token);
            await Task.Delay(300);
            Assert.False(pairing.IsCompleted);
            cts.Cancel();
            // A 5 s bound turns a pairing that ignores cancellation into a test failure instead of
            // a hang.
            Assert.True(await Task.WhenAny(pairing, Task.Delay(5000)) == pairing);
            Assert.False(await pairing);

            pairing = rf.AddTrignoComponent(CancellationToken.None);
            await Task.Delay(300);
            // A pairing on CancellationToken.None can only be ended through
            // CancelledPairingCleanup.
            Assert.True(rf.CancelledPairingCleanup());
            Assert.True(await Task.WhenAny(pairing, Task.Delay(5000)) == pairing);
            Assert.False(await pairing);

            // Neither ended pairing may have changed the slot assignment or added a component.
            Assert.Equal(slots, rf.GetAssignmentPacket());
            Assert.Equal(2, rf.Components.Count);
        }

        [Fact]
        public async Task RemovingASensorFreesItsSlot()
        {
            var (pipeline, rf, _) = await Scanned("rf-remove");
            var sensor = await Pair(rf);
            // While slot 2 is occupied it is not offered; after removal it becomes the first
            // option.
            Assert.DoesNotContain(2, rf.AllocationBandwidthOptions);
            bool removed = false;
            rf.ComponentRemoved += (s, e) => removed = e.Component == sensor;

            Assert.True(rf.RemoveTrignoComponent(sensor));
            Assert.True(removed);
            // A freed slot reads 0 in the assignment packet.
            Assert.Equal(0, rf.GetAssignmentPacket()[2]);
            Assert.Equal(2, rf.AllocationBandwidthOptions.First());
            Assert.Equal(2, rf.Components.Count);
        }

        [Fact]
        public async Task InformationModeReportsBatteryLevels()
        {
            var (pipeline, rf, _) = await Scanned("rf-information");
            // Zeroing both battery fields means the wait below can only pass once information mode
            // has written new readings.
            foreach (var sensor in rf.Components)
                sensor.Properties.mBatteryVoltage = sensor.Properties.mBatteryPercent = 0;

            pipeline.SetActiveDataSources(SourceType.TRIGNO_RF);
            Assert.True(await pipeline.StartInformationStream());
            // The result of WaitFor is not asserted; the checks after stopping decide the outcome.
            await TestPipelines.WaitFor(() => rf.Components.All(sensor => sensor.Properties.BatteryVoltage == 4.0f && sensor.Properties.BatteryPercent > 0));
            Assert.True(await pipeline.StopInformationStream());

            Assert.All(rf.Components, sensor => Assert.Equal(4.0f, sensor.Properties.BatteryVoltage));
            Assert.All(rf.Components, sensor => Assert.True(sensor.Properties.BatteryPercent > 0));
        }

        [Fact]
        public async Task ThePairingMemoryIsWrittenToTheBaseAndReadBackUntilErased()
        {
            var (first, rf, state) = await Scanned("rf-memory-a");
            var sensor = await Pair(rf, 3);
            Assert.Equal(3, sensor.PairNumber);
            await Run(first, sensor);
            // After a run with base memory on, system-state.json lists the paired sensor by its
            // Sid.
            Assert.Contains(new TrignoSystemStateStorage(state).Read().Sensors, x => x.SensorId == 0x020002);
            // Each later pipeline uses a new folder id, so its local memory is empty and pair
            // numbers can only come from the base's flash.
            TestPipelines.RemoveAll();

            // A new pipeline with an empty local memory reads the pair numbers from the flash,
            // also of a sensor paired after such a read.
            var (second, rf2, _) = await Scanned("rf-memory-b");
            // The sensor paired with number 3 in the first pipeline is read back in slot 2.
            Assert.Equal(3, rf2.Components.Single(x => x.Slots[0] == 2).PairNumber);
            await Pair(rf2, 4);
            TestPipelines.RemoveAll();
            var (third, rf3, _) = await Scanned("rf-memory-c");
            // Pair numbers 3 and 4, in slots 2 and 3, both survive, including the sensor paired
            // after the flash had been read.
            Assert.Equal(new[] { 3, 4 }, rf3.Components.Where(x => x.Slots[0] >= 2).OrderBy(x => x.Slots[0]).Select(x => x.PairNumber));

            Assert.True(third.EraseAllFlashMemory());
            TestPipelines.RemoveAll();
            var (fourth, rf4, _) = await Scanned("rf-memory-d");
            // After the erase, no sensor has a pair number; every one reads −1.
            Assert.All(rf4.Components, x => Assert.Equal(-1, x.PairNumber));
            foreach (var paired in rf4.Components.Where(x => x.Slots[0] >= 2))
                Assert.True(rf4.RemoveTrignoComponent(paired));
            Assert.True(fourth.EraseAllFlashMemory());
        }

        [Fact]
        public async Task WithBaseMemoryOffNoSystemStateIsWritten()
        {
            var (pipeline, rf, state) = await Scanned("rf-memory-off", false);
            await Run(pipeline, rf.Components.First());
            // With IsBaseMemoryEnabled false in settings.json, a full run leaves the stored sensor
            // list empty.
            Assert.Empty(new TrignoSystemStateStorage(state).Read().Sensors);
        }
    }
}
