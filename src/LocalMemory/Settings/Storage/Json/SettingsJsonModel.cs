/*
 * JSON settings model at version 1 with base memory enabled by default; Default builds a new
 * instance on every call.
 */
namespace SolmeLix.LocalMemory.Settings.Storage.Json {
    internal class SettingsJsonModel : ISettings {
        private const int CURRENT_VERSION = 1;
        public int Version { get; set; } = CURRENT_VERSION;
        public bool IsBaseMemoryEnabled { get; set; } = true;
        public static SettingsJsonModel Default => new SettingsJsonModel();
    }
}
