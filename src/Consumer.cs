/*
 * Reads frames from a blocking queue and sorts them by frame number into a FrameQueue window. Each
 * time the window signals Pop, it turns the first FrameThroughput slots into one FrameData each:
 * every data source processes the slot, then the pipeline's TransformManager builds the result. It
 * then raises SendData with the batch and shifts the window. Along the way it keeps a running
 * collection time and pads BT sensors that are no longer Allocated with placeholder frames. It
 * ends on a time limit, an RF stop trigger, loss of the RF sample rate, cancellation or completion
 * of the queue, and most exits go through CleanUp, which emits what remains and raises
 * ConsumerComplete.
 */
using SolmeLix.Components;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolmeLix {
    /// <summary>
    /// This class handles Demuxing the data
    /// </summary>
    internal class Consumer {

        /// <summary>
        /// Start Date
        /// </summary>
        private DateTime StartDate;
        /// <summary>
        /// Send Data Event
        /// </summary>
        public EventHandler<ComponentDataReadyEventArgs> SendData = delegate { };
        /// <summary>
        /// ConsumeComplete e handler
        /// </summary>
        public EventHandler<ConsumerCompleteEventArgs> ConsumerComplete = delegate { };

        /// <summary>
        /// Collection Time
        /// </summary>
        private double mCollectionTime;

        /// <summary>
        /// Frame Throughput
        /// </summary>
        private int mFrameThroughput;

        /// <summary>
        /// Pipeline ID
        /// </summary>
        private string mId;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        internal Consumer(string id)
        {
            // mId is the key for every PortableIoc.Resolve<Pipeline> call in this class, so all
            // steps act on the same registered pipeline, which is looked up again at each use.
            mId = id;
        }

        /// <summary>
        /// Starter
        /// </summary>
        /// <param name="consumerQueue"></param>
        public double Start(BlockingCollection<FwFrame> consumerQueue, double time, DateTime dTime, CancellationTokenSource cts)
        {
            StartDate = dTime;

            var fileModule = PortableIoc.Instance.Resolve<Pipeline>(mId).mFileThing;
            
            // This TransformManager is used for the whole run and is handed to CleanUp, so the
            // final flush works on the same transform state as the live loop.
            var transformModule = PortableIoc.Instance.Resolve<Pipeline>(mId).mTransformManager;

            // IdleCounter and IdleFlag are keyed by the Ids of sensors that were Allocated at
            // start. A sensor allocated later gets its IdleCounter entry with its first frame.
            Dictionary<Guid, int> IdleCounter = new Dictionary<Guid, int>();
            Dictionary<Guid, SelectionState> IdleFlag = new Dictionary<Guid, SelectionState>();
            // The throughput is both the number of slots emitted per batch and the step of each
            // Shift; idleLimit starts at one window and grows by one window per batch.
            mFrameThroughput = PipelineController.Instance.GetFrameThroughput();
            int idleLimit = mFrameThroughput;
            foreach (var dataSource in PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources())
            {
                foreach (Component sensor in PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[dataSource].ComponentRegistry.Values.Where(x=>x.State == SelectionState.Allocated))
                {
                    // Both loops feed one dictionary, so Dictionary.Add throws if the same sensor
                    // Id is Allocated in two active data sources.
                    IdleCounter.Add(sensor.Id, 0);
                    IdleFlag.Add(sensor.Id, sensor.State);
                }
            }
            // The queue's frame numbers are not set until its first Add, where they start at 0, so
            // the events added next are keyed against that numbering.
            FrameQueue FrameQ = new FrameQueue(mFrameThroughput);

            // add event data
            foreach (SourceType type in PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources())
            {
                DataSource dataSourceModule = PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[type];
                // Static events from every active source are merged into one map keyed by frame
                // number; lists for the same number are joined.
                FrameQ.AddEvents(dataSourceModule.GetStaticEvents());
                
            }
            // LOOP ENDS WHEN CONSUMERQUEUE COMPLETES ADDING
            try
            {
                // GetConsumingEnumerable blocks until a frame arrives, ends once the producer has
                // called CompleteAdding and the queue is drained, and throws
                // OperationCanceledException when cts is canceled, which the catch below turns
                // into a normal CleanUp.
                foreach (FwFrame frame in consumerQueue.GetConsumingEnumerable(cts.Token))
                {
                    // A time of 0 means no limit. The limit is checked before the new frame is
                    // stored, and this exit skips CleanUp, so frames still in the window are not
                    // sent; this is the only path that reports Canceled false.
                    if (time != 0 && mCollectionTime > time)
                    {
                        ConsumerComplete(this, new ConsumerCompleteEventArgs { Canceled = false });
                        return mCollectionTime;
                    }
                    if (frame.DSType == SourceType.TRIGNO_BT)
                    {
                        // IdleFlag is copied with ToList so its values can be overwritten while
                        // iterating; each BT frame refreshes every tracked sensor's state from
                        // whichever data source registers it.
                        foreach (var state in IdleFlag.ToList())
                        {
                            foreach (var sourceType in PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources.Values)
                            {
                                if (sourceType.ComponentRegistry.ContainsKey(state.Key))
                                {
                                    if (sourceType.GetComponent(state.Key).State != state.Value)
                                    {
                                        IdleFlag[state.Key] = sourceType.GetComponent(state.Key).State;
                                    }
                                    // Any sensor that is no longer Allocated has its counter
                                    // pinned to idleLimit. The filler frames built below number
                                    // from the current window.
                                    if (IdleFlag[state.Key] != SelectionState.Allocated)
                                    {
                                        IdleCounter[state.Key] = idleLimit;
                                    }
                                }
                            }
                        }
                    }
                    // With a stop trigger pending, the first RF frame whose number is past its own
                    // StopFrame ends collection, and that frame is not added before the window is
                    // flushed.
                    if (TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER && frame is TrignoFrame && frame.DSType == SourceType.TRIGNO_RF && (frame as TrignoFrame).StopFrame < frame.FrameNumber)
                    {
                        CleanUp(FrameQ, transformModule);
                        return mCollectionTime;
                    }
                    // Add also decides Pop, so it must run before the Pop check below; a frame
                    // outside the window is dropped or only logged there.
                    FrameQ.Add(frame);

                    if (frame.DSType == SourceType.TRIGNO_BT)
                    {
                        // A TRIGNO_BT frame from a component that was not Allocated at start
                        // gets a new counter entry.
                        IdleCounter.TryGetValue(frame.ComponentId, out int idleCount);
                        // Example: an unseen component gets idleCount 0 from TryGetValue, so its
                        // counter becomes 1; a tracked counter at 4 becomes 5.
                        IdleCounter[frame.ComponentId] = idleCount + 1;
                    }

                    // Pop is set inside FrameQueue.Add and cleared by Shift, which every batch
                    // below reaches, so each true value yields one batch.
                    if (FrameQ.Pop)
                    {

                        if (frame.DSType == SourceType.TRIGNO_BT)
                        {
                            // For each idle sensor, one placeholder BtFrame is added to each
                            // slot of the window about to be sent, numbered FN_Min plus i, so the
                            // BT data stays aligned in time.
                            foreach (var status in IdleFlag.Where(status => status.Value != SelectionState.Allocated))
                            {
                                for (int i = 0; i < mFrameThroughput; i++)
                                {
                                    FrameQ.Add(new BtFrame(0, FrameQ.FN_Min + (uint)i, status.Key,
                                        0, null, null,0, true));
                                }
                            }
                        }

                        // Each slot gets its own map from component Id to the start or offset time
                        // of that slot's frame number.
                        Dictionary<Guid, ushort>[] sensorUpdates = new Dictionary<Guid, ushort>[mFrameThroughput];
                        FrameData[] framesOutput = new FrameData[mFrameThroughput];
                        int FrameDataSensorsPresent = 0;
                        // Slot i holds frame number FN_Min + i; with a throughput of 10 and FN_Min
                        // 40, slots 0 to 9 give frames 40 to 49.
                        for (int i = 0; i < mFrameThroughput; i++)
                        {
                            sensorUpdates[i] = new Dictionary<Guid, ushort>();
                            for (int j = 0; j < FrameQ.Q[i].Count; j++)
                            {
                                // Only the first TRIGNO_LINK or simulated frame per component in a
                                // slot contributes its start time. Later duplicates are ignored.
                                if (FrameQ.Q[i][j].DSType == SourceType.TRIGNO_LINK && !sensorUpdates[i].ContainsKey(FrameQ.Q[i][j].ComponentId)) {
                                    sensorUpdates[i].Add(FrameQ.Q[i][j].ComponentId, (ushort)(FrameQ.Q[i][j] as TrignoFrame).StartTime);
                                }
                                if (FrameQ.Q[i][j] is SimFrame simFrame && !sensorUpdates[i].ContainsKey(simFrame.ComponentId)) {
                                    sensorUpdates[i].Add(simFrame.ComponentId, simFrame.OffsetTime);
                                }
                            }
                            // Each slot is bracketed by FlushTransforms and UpdateTransforms
                            // around the data sources' processing, and GetTransformFrames is
                            // called only after UpdateTransforms for that same slot.
                            transformModule.FlushTransforms();
                            //Each DS ProcessFrameData
                            var RadioData = new Dictionary<uint, Dictionary<int, string>>();
                            // Parallel.ForEach returns only after every data source has processed
                            // slot i, and all sources write into the same RadioData map for this
                            // slot.
                            Parallel.ForEach(PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources.Values,
                                (componentModule) =>
                                {
                                    componentModule.ProcessFrameData(FrameQ, i, RadioData);
                                });
                            transformModule.UpdateTransforms();


                            var trignoEventQ = new List<EventData>();
                            // When no event is queued for this frame number, TryGetValue sets
                            // trignoEventQ to null, and that null is what GetTransformFrames
                            // receives.
                            FrameQ.EventQ.TryGetValue((FrameQ.FN_Min + (uint)i), out trignoEventQ);
                            Guid[] blePacketsDropped = new Guid[0];
                            if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_LINK))
                            {
                                // The dropped BLE sensor list is read from the TRIGNO_LINK source
                                // once per slot and passed on as a new array.
                                blePacketsDropped = (PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).DroppedBLESensors.ToArray();
                            }
                            // With RF active, the RF component Id list is passed and the count of
                            // present sensors returned for the slot is summed for the timing
                            // below; without RF an empty Id list is passed and the count is
                            // discarded.
                            if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_RF))
                            {
                                (FrameData frameOutput, int tempFramesPresent) = transformModule.GetTransformFrames(
                                    (FrameQ.FN_Min + (uint)i),                     // actual system frame#
                                    sensorUpdates[i],                               // sensor updates (from link packets actually)
                                    PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_RF].ComponentIdList,
                                    RadioData,
                                    blePacketsDropped,
                                    trignoEventQ);
                                framesOutput[i] = frameOutput;
                                FrameDataSensorsPresent += tempFramesPresent;
                            }
                            else
                            {
                                (framesOutput[i], _) = transformModule.GetTransformFrames(
                                    (FrameQ.FN_Min + (uint)i),                     // actual system frame#
                                    sensorUpdates[i],                               // sensor updates (from link packets actually)
                                    new Guid[0],
                                    RadioData,
                                    blePacketsDropped,
                                    trignoEventQ);
                            }

                        }

                        // The batch holds FrameThroughput entries, one per slot, in frame-number
                        // order.
                        SendData(this, new ComponentDataReadyEventArgs { Data = framesOutput });

                        // Shift runs before the timing checks, so even the RF disconnect exit
                        // below leaves the sent slots removed and CleanUp sees only later frames.
                        FrameQ.Shift();
                        if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_RF)) {
                            // Time is derived from RF samples only while some RF sensor is still
                            // Allocated; otherwise each emitted frame counts a fixed 13.5 ms.
                            if (PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_RF].ComponentRegistry.Where(x=>x.Value.State == SelectionState.Allocated).Count() > 0) {
                                // A MaxSampleRate of about zero is taken to mean every RF sensor
                                // has disconnected. The method runs CleanUp and returns, which
                                // also avoids the division below.
                                if (Math.Abs(PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_RF].MaxSampleRate) < 0.001)
                                {
                                    ApiTrace.Message("All Sensor Disconnect. Stop Task Now.Collection time is :{0}", mCollectionTime);
                                    CleanUp(FrameQ, transformModule);
                                    return mCollectionTime;
                                }
                                // Example: 40 present sensor frames with a MaxSampleRate of 2000
                                // add 0.02 to the collection time.
                                mCollectionTime += (FrameDataSensorsPresent / PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_RF].MaxSampleRate);
                            }
                            else
                            {
                                // Example: a throughput of 10 adds 0.135 per batch.
                                mCollectionTime += 0.0135 * mFrameThroughput; // 13.5 ms per frame.
                            }
                        }
                        else
                        {
                            mCollectionTime += 0.0135 * mFrameThroughput; // 13.5 ms per frame.
                        
                        }
                        // Example with a throughput of 10: idleLimit goes 20, 30, 40 after the
                        // first three batches.
                        idleLimit += mFrameThroughput;

                    }

                }
            }
            catch (OperationCanceledException) {
                // Cancellation is not rethrown; the method still runs CleanUp and returns the time
                // gathered so far.
                ApiTrace.Message("OperationCanceldException in Consumer, task has been terminated by outside source or timeout");
            }

            // Reached when the queue completes or after cancellation; CleanUp emits any frames
            // still in the window.
            CleanUp(FrameQ, transformModule);
            return mCollectionTime;
        }

        /// <summary>
        /// Emits what is left in the window in batches until no slot among the first
        /// FrameThroughput is ready, then raises ConsumerComplete. A slot is ready when, with RF
        /// active, it holds exactly as many RF frames as there are Allocated RF sensors, or,
        /// without RF, when it holds any frame.
        /// </summary>
        private void CleanUp(FrameQueue FrameQ, TransformManager transformModule)
        {
            // The Allocated RF count is taken once, so a sensor changing state during the flush
            // does not change the readiness test.
            int trignoActiveSensors = 0;
            if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_RF))
            {
                trignoActiveSensors = PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_RF].ComponentRegistry.Values.Where(x => x.State == SelectionState.Allocated).Count();
            }
            // queueEmpty is true while any of the Size slots still holds a frame, and the loop
            // runs while it is true.
            bool queueEmpty = false;
            for (int i=0; i<FrameQ.Size; i++)
            {
                queueEmpty |= (FrameQ.Q[i].Count > 0);
            }
            while (queueEmpty)
            {
                int remain_size = 0;
                // remain_size counts how many of the first FrameThroughput slots are ready, and
                // the first remain_size slots are then emitted; example: with 3 ready slots, slots
                // 0, 1 and 2 are processed.
                for (int i = 0; i < mFrameThroughput; i++)
                {
                    if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_RF))
                    {
                        if (FrameQ.Q[i].Select(x => x.DSType).Where(x => x == SourceType.TRIGNO_RF).Count() == trignoActiveSensors)
                        {
                            remain_size++;
                        }
                    }
                    else
                    {
                        if (FrameQ.Q[i].Count > 0)
                        {
                            remain_size++;
                        }
                    }
                }
                // When no slot is ready the flush stops, and frames still queued are not sent.
                if (remain_size == 0)
                {
                    break;
                }

                Dictionary<Guid, ushort>[] sensorUpdates = new Dictionary<Guid, ushort>[mFrameThroughput];
                // framesOutput has only remain_size entries, so a final batch can be shorter than
                // a live one.
                FrameData[] framesOutput = new FrameData[remain_size];
                int FrameDataSensorsPresent = 0;
                for (int i = 0; i < remain_size; i++)
                {
                    sensorUpdates[i] = new Dictionary<Guid, ushort>();
                    for (int j = 0; j < FrameQ.Q[i].Count; j++)
                    {
                        if (FrameQ.Q[i][j].DSType == SourceType.TRIGNO_LINK && !sensorUpdates[i].ContainsKey(FrameQ.Q[i][j].ComponentId))
                        {
                            sensorUpdates[i].Add(FrameQ.Q[i][j].ComponentId, (ushort)(FrameQ.Q[i][j] as TrignoFrame).StartTime);
                        }
                        if (FrameQ.Q[i][j] is SimFrame simFrame && !sensorUpdates[i].ContainsKey(simFrame.ComponentId))
                        {
                            sensorUpdates[i].Add(simFrame.ComponentId, simFrame.OffsetTime);
                        }
                    }
                    transformModule.FlushTransforms();
                    //Each DS ProcessFrameData
                    var RadioData = new Dictionary<uint, Dictionary<int, string>>();
                    Parallel.ForEach(PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources.Values,
                        (componentModule) => {
                            componentModule.ProcessFrameData(FrameQ, i, RadioData);
                        });
                    transformModule.UpdateTransforms();


                    var trignoEventQ = new List<EventData>();
                    // As in the live loop, a frame number without events leaves trignoEventQ null.
                    FrameQ.EventQ.TryGetValue((FrameQ.FN_Min + (uint)i), out trignoEventQ);
                    Guid[] blePacketsDropped = new Guid[0];
                    if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_LINK))
                    {
                        blePacketsDropped = (PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).DroppedBLESensors.ToArray();
                    }

                    if (PortableIoc.Instance.Resolve<Pipeline>(mId).GetActiveDataSources().Contains(SourceType.TRIGNO_RF))
                    {
                        (FrameData ouput, int FrameDataPresentCount) = transformModule.GetTransformFrames(
                                    (FrameQ.FN_Min + (uint)i),                     // actual system frame#
                                     sensorUpdates[i],                               // sensor updates (from link packets actually)
                                    PortableIoc.Instance.Resolve<Pipeline>(mId).mDataSources[SourceType.TRIGNO_RF].ComponentIdList,
                                    RadioData,
                                    blePacketsDropped,
                                    trignoEventQ);
                        framesOutput[i] = ouput;
                        FrameDataSensorsPresent += FrameDataPresentCount;
                    }
                    else
                    {
                        (FrameData ouput, _) = transformModule.GetTransformFrames(
                                    (FrameQ.FN_Min + (uint)i),                     // actual system frame#
                                     sensorUpdates[i],                               // sensor updates (from link packets actually)
                                    new Guid[0],
                                    RadioData,
                                    blePacketsDropped,
                                    trignoEventQ);
                        
                        framesOutput[i] = ouput;
                    }

                }
                // A batch is sent only if every slot produced a FrameData; otherwise it is
                // skipped, but the window still shifts.
                bool validOutput = true;
                foreach (var output in framesOutput)
                {
                    validOutput &= (output != null);
                }

                if (validOutput)
                {
                    SendData(this, new ComponentDataReadyEventArgs { Data = framesOutput });
                }
                // Shift always advances a full FrameThroughput, so slots past remain_size within
                // the first FrameThroughput are dropped along with the sent ones.
                FrameQ.Shift();
                queueEmpty = false;
                for (int i = 0; i < FrameQ.Size; i++)
                {
                    queueEmpty |= (FrameQ.Q[i].Count > 0);
                }
            }
            // Every path through CleanUp, including a normal end of input and the stop trigger,
            // reports Canceled true.
            ConsumerComplete(this, new ConsumerCompleteEventArgs { Canceled = true });
        }
    }
}
