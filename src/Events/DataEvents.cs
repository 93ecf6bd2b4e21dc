/*
 * Event-argument types that carry FrameData, either one frame or an array, and whether a consumer
 * finished because it was canceled.
 */
using System;
using SolmeLix.Transforms;

namespace SolmeLix.Events
{

    internal class DataReadyEventArgs : EventArgs
    {

        public FrameData Data { get; set; }

    }

    public class ComponentDataReadyEventArgs : EventArgs
    {

        public FrameData[] Data { get; set; }

    }

    public class ConsumerCompleteEventArgs : EventArgs
    {

        public bool Canceled { get; set; }
    }
}
