using SolmeLix.DataSources;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.BaseMemory
{
    /// <summary>
    /// Load and Save do nothing; IsMemoryEnabled just reports the constructor value.
    /// </summary>
    internal class DisabledBaseMemoryLocalStorage : IBaseMemoryLocalStorage
    {
        public DisabledBaseMemoryLocalStorage(bool memoryEnable)
        {
            IsMemoryEnabled = memoryEnable;
        }
        public bool IsMemoryEnabled { get; }

        public void LoadSystemStateFromStorage(TrignoRfDataSource rfds)
        {
            
        }

        public void SaveSystemStateToStorage(TrignoRfDataSource rfds)
        {
            
        }
    }
}
