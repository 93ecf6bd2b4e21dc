/*
 * Exposes a managed entry point to a native USB library and routes every call to either a 32-bit
 * or a 64-bit build of it. Each public method in TrignoCentro tests Environment.Is64BitProcess,
 * forwards its arguments to the matching import class and returns the native Int32 result
 * unchanged. The two import classes declare the same Cdecl functions and differ only in the DLL
 * file they load. Read copies bytes between caller memory and a managed array around the native
 * call, and no state is kept between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Stateless dispatcher. A process keeps its bitness for its whole life, so every call from one
    /// process reaches the same DLL. P/Invoke resolves a library only when one of its functions is
    /// first called, so this class does not load the other DLL.
    /// </summary>
    internal class TrignoCentro
    {
        #region Wrapper Functions

        #region Device Enumeration
        /// <summary>
        /// Returns number of connected Trigno Centro devices.
        /// </summary>
        /// <param name="numDevices"></param>
        /// <returns></returns>
        public static Int32 GetNumDevices(ref Int32 numDevices)
        {
            // The value goes through a local so numDevices is written back only after the native
            // call returns. Its incoming value still reaches the DLL, because ref marshals in both
            // directions.
            int tmp = numDevices;
            int retVal;
            // The process bitness decides, not the operating system's, so a 32-bit process on
            // 64-bit Windows still uses CentroUSB_32.dll.
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.GetNumDevices(ref tmp);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.GetNumDevices(ref tmp);
            }
            numDevices = tmp;
            // The native return code is passed through as is, and the device count arrives only
            // through numDevices.
            return retVal;
        }
        /// <summary>
        /// Returns device information.
        /// </summary>
        /// <param name="dwDeviceNum"></param>
        /// <param name="lpvDeviceString"></param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        public static Int32 GetProductString(Int32 dwDeviceNum, StringBuilder lpvDeviceString, Int32 dwFlags)
        {
            // lpvDeviceString is marshaled as a writable buffer sized by its Capacity, using the
            // default ANSI character set because the imports set no CharSet. The caller must
            // therefore give it room for the whole product string before the call.
            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.GetProductString(dwDeviceNum, lpvDeviceString, dwFlags);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.GetProductString(dwDeviceNum, lpvDeviceString, dwFlags);
            }
            return retVal;

        }
        /// <summary>
        /// Opens connection to a specified device.
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <returns></returns>
        public static Int32 Open(Int32 deviceIndex)
        {
            // deviceIndex is passed unchanged and is not checked here. Read, Write, FlushBuffers,
            // SetTimeouts and Close take the same index afterwards.
            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.Open(deviceIndex);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.Open(deviceIndex);
            }

            return retVal;
        }
        /// <summary>
        /// Closes connection to a device.
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <returns></returns>
        public static Int32 Close(Int32 deviceIndex)
        {
            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.Close(deviceIndex);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.Close(deviceIndex);
            }
            return retVal;
        }
        #endregion Device Enumeration

        #region Read and Write Buffers
        /// <summary>
        /// Reads a specified length from the connected device.
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <param name="endpointIndex"></param>
        /// <param name="rxBuffer"></param>
        /// <param name="bytesToRead"></param>
        /// <param name="bytesReturned"></param>
        /// <returns></returns>
        public static Int32 Read(Int32 deviceIndex, Byte endpointIndex, ref Byte rxBuffer, Int32 bytesToRead, ref Int32 bytesReturned)
        {
            // rxBuffer is the first byte of the caller's block. GetBuffer copies bytesToRead bytes
            // from it into a managed array, because the import takes Byte[] rather than a
            // reference.
            byte[] data = GetBuffer(ref rxBuffer, bytesToRead);
            // Same local-copy pattern as GetNumDevices: bytesReturned is updated only after the
            // native call.
            int tmp = bytesReturned;

            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.Read(deviceIndex, endpointIndex, data, bytesToRead, ref tmp);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.Read(deviceIndex, endpointIndex, data, bytesToRead, ref tmp);
            }
            bytesReturned = tmp;

            // All bytesToRead bytes are copied back, not just bytesReturned. For example, with
            // bytesToRead 64 and bytesReturned 10, bytes 10 to 63 receive whatever data holds
            // there. That is the caller's own earlier content unless the native call wrote over
            // it.
            SetBuffer(ref rxBuffer, bytesToRead, data);
            return retVal;
        }

        /// <summary>
        /// Writes the specified buffer to the associated device.
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <param name="endpointIndex"></param>
        /// <param name="txBuffer"></param>
        /// <param name="bytesToWriteLength"></param>
        /// <param name="bytesWritten"></param>
        /// <returns></returns>
        public static Int32 Write(Int32 deviceIndex, Byte endpointIndex, Byte[] txBuffer, Int32 bytesToWriteLength, ref Int32 bytesWritten)
        {
            // txBuffer goes to the DLL as a pinned array, and bytesToWriteLength is passed as
            // given. The caller keeps it within txBuffer's length.
            int tmp = bytesWritten;

            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.Write(deviceIndex, endpointIndex, txBuffer, bytesToWriteLength, ref tmp);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.Write(deviceIndex, endpointIndex, txBuffer, bytesToWriteLength, ref tmp);
            }
            bytesWritten = tmp;

            return retVal;
        }

        /// <summary>
        /// Reads dwBytes bytes starting at the address of lpBuffer, so lpBuffer must begin a block
        /// with at least that many bytes. The fixed statement pins memory so the garbage collector
        /// cannot move it while the pointer is in use.
        /// </summary>
        private unsafe static byte[] GetBuffer(ref byte lpBuffer, int dwBytes)
        {
            byte[] returnBuffer = new byte[dwBytes];
            fixed (byte* cbuf = &lpBuffer, dbuf = returnBuffer)
            {
                // A dwBytes of 0 yields an empty array and reads nothing.
                for (int i = 0; i < dwBytes; i++)
                {
                    returnBuffer[i] = cbuf[i];
                }
            }
            return returnBuffer;
        }

        /// <summary>
        /// Reverse of GetBuffer: writes dwBytes bytes from source into memory starting at lpBuffer.
        /// source must hold at least dwBytes bytes, and the caller's block must have room for them.
        /// </summary>
        private unsafe static void SetBuffer(ref byte lpBuffer, int dwBytes, byte[] source)
        {
            fixed (byte* cbuf = source, dbuf = &lpBuffer)
            {
                for (int i = 0; i < dwBytes; i++)
                {
                    dbuf[i] = cbuf[i];
                }
            }
        }
        #endregion Read and Write Buffers

        #region Library Utility
        /// <summary>
        /// Clears the read and write buffers at the driver endpoint level.
        /// </summary>
        /// <param name="deviceIndex"></param>
        public static Int32 FlushBuffers(Int32 deviceIndex)
        {
            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.FlushBuffers(deviceIndex);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.FlushBuffers(deviceIndex);
            }
            return retVal;
        }
        /// <summary>
        /// Sets the read and write timeouts for all ports of a device to a specified value.
        /// </summary>
        /// <param name="deviceIndex"></param>
        /// <param name="dwReadTimeout"></param>
        /// <param name="dwWriteTimeout"></param>
        public static Int32 SetTimeouts(Int32 deviceIndex, Int32 dwReadTimeout, Int32 dwWriteTimeout)
        {
            // Both timeouts are passed unchanged, with no range check in the wrapper.
            int retVal;
            if (Environment.Is64BitProcess)
            {
                retVal = TrignoCentroDLL_WIN64.SetTimeouts(deviceIndex, dwReadTimeout, dwWriteTimeout);
            }
            else
            {
                retVal = TrignoCentroDLL_WIN32.SetTimeouts(deviceIndex, dwReadTimeout, dwWriteTimeout);
            }
            return retVal;
        }
        #endregion Library Utility

        #endregion Wrappers

    }

    #region WIN32 DLL and Functions
    /// <summary>
    /// 32-bit imports. Cdecl must match how the DLL exports its functions, since on x86 a
    /// mismatched convention unbalances the stack.
    /// </summary>
    internal class TrignoCentroDLL_WIN32
    {
        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetNumDevices(ref Int32 numDevices);

        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetProductString(Int32 dwDeviceNum, StringBuilder lpvDeviceString, Int32 dwFlags);

        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Open(Int32 deviceIndex);

        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Close(Int32 deviceIndex);

        /// <summary>
        /// Byte[] is blittable, so the marshaler pins the array and the native code writes straight
        /// into it.
        /// </summary>
        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Read(Int32 deviceIndex, Byte endpointIndex, Byte[] rxBuffer, Int32 bytesToRead, ref Int32 bytesReturned);

        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Write(Int32 deviceIndex, Byte endpointIndex, Byte[] txBuffer, Int32 bytesToWrite, ref Int32 bytesWritten);

        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 FlushBuffers(Int32 deviceIndex);

        [DllImport("CentroUSB_32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 SetTimeouts(Int32 deviceIndex, Int32 dwReadTimeout, Int32 dwWriteTimeout);
    } 
    #endregion WIN32 DLL and Functions

    #region WIN64 DLL and Functions
    /// <summary>
    /// 64-bit imports with the same signatures as the 32-bit class. x64 has a single calling
    /// convention, so the Cdecl setting has no effect there.
    /// </summary>
    internal class TrignoCentroDLL_WIN64
    {
        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetNumDevices(ref Int32 numDevices);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetProductString(Int32 dwDeviceNum, StringBuilder lpvDeviceString, Int32 dwFlags);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Open(Int32 deviceIndex);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Close(Int32 deviceIndex);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Read(Int32 deviceIndex, Byte endpointIndex, Byte[] rxBuffer, Int32 bytesToRead, ref Int32 bytesReturned);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Write(Int32 deviceIndex, Byte endpointIndex, Byte[] txBuffer, Int32 bytesToWrite, ref Int32 bytesWritten);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 FlushBuffers(Int32 deviceIndex);

        [DllImport("CentroUSB_64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 SetTimeouts(Int32 deviceIndex, Int32 dwReadTimeout, Int32 dwWriteTimeout);
    } 
    #endregion WIN64 DLL and Functions
}
