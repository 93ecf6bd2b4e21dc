/*
 * Three memory operation modes, numbered in order: On is 0, Hybrid 1, Off 2.
 */
#pragma warning disable 1591
namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal enum MEMORY_OPERATIONS
    {
        On,
        Hybrid,
        Off
    }
}
#pragma warning restore 1591
