/*
 * Frame tagged TRIGNO_BT that keeps the payload, the flags and the raw packet, and records at
 * construction whether the packet's checksum matches.
 */
using System;

namespace SolmeLix.Frames
{
    internal class BtFrame : FwFrame
    {
        public byte[] ByteBuff;
        public int Length;
        public byte Flags;
        public byte Checksum;
        public bool ValidChecksum;
        public byte[] OriginalPacket;

        internal BtFrame(int length, uint frameNumber, Guid id, byte flags, byte[] data, byte[] originalPacket, byte checksum, bool droppedFrame = false)
        {
            Length = length;
            FrameNumber = frameNumber;
            Flags = flags;
            ByteBuff = data;
            Checksum = checksum;
            OriginalPacket = originalPacket;
            DroppedFrame = droppedFrame;
            ComponentId = id;
            DSType = EvrelixDevices.SourceType.TRIGNO_BT;

            // Dropped frames skip the checksum and are always marked invalid.
            if (DroppedFrame)
            {
                ValidChecksum = false;
                return;
            }


            // The checksum covers the first Length-1 bytes of the original packet and is compared
            // with the checksum byte passed in.
            ValidChecksum = CalculateChecksum(originalPacket, Length-1) == checksum;
        }

        /// <summary>
        /// Adds the bytes, folds any carries above 8 bits back into the low byte three times, then
        /// inverts the result; e.g. 0x80 and 0x90 sum to 0x110, folding gives 0x11, and 0x11 ^ 0xFF
        /// = 0xEE.
        /// </summary>
        private byte CalculateChecksum(byte[] data, int numBytes)
        {
            var sum = 0;
            var i = 0;

            while (numBytes > 0)
            {
                sum += data[i++];
                numBytes--;
            }
            sum = (sum >> 8) + (sum & 255);
            sum = (sum >> 8) + (sum & 255);
            sum = (sum >> 8) + (sum & 255);
            sum ^= 0xFF;
            return (byte) sum;
        }

        /// <summary>
        /// Reads the first four bytes as a big-endian integer, e.g. 00 00 01 02 gives 258; a first
        /// byte of 0x80 or more gives a negative int.
        /// </summary>
        public int ParseSequenceNumber(byte[] notifyData)
        {
            return ((notifyData[0] & 0xFF) << 24) + ((notifyData[1] & 0xFF) << 16)
                                                  + ((notifyData[2] & 0xFF) << 8) + (notifyData[3] & 0xFF);
        }

        public bool ParseCheckSum()
        {
            return false;
        }
    }
}
