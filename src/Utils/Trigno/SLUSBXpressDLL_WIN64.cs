/*
 * Has the same signatures as the 32-bit bindings but loads SiUSBXp_64.dll, which the dispatcher
 * chooses when Environment.Is64BitProcess is true. Handles are IntPtr, so they are eight bytes
 * here and four in the 32-bit class, while every count stays a 32-bit uint. Any change to a
 * signature the dispatcher uses must be made in both classes, since it calls both with the same
 * arguments.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolmeLix.Utils.Trigno
{
    internal class SLUSBXpressDLL_WIN64
    {
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetNumDevices")]
        public static extern int SI_GetNumDevices(ref uint lpdwNumDevices);

        /// <summary>
        /// The device index and flags are uint here; the dispatcher casts them from the caller's
        /// int values.
        /// </summary>
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetProductString")]
        public static extern int SI_GetProductString(uint dwDeviceNum, StringBuilder lpvDeviceString, uint dwFlags);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_Open")]
        public static extern int SI_Open(uint dwDevice, ref IntPtr cyHandle);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_Close")]
        public static extern int SI_Close(IntPtr cyHandle);

        /// <summary>
        /// The dispatcher always passes IntPtr.Zero as the last argument of a read.
        /// </summary>
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_Read")]
        public static extern int SI_Read(IntPtr cyHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned, IntPtr o);

        /// <summary>
        /// Here the last argument is the caller's value cast to IntPtr, unlike reads.
        /// </summary>
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_Write")]
        public static extern int SI_Write(IntPtr cyHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten, IntPtr o);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_DeviceIOControl")]
        public static extern int SI_DeviceIOControl(IntPtr cyHandle, uint dwIoControlCode, byte[] lpInBuffer, uint dwBytesToRead, byte[] lpOutBuffer, uint dwBytesToWrite, ref uint lpdwBytesSucceeded);


        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_FlushBuffers")]
        public static extern int SI_FlushBuffers(IntPtr cyHandle, byte FlushTransmit, byte FlushReceive);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_SetTimeouts")]
        public static extern int SI_SetTimeouts(uint dwReadTimeout, uint dwWriteTimeout);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetTimeouts")]
        public static extern int SI_GetTimeouts(ref uint lpdwReadTimeout, ref uint lpdwWriteTimeout);

        /// <summary>
        /// The native call writes both ref values, and the dispatcher copies them back to the
        /// caller.
        /// </summary>
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_CheckRXQueue")]
        public static extern int SI_CheckRXQueue(IntPtr cyHandle, ref uint lpdwNumBytesInQueue, ref uint lpdwQueueStatus);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_SetBaudRate")]
        public static extern int SI_SetBaudRate(IntPtr cyHandle, uint dwBaudRate);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_SetBaudDivisor")]
        public static extern int SI_SetBaudDivisor(IntPtr cyHandle, ushort wBaudDivisor);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_SetLineControl")]
        public static extern int SI_SetLineControl(IntPtr cyHandle, ushort wLineControl);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_SetFlowControl")]
        public static extern int SI_SetFlowControl(IntPtr cyHandle, byte bCTS_MaskCode, byte bRTS_MaskCode, byte bDTR_MaskCode, byte bDSR_MaskCode, byte bDCD_MaskCode, bool bFlowXonXoff);

        /// <summary>
        /// The status byte comes back through the ref parameter.
        /// </summary>
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetModemStatus")]
        public static extern int SI_GetModemStatus(IntPtr cyHandle, ref byte ModemStatus);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_SetBreak")]
        public static extern int SI_SetBreak(IntPtr cyHandle, ushort wBreakState);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_ReadLatch")]
        public static extern int SI_ReadLatch(IntPtr cyHandle, ref byte lpbLatch);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_WriteLatch")]
        public static extern int SI_WriteLatch(IntPtr cyHandle, byte bMask, byte bLatch);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetPartNumber")]
        public static extern int SI_GetPartNumber(IntPtr cyHandle, ref byte lpbPartNum);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetDeviceProductString")]
        public static extern int SI_GetDeviceProductString(IntPtr cyHandle, byte[] lpProduct, ref byte lpbLength, bool bConvertToASCII);

        /// <summary>
        /// Both parts of the version come back through the ref uint parameters.
        /// </summary>
        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetDLLVersion")]
        public static extern int SI_GetDLLVersion(ref uint HighVersion, ref uint LowVersion);

        [DllImport("SiUSBXp_64.dll", EntryPoint = "SI_GetDriverVersion")]
        public static extern int SI_GetDriverVersion(ref uint HighVersion, ref uint LowVersion);
    }
}
