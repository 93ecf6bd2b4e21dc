using System;
using SolmeLix.LocalMemory.Settings.Storage.File;
using SolmeLix.LocalMemory.Settings.Storage.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Settings {
    /// <summary>
    /// Loads settings once, at construction. Any failure falls back to defaults instead of
    /// throwing.
    /// </summary>
    public class SettingsManager {
        public ISettings Settings { get; }

        public SettingsManager(string dirPath) {
            try {
                var fileStorage = new FileSettingsStorage(dirPath);
                fileStorage.TryInitialize();
                Settings = fileStorage.ReadSettings();
            } catch (Exception ex) {
                // Opening and closing braces in the exception text are doubled before it is passed
                // to the trace message.
                ApiTrace.Message(ex.ToString().Replace("{", "{{").Replace("}", "}}") + $"\r\nCould not read settings");
                Settings = SettingsJsonModel.Default;
            }
        }
    }
}
