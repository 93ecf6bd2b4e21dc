/*
 * Event payloads for converted batches: each array has one entry per frame, the first holding
 * per-channel (time, value) lists and the second event times in seconds.
 */
using System;
using System.Collections.Generic;

namespace SolmeLix.DataConverters
{
    public class YTDataReadyEventArgs : EventArgs
    {
        public YTDataReadyEventArgs(Dictionary<Guid, List<(double time, double data)>>[] yTData)
        {
            YTData = yTData;
        }

        public Dictionary<Guid, List<(double time, double data)>>[] YTData { get; }
    }

    public class TEventDataReadyEventArgs : EventArgs
    {
        public TEventDataReadyEventArgs(List<double>[] eventData)
        {
            EventData = eventData;
        }

        public List<double>[] EventData { get; }
    }
}
