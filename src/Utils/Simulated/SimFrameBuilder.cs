/*
 * Wraps sample lists into SimFrame objects stamped with a component id and a running frame number,
 * and adds them to a shared blocking queue. EndFrameProcess marks that queue complete for adding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SolmeLix.Frames;

namespace SolmeLix.Utils.Simulated
{
    internal class SimFrameBuilder
    {
        readonly BlockingCollection<FwFrame> OutputQueue;
        readonly Guid Id;
        uint FrameNumber;

        public SimFrameBuilder(Guid componenetId, BlockingCollection<FwFrame> queue)
        {
            this.Id = componenetId;
            this.OutputQueue = queue;
            this.FrameNumber = 0;
        }

        /// <summary>
        /// Frame numbers start at 0 and rise by one per call, so consumers see consecutive numbers.
        /// </summary>
        public void ProcessFrame(List<double> data, ushort offset)
        {
            var frame = new SimFrame(Id, FrameNumber, data, offset);
            OutputQueue.Add(frame);
            ++FrameNumber;
        }

        /// <summary>
        /// After CompleteAdding, a further Add on the queue throws InvalidOperationException, so
        /// ProcessFrame must not be called after this.
        /// </summary>
        public void EndFrameProcess()
        {
            OutputQueue.CompleteAdding();
        }
    }
}
