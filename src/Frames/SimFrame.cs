/*
 * Simulated frame tagged SIMULATED that holds the caller's list of values by reference, along with
 * a 16-bit offset time.
 */
using System;
using System.Collections.Generic;
using SolmeLix.EvrelixDevices;

namespace SolmeLix.Frames
{
    internal class SimFrame : FwFrame
    {
        public List<Double> mData;
        public UInt16 OffsetTime;

        public SimFrame(Guid id, UInt32 frameNum, List<double> data, UInt16 offset)
        {
            DSType = SourceType.SIMULATED;
            ComponentId = id;
            FrameNumber = frameNum;
            mData = data;
            OffsetTime = offset;
        }
    }
}
