/*
 * Static helpers that convert ints to little-endian byte arrays, read big- or little-endian ints
 * from byte arrays, and test for powers of two.
 */
namespace SolmeLix.Utils.TrignoBt
{
    internal class TrignoBTUtils
    {
        /// <summary>
        /// The least significant byte comes first. For example, 0x12345678 gives {0x78, 0x56, 0x34,
        /// 0x12}.
        /// </summary>
        public static void INT2LE4Byte(int data, out byte[] b)
        {
            b = new byte[4];
            b[0] = (byte)data;
            b[1] = (byte)((data >> 8) & 0xFF);
            b[2] = (byte)((data >> 16) & 0xFF);
            b[3] = (byte)((data >> 24) & 0xFF);
        }
        public static void INT2LE2Byte(int data, out byte[] b)
        {
            b = new byte[2];
            b[0] = (byte)data;
            b[1] = (byte)((data >> 8) & 0xFF);
        }
        /// <summary>
        /// Only the low eight bits are kept, so 0x1FF gives {0xFF}.
        /// </summary>
        public static void INT2LE1Byte(int data, out byte[] b)
        {
            b = new byte[1];
            b[0] = (byte)data;
        }
        /// <summary>
        /// A power of two has a single set bit, which x - 1 clears. The test also returns true for
        /// 0 and for int.MinValue.
        /// </summary>
        public static bool IsPowerOfTwo(int x)
        {
            return (x & (x - 1)) == 0;
        }
        /// <summary>
        /// The byte at startIndex is the most significant. A first byte of 0x80 or more makes the
        /// result negative.
        /// </summary>
        public static int GetBigEndianIntegerFromByteArray(byte[] data, int startIndex)
        {
            return (((data[startIndex]) << 24)
                    | (data[startIndex + 1] << 16)
                    | ((data[startIndex + 2]) << 8)
                    | ((data[startIndex + 3]) << 0));
        }

        /// <summary>
        /// The byte at startIndex is the least significant, so {0x78, 0x56, 0x34, 0x12} gives
        /// 0x12345678.
        /// </summary>
        public static int GetLittleEndianIntegerFrom4ByteArray(byte[] data, int startIndex)
        {

            return (data[startIndex + 3] << 24)
                    + (data[startIndex + 2] << 16)
                    + (data[startIndex + 1] << 8)
                    + data[startIndex];
        }

        /// <summary>
        /// The bytes are treated as unsigned, so the result ranges from 0 to 65535 with no sign
        /// extension.
        /// </summary>
        public static int GetLittleEndianIntegerFrom2ByteArray(byte[] data, int startIndex)
        {
            return (data[startIndex + 1] << 8)
                    + data[startIndex];

        }

        /// <summary>
        /// This uses the same little-endian 16-bit read. For example, {0x34, 0x12} gives 4660.
        /// </summary>
        public static int GetVoltageFromByteArray(byte[] data, int startIndex)
        {
            return (data[startIndex + 1] << 8)
                    + data[startIndex];
        }
    }
}
