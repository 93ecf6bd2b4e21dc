/*
 * Sets up the on-disk store: it picks a directory, creates it if needed, and builds trigger,
 * system-state and settings storage for three JSON files inside it. Construction touches disk,
 * because TrignoSystemStateStorage writes its file when absent and SettingsManager reads settings
 * at once.
 */
namespace SolmeLix.LocalMemory
{
    using System;
    using System.IO;

    using Settings;

    internal class LocalMemory : ILocalMemory
    {
        public string LocalDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evrelix, Inc", "Trigno Discover", "BaseMemory");

        internal LocalMemory(string localDirOverride)
        {
            // Only the empty string keeps the default path under the user's application data
            // folder.
            if (localDirOverride != "")
            {
                LocalDirectory = localDirOverride;
            }
            if (!Directory.Exists(LocalDirectory))
            {
                Directory.CreateDirectory(LocalDirectory);
            }

            Trigger = new Configuration.Trigger.TriggerStorage(
                Path.Combine(LocalDirectory, "triggers.json"));

            TrignoSystemState = new Configuration.TrignoSystem.TrignoSystemStateStorage(
                Path.Combine(LocalDirectory, "system-state.json"));

            Settings = new SettingsManager(Path.Combine(LocalDirectory, "settings.json"));
        }

        public Configuration.Trigger.TriggerStorage Trigger { get; }

        public Configuration.TrignoSystem.TrignoSystemStateStorage TrignoSystemState { get; }
        
        public SettingsManager Settings { get; }
    }
}
