/*
 * Backs settings with a single JSON file. TryInitialize writes the default settings, indented,
 * only when the file is missing. ReadSettings returns what the reader yields, which is a default
 * SettingsJsonModel when the file cannot be read.
 */
using SolmeLix.LocalMemory.Settings.Storage.Json;

using SolmeLix.LocalMemory.Configuration.Json;

namespace SolmeLix.LocalMemory.Settings.Storage.File {
    internal class FileSettingsStorage : ISettingsStorage {
        private readonly string _filePath;
        private readonly Utf8JsonFileReader<SettingsJsonModel> _reader;

        public FileSettingsStorage(string filePath) {
            _filePath = filePath;
            _reader = new Utf8JsonFileReader<SettingsJsonModel>(filePath);
        }

        public void TryInitialize() {
            if (System.IO.File.Exists(_filePath))
                return;
            var writer = new Utf8JsonFileWriter<SettingsJsonModel>(_filePath, true);
            writer.Write(SettingsJsonModel.Default);
        }

        public ISettings ReadSettings() {
            return _reader.Read();
        }
    }
}
