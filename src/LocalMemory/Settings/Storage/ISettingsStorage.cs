/*
 * Settings storage: TryInitialize returns nothing, and ReadSettings returns an ISettings view.
 */
namespace SolmeLix.LocalMemory.Settings.Storage
{
    internal interface ISettingsStorage
    {
        void TryInitialize();
        ISettings ReadSettings();
    }
}
