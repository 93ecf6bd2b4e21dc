/*
 * Turns frames streamed by a Pipeline during live collection into per-channel lists of (time,
 * value) pairs and per-frame event times, and converts stored trial data the same way.
 * LiveDataYTConverter hooks the pipeline's start, data-ready and complete events. Start builds a
 * channel converter for each kept transform output channel and a fresh YTDataConverter. Each data
 * batch is parsed frame by frame with a running frame counter and raised through DataReady and
 * EventDataReady, and completion drops the per-collection state. StaticDataYTConverter instead
 * takes its channel converters, concatenation length and triggers from a TrialInfo and converts
 * chosen ranges of stored frames on request.
 */
using SolmeLix.Events;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.DataConverters.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using ApiTrace = SolmeLix.Utils.ApiTrace;
using ChannelTiming = SolmeLix.Utils.ChannelTiming;

namespace SolmeLix.DataConverters
{
    public class LiveDataYTConverter
    {
        /// <summary>
        /// Listens for data on the pipeline's own CollectionDataReady event.
        /// </summary>
        public LiveDataYTConverter(Pipeline pipeline)
            : this(pipeline, handler => pipeline.CollectionDataReady += handler)
        { }

        /// <summary>Interface intended for internal unit testing</summary>
        public LiveDataYTConverter(Pipeline pipeline, ICustomDataReadySource customDataReadySource)
            : this(pipeline, handler => customDataReadySource.CollectionDataReady += handler)
        { }

        /// <summary>Raised when new YT data is available. Not Guaranteed to be on the UI thread</summary>
        public event EventHandler<YTDataReadyEventArgs>? DataReady;

        /// <summary>
        /// Carries one list of event times per frame of the batch, in seconds from the start
        /// trigger, index-aligned with the DataReady array.
        /// </summary>
        public event EventHandler<TEventDataReadyEventArgs>? EventDataReady;

        /// <summary>
        /// Read only when CollectionStarted builds the channel converters, so a change takes effect
        /// at the next collection, not the running one; it shifts the initial offset of
        /// fixed-timing channels.
        /// </summary>
        public void SetStreamDelay(int numberOfSkippedFrames)
        {
            _numberOfSkippedFrames = numberOfSkippedFrames;
        }

        private readonly Pipeline _pipeline;
        /// <summary>
        /// Null outside a collection; created on CollectionStarted and cleared by Reset.
        /// </summary>
        private CurrentStreamContext? _streamContext;
        private int _numberOfSkippedFrames;
        /// <summary>
        /// Frame index passed to the parser; it persists across the batches of one collection and
        /// restarts at zero on each CollectionStarted.
        /// </summary>
        private int _totalNumConcatenatedFrames;

        /// <summary>
        /// The subscribe delegate lets the public constructors choose where data-ready events come
        /// from, while start and complete always come from the pipeline; Reset leaves no stream
        /// context until a collection starts.
        /// </summary>
        private LiveDataYTConverter(Pipeline pipeline, Action<EventHandler<ComponentDataReadyEventArgs>> subscribeToDataReadyEvent)
        {
            _pipeline = pipeline;
            pipeline.CollectionStarted += OnCollectionStarted;
            subscribeToDataReadyEvent.Invoke(OnCollectionDataReady);
            pipeline.CollectionComplete += OnCollectionComplete;

            Reset();
        }

        private void OnCollectionStarted(object? sender, CollectionStartedEvent e)
        {
            _totalNumConcatenatedFrames = 0;
            // A channel whose Id is not in this map makes the dictionary lookup in Parse throw,
            // which drops that whole batch.
            var chanInfo = new Dictionary<Guid, ChannelYTConverterBase>();
            foreach (var transform in _pipeline.TransformManager.TransformList)
            {
                foreach (var channel in transform.OutputChannels)
                {
                    // skip bound transform channels
                    if (!(channel is Channels.Transform.ChannelTransform) || !channel.IsBound)
                    {
                        // Dictionary.Add throws on a repeated channel Id, and this handler has no
                        // catch, so the exception leaves the start event.
                        chanInfo.Add(channel.Id, GetChannelYTConverter(channel, _numberOfSkippedFrames));
                    }
                }
            }

            // Live frames are not concatenated, so the length is 1 and the frame index counts
            // single frames.
            _streamContext = new CurrentStreamContext(
                new YTDataConverter(chanInfo, 1));
        }
        
        /// <summary>
        /// Any exception here, such as an empty batch, a second stop frame or data arriving before
        /// CollectionStarted, is logged and neither event is raised for that batch.
        /// </summary>
        private void OnCollectionDataReady(object? sender, ComponentDataReadyEventArgs e)
        {
            try
            {
                FrameData[] frameData = e.Data.ToArray();
                if (frameData.Length == 0)
                {
                    throw new ArgumentException($"{nameof(frameData)} cannot be empty", nameof(frameData));
                }

                // The start trigger can be set only once per YTDataConverter, so only the first
                // frame of a collection sets it.
                if (!_streamContext!.HasProcessedFirstFrame)
                {
                    // A first frame that is not a start frame uses NO_START_TRIGGER, which is 0
                    // µs; a start frame with offset 2000 makes frame 0 begin at -0.002 s so time
                    // zero falls on the trigger.
                    ushort startTriggerTimeOffset = frameData[0].IsStartFrame ? frameData[0].StartTriggerOffset : YTDataConverter.NO_START_TRIGGER;
                    _streamContext.DataConverter.SetStartTriggerTime(startTriggerTimeOffset);
                    _streamContext.HasProcessedFirstFrame = true;
                }

                var parsedDataArray = new Dictionary<Guid, List<(double, double)>>[frameData.Length];
                var parsedEventsArray = new List<double>[frameData.Length];
                for (int i = 0; i < frameData.Length; i++)
                {
                    var frame = frameData[i];

                    if (frame.IsStopFrame)
                    {
                        // Set before parsing so this same frame's samples past the stop offset get
                        // their time replaced.
                        _streamContext.DataConverter.SetStopTriggerTime(frame.StopTriggerOffset);
                    }

                    // Post-increment gives the first frame of a collection index 0, the next 1,
                    // and so on across batches.
                    var ytData = _streamContext.DataConverter
                        .Parse(ConvertToChannelFrameData(frame), frame.EventMarkers, _totalNumConcatenatedFrames++, frame.IsStopFrame);
                    parsedDataArray[i] = ytData.ParsedData;
                    parsedEventsArray[i] = ytData.ParsedEvents;
                }

                // Both arrays hold one entry per frame in batch order; handlers run on whatever
                // thread raised the data-ready event.
                DataReady?.Invoke(this, new YTDataReadyEventArgs(parsedDataArray));
                EventDataReady?.Invoke(this, new TEventDataReadyEventArgs(parsedEventsArray));
            }
            catch (Exception exception)
            {
                // Enumerates e.Data again to list the frame numbers of the failed batch.
                ApiTrace.Message($"{nameof(LiveDataYTConverter)}: Could not calculate time values for frames " +
                                 $"{string.Join(", ", e.Data.Select(f => f.FrameNumber))}\r\n" +
                                 $"{exception}");
            }
        }

        private void OnCollectionComplete(object? sender, CollectionCompleteEvent e)
        {
            Reset();
        }

        private void Reset()
        {
            _streamContext = null;
        }

        /// <summary>
        /// Sensor channels carry their sensor's frame offset and dropped flag; transform channels
        /// follow with offset 0 and are never dropped.
        /// </summary>
        private IEnumerable<ChannelFrameData> ConvertToChannelFrameData(FrameData frame)
        {
            foreach (var sensor in frame.SensorData)
            {
                foreach (var chan in sensor.ChannelData)
                {
                    yield return new ChannelFrameData(
                        guid: chan.Id,
                        offset: sensor.FrameOffset,
                        samples: chan.Data,
                        isDropped: sensor.IsDroppedPacket);
                }
            }

            foreach (var transform in frame.TransformData)
            {
                // transforms do not have frame offsets - just use zero as a placeholder
                yield return new ChannelFrameData(
                    guid: transform.Id,
                    offset: 0,
                    samples: transform.Data,
                    isDropped: false);
            }
        }

        /// <summary>
        /// Fixed-timing channels get a sampling period of 1/SampleRate, e.g. 2000 Hz gives 0.0005
        /// s; SamplesPerFrame of -1 selects the frame-unaligned converter, any other value the
        /// frame-aligned one.
        /// </summary>
        private static ChannelYTConverterBase GetChannelYTConverter(Channels.Channel chan, int numberOfSkippedFrames)
        {
            switch (chan.ChannelTiming)
            {
                case ChannelTiming.Fixed:
                    double t0Offset = GetT0Offset(chan);
                    double samplingPeriod = 1d / chan.SampleRate;

                    if (chan.SamplesPerFrame != -1)
                    {
                        return new FixedSamplingChannelYTConverter(samplingPeriod, t0Offset, numberOfSkippedFrames);
                    }
                    else
                    {
                        return new FrameUnalignedChannelYTConverter(samplingPeriod, t0Offset, numberOfSkippedFrames);
                    }
                case ChannelTiming.Variable:
                    return new VariableSamplingChannelYTConverter();
                // The exception escapes OnCollectionStarted, so no stream context is built for
                // that collection.
                default:
                    throw new NotImplementedException($"Could not get channel YT converter for the channel {chan.Name}. " +
                                                      $"Unknown {nameof(chan.ChannelTiming)} value: \"{chan.ChannelTiming}\"");
            }
        }

        /// <summary>
        /// Only transform channels carry an initial offset; every other channel starts at 0.
        /// </summary>
        private static double GetT0Offset(Channels.Channel chan)
        {
            if (chan is Channels.Transform.ChannelTransform transChan)
            {
                return transChan.InitialOffset;
            }

            return 0;
        }

        /// <summary>
        /// Per-collection state: the converter, whose triggers can each be set only once, and
        /// whether the first frame has already set the start trigger.
        /// </summary>
        private class CurrentStreamContext
        {
            public CurrentStreamContext(YTDataConverter dataConverter)
            {
                DataConverter = dataConverter;
            }

            public bool HasProcessedFirstFrame { get; set; }
            public YTDataConverter DataConverter { get; }
        }
    }

    /// <summary>
    /// The converter and both triggers are fixed at construction, so GetYTData can be called
    /// repeatedly for any range of the trial.
    /// </summary>
    public class StaticDataYTConverter
    {
        private readonly YTDataConverter _converter;
        private readonly TrialInfo _trialInfo;

        /// <summary>
        /// TrialInfo's trigger setters must run before this, since both offsets are read here; the
        /// stop offset defaults to NO_STOP_TRIGGER, so the trial's last frame always gets
        /// stop-trigger handling.
        /// </summary>
        public StaticDataYTConverter(TrialInfo trial)
        {
            _converter = new YTDataConverter(trial.ChannelInfo, trial.FrameConcatenationLength);
            _converter.SetStartTriggerTime(trial.StartTriggerOffset);
            _converter.SetStopTriggerTime(trial.StopTriggerOffset);
            _trialInfo = trial;
        }

        /// <summary>
        /// Converts every frame in data, treating data[0] as the frame at
        /// firstDataFrameGlobalFrameIndex.
        /// </summary>
        public Dictionary<Guid, List<(double time, double data)>>[] GetYTData(
            Dictionary<Guid, (ushort Offset, List<double> Data)>[] data,
            int firstDataFrameGlobalFrameIndex)
        {
            const int conversionStartOffset = 0;
            int numConcatenatedFramesToConvert = data.Length;
            return GetYTData(data, firstDataFrameGlobalFrameIndex, conversionStartOffset, numConcatenatedFramesToConvert);
        }

        public Dictionary<Guid, List<(double time, double data)>>[] GetYTData(
           Dictionary<Guid, (ushort Offset, List<double> Data)>[] data,
           int firstDataFrameGlobalFrameIndex,
           int conversionStartOffset,
           int numConcatenatedFramesToConvert)
        {
            // Example: 10 frames with conversionStartOffset 4 allow 1 to 6 frames; asking for 0 or
            // 7 throws.
            int maxFramesCanConvert = data.Length - conversionStartOffset;
            if (numConcatenatedFramesToConvert < 1 || numConcatenatedFramesToConvert > maxFramesCanConvert)
            {
                throw new ArgumentException($"Unexpected argument ({nameof(numConcatenatedFramesToConvert)} " +
                    $"{numConcatenatedFramesToConvert}). Must be between 1 and {maxFramesCanConvert}");
            }

            var parsedData = new Dictionary<Guid, List<(double time, double data)>>[numConcatenatedFramesToConvert];
            for (int i = 0; i < numConcatenatedFramesToConvert; i++)
            {
                int index = conversionStartOffset + i;
                var globalFrameIndex = firstDataFrameGlobalFrameIndex + index;
                // Example: first global index 90, offset 4 and i 5 give index 9 and global 99; in
                // a 100-frame trial this is the last, so the stop trigger applies. Null events
                // leave ParsedEvents empty, and it is dropped.
                bool isLastDataFrame = globalFrameIndex == _trialInfo.TotalNumConcatenatedFrames - 1;
                parsedData[i] = _converter.Parse(
                    ConvertToChannelFrameData(data[index]),
                    null,
                    globalFrameIndex,
                    isLastDataFrame).ParsedData;
            }

            return parsedData;
        }

        /// <summary>
        /// Offsets come from the stored tuples; frames built here are never marked dropped.
        /// </summary>
        private IEnumerable<ChannelFrameData> ConvertToChannelFrameData(
            Dictionary<Guid, (ushort Offset, List<double> Data)> channelData)
        {
            foreach (var chan in channelData)
            {
                var guid = chan.Key;
                var offset = chan.Value.Offset;
                var samples = chan.Value.Data;

                yield return new ChannelFrameData(
                    guid: guid,
                    offset: offset,
                    samples: samples);
            }
        }
    }
}
