/*
 * Keeps a sliding window of Size slots, where slot i collects the frames numbered FN_Min + i, plus
 * a map of events by frame number. Add stores each frame in its slot, counts TRIGNO_LINK packets
 * and drops, and sets Pop once a frame far enough ahead arrives. The consumer then reads the first
 * FT slots and calls Shift, which moves the window forward by FT frames and clears Pop.
 */
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Frames;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix
{
    /// <summary>
    /// Frame Queue
    /// </summary>
    internal class FrameQueue
    {
        /// <summary>
        /// FrameThroughput
        /// </summary>
        private int FT;

        /// <summary>
        /// Whether the frame numbers have been set up
        /// </summary>
        private bool Initialized;

        /// <summary>
        /// this is minimum
        /// </summary>
        public uint FN_Min
        {
            // All entries of FrameNumbers rise by one per slot and move together in Shift, so slot
            // 0 always has the lowest number.
            get { return FrameNumbers[0]; }
        }

        /// <summary>
        /// Allow Pop
        /// </summary>
        public Boolean Pop;


        /// <summary>
        /// Track last RF frame#, i.e. most recent RF frame# 
        /// </summary>
        public uint LastRFFrameAdded;

        /// <summary>
        /// Queue
        /// </summary>
        public List<FwFrame>[] Q;

        /// <summary>
        /// Size
        /// </summary>
        public int Size = 100;

        /// <summary>
        /// Event Queue
        /// </summary>
        public Dictionary<uint, List<EventData>> EventQ;

        /// <summary>
        /// Track dropped 'm' packets per sensor
        /// </summary>
        public Dictionary<Guid, uint> LinkDroppedCount = new Dictionary<Guid, uint>();

        /// <summary>
        /// For amalgamated 'm' packets per sensor
        /// </summary>
        public Dictionary<Guid, uint> LinkPacketCount = new Dictionary<Guid, uint>();


        /// <summary>
        /// Frame Numbers
        /// </summary>
        private uint[] FrameNumbers;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="FrameThroughput"></param>
        public FrameQueue(int FrameThroughput)
        {
            FT = FrameThroughput;
            Q = new List<FwFrame>[Size];
            FrameNumbers = new uint[Size];
            for (int i = 0; i < Size; i++)
            {
                Q[i] = new List<FwFrame>();
            }
            EventQ = new Dictionary<uint, List<EventData>>();
        }
        
        /// <summary>
        /// AddEvents
        /// </summary>
        /// <param name="events"></param>
        public void AddEvents(Dictionary<uint, List<EventData>> events)
        {
            foreach (var framENum2EventList in events)
            {
                if (EventQ.ContainsKey(framENum2EventList.Key))
                {
                    // The first list for a frame number is stored as given, and later lists for
                    // that number are appended to it.
                    EventQ[framENum2EventList.Key].AddRange(framENum2EventList.Value);
                }
                else
                {
                    EventQ.Add(framENum2EventList.Key, framENum2EventList.Value);
                }
            }
        }


        /// <summary>
        /// Perform a shift in the Queue
        /// </summary>
        public void Shift()
        {
            for (int i = 0; i < Size; i++)
            {
                // Example with Size 100 and FT 10: slots 0 to 89 take the contents of slots 10 to
                // 99, slots 90 to 99 are emptied, and every frame number grows by 10.
                if (i + FT < Size)
                {
                    Q[i] = new List<FwFrame>();
                    // Each kept slot gets a fresh list filled from the slot FT ahead, so clearing
                    // that later slot in the same pass does not empty the copy.
                    Q[i].AddRange(Q[i + FT]);
                }
                else
                {
                    Q[i].Clear();
                }
                FrameNumbers[i] = (uint)(FrameNumbers[i] + FT);
            }
            Pop = false;
        }

        /// <summary>
        /// Get Sync Offset
        /// </summary>
        /// <param name="currentFn"></param>
        /// <param name="initializing"></param>
        /// <returns></returns>
        public uint GetSyncOffset(uint currentFn, bool initializing = false)
        {
            // idealFN is the window's midpoint; for a fresh window 0 to 99 it is 49, so a
            // currentFn of 40 gives an offset of 9.
            uint idealFN = ((FrameNumbers[Size - 1] + FrameNumbers[0]) / 2);
            return idealFN - currentFn;
        }

        /// <summary>
        /// Add
        /// </summary>
        /// <param name="f"></param>
        public void Add(FwFrame f)
        {
            if (!Initialized)
            {
                // Before the first frame the window covers 0 to Size-1, whatever number that frame
                // carries.
                for (uint i = 0; i < Size; i++)
                {
                    FrameNumbers[i] = i;
                }
                Initialized = true;
            }

            if (f.DSType == SourceType.TRIGNO_LINK) {
                if (!LinkDroppedCount.ContainsKey(f.ComponentId)) {
                    LinkDroppedCount.Add(f.ComponentId, 0);
                }
            }

            // A LINK component's count starts at 0 on its first packet and then rises by one on
            // each later frame with that component Id, whatever its type.
            if (LinkPacketCount.ContainsKey(f.ComponentId))
            {
                LinkPacketCount[f.ComponentId]++;
            }
            else if (f.DSType == SourceType.TRIGNO_LINK) {
                LinkPacketCount.Add(f.ComponentId, 0);
            }
            if (f.DSType == SourceType.TRIGNO_RF)
            {
                LastRFFrameAdded = f.FrameNumber;
            }
            if (f.DSType == SourceType.TRIGNO_LINK)
            {
                var range1 = FrameNumbers[Size - 1];
                var range2 = FrameNumbers[0];
                // A LINK frame inside the window is stored in its slot; outside it, the frame is
                // counted in the drop counter created above for its component.
                if (range1 >= f.FrameNumber && range2 <= f.FrameNumber)
                {
                    Q[f.FrameNumber - FN_Min].Add(f);
                }
                else if(f.FrameNumber >= FN_Min && f.FrameNumber < (FN_Min + Size))
                {
                    Q[f.FrameNumber - FN_Min].Add(f);
                }
                else
                {
                    LinkDroppedCount[f.ComponentId]++;
                }
            }
            else if (f.DSType != SourceType.TRIGNO_LINK && (f.FrameNumber >= FN_Min) && f.FrameNumber < (FN_Min+Size)) { 
                    // Other frame types are stored only within FN_Min to FN_Min + Size - 1; the
                    // remaining branches only log and drop the frame.
                    Q[f.FrameNumber - FN_Min].Add(f);
            }
            else if (f.FrameNumber > FN_Min)
            {
                ApiTrace.Message($"+++ {f.ComponentId} was late by {(int)f.FrameNumber - (int)FN_Min} frames.");
            }
            else if (f.FrameNumber != FN_Min)
            {
                ApiTrace.Message($"--- {f.ComponentId}'s frame #{f.FrameNumber} was early by {(int)f.FrameNumber - (int)(FN_Min + Size)} frames.");
            }
            else
            {
                ApiTrace.Message($"ERROR, NON-RF FRAME OUT OF SCOPE. Component {f.ComponentId} at frame# {f.FrameNumber}");
            }

            // When the first pipeline listed by PipelineController has RF active, only RF frames
            // may set Pop; otherwise any frame type can.
            if (PipelineController.Instance.PipelineIds[0].GetActiveDataSources().Contains(SourceType.TRIGNO_RF))
            {
                if (f.DSType != SourceType.TRIGNO_RF)
                {
                    return;
                }
            }
            // With Size equal to twice FT, only the arrival of frame FN_Min + FT sets Pop; with
            // fewer than 24 slots, a frame at or past FN_Min + Size - 2*FT does; otherwise a frame
            // at or past FN_Min + 20 does, so with FN_Min 40 the window pops at frame 60.
            if (Size == FT * 2)
            {
                if (f.FrameNumber == (FN_Min + FT))
                {
                    Pop = true;
                    return;
                }
            }
            else if (Size < 24)
            {
                if (f.FrameNumber >= FN_Min + Size - (2 * FT))
                {
                    Pop = true;
                    return;
                }
            }
            else if (f.FrameNumber >= (FN_Min + 20))
            {
                Pop = true;
            }
        }
    }
}
