/*
 * Reassembles frames from a byte stream one byte at a time. All parsing state lives in fields, so
 * a frame can span several chunks. A header gives the frame length, the next bytes carry a frame
 * number and flags, payload bytes go to mData, the last byte is the checksum, and every byte is
 * also copied into mOriginalData. Completed frames, and placeholder frames for skipped frame
 * numbers, are added to the shared queue as BtFrame objects. The three variants read different
 * header layouts but share the same fields, so switching variants mid-frame would parse the
 * partial frame with the wrong layout.
 */
using System;
using System.Collections.Concurrent;
using SolmeLix.Frames;

namespace SolmeLix.Utils.TrignoBt
{
    internal class FrameBuilder
    {
        private int mBytesProcessed;
        private byte mFlags;

        private uint mPrevFrameNumber;
        private uint mFrameNumber;
        private int mLength;
        private byte mChecksum;
        private int mIdx;
        private byte[] mData;
        private byte[] mOriginalData;
        private readonly BlockingCollection<FwFrame> mOutputQueue;
        private readonly Guid mId;
        /// <summary>
        /// tmp holds the high frame-number byte in ProcessChunkForR3 between bytes 1 and 2,
        /// including across a chunk boundary.
        /// </summary>
        private ushort tmp;

        public FrameBuilder(Guid id, BlockingCollection<FwFrame> queue)
        {
            mId = id;
            mOutputQueue = queue;
        }

        /// <summary>
        /// Byte 0 packs the length in its upper six bits and the top two frame-number bits in its
        /// low two bits. Byte 1 holds the low eight frame-number bits and byte 2 holds the flags.
        /// </summary>
        public void ProcessChunk(byte[] chunk)
        {
            for (int i = 0; i < chunk.Length; i++)
            {
                // A new frame starts when every byte of the previous frame is consumed, which
                // includes the first call when both counters are 0. The byte that starts a frame
                // is read as its header.
                if (mLength - mBytesProcessed == 0)
                {
                    mLength = chunk[i] >> 2;
                    // A header shorter than four bytes cannot hold the header, frame-number, flags
                    // and checksum bytes. This byte is skipped and the next byte is tried as a
                    // header.
                    if (mLength < 4)
                    {
                        mLength = 0;
                        mBytesProcessed = 0;
                        continue;
                    }
                    // Four bytes are not payload: the header, the frame-number byte, the flags and
                    // the checksum. A length of 10 therefore leaves 6 payload bytes at positions 3
                    // to 8.
                    mData = new byte[mLength - 4];
                    mOriginalData = new byte[mLength];
                    mBytesProcessed = 0;
                    mIdx = 0;

                }

                switch (mBytesProcessed)
                {
                    case 1:
                        // The frame number is taken from the low two bits of byte 0 and all of
                        // byte 1. For example, byte 0 = 0x29 (length 10) and byte 1 = 0x05 give
                        // 0x2905 & 0x3FF = 261.
                        ushort tmpframeNumber = (ushort)(mOriginalData[mBytesProcessed - 1]);
                        tmpframeNumber = (ushort)(tmpframeNumber << 8);
                        tmpframeNumber += chunk[i];
                        tmpframeNumber = (ushort)(tmpframeNumber & 0x3FF);

                        mPrevFrameNumber = mFrameNumber;
                        mFrameNumber = tmpframeNumber;

                        // For each skipped number, a placeholder frame with no data is queued.
                        // Those placeholders carry the previous frame's flags, because this
                        // frame's flags byte has not arrived yet. The first frame compares against
                        // 0, so a first number of 5 queues 1 to 4. When the number falls (for
                        // example, from 1023 to 0), the unsigned difference is large but the loop
                        // start is already past its end, so nothing is queued.
                        if (mFrameNumber - mPrevFrameNumber > 1)
                        {
                            for (uint j = mPrevFrameNumber + 1; j < mFrameNumber; j++)
                            {
                                var lostFrame = new BtFrame(0, j, mId, mFlags, null, null, 0, true);
                                mOutputQueue.Add(lostFrame);
                            }
                        }
                        break;
                    case 2:
                        mFlags = chunk[i];
                        break;
                    case 0:
                        break;
                    default:

                        // The final byte is the checksum, and reaching it is what publishes the
                        // frame. All earlier bytes past the header go into the payload.
                        if (mBytesProcessed == (mLength - 1))
                        {
                            mChecksum = chunk[i];
                            var framePublish = new BtFrame(mLength, mFrameNumber, mId, mFlags, mData, mOriginalData, mChecksum);
                            mOutputQueue.Add(framePublish);

                        }
                        else
                        {
                            mData[mIdx++] = chunk[i];
                        }
                        break;

                }
                // Every byte, including the header and the checksum, is copied. The increment is
                // what lets the counters meet at the frame end.
                mOriginalData[mBytesProcessed++] = chunk[i];

            }
        }

        /// <summary>
        /// In this layout the length is the whole byte 0 with a minimum of 5. Bytes 1 and 2 hold a
        /// big-endian 16-bit frame number, byte 3 holds the flags and the last byte is the
        /// checksum.
        /// </summary>
        public void ProcessChunkForR31(byte[] chunk)
        {
            // The length of each incoming chunk is traced before parsing.
            ApiTrace.Message("Chunk length is:{0}", chunk.Length);

            for (int i = 0; i < chunk.Length; i++)
            {
                if (mLength - mBytesProcessed == 0)
                {
                    mLength = (int)(chunk[i]);
                    if (mLength < 5)
                    {
                        mLength = 0;
                        mBytesProcessed = 0;
                        continue;
                    }
                    // Five bytes are not payload: the length, two frame-number bytes, the flags
                    // and the checksum.
                    mData = new byte[mLength - 5];
                    mOriginalData = new byte[mLength];
                    mBytesProcessed = 0;
                    mIdx = 0;
                }

                switch (mBytesProcessed)
                {
                    case 2:
                        // Byte 1 is read back from mOriginalData as the high byte, with no
                        // masking. For example, 0x01 then 0x2C gives frame 300.
                        ushort tmpframeNumber = (ushort)(mOriginalData[mBytesProcessed - 1]);
                        tmpframeNumber = (ushort)(tmpframeNumber << 8);
                        tmpframeNumber += chunk[i];


                        mPrevFrameNumber = mFrameNumber;
                        mFrameNumber = tmpframeNumber;

                        if (mFrameNumber - mPrevFrameNumber > 1)
                        {
                            for (uint j = mPrevFrameNumber + 1; j < mFrameNumber; j++)
                            {
                                var lostFrame = new BtFrame(0, j, mId, mFlags, null, null, 0, true);
                                mOutputQueue.Add(lostFrame);
                            }
                        }
                        break;
                    case 3:
                        mFlags = chunk[i];
                        break;
                    case 0:
                        break;
                    case 1:
                        break;
                    default:

                        if (mBytesProcessed == (mLength - 1))
                        {
                            mChecksum = chunk[i];

                            var framePublish = new BtFrame(mLength, mFrameNumber, mId, mFlags, mData, mOriginalData, mChecksum);
                            mOutputQueue.Add(framePublish);

                        }
                        else
                        {
                            mData[mIdx++] = chunk[i];
                        }
                        break;

                }
                mOriginalData[mBytesProcessed++] = chunk[i];

            }
        }

        /// <summary>
        /// Uses the same layout as ProcessChunkForR31 but builds the frame number in tmp instead of
        /// reading it back from mOriginalData, and does not trace chunk lengths.
        /// </summary>
        public void ProcessChunkForR3(byte[] chunk)
        {
            for (int i = 0; i < chunk.Length; i++)
            {
                if (mLength - mBytesProcessed == 0)
                {
                    mLength = (int)(chunk[i]);
                    if (mLength < 5)
                    {
                        mLength = 0;
                        mBytesProcessed = 0;
                        continue;
                    }
                    mData = new byte[mLength - 5];
                    mOriginalData = new byte[mLength];
                    mBytesProcessed = 0;
                    mIdx = 0;
                }

                switch (mBytesProcessed)
                {
                    case 1:
                        tmp = (ushort)(chunk[i]);
                        break;
                    case 2: 
                        tmp = (ushort)(tmp << 8);
                        tmp += chunk[i];
                        mPrevFrameNumber = mFrameNumber;
                        mFrameNumber = tmp;

                        // Skipped numbers are filled exactly as in the other variants, except the
                        // range is 16-bit.
                        if (mFrameNumber - mPrevFrameNumber > 1)
                        {
                            for (uint j = mPrevFrameNumber + 1; j < mFrameNumber; j++)
                            {
                                var lostFrame = new BtFrame(0, j, mId, mFlags, null, null, 0, true);
                                mOutputQueue.Add(lostFrame);
                            }
                        }
                        break;
                    case 3: //Flags
                        mFlags = chunk[i];
                        break;
                    case 0:
                        break;
                    default:

                        if (mBytesProcessed == (mLength - 1))
                        {
                            mChecksum = chunk[i];

                            var framePublish = new BtFrame(mLength, mFrameNumber, mId, mFlags, mData, mOriginalData, mChecksum);
                            mOutputQueue.Add(framePublish);

                        }
                        else
                        {
                            mData[mIdx++] = chunk[i];
                        }
                        break;

                }
                mOriginalData[mBytesProcessed++] = chunk[i];

            }
        }
    }
}
