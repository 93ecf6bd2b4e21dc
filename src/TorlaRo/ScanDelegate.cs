using System.Runtime.InteropServices;

namespace TorlaRo
{
    /// <summary>
    /// Delegate used for getting the scan results from native side, scans for sensors
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate string ScanDelegate(ref EvrelixMetadataBuffer protoBuf);
}
