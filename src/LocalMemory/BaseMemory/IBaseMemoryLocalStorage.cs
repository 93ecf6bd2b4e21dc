using SolmeLix.DataSources;

namespace SolmeLix.LocalMemory.BaseMemory
{
    // Automatically called by the datasource when the device is connected to and disconnected from
    // It is expected that when reading from memory, the file already exists
    // Should be thought of as persistent memory
    internal interface IBaseMemoryLocalStorage
    {
        /// <summary>
        /// Loading happens when the output configuration is applied and saving when streaming
        /// stops. Reading expects the file to exist.
        /// </summary>
        bool IsMemoryEnabled { get; }

        // Called by pipeline.ApplyOutputConfigurations
        void LoadSystemStateFromStorage(TrignoRfDataSource rfds);

        // Called by pipeline.StopStreaming
        void SaveSystemStateToStorage(TrignoRfDataSource rfds);
    }
}
