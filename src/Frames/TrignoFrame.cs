/*
 * Frame that records the start and stop time and frame for one component, plus a byte buffer and
 * the source type chosen by the caller. TriggeringFlags is not set by the constructor, so it stays
 * null until assigned elsewhere.
 */
using System;
using SolmeLix.EvrelixDevices;

namespace SolmeLix.Frames
{
    internal class TrignoFrame : FwFrame
    {
        public string Debug;
        public int StartTime;
        public uint StartFrame;
        public int StopTime;
        public uint StopFrame;
        public bool[] TriggeringFlags;
        public byte[] Buf;

        public TrignoFrame(Guid id,
            uint frameNumber, 
            int startTime, 
            uint startFrame, 
            int stopTime, 
            uint stopFrame,
            bool droppedFrame,
            SourceType type,
            byte[] data)
        {
            ComponentId = id;
            FrameNumber = frameNumber;
            StartTime = startTime;
            DroppedFrame = droppedFrame;
            // Builds a readable label, e.g. frame 7 gives "Frame 7 - Sensor " followed by the
            // component GUID.
            Debug = "Frame " + FrameNumber.ToString() + " - Sensor " + id.ToString();
            StartFrame = startFrame;
            StopFrame = stopFrame;
            StopTime = stopTime;
            Buf = data;
            DSType = type;
        }

        /// <summary>
        /// Returns the stored array itself, so changes made by a caller are visible in the frame.
        /// </summary>
        public byte[] GetFrameData()
        {
            return Buf;
        }
    }
}
