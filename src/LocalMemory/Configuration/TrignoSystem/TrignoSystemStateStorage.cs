/*
 * Saves and loads the paired-sensor state file as indented JSON. Construction writes a state with
 * an empty sensor list when the file does not exist, so the first Read finds a parseable file.
 * Read registers the sensor and system-state converters together because the state contains
 * sensors. On any read error it falls back, through Utf8JsonFileReader, to a new empty state.
 */
using Newtonsoft.Json;
using ReaderModels = SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels;
using TrignoSystemStateWriter = SolmeLix.LocalMemory.Configuration.Json.Utf8JsonFileWriter<SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.TrignoSystemState>;
using TrignoSystemStateReader = SolmeLix.LocalMemory.Configuration.Json.Utf8JsonFileReader<SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.TrignoSystemState>;
using Models = SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem {
    internal class TrignoSystemStateStorage {
        private const bool USE_INDENTED_FORMATTING = true;
        private readonly string _filePath;

        public TrignoSystemStateStorage(string filePath) {
            _filePath = filePath;
            if (!System.IO.File.Exists(_filePath)) {
                Write(new Models.TrignoSystemState());
            }
        }

        public void Write(Models.TrignoSystemState systemState) {
            var writer = new TrignoSystemStateWriter(_filePath, USE_INDENTED_FORMATTING);
            // The state goes out as it is; TrignoSystemState and SensorInfo each expose the
            // Version the reader converters dispatch on.
            writer.Write(systemState);
        }

        public Models.TrignoSystemState Read() {
            var converters = new JsonSerializerSettings();
            converters.Converters.Add(new ReaderModels.SensorInfoVersions.SensorInfoJsonConverter());
            converters.Converters.Add(new ReaderModels.TrignoSystemStateVersions.TrignoSystemStateJsonConverter());
            var reader = new TrignoSystemStateReader(_filePath, converters);
            return reader.Read();
        }
    }
}
