using System.Runtime.InteropServices;

namespace TorlaRo
{
    /// <summary>
    /// Delegate used for polling a single dataframe from the frame queue
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool PollDataDelegate(ref EvrelixFrameBuffer Data);
}
