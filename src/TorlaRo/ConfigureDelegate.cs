/*
 * Cdecl callback that takes four trigger flags and reports configuration success as bool.
 */
using System.Runtime.InteropServices;

namespace TorlaRo
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ConfigureDelegate(bool globalTriggerEnable, bool startInput, bool stopInput, bool outputTriggers);
}
