/*
 * Declares the shared-library bindings used on systems other than Windows. They take int counts
 * and a ulong handle, so the dispatcher passes its caller's values through without conversion.
 * Each method maps through its EntryPoint to the export of the same name in libSiUSBXp.so, which
 * is resolved on first call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SolmeLix.Utils.Trigno
{
    internal class SLUSBXpressDLL_UNIX
    {

        [DllImport("libSiUSBXp.so", EntryPoint="SI_GetNumDevices")]
        public static extern int SI_GetNumDevices(ref int lpdwNumDevices);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_GetProductString")]
        public static extern int SI_GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_Open")]
        public static extern int SI_Open(int dwDevice, ref ulong cyHandle);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_Close")]
        public static extern int SI_Close(ulong cyHandle);

        /// <summary>
        /// ref byte is marshaled as a pointer to that byte, so the native call writes straight into
        /// the caller's storage, without the copy the Windows path makes.
        /// </summary>
        [DllImport("libSiUSBXp.so", EntryPoint = "SI_Read")]
        public static extern int SI_Read(ulong cyHandle, ref byte lpBuffer, int dwBytesToRead, ref int lpdwBytesReturned, int lpOverlapped);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_Write")]
        public static extern int SI_Write(ulong cyHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten, uint lpOverlapped);

        /// <summary>
        /// Uses the same native export as the array overload above; only the managed parameter
        /// types differ, so callers can pass either an array or a reference to its first byte.
        /// </summary>
        [DllImport("libSiUSBXp.so", EntryPoint = "SI_Write")]
        public static extern int SI_Write(ulong cyHandle, ref byte lpBuffer, int dwBytesToWrite, ref int lpdwBytesWritten, int lpOverlapped);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_SetTimeouts")]
        public static extern int SI_SetTimeouts(int dwReadTimeout, int dwWriteTimeout);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_GetTimeouts")]
        public static extern int SI_GetTimeouts(ref int dwReadTimeout, ref int dwWriteTimeout);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_CheckRXQueue")]
        public static extern int SI_CheckRXQueue(ulong cyHandle, ref uint lpdwNumBytesInQueue, ref uint lpdwQueueStatus);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_CancelIo")]
        public static extern int SI_CancelIo(ulong cyHandle);

        [DllImport("libSiUSBXp.so", EntryPoint = "SI_FlushBuffers")]
        public static extern int SI_FlushBuffers(ulong cyHandle, byte FlushTransmit, byte FlushReceive);

    }
}
