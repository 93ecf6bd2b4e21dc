/*
 * Keeps a list of transforms and runs them as a pipeline. Each added transform gets a fresh node
 * id. GenerateTopology links the transforms into parent and child nodes wherever they share
 * channel ids, and it must succeed before UpdateTransforms will run them. GetTransformFrames and
 * GetTransformData then collect the transforms' output channels into frame data. SetOutputConfig
 * must be called before GetTransformFrames or GetParentSensorGuids, since both look up sensor
 * parents through the stored OutputConfig. The channel wiring methods only forward to the
 * transform itself.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Contracts;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Exceptions;
using SolmeLix.Configurations;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    using static ChannelTypes;
    using static TransformType;
    internal sealed class TransformManager : ITransformManager
    {
        /// <summary>
        /// Holds one task per transform, keyed by node id and added and removed together with the
        /// Transforms entry. Each task starts out running PlaceHolder.
        /// </summary>
        internal Dictionary<Guid, Task> Tasks = new Dictionary<Guid, Task>();
        /// <summary>
        /// The order of this list is the order in which UpdateTransforms processes transforms and
        /// GetTransformFrames collects them.
        /// </summary>
        internal List<Transform> Transforms = new List<Transform>();

        /// <summary>
        /// Set only by a GenerateTopology call that completes; UpdateTransforms refuses to run
        /// while it is false. Adding or removing transforms does not clear it.
        /// </summary>
        private bool mTopologyGenerated = false;
        private OutputConfig mOConfig = null;

        public TransformManager(){}

        public void SetOutputConfig(OutputConfig config)
        {
            var watch = new Stopwatch();
            watch.Start();
            mOConfig = config;
            watch.Stop();
        }

        public IReadOnlyList<Guid> GetParentSensorGuids(Guid channelGuid)
        {
            // Dereferences mOConfig, so calling this before SetOutputConfig throws
            // NullReferenceException.
            return mOConfig.GetTopParent(channelGuid);
        }

        public void AddTransform(Transform transform)
        {
            // The transform is connected before it gets a new node id, so any id it held before is
            // replaced. Adding the same transform twice gives it a second id and a second list
            // entry.
            transform.ConnectTransformManager(this);
            transform.NodeId = Guid.NewGuid();

            this.Transforms.Add(transform);
            this.Tasks.Add(transform.NodeId, new Task(this.PlaceHolder));
        }

        public void RemoveTransform(Transform transform)
        {
            transform.DisconnectTransformManager();

            var guid = transform.NodeId;
            // FindIndex returns -1 when no transform has this id, and RemoveAt(-1) then throws
            // ArgumentOutOfRangeException after the transform has already been disconnected.
            var index = this.Transforms.FindIndex(x => x.NodeId == guid);
            this.Transforms.RemoveAt(index);
            this.Tasks.Remove(guid);
        }

        private void PlaceHolder()
        {
            throw new TransformChainException("the fact that this is called means the tasks dont have an update method assigned ");
        }

        public List<Transform> TransformList { get { return Transforms; } }
        public void AddInputChannel(Transform transform, Channel channel)
        {
            transform.AddIChan(channel);
        }

        public void RemoveInputChannel(Transform transform, Channel channel)
        {
            transform.RemoveIChan(channel);
        }

        public void AddOutputChannel(Transform transform, Channel channel)
        {
            transform.AddOChan(channel);
        }

        public void RemoveOutputChannel(Transform transform, Channel channel)
        {
            transform.RemoveOChan(channel);
        }

        /// <summary>
        /// Processes every transform in list order, not in the parent-child order built by
        /// GenerateTopology, on a single task, and blocks until that task completes.
        /// </summary>
        public void UpdateTransforms()
        {
            if(!mTopologyGenerated)
            {
                throw new TransformChainException("Error: Transform Module not initialized, use GenerateTopology()");
            }

            var task = new Task(()=>
            {
                foreach (var transform in this.Transforms)
                {
                    transform.Process();
                }
            });
            // GetResult rethrows the first exception from a Process call, which stops the
            // remaining transforms for this update. The exception is logged here and not passed to
            // the caller.
            try
            {
                task.Start();
                task.GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                ApiTrace.Message("Topology Wrong");
                ApiTrace.Message(e.Message);
            }
        }

        public void FlushTransforms()
        {
            foreach (Transform transform in this.Transforms)
            {
                transform.FlushChans();
            }
        }

        public void ResetTransforms()
        {
            if (this.Transforms != null)
            {
                foreach (var transform in this.Transforms)
                {
                    transform.Reset();
                }
            }

        }

        public void SetStaticTransforms(bool isStatic)
        {
            foreach(var transform in TransformList)
            {
                transform.SetStatic(isStatic);
            }
        }

        /// <summary>
        /// Builds one frame for frame number fn. Raw-data transforms supply per-sensor channel
        /// data, grouped by the sensor found through the output config. Event channels and unbound
        /// outputs of event transforms supply events, and unbound outputs of time-series transforms
        /// supply transform data. The returned int is the largest sample count among raw-data
        /// channels whose sensor is in trignoSensorList, or 0 if there are none; for example,
        /// channels of 26 and 27 samples give 27.
        /// </summary>
        public (FrameData, int) GetTransformFrames(uint fn, Dictionary<Guid, ushort> OffsetMap, Guid[] trignoSensorList, Dictionary<uint, Dictionary<int, string>> RadioData, Guid[] DroppedBLEDevicesFromLink, List<EventData> Events)
        {
            int NumSamples = 0;
            var lostFrames = new Dictionary<Guid, bool>();
            Dictionary<Guid, List<ChannelData>> tempSensorData = new Dictionary<Guid, List<ChannelData>>();
            List<TransformData> tempTransformData = new List<TransformData>();
            List<EventData> tempEvents = new List<EventData>();

            // Passed-in events come first in the frame's event array, followed by events found in
            // transform outputs in list order.
            if (Events != null) {
                tempEvents.AddRange(Events);
            }

            foreach (var trans in Transforms) {
                // gets RawData transform and all first output channels as ChannelData
                if (trans is TransformRawData) {
                    foreach (var ochan in trans.OutputChannels) {
                        if (ochan.Type == ChannelTypes.Event) {
                            foreach (var sample in ochan.Samples) {
                                var eData = new EventData(ochan.Id, sample);
                                tempEvents.Add(eData);
                            }
                            continue;
                        }
                        // Each raw channel is filed under the first id returned by GetTopParent;
                        // an empty result makes ElementAt throw.
                        var sensorGuid = mOConfig.GetTopParent(ochan.Id).ElementAt(0);

                        // A sensor's lost-frame flag is set by the first of its channels that can
                        // decide it. Sensors in DroppedBLEDevicesFromLink are marked lost;
                        // otherwise the channel's first flag is used. A channel with no flags
                        // leaves the decision to the next channel of the same sensor.
                        if (!lostFrames.ContainsKey(sensorGuid)) {
                            if (DroppedBLEDevicesFromLink.Contains(sensorGuid)) {
                                lostFrames.Add(sensorGuid, true);
                            } else {
                                if (ochan.LostFrameFlag.Count > 0) {
                                    lostFrames.Add(sensorGuid, ochan.LostFrameFlag[0]);
                                }
                            }
                        }

                        if (trignoSensorList.Contains(sensorGuid) && NumSamples < ochan.Samples.Count) {
                            NumSamples = ochan.Samples.Count;
                        }

                        var chanData = new ChannelData(ochan.Id);

                        chanData.Data.AddRange(ochan.Samples);
                        chanData.TriggeringFlagsBySample.AddRange(ochan.TriggeredSampleFlags);

                        if (!tempSensorData.ContainsKey(sensorGuid)) {
                            tempSensorData.Add(sensorGuid, new List<ChannelData>());
                        }
                        tempSensorData[sensorGuid].Add(chanData);

                    }
                    continue;
                }

                // Transforms that are neither raw data, event nor time series add nothing to the
                // frame.
                if (trans.Type == TransformType.Event) {

                    foreach (var ochan in trans.OutputChannels) {
                        // Bound output channels are skipped here and in the time-series branch, so
                        // only unbound ones reach the frame.
                        if (ochan.IsBound) {
                            continue;
                        }
                        
                        foreach (var sample in ochan.Samples) {
                            var eData = new EventData(ochan.Id, sample);
                            tempEvents.Add(eData);
                        }
                    }
                    continue;
                }

                if (trans.Type == TransformType.TimeSeries) {
                    foreach (var ochan in trans.OutputChannels) {
                        if (ochan.IsBound) {
                            continue;
                        }

                        var tempData = new TransformData(ochan.Id, ochan.Samples);
                        tempTransformData.Add(tempData);
                    }
                }
            }

            // Sensors never given a lost-frame flag get false, and sensors missing from OffsetMap
            // get offset 0. The order of sData follows the enumeration of tempSensorData.
            int count = 0;
            var sData = new SensorData[tempSensorData.Keys.Count];

            foreach (var guid in tempSensorData.Keys) {
                if (lostFrames.ContainsKey(guid)) {
                    sData[count] = new SensorData(guid, lostFrames[guid], OffsetMap.ContainsKey(guid) ? OffsetMap[guid] : (ushort)0, tempSensorData[guid].ToArray());
                } else {
                    sData[count] = new SensorData(guid, false, OffsetMap.ContainsKey(guid) ? OffsetMap[guid] : (ushort)0, tempSensorData[guid].ToArray());
                }
                count++;
            }

            // The start trigger is reported only on frame 0 and the stop trigger only on the frame
            // equal to LengthTriggeredTimeInFrames, each only when that trigger is initialized.
            // Frames that report no trigger get an offset of 0.
            bool tStart = TimeAlignmentUtility.Instance.StartTrigger.TriggerInitialized && fn == 0;
            bool tStop = TimeAlignmentUtility.Instance.StopTrigger.TriggerInitialized && fn == TimeAlignmentUtility.Instance.LengthTriggeredTimeInFrames;
            var fd = new FrameData(fn, sData, tempTransformData.ToArray(), RadioData, tempEvents.ToArray(), tStart, tStop, tStart ? TimeAlignmentUtility.Instance.StartTrigger.TriggerOffset : (ushort)0,
                tStop ? TimeAlignmentUtility.Instance.StopTrigger.TriggerOffset : (ushort)0);

            return(fd, NumSamples);
        }

        /// <summary>
        /// Collects every unbound output channel of every transform, raw-data transforms included,
        /// whereas GetTransformFrames routes outputs by transform kind.
        /// </summary>
        public TransformData[] GetTransformData() {

            List<TransformData> tempTransformData = new List<TransformData>();


            foreach (var trans in Transforms) {

                foreach (var ochan in trans.OutputChannels) {
                    if (ochan.IsBound) {
                        continue;
                    }
                    var tempData = new TransformData(ochan.Id, ochan.Samples);
                    tempTransformData.Add(tempData);
                }
            }

            return tempTransformData.ToArray();
        }

        /// <summary>
        /// Rebuilds the parent links of the transforms now in the list.
        /// </summary>
        public void GenerateTopology()
        {
            // Links are rebuilt from scratch on each call; clearing them first keeps repeated
            // calls from adding duplicate node ids.
            if(Transforms.Count == 0)
            {
                throw new TransformChainException("Error, pipeline cannot run without transforms.");
            }

            foreach (var transform in Transforms)
            {
                transform.ParentNodes.Clear();
                transform.ChildNodes.Clear();
            }

            //check Input- Ouput Channel data
            foreach(var transform in Transforms)
            {
                // input- outputs match
                if(!transform.VerifyChanCounts()) {
                    throw new TransformChainException("Error, number of input or output channels does not match allocated channels, make sure number of input channels matches the number you specify at transform creation");
                }

                // input-output correspond correctly by type.
                if (!transform.VerifyChanConfiguration())
                {
                    throw new TransformChainException("Error, channel configuration does not follow rules for transform");
                }

                // most of the meat of this function. Where the topology is actually produced.
                foreach (var comparedTransform in Transforms)
                {
                    // dont compare against self
                    if (transform.NodeId == comparedTransform.NodeId) continue;

                    // A parent-child link is made when any output channel key of one transform is
                    // an input channel key of another. For example, outputs {g1} and inputs {g1,
                    // g2} make the first transform a parent of the second. Every pair is compared,
                    // so the cost grows with the square of the transform count.
                    if ((transform.OutputChans.Keys.Intersect(comparedTransform.InputChans.Keys)).Any()) {
                        ApiTrace.Message("Node {0} is a parent of Node {1}.", transform.NodeId, comparedTransform.NodeId);
                        transform.ChildNodes.Add(comparedTransform.NodeId);
                        comparedTransform.ParentNodes.Add(transform.NodeId);
                    }
                }
            }

            // Reached only if every transform passed verification. A throw from a later transform
            // leaves the earlier ones already relinked and this flag unchanged.
            mTopologyGenerated = true;
        }

        /// <summary>
        /// Shifts each frame-local time by the start time of frame fn; for example, fn 3, interval
        /// 0.5 and local time 0.1 give 1.6.
        /// </summary>
        private List<double> GetGlobalTimes(uint fn, double interval, List<double> frameTimes)
        {
            var ret = new List<double>();

            foreach(var localFrame in frameTimes)
            {
                ret.Add((fn * interval) + localFrame);
            }

            return ret;
        }
    }
}
