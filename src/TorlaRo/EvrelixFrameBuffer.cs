/*
 * Sequential struct filled by reference through PollDataDelegate, holding a frame number and a
 * sample pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TorlaRo
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct EvrelixFrameBuffer
    {
        public int FrameNumber;
        public IntPtr Samples;
    }
}
