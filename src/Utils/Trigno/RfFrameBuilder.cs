/*
 * Collects the packets of one RF frame into slices of a fixed size and joins them into a
 * TrignoFrame. A caller first calls one of the Init overloads to size the slices. It then passes
 * each packet to AddFrameData until that returns true, and finally calls GetTrignoFrame, which
 * sets NeedsInit again for the next cycle. The frame metadata and the dropped flag stored by Init
 * go into the built frame unchanged.
 */
using System;
using SolmeLix.Frames;
using SolmeLix.EvrelixDevices;

namespace SolmeLix.Utils.Trigno
{
    internal class RfFrameBuilder
    {
        /// <summary>
        /// Holds one slice per packet; an entry stays null when the data size runs out before the
        /// packet count does.
        /// </summary>
        readonly byte[][] mBuffer;
        readonly int mTotalPackets;
        readonly int mTotalDataSize;
        const int maxPacketSize = 60; // max size of packet will be 60

        int mPacketsProcessed = 0;

        int mStartSample;
        uint mStartFrame;
        int mStopSample;
        uint mStopFrame;
        uint mFrameNumber;
        Guid mComponentNum;

        /// <summary>
        /// Stays set across AddFrameData calls; only the five-argument Init clears it.
        /// </summary>
        bool mDroppedFrame;

        public bool NeedsInit;

        public RfFrameBuilder(int totalPackets, int totalDataSize, Guid componentNum)
        {
            mBuffer = new byte[totalPackets][];
            NeedsInit = true;
            mTotalPackets = totalPackets;
            mTotalDataSize = totalDataSize;
            mComponentNum = componentNum;
        }

        /// <summary>
        /// Splits the total size into slices of at most 60 bytes, e.g. 130 bytes over 4 packets
        /// gives 60, 60 and 10, with the fourth slot left null. Each call allocates fresh arrays,
        /// so no bytes from the previous frame remain.
        /// </summary>
        void InitializeBuffers()
        {
            int remBytes = mTotalDataSize;

            for (int j = 0; j < mTotalPackets; j++)
            {
                if (remBytes > 0)
                {
                    int bytes = (remBytes > maxPacketSize ? maxPacketSize : remBytes);
                    mBuffer[j] = new byte[bytes];
                    remBytes -= bytes;
                }
            }
        }

        public void Init(int startSample, uint startFrame, int stopSample, uint stopFrame, uint frameNumber)
        {
            mStartSample = startSample;
            mStartFrame = startFrame;
            mStopSample = stopSample;
            mStopFrame = stopFrame;
            mFrameNumber = frameNumber;

            NeedsInit = false;
            mDroppedFrame = false;
            mPacketsProcessed = 0;
            InitializeBuffers();
        }

        /// <summary>
        /// Unlike the five-argument Init, this leaves NeedsInit, the dropped flag and the stop
        /// values as they were.
        /// </summary>
        internal void Init(uint frameNumber, int frameOffset)
        {
            mFrameNumber = frameNumber;
            mStartSample = frameOffset;
            mPacketsProcessed = 0;
            InitializeBuffers();
        }

        public void Init()
        {
            mPacketsProcessed = 0;
            InitializeBuffers();
        }

        /// <summary>
        /// Completion is counted, not tracked by packet number, so a repeated packetNum still
        /// counts toward the total.
        /// </summary>
        public bool AddFrameData(byte[] buf, int packetNum, bool droppedFrame, int length=0)
        {
            // set to dropped if any packet set to dropped
            mDroppedFrame |= droppedFrame;

            // A packet of six bytes or fewer copies nothing but still counts, and it marks the
            // whole frame as dropped.
            if (buf.Length <= 6)
            {
                mDroppedFrame = true;
            }
            else
            {
                if (length < 1)
                {
                    // Copies the bytes after the first four. buf must hold at least four bytes
                    // plus the slice length, e.g. 14 bytes for the 10-byte last slice of a
                    // 130-byte frame, or Array.Copy throws.
                    Array.Copy(buf, 4, mBuffer[packetNum], 0, mBuffer[packetNum].Length);
                }
                else
                {
                    // With an explicit length, the first slice is replaced by that many bytes from
                    // the start of buf, whatever packetNum is.
                    mBuffer[0] = new byte[length];
                    Array.Copy(buf, 0, mBuffer[0], 0, length);
                }
            }

            // increment counter
            mPacketsProcessed++;

            // Throws as soon as more packets arrive than the constructor was told to expect.
            if (mPacketsProcessed > mTotalPackets)
            {
                throw new Exception("too much frames");
            }

            // return true if we have processed all packets
            return mPacketsProcessed == mTotalPackets;
        }

        /// <summary>
        /// Sizes the output to the total data size, skips null slots and appends the other slices
        /// in packet order.
        /// </summary>
        public TrignoFrame GetTrignoFrame(SourceType dsType)
        {
            NeedsInit = true;
            int dataOffset = 0;

            byte[] data = new byte[0];
            if (mTotalDataSize > 0)
            {
                data = new byte[mTotalDataSize];
            }

            foreach (byte[] mBuf in mBuffer)
            {
                if (mBuf == null)
                {
                    continue;
                }
                // With a total size of zero, InitializeBuffers allocates nothing, so the only
                // possible slice is the one AddFrameData puts in slot 0, and the output takes its
                // size.
                if (mTotalDataSize == 0)
                {
                    data = new byte[mBuf.Length];
                }
                Array.Copy(mBuf, 0, data, dataOffset, mBuf.Length);
                dataOffset += mBuf.Length;
            }

            // now build a TrignoFrame from our buffer
            return new TrignoFrame(mComponentNum, mFrameNumber, mStartSample,
                mStartFrame, mStopSample, mStopFrame, mDroppedFrame, dsType, data);
        }
    }
}
