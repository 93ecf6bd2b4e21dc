/*
 * Read-only settings view exposing only whether base memory is enabled.
 */
using SolmeLix.LocalMemory.Configuration.Json;

namespace SolmeLix.LocalMemory.Settings
{
    public interface ISettings
    {
        bool IsBaseMemoryEnabled { get; }
    }
}
