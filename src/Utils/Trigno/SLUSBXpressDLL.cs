/*
 * Sends each SiUSBXp call to the native binding that matches the running OS and, on Windows, the
 * process bitness: the 64-bit or 32-bit DLL class on Windows and the shared-library class
 * elsewhere. Callers always pass int and ulong values. The Windows paths convert these to the uint
 * and IntPtr types those bindings declare, make the call, then copy any results back into the
 * caller's ref parameters. Reads and writes given as a ref byte go through a temporary managed
 * array, filled and emptied by helpers that pin the caller's memory. On Windows, SI_Open also
 * stores the handle in the static hUSBDevice, which all callers share.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolmeLix.Utils.Trigno
{
    internal class SLUSBXpressDLL
    {
        // General contstants
        public const int SI_SUCCESS = 0x00;
        /// <summary>
        /// Every wrapper passes the native int result through unchanged, so callers compare it
        /// against these codes.
        /// </summary>
        public const int SI_DEVICE_NOT_FOUND = 0xFF;
        public const int SI_INVALID_HANDLE = 0x01;
        public const int SI_READ_ERROR = 0x02;
        public const int SI_RX_QUEUE_NOT_READY = 0x03;
        public const int SI_WRITE_ERROR = 0x04;
        public const int SI_RESET_ERROR = 0x05;
        public const int SI_INVALID_PARAMETER = 0x06;
        public const int SI_INVALID_REQUEST_LENGTH = 0x07;
        public const int SI_DEVICE_IO_FAILED = 0x08;
        public const int SI_INVALID_BAUDRATE = 0x09;
        public const int SI_FUNCTION_NOT_SUPPORTED = 0x0A;
        public const int SI_GLOBAL_DATA_ERROR = 0x0B;
        public const int SI_SYSTEM_ERROR_CODE = 0x0C;
        public const int SI_READ_TIMED_OUT = 0x0D;
        public const int SI_WRITE_TIMED_OUT = 0x0E;
        public const int SI_IO_PENDING = 0x0F;

        // Enumeration of device information to return in SI_GetDeviceProductString()
        public const int SI_RETURN_SERIAL_NUMBER = 0x00;
        /// <summary>
        /// Values passed as dwFlags to SI_GetProductString to choose which string it returns.
        /// </summary>
        public const int SI_RETURN_DESCRIPTION = 0x01;
        public const int SI_RETURN_LINK_NAME = 0x02;
        public const int SI_RETURN_VID = 0x03;
        public const int SI_RETURN_PID = 0x04;

        // Enumeration of RX Queue Status in SI_CheckRXQueue()
        public const int SI_RX_NO_OVERRUN = 0x00;
        /// <summary>
        /// Has the same value, 0, as SI_RX_NO_OVERRUN, so a queue status of 0 matches both names.
        /// </summary>
        public const int SI_RX_EMPTY = 0x00;
        public const int SI_RX_OVERRUN = 0x01;
        public const int SI_RX_READY = 0x02;

        // Maximum string length returned from SI_GetDeviceProductString
        public const int SI_MAX_DEVICE_STRLEN = 256;

        // Maximum bytes to read and write
        public const int SI_MAX_READ_SIZE = 4096;
        public const int SI_MAX_WRITE_SIZE = 4096;

        // CONTROL SIGNAL CHARACTERISTICS
        public const int SI_HELD_INACTIVE = 0x00;
        public const int SI_HELD_ACTIVE = 0x01;
        public const int SI_FIRMWARE_CONTROLLED = 0x02;
        /// <summary>
        /// Has the same value, 2, as SI_FIRMWARE_CONTROLLED.
        /// </summary>
        public const int SI_RECEIVE_FLOW_CONTROL =0x02;
        public const int SI_TRANSMIT_ACTIVE_SIGNAL = 0x03;

        // Enumeration for SI_GetModemStatus
        public const int SI_STATUS_INPUT = 0x00;
        public const int SI_HANDSHAKE_LINE = 0x01;

        // Enumeration for GPIO pins
        public const int SI_GPIO_0 = 0x01;
        /// <summary>
        /// Each GPIO value is a single bit, so pins combine with bitwise OR, e.g. SI_GPIO_0 |
        /// SI_GPIO_2 gives 0x05.
        /// </summary>
        public const int SI_GPIO_1 = 0x02;
        public const int SI_GPIO_2 = 0x04;
        public const int SI_GPIO_3 = 0x08;

        // Part Number Enumerations
        public const int SI_CP2101_VERSION = 0x01;
        public const int SI_CP2102_VERSION = 0x02;
        public const int SI_CP2103_VERSION = 0x03;

        /// <summary>
        /// Static, so one status value is shared by every caller in the process.
        /// </summary>
        public static int Status = SI_SUCCESS;
        /// <summary>
        /// Only SI_Open writes this, and only on the Windows path; the other path leaves it
        /// unchanged.
        /// </summary>
        public static IntPtr hUSBDevice = new IntPtr();
       
        #region SIUSBXP API FUNCTIONS

        #region CROSS PLATFORM FUNCTION SWITCHING

        /// <summary>
        /// On Windows the caller's count goes through a uint copy, because those bindings declare
        /// uint, and the result is cast back to int afterwards.
        /// </summary>
        public static int SI_GetNumDevices(ref int lpdwNumDevices)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                uint num = (uint)lpdwNumDevices;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_GetNumDevices(ref num);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_GetNumDevices(ref num);
                }
                lpdwNumDevices = (int)num;
                return retVal;
            }
            retVal = SLUSBXpressDLL_UNIX.SI_GetNumDevices(ref lpdwNumDevices);
            return retVal;
        }

        /// <summary>
        /// The native call fills lpvDeviceString in place, so its capacity must be set before the
        /// call; SI_MAX_DEVICE_STRLEN gives the largest string length.
        /// </summary>
        public static int SI_GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_GetProductString((uint)dwDeviceNum, lpvDeviceString, (uint)dwFlags);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_GetProductString((uint)dwDeviceNum, lpvDeviceString, (uint)dwFlags);
                }
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_GetProductString(dwDeviceNum, lpvDeviceString, dwFlags);
            }
            return retVal;
        }

        /// <summary>
        /// cyHandle is a ulong on every platform, so callers keep one handle type; on Windows it
        /// becomes an IntPtr for the call, and the returned handle is widened back.
        /// </summary>
        public static int SI_Open(int dwDevice, ref ulong cyHandle)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_Open((uint)dwDevice, ref handle);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_Open((uint)dwDevice, ref handle);
                }
                // Keeps the most recently opened handle in the shared static; a second SI_Open
                // overwrites it.
                hUSBDevice = handle;
                cyHandle = (ulong)handle;
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_Open(dwDevice, ref cyHandle);
            }
            return retVal;
        }

        /// <summary>
        /// Takes the handle by value, so neither the caller's copy nor hUSBDevice is cleared after
        /// closing.
        /// </summary>
        public static int SI_Close(ulong cyHandle)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_Close(handle);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_Close(handle);
                }
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_Close(cyHandle);
            }
            return retVal;
        }

        /// <summary>
        /// lpBuffer must be the first byte of storage holding at least dwBytesToRead bytes, because
        /// the Windows path reads and writes that many bytes starting at its address.
        /// </summary>
        public static int SI_Read(ulong cyHandle, ref byte lpBuffer, int dwBytesToRead, ref int lpdwBytesReturned, int lpOverlapped)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;

                // grab buffer data into array
                var buffer = GetBuffer(ref lpBuffer, dwBytesToRead);

                uint bytesReturned = (uint)lpdwBytesReturned;
                uint bytesToRead = (uint)dwBytesToRead;
                IntPtr ipOverlapped = IntPtr.Zero;
                if (System.Environment.Is64BitProcess)
                {
                    // The byte array is pinned for the native call, so the call writes straight
                    // into it.
                    retVal = SLUSBXpressDLL_WIN64.SI_Read(handle, buffer, bytesToRead, ref bytesReturned, ipOverlapped);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_Read(handle, buffer, bytesToRead, ref bytesReturned, ipOverlapped);
                }
                // The count actually read is reported back. SetBuffer below still copies all
                // dwBytesToRead bytes, and bytes past that count keep the caller's original values
                // unless the native call changed them.
                lpdwBytesReturned = (int)bytesReturned;

                // now put the buffer data back
                SetBuffer(ref lpBuffer, dwBytesToRead, buffer);
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_Read(cyHandle, ref lpBuffer, dwBytesToRead, ref lpdwBytesReturned, lpOverlapped);
            }
            return retVal;
        }

        /// <summary>
        /// The caller's array goes straight to the native call without a copy, and dwBytesToWrite
        /// is how many of its bytes the call reads.
        /// </summary>
        public static int SI_Write(ulong cyHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten, uint lpOverlapped)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;
                uint bytesWritten = lpdwBytesWritten;
                IntPtr overlapped = (IntPtr)lpOverlapped;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_Write(handle, lpBuffer, dwBytesToWrite, ref bytesWritten, overlapped);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_Write(handle, lpBuffer, dwBytesToWrite, ref bytesWritten, overlapped);
                }
                lpdwBytesWritten = bytesWritten;
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_Write(cyHandle, lpBuffer, dwBytesToWrite, ref lpdwBytesWritten, lpOverlapped);
            }
            return retVal;
        }

        /// <summary>
        /// Copies dwBytesToWrite bytes from the caller's storage into a new array first; nothing is
        /// copied back, because a write leaves the data unchanged.
        /// </summary>
        public static int SI_Write(ulong cyHandle, ref byte lpBuffer, int dwBytesToWrite, ref int lpdwBytesWritten, int lpOverlapped)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;
                uint bytesWritten = (uint)lpdwBytesWritten;

                var buffer = GetBuffer(ref lpBuffer, dwBytesToWrite);
                IntPtr overlapped = (IntPtr)lpOverlapped;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_Write(handle, buffer, (uint)dwBytesToWrite, ref bytesWritten, overlapped);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_Write(handle, buffer, (uint)dwBytesToWrite, ref bytesWritten, overlapped);
                }
                lpdwBytesWritten = (int)bytesWritten;
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_Write(cyHandle, ref lpBuffer, dwBytesToWrite, ref lpdwBytesWritten, lpOverlapped);
            }
            return retVal;
        }

        #endregion CROSS PLATFORM FUNCTION SWITCHING

        #region UNSAFE UTIL FUNCTIONS
        /// <summary>
        /// Pins lpBuffer so the garbage collector cannot move it while bytes are read forward from
        /// its address; a dwBytes of 0 gives an empty array.
        /// </summary>
        unsafe private static byte[] GetBuffer(ref byte lpBuffer, int dwBytes)
        {
            byte[] target = new byte[dwBytes];
            fixed(byte * source = &lpBuffer, dest = target)
            {
                for(int i = 0; i < dwBytes; i++)
                {
                    target[i] = source[i];
                }
            }
            return target;
        }


        /// <summary>
        /// Works in the opposite direction to GetBuffer: it writes the first dwBytes of source
        /// forward from lpBuffer's pinned address, so both source and the target storage must hold
        /// at least dwBytes bytes.
        /// </summary>
        unsafe private static void SetBuffer(ref byte lpBuffer, int dwBytes, byte[] source)
        {
            fixed(byte* src = source, dest = &lpBuffer)
            {
                for (int i = 0; i < dwBytes; i++)
                {
                    dest[i] = src[i];
                }
            }
        }
        #endregion UNSAFE UTIL FUNCTIONS

        /// <summary>
        /// No binding takes a handle for timeouts. On Windows the int values are cast to uint, so
        /// in an unchecked context -1 becomes 4294967295.
        /// </summary>
        public static int SI_SetTimeouts(int dwReadTimeout, int dwWriteTimeout)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_SetTimeouts((uint)dwReadTimeout, (uint)dwWriteTimeout);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_SetTimeouts((uint)dwReadTimeout, (uint)dwWriteTimeout);
                }
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_SetTimeouts(dwReadTimeout, dwWriteTimeout);
            }
            return retVal;
        }

        /// <summary>
        /// The incoming values are passed to the native call and then replaced by the values it
        /// reports.
        /// </summary>
        public static int SI_GetTimeouts(ref int dwReadTimeout, ref int dwWriteTimeout)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                uint readTimeout = (uint)dwReadTimeout;
                uint writeTimeout = (uint)dwWriteTimeout;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_GetTimeouts(ref readTimeout, ref writeTimeout);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_GetTimeouts(ref readTimeout, ref writeTimeout);
                }
                dwReadTimeout = (int)readTimeout;
                dwWriteTimeout = (int)writeTimeout;
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_GetTimeouts(ref dwReadTimeout, ref dwWriteTimeout);
            }
            return retVal;
        }

        /// <summary>
        /// On return, lpdwQueueStatus can be compared with the SI_RX_ constants, and
        /// lpdwNumBytesInQueue holds the queued byte count.
        /// </summary>
        public static int SI_CheckRXQueue(ulong cyHandle, ref uint lpdwNumBytesInQueue, ref uint lpdwQueueStatus)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;
                uint numBytesInQueue = lpdwNumBytesInQueue;
                uint queueStatus = lpdwQueueStatus;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_CheckRXQueue(handle, ref numBytesInQueue, ref queueStatus);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_CheckRXQueue(handle, ref numBytesInQueue, ref queueStatus);
                }
                lpdwNumBytesInQueue = numBytesInQueue;
                lpdwQueueStatus = queueStatus;
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_CheckRXQueue(cyHandle, ref lpdwNumBytesInQueue, ref lpdwQueueStatus);
            }
            return retVal;
        }

        public static int SI_CancelIo(uint cyHandle)
        {
            return 0;
        }

        /// <summary>
        /// The flush flags are bytes in every binding, so they pass through unchanged; on Windows
        /// only the handle changes type.
        /// </summary>
        public static int SI_FlushBuffers(ulong cyHandle, byte FlushTransmit, byte FlushReceive)
        {
            int retVal;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                IntPtr handle = (IntPtr)cyHandle;
                if (System.Environment.Is64BitProcess)
                {
                    retVal = SLUSBXpressDLL_WIN64.SI_FlushBuffers(handle, FlushTransmit, FlushReceive);
                }
                else
                {
                    retVal = SLUSBXpressDLL_WIN32.SI_FlushBuffers(handle, FlushTransmit, FlushReceive);
                }
            }
            else
            {
                retVal = SLUSBXpressDLL_UNIX.SI_FlushBuffers(cyHandle, FlushTransmit, FlushReceive);
            }
            return retVal;
        }

        #endregion SIUSBXP API FUNCTIONS
    }
}
