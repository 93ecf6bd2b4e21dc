/*
 * Checks base settings and Centro features on bases from BaseStationStandIn.Set: video sync, DAC
 * channels, frequency sets, sensor identification, firmware checks, wired analog input, event
 * markers, trigger configuration and a firmware update. Scan creates the pipeline and returns the
 * event args of its ComponentScanComplete. Select puts a sensor in the fixed sample mode. Start
 * and Stop wrap configuration, raw output, collection of delivered frames and the wait for
 * CollectionComplete. Tests that change the static LatestFirmware strings restore them in finally,
 * because every other test shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Channels.Trigno;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Contracts;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Exceptions;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoCentro;
using SolmeLix.Utils.TrignoConfiguration;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// Base settings and the Centro extras on the base-station stand-in (stubs/basestation).
    /// </summary>
    public class RfSettingsTests : IDisposable
    {
        private const string Mode = "EMG_IM_2G_250DPS";

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            BaseStationStandIn.Set(0, 0);
        }

        /// <summary>
        /// Sets the base counts for the requested kind, runs one short information scan, and
        /// returns the manager with the scan's event args captured by the handler.
        /// </summary>
        private static async Task<(Pipeline, ITrignoRfManager, ComponentScanCompletedEventArgs)> Scan(string kind)
        {
            BaseStationStandIn.Set(kind == "usb" ? 1 : 0, kind == "centro" ? 1 : 0);
            var pipeline = TestPipelines.Create("rfsettings-" + kind, SourceType.TRIGNO_RF);
            var rf = pipeline.TrignoRfManager;
            rf.InformationScanTime = 1;
            ComponentScanCompletedEventArgs scan = null;
            rf.ComponentScanComplete += (s, e) => scan = e;
            Assert.True(await pipeline.Scan());
            return (pipeline, rf, scan);
        }

        /// <summary>
        /// Finds the sensor by its first slot, sets the sample mode before selecting it, and fails
        /// the test if selection fails.
        /// </summary>
        private static async Task<SensorTrignoRf> Select(ITrignoRfManager rf, int slot)
        {
            var sensor = rf.Components.Single(x => x.Slots[0] == slot);
            sensor.SelectSampleMode(Mode);
            Assert.True(await rf.SelectComponentAsync(sensor));
            return sensor;
        }

        /// <summary>
        /// Configures with the given input configuration (null: from local trigger memory) and raw
        /// data output, starts, and collects the frames delivered until stopped or complete.
        /// </summary>
        private static async Task<(List<FrameData>, TaskCompletionSource<bool>)> Start(Pipeline pipeline, TrignoDsConfig config)
        {
            Assert.True(config == null ? pipeline.ApplyInputConfigurations() : pipeline.ApplyInputConfigurations(config));
            Assert.True(pipeline.ApplyOutputConfigurations(new TransformConnector(pipeline).SetUpRawData()));
            var frames = new List<FrameData>();
            var complete = new TaskCompletionSource<bool>();
            // The lock is shared with the tests that read frames while the run goes on.
            pipeline.CollectionDataReady += (s, e) =>
            {
                lock (frames)
                    frames.AddRange(e.Data.Where(f => f != null));
            };
            pipeline.CollectionComplete += (s, e) => complete.TrySetResult(true);
            pipeline.RunTime = 30;
            Assert.True(await pipeline.Start());
            return (frames, complete);
        }

        /// <summary>
        /// Stop must succeed and CollectionComplete must fire within 10 s.
        /// </summary>
        private static async Task Stop(Pipeline pipeline, TaskCompletionSource<bool> complete)
        {
            Assert.True(await pipeline.Stop());
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);
        }

        [Fact]
        public async Task BaseSettingsAreSetAndReadBack()
        {
            var (pipeline, rf, _) = await Scan("usb");

            // With base 0 set to THIRTY_SEVEN, DoubleTimeActive is true; DISABLED turns it off
            // again.
            Assert.True(rf.SetVideoSyncOutputControl(0, VIDEO_SYNC_FREQUENCY.THIRTY_SEVEN));
            Assert.True(rf.GetVideoSyncOutputControl(0, out var frequency));
            Assert.Equal(VIDEO_SYNC_FREQUENCY.THIRTY_SEVEN, frequency);
            Assert.True(rf.DoubleTimeActive());
            Assert.True(rf.SetVideoSyncOutputControl(0, VIDEO_SYNC_FREQUENCY.DISABLED));
            Assert.False(rf.DoubleTimeActive());

            // The DAC output channel of the selected sensor's slot carries its first channel.
            var sensor = await Select(rf, 1);
            // After the slot-1 sensor is selected, the DAC configuration is written and read back
            // from base 0 as 32 entries. Entry 1 has slot 1 and mirrors the sensor's first
            // channel: signed, with the same sample size. Entry 0, whose sensor is unselected, has
            // sample size 0.
            Assert.True(rf.SetDacChannelConfigurationControl());
            Assert.True(rf.GetDacChannelConfigurationControl(0, out var dac));
            Assert.Equal(32, dac.Length);
            Assert.Equal(1, dac[1].slot);
            Assert.True(dac[1].signedSamples);
            Assert.Equal(sensor.TrignoChannels[0].SampleSize, dac[1].sampleSize);
            Assert.Equal(0, dac[0].sampleSize);
        }

        [Fact]
        public void FrequencySetOfOneBaseIsChangedAlone()
        {
            // Two USB bases. The call without a base index sets set A; the call with index 1
            // changes only base 1, so base 0 keeps A.
            BaseStationStandIn.Set(2, 0);
            var pipeline = TestPipelines.Create("rfsettings-frequency", SourceType.TRIGNO_RF);
            Assert.True(pipeline.ChangeFrequencySet(FREQUENCY_SETS.A));

            Assert.True(pipeline.ChangeFrequencySet(FREQUENCY_SETS.C, 1));
            Assert.True(pipeline.TrignoRfManager.GetFrequencySet(0, out var first));
            Assert.True(pipeline.TrignoRfManager.GetFrequencySet(1, out var second));
            Assert.Equal((FREQUENCY_SETS.A, FREQUENCY_SETS.C), (first, second));
        }

        [Fact]
        public async Task SensorIdentificationHoldsTheBaseUntilStopped()
        {
            var (pipeline, rf, _) = await Scan("usb");
            var sensor = rf.Components.Single(x => x.Slots[0] == 0);

            // An SID not on the base is refused, while the scanned sensor's SID starts
            // identification.
            Assert.False(rf.SensorIdentification(0x123456));
            Assert.True(rf.SensorIdentification(sensor.Properties.Sid));
            // While identification runs, the base is busy and TurnOffAllSensors throws
            // BaseUSBBusyException until StopSensorIdentification.
            Assert.Throws<BaseUSBBusyException>(() => rf.TurnOffAllSensors(0));
            rf.StopSensorIdentification();
            Assert.True(rf.TurnOffAllSensors(0));
        }

        [Theory]
        [InlineData("usb")]
        [InlineData("centro")]
        public async Task OutOfDateSensorFirmwareIsReportedUnlessIgnored(string kind)
        {
            // Saved so that finally restores the shared static.
            string latest = LatestFirmware.Avanti;
            try
            {
                // The stand-in's sensors run 40-44.
                LatestFirmware.Avanti = "40-45";
                var (pipeline, rf, scan) = await Scan(kind);
                var sids = rf.Components.Select(x => x.Properties.Sid.ToString()).OrderBy(x => x);
                // Every scanned sensor appears, keyed by its SID as a string; each value pairs the
                // sensor's version with the required one.
                Assert.Equal(sids, scan.OutOfDateSensors.Keys.OrderBy(x => x));
                Assert.Equal(("40-44", "40-45"), scan.OutOfDateSensors.Values.First());

                // With IgnoreFirmwareRequirements set, a second scan reports none; the added
                // handler overwrites scan with the new args.
                rf.IgnoreFirmwareRequirements = true;
                rf.ComponentScanComplete += (s, e) => scan = e;
                Assert.True(await pipeline.Scan());
                Assert.Empty(scan.OutOfDateSensors);
            }
            finally
            {
                LatestFirmware.Avanti = latest;
            }
        }

        [Theory]
        [InlineData("usb")]
        [InlineData("centro")]
        public void BaseWithOutOfDateFirmwareIsRefused(string kind)
        {
            string latestBase = LatestFirmware.Base, latestCentro = LatestFirmware.Centro;
            try
            {
                // The stand-in's bases run 29-19 | 15-06 | 08-06 | 20-08 and 06-00-00 | 04-00.
                LatestFirmware.Base = "29-19 | 15-07 | 08-06 | 20-08";
                LatestFirmware.Centro = "06-00-00 | 04-01";
                BaseStationStandIn.Set(kind == "usb" ? 1 : 0, kind == "centro" ? 1 : 0);
                Assert.Throws<BaseFirmwareOutOfDateException>(() => TestPipelines.Create("rfsettings-old-" + kind, SourceType.TRIGNO_RF));
            }
            finally
            {
                LatestFirmware.Base = latestBase;
                LatestFirmware.Centro = latestCentro;
            }
        }

        [Fact]
        public async Task WiredAnalogChannelsStreamTheirSamples()
        {
            var (pipeline, rf, _) = await Scan("centro");
            // Two channels at 24 kHz, default input muxes and output gains, and gain V2 on all six
            // inputs; the 2 in the expected values below is that gain.
            var settings = new WiredAnalogInputSettings(WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.FIRST_TWO_CHANNELS_24kHz,
                new WiredAnalogInputSettings.InputMux[6],
                Enumerable.Repeat(WiredAnalogInputSettings.InputGain.V2, 6).ToArray(),
                new WiredAnalogInputSettings.OutputGain[6]);
            Assert.True(rf.SetWiredAnalogInputConfiguration(0, settings));
            Assert.True(rf.GetWiredAnalogInputConfigurations(0, out var readBack));
            // Assert.Same means the manager hands back the very settings object it was given.
            Assert.Same(settings, readBack);
            // No RF sensor is selected, so the run's first frames are analog ones.
            var wired = rf.Components.OfType<WiredAnalogInputComponent>().Single();

            var (frames, complete) = await Start(pipeline, new TrignoDsConfig());
            List<double> Samples(int c)
            {
                lock (frames)
                    return frames.SelectMany(f => f.SensorData.Where(d => d.Id == wired.Id)).SelectMany(d => d.ChannelData[c].Data).ToList();
            }
            // Waits for more than 20 frames of 324 samples, that is 6480, on each channel.
            await TestPipelines.WaitFor(() => Samples(0).Count > 20 * 324 && Samples(1).Count > 20 * 324);
            await Stop(pipeline, complete);

            // The stand-in's analog stream starts at frame 4; sample j of channel c in frame fn is
            // 1000 * ((fn * 324 + j) % 4096) + c, 24 bits scaled by 4.096 V / 2^23 and the input gain 2.
            for (int c = 0; c < 2; c++)
            {
                var samples = Samples(c);
                Assert.True(samples.Count > 20 * 324, samples.Count.ToString());
                // Samples before n = 3 × 324 = 972 are skipped, so the check starts at frame 4.
                // Example: n = 972, c = 1 gives fn = 4, j = 0, (4 × 324) % 4096 = 1296, raw value
                // 1296001, and 4.096 × 1296001 / 8388608 / 2 ≈ 0.3164065.
                for (int n = 3 * 324; n < samples.Count; n++)
                {
                    int fn = 1 + n / 324, j = n % 324;
                    Assert.Equal(4.096 * (1000 * ((fn * 324 + j) % 4096) + c) / (1 << 23) / 2, samples[n], 9);
                }
            }
        }

        [Fact]
        public async Task EventButtonMarkerShowsInTheFrameData()
        {
            var (pipeline, rf, _) = await Scan("centro");
            // Button 1 is enabled in local trigger memory, and base 0 is told to mark its rising
            // edge.
            pipeline.LocalTriggerMemory.Write(new CentroTriggerConfiguration { IsEventButton1Enabled = true });
            Assert.True(rf.SetEventMarkerConfiguration(0, new EventMarkerSettings(new[] { new EventMarkerSettings.EventMarker(MarkerSource.BUTTON_1, MarkerType.RISING_EDGE) })));
            var channel = rf.Components.OfType<EventMarkerComponent>().Single().TrignoChannels.Single();
            await Select(rf, 0);

            // Start with null makes the run take its trigger settings from local memory.
            var (frames, complete) = await Start(pipeline, null);
            // Stops as soon as any frame carries a marker.
            await TestPipelines.WaitFor(() => { lock (frames) return frames.Any(f => f.EventMarkers.Any()); });
            await Stop(pipeline, complete);

            // The stand-in presses button 1 once, 500 us into frame 30 (the time is in seconds).
            var marker = frames.SelectMany(f => f.EventMarkers).Single();
            // Exactly one marker is found across all frames, and it is tied to the event marker
            // component's channel.
            Assert.Equal(channel.Id, marker.Id);
            Assert.Equal(0.0005, marker.EventTime, 9);
        }

        [Fact]
        public async Task TriggerConfigurationFromLocalMemoryIsWhatTheBaseReceives()
        {
            var (pipeline, rf, _) = await Scan("centro");
            await Select(rf, 0);
            // Every field of the Centro trigger configuration gets a non-default value, and Start
            // with null takes them from local memory.
            pipeline.LocalTriggerMemory.Write(new CentroTriggerConfiguration
            {
                InputTrigger = new InputTrigger(InputTrigger.InputTriggerType.A_START_FALLING_B_STOP_RISING,
                    new TriggerChannelSettings(true, 1), new TriggerChannelSettings(false, 2), 1, 2, 3),
                StartOutputTrigger = new OutputTrigger(OutputTrigger.OutputTriggerType.RISING_EDGE, new TriggerChannelSettings(false, 3), 0x012345),
                StopOutputTrigger = new OutputTrigger(OutputTrigger.OutputTriggerType.FALLING_EDGE, new TriggerChannelSettings(true, 4), 0x000102),
                BeaconSync = new BeaconSync(true, 5, new TriggerChannelSettings(false, 1), 0x030405),
                IsStartInputTriggerEnabled = true,
                IsStopInputTriggerEnabled = true
            });

            // The stand-in answers an armed input trigger with a start at frame 20 and a stop at 60.
            var (frames, complete) = await Start(pipeline, null);
            // No Stop is called: the input trigger's stop ends the run, which must complete within
            // 10 s.
            Assert.True(await Task.WhenAny(complete.Task, Task.Delay(10000)) == complete.Task);

            var comm = ((TrignoCentroDataSource)rf).mTrignoComms[0];
            var received = new byte[0];
            // Asks base 0 directly for its trigger configuration, a 22-byte reply, and compares it
            // byte for byte with a fixed expected array.
            Assert.Equal(ERROR_CODE.SUCCESS, comm.SendCommandWithReplyCentro(PACKET_TYPE.GET_TRIGGER_CONFIGURATION, ref received, 22, out _));
            Assert.Equal(new byte[] { 0, 0x02, 0x01, 0x82, 1, 2, 3, 0x02, 0x01, 0x23, 0x45, 0x83, 0x01, 0x00, 0x01, 0x02, 0x04, 0x85, 0x03, 0x04, 0x05, 0x81 }, received);
        }

        [Fact]
        public async Task FirmwareUpdateFileIsSentBlockByBlock()
        {
            // One Centro and no USB base.
            BaseStationStandIn.Set(0, 1);
            var pipeline = TestPipelines.Create("rfsettings-firmware", SourceType.TRIGNO_RF);
            var path = Path.Combine(Path.GetTempPath(), "solmelix-tests", "firmware.bin");
            // 3000 bytes counting 0 to 255 repeatedly make 11 full 256-byte blocks and a last
            // block of 184 bytes. Base 0 then gets the file by name and path, and the test expects
            // TestFirmwareUpdate to return 0.
            File.WriteAllBytes(path, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());

            // The stand-in takes 256 bytes per block and keeps the file only when every block came
            // in order; the update runs from it in the bootloader, and the file is deleted after.
            Assert.Equal(0, pipeline.TrignoRfManager.TestFirmwareUpdate(0, "firmware.bin", path));
        }
    }
}
