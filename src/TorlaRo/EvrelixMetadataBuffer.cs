using System;
using System.Runtime.InteropServices;

namespace TorlaRo
{
    /// <summary>
    /// Sensor metadata passed between the native host and the delegates; Data points to Length
    /// bytes owned by the native side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct EvrelixMetadataBuffer
    {
        public int Length;
        public IntPtr Data;
    }
}
