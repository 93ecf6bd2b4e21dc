/*
 * Abstract base holding the fields every frame subtype sets: source type, frame number, component
 * id and dropped flag.
 */
using System;
using SolmeLix.EvrelixDevices;

namespace SolmeLix.Frames
{
    internal abstract class FwFrame
    {
        internal SourceType DSType { get; set; }
        internal uint FrameNumber { get; set; }
        internal Guid ComponentId { get; set; }
        internal bool DroppedFrame { get; set; }
    }
}
