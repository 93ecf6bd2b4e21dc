/*
 * Cdecl delegate with no arguments or result, marshalled as a native function pointer.
 */
using System.Runtime.InteropServices;

namespace TorlaRo
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativeSolmeLixInstance();
}
