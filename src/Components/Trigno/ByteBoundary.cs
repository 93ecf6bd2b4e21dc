/*
 * Read-only record of one channel's sample position in a frame: its begin and end byte index and
 * offset, sample size, native size and offset, and channel index. The constructor sets every value
 * once, and the getters only return them.
 */
namespace SolmeLix.Components.Trigno
{
    internal class ByteBoundary
    {
        private int mBeginByteIndex;
        private int mBeginByteOffset;
        private int mEndByteIndex;
        private int mEndByteOffset;
        private int mChannelIndex;
        private int mSampleSize;
        private int mNativeSize;
        private int mNativeOffset;

        /// <summary>
        /// Argument order differs from field order: the sample size follows the end offset, then
        /// come the native size and native offset, with the channel index last.
        /// </summary>
        public ByteBoundary(int bi, int bo, int ei, int eo, int size,  int ns, int no, int ch)
        {
            mBeginByteIndex = bi;
            mBeginByteOffset = bo;
            mEndByteIndex = ei;
            mEndByteOffset = eo;
            mSampleSize = size;
            mNativeSize = ns;
            mNativeOffset = no;
            mChannelIndex = ch;
        }

        internal int NativeSize
        {
            get { return mNativeSize; }
        }

        internal int NativeOffset
        {
            get { return mNativeOffset; }
        }

        internal int BeginIndex
        {
            get { return mBeginByteIndex; }
        }

        internal int BeginOffset
        {
            get { return mBeginByteOffset; }
        }

        internal int EndIndex
        {
            get { return mEndByteIndex; }
        }

        internal int EndOffset
        {
            get { return mEndByteOffset; }
        }

        public int SampleSize
        {
            get { return mSampleSize; }
        }

        public int ChannelIndex
        {
            get { return mChannelIndex; }
        }
    }
}
