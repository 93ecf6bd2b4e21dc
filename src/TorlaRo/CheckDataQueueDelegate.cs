using System.Runtime.InteropServices;

namespace TorlaRo
{
    /// <summary>
    /// This delegate is used to loading up the data to poll from the queue
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool CheckDataQueueDelegate();
}
