using System.Runtime.InteropServices;

namespace TorlaRo
{
    /// <summary>
    /// delegate used for information about a specific sensor
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate string GetInformationRequestDelegate(string id, int sensorInformationReq);
}
