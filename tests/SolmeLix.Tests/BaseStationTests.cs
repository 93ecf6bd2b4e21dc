using System;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Utils.TrignoConfiguration;
using Xunit;

namespace SolmeLix.Tests
{
    /// <summary>
    /// Finding the bases and reading what they are, through the base-station stand-in (stubs/basestation).
    /// </summary>
    public class BaseStationTests : IDisposable
    {
        public BaseStationTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before every test.
            // Without it, counts set by an earlier test would still be in the environment.
            BaseStationStandIn.Set(0, 0);
        }

        public void Dispose()
        {
            TestPipelines.RemoveAll();
            BaseStationStandIn.Set(0, 0);
        }

        /// <summary>
        /// One case has a single base station and the other a single Centro. Each kind reports its
        /// ID under its own key, so idKey picks the entry to check.
        /// </summary>
        [Theory]
        [InlineData(1, 0, "Trigno Base Station", "29-19 | 15-06 | 08-06 | 20-08 | 01-00", "Base ID", "3861")]
        [InlineData(0, 1, "Trigno Centro", "06-00-00 | 04-00", "Centro ID", "7973")]
        public void ABaseIsListedWithItsIdAndFirmware(int baseStations, int centros, string name, string firmware, string idKey, string id)
        {
            BaseStationStandIn.Set(baseStations, centros);
            var pipeline = TestPipelines.Create("rf-info", SourceType.TRIGNO_RF);

            // With exactly one base configured, the RF source must list exactly one info entry.
            var info = Assert.Single(pipeline.DataSourceInfo[SourceType.TRIGNO_RF]);
            Assert.Equal(name, info["Hardware Name"]);
            Assert.Equal(firmware, info["Firmware Version"]);
            Assert.Equal(id, info[idKey]);
        }

        [Fact]
        public void TheFrequencySetIsChangedAndReadBack()
        {
            BaseStationStandIn.Set(1, 0);
            var pipeline = TestPipelines.Create("rf-frequency", SourceType.TRIGNO_RF);

            // The set is changed through the pipeline and then read back from base 0 through the
            // manager, so the change must reach the base.
            Assert.True(pipeline.ChangeFrequencySet(FREQUENCY_SETS.C));
            Assert.True(pipeline.TrignoRfManager.GetFrequencySet(0, out var set));
            Assert.Equal(FREQUENCY_SETS.C, set);
        }

        [Fact]
        public void WithoutBasesThereIsNoRfSourceAndASimulatedPipelineIsUnaffected()
        {
            // No Set call here, so the constructor's zero counts apply and no RF source is found.
            var rf = TestPipelines.Create("rf-none", SourceType.TRIGNO_RF);
            Assert.False(rf.DataSourceInfo.ContainsKey(SourceType.TRIGNO_RF));
            // Asking for the RF manager without an RF source throws rather than returning null.
            Assert.Throws<PipelineException>(() => rf.TrignoRfManager);

            var simulated = TestPipelines.Create("simulated-no-base", SourceType.SIMULATED);
            Assert.NotNull(simulated.TrignoSimulatedManager);
        }
    }
}
