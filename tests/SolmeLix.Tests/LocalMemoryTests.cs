/*
 * Writes a Centro trigger configuration through a pipeline's local trigger memory and checks that
 * it reads back unchanged. Also checks the settings file the local memory creates: its defaults,
 * and how a fresh SettingsManager reads an edited or empty file. Each test starts from a removed
 * memory folder, and Dispose takes every pipeline out of the controller.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SolmeLix.EvrelixDevices;
using SolmeLix.LocalMemory.Settings;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    public class LocalMemoryTests : IDisposable
    {
        public void Dispose()
        {
            TestPipelines.RemoveAll();
        }

        [Fact]
        public void TriggerConfigurationReadsBackAsWrittenWithNullChannels()
        {
            TestPipelines.MemoryFolder("lm-triggers", true);
            var p = TestPipelines.Create("lm-triggers", SourceType.SIMULATED);
            var written = new CentroTriggerConfiguration
            {
                InputTrigger = new InputTrigger(InputTrigger.InputTriggerType.A_START_RISING_B_STOP_FALLING,
                    new TriggerChannelSettings(false, 2), null, 1, 2, 3),
                StartOutputTrigger = new OutputTrigger(OutputTrigger.OutputTriggerType.RISING_EDGE, new TriggerChannelSettings(true, 1), 40),
                IsEventButton2Enabled = true,
                IsStartInputTriggerEnabled = true
            };

            p.LocalTriggerMemory.Write(written);
            var read = p.LocalTriggerMemory.Read();

            // ChannelB was passed as null, and StopOutputTrigger and BeaconSync were never set,
            // yet the read result has both objects; their channels must come back null, not as
            // some default channel.
            Assert.Null(read.InputTrigger.ChannelB);
            Assert.Null(read.StopOutputTrigger.Channel);
            Assert.Null(read.BeaconSync.Channel);
            // Comparing JSON serialisations checks every public property at once without relying
            // on equality members of the trigger types.
            Assert.Equal(JsonConvert.SerializeObject(written), JsonConvert.SerializeObject(read));
        }

        [Fact]
        public void SettingsFileIsCreatedWithDefaultsAndReadBack()
        {
            var folder = TestPipelines.MemoryFolder("lm-settings", true);
            var p = TestPipelines.Create("lm-settings", SourceType.SIMULATED);
            var file = Path.Combine(folder, "settings.json");

            Assert.True(p.mLocalMemory.Settings.Settings.IsBaseMemoryEnabled);
            // The template holds the opposite values (0, false), so a property that is missing
            // from the file fails the comparison instead of matching by chance.
            Assert.Equal(new { Version = 1, IsBaseMemoryEnabled = true },
                JsonConvert.DeserializeAnonymousType(File.ReadAllText(file), new { Version = 0, IsBaseMemoryEnabled = false }));
            Assert.True(File.Exists(Path.Combine(folder, "system-state.json")));

            File.WriteAllText(file, "{\"Version\":1,\"IsBaseMemoryEnabled\":false}");
            // A new SettingsManager reads the file directly, so the edited value is seen without
            // going through the pipeline.
            Assert.False(new SettingsManager(file).Settings.IsBaseMemoryEnabled);

            File.WriteAllText(file, "");
            // An empty file yields the default of base memory enabled rather than a failure.
            Assert.True(new SettingsManager(file).Settings.IsBaseMemoryEnabled);
        }
    }
}
