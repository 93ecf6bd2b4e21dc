/*
 * Saves a CentroTriggerConfiguration as indented JSON and loads it back. Write wraps the
 * configuration in WriterTriggerConfiguration, whose nested writer models each carry a Version.
 * Read registers one version-aware converter per model type so that those tagged objects become
 * current models again. Each call builds its own reader or writer from the stored path, so the
 * instance holds no other state. Read shares Utf8JsonFileReader's fallback: on any failure it
 * returns a new default configuration.
 */
using ReaderModels = SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels;
using Writer = SolmeLix.LocalMemory.Configuration.Json.Utf8JsonFileWriter<SolmeLix.LocalMemory.Configuration.Trigger.WriterModels.WriterTriggerConfiguration>;
using Reader = SolmeLix.LocalMemory.Configuration.Json.Utf8JsonFileReader<SolmeLix.LocalMemory.Triggers.CentroTriggerConfiguration>;
using WriterModels = SolmeLix.LocalMemory.Configuration.Trigger.WriterModels;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Trigger
{
    public class TriggerStorage
    {
        private const bool USE_INDENTED_FORMATTING = true;
        private readonly string _filePath;

        public TriggerStorage(string filePath) {
            _filePath = filePath;
        }

        public void Write(Triggers.CentroTriggerConfiguration triggerConfiguration) {
            var writer = new Writer(_filePath, USE_INDENTED_FORMATTING);
            writer.Write(new WriterModels.WriterTriggerConfiguration(triggerConfiguration));
        }

        public Triggers.CentroTriggerConfiguration Read() {
            // Despite its name, this is the whole settings object handed to the reader, converters
            // included.
            var converters = new JsonSerializerSettings();
            // We are actually only using the latest converters for write,
            // but it is to some degree a fail-safe for an improperly
            // constructed input object which doesn't represent an existing model
            converters.Converters.Add(new ReaderModels.BeaconSyncVersions.BeaconSyncJsonConverter());
            converters.Converters.Add(new ReaderModels.ChannelSettingsVersions.ChannelSettingsJsonConverter());
            converters.Converters.Add(new ReaderModels.InputTriggerVersions.InputTriggerJsonConverter());
            converters.Converters.Add(new ReaderModels.OutputTriggerVersions.OutputTriggerJsonConverter());
            converters.Converters.Add(new ReaderModels.TriggerConfigurationVersions.TriggerConfigurationJsonConverter());
            
            var reader = new Reader(_filePath, converters);
            return reader.Read();
        }
    }
}
