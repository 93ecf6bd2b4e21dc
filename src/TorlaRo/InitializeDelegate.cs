using System.Runtime.InteropServices;

namespace TorlaRo
{

    /// <summary>
    /// Delegate used for configuring the native side to take a list of evrelix sensor, connect to them 
    /// and allow for data collection
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate string InitializeDelegate(ref EvrelixMetadataBuffer protoBuf, int frameThroughput, int channelOrganizationSelection);
}
