using SolmeLix.LocalMemory.Configuration.Trigger;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Settings;

namespace SolmeLix.LocalMemory
{
    // Exposes both the public settings and state of the local memory
    internal interface ILocalMemory
    {
        /// <summary>
        /// Local folder plus the stored trigger, system state and settings.
        /// </summary>
        string LocalDirectory { get; }
        TriggerStorage Trigger { get; }
        TrignoSystemStateStorage TrignoSystemState { get; }
        SettingsManager Settings { get; }
    }
}
