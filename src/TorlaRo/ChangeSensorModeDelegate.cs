/*
 * Cdecl callback that changes one sensor's mode and reports success as bool.
 */
using System.Runtime.InteropServices;

namespace TorlaRo
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ChangeSensorModeDelegate(ref EvrelixMetadataBuffer protoBuf, string id, string sensorMode);
}
