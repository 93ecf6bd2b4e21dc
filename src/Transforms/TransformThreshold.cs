/*
 * Detects threshold crossings in input channels and emits event markers whose values are times in
 * seconds within the current block of samples. Configuration fills in any missing per-channel
 * threshold, debounce delay and direction from the scalar defaults. Delays are converted from
 * seconds to samples using each channel's rate. It then creates either one marker channel per
 * input or, with MultiThreshold, one shared marker channel. ProcessData keeps a ThresholdBuffer
 * per channel, so the previous sample, the debounce counter and the search direction carry over
 * from one block to the next. Output is produced only when MultiThreshold is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Trigno;
using SolmeLix.Exceptions;
using SolmeLix.Pipelines;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    public class TransformThreshold : Transform
    {
        /// <summary>
        /// Above reports rising crossings, Below reports falling ones, and Both reports each
        /// crossing, alternating between rising and falling.
        /// </summary>
        public enum ThresholdDirection
        {
            Above,
            Below,
            Both
        }
        /// <summary>
        /// Per-channel detection state kept between ProcessData calls.
        /// </summary>
        public class ThresholdBuffer
        {
            public int ChannelId { get; set; }
            public List<double> DebounceData { get; set; }
            /// <summary>
            /// Counts samples since the last event; evaluation resumes once it reaches the
            /// channel's sample debounce delay.
            /// </summary>
            public int NumberofDebouncePasses { get; set; }
            /// <summary>
            /// Re-arm flag, cleared by each event; the Above and Below searches report nothing
            /// until the signal has gone back past the threshold.
            /// </summary>
            public bool SearchForThreshold { get; set; }
            /// <summary>
            /// The last evaluated sample, so a crossing that spans two blocks is still detected.
            /// </summary>
            public double PreviousSample { get; set; }
            /// <summary>
            /// Starts from the configured direction; for Both it is replaced by the opposite edge
            /// after every event.
            /// </summary>
            public ThresholdDirection SearchDirection { get; set; }
        }

        /// <summary>
        /// These scalar fields are defaults that ConfigureTransform copies into every channel
        /// lacking its own entry.
        /// </summary>
        private double Threshold = 0.0;
        private double TimeDebounce = 0.0;
        private double Offset = 0.0;
        /// <summary>
        /// Zero means no limit; otherwise it caps the number of events a channel can emit per
        /// ProcessData call.
        /// </summary>
        private int EventCount = 0;
        private ThresholdDirection Direction = ThresholdDirection.Above;

        private Dictionary<int, double> _thresholds = new Dictionary<int, double>();
        private Dictionary<int, double> _timeDebounceDelays = new Dictionary<int, double>(); // this is debounce delay in seconds
        /// <summary>
        /// Filled in by ConfigureTransform from the seconds-based delays, or from TimeDebounce,
        /// multiplied by the sample rate.
        /// </summary>
        private Dictionary<int, uint> _samplesDebounceDelays = new Dictionary<int, uint>(); // this is debounce delay in number of samples
        private Dictionary<int, ThresholdDirection> _directions = new Dictionary<int, ThresholdDirection>();

        /// <summary>
        /// When true, ConfigureTransform creates a single marker channel whose parents are all the
        /// inputs.
        /// </summary>
        public bool MultiThreshold = false;

        /// <summary>
        /// List of thresholds mapped to the input channel index
        /// </summary>
        public Dictionary<int, double> Thresholds
        {
            get => _thresholds;
            set => _thresholds = value;
        }

        /// <summary>
        /// List of time delays that it will stop looking for another threshold event mapped to the input channel index
        /// </summary>
        public Dictionary<int, uint> SamplesDebounceDelays
        {
            get => _samplesDebounceDelays;
            set => _samplesDebounceDelays = value;
        }

        /// <summary>
        /// List directions of Threshold search mapped to the input channel index
        /// </summary>
        public Dictionary<int, ThresholdDirection> ThresholdDirections
        {
            get => _directions;
            set => _directions = value;
        }

        /// <summary>
        /// Only changes an existing channel entry; an index not yet configured throws instead of
        /// being added.
        /// </summary>
        public void UpdateThresholdForChannel(int channel, double threshold)
        {
            if (!_thresholds.ContainsKey(channel))
                throw new ArgumentException("Invalid channel Id provided", nameof(channel));

            _thresholds[channel] = threshold;
        }

        /// <summary>
        /// Same rule as for thresholds: the channel must already have a delay entry.
        /// </summary>
        public void UpdateSampleDebounceDelayForChannel(int channel, uint delay)
        {
            if (!_samplesDebounceDelays.ContainsKey(channel))
                throw new ArgumentException("Invalid channel Id provided", nameof(channel));

            _samplesDebounceDelays[channel] = delay;
        }

        /// <summary>
        /// Created lazily on the first ProcessData call, one buffer per input channel, in index
        /// order.
        /// </summary>
        private List<ThresholdBuffer> _bufferInputChannels = new List<ThresholdBuffer>();


        /// <summary>
        /// The scalar values given here are applied to every input channel during
        /// ConfigureTransform.
        /// </summary>
        public TransformThreshold(
            double threshold = 0.0,
            double timeDebounceDelay = 0.0,
            ThresholdDirection direction = ThresholdDirection.Above,
            double offset = 0.0,
            int eventCount = 0,
            bool multi = false)
        {
            Name = "Threshold";
            Type = TransformType.Event;
            Threshold = threshold;
            TimeDebounce = timeDebounceDelay;
            Direction = direction;
            Offset = offset;
            EventCount = eventCount;
            MultiThreshold = multi;
        }

        /// <summary>
        /// The given dictionaries are stored by reference, so the defaults that ConfigureTransform
        /// adds also appear in the caller's dictionaries.
        /// </summary>
        public TransformThreshold(
            Dictionary<int, double> thresholds,
            Dictionary<int, double> timeDebounces,
            Dictionary<int, ThresholdDirection> directions,
            double offset = 0.0,
            int eventCount = 0,
            bool multi = false)
        {
            Name = "Threshold";
            Type = TransformType.Event;
            _thresholds = thresholds;
            _timeDebounceDelays = timeDebounces;
            _directions = directions;
            Offset = offset;
            EventCount = eventCount;
            MultiThreshold = multi;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // flexible transform ie # OChans = # of IChans
            var inflexible = (transformInputChans.Count == outputGUIDs.Count) || (MultiThreshold && outputGUIDs.Count == 1);
            // Only the first call builds settings and channels; later calls leave the existing
            // configuration unchanged.
            if (!Initialized)
            {
                // add threshold and debounce settings if not already defined
                for (var i = 0; i < transformInputChans.Count; i++)
                {
                    if (!_thresholds.ContainsKey(i))
                        _thresholds.Add(i, Threshold);

                    if (!_samplesDebounceDelays.ContainsKey(i))
                    {
                        // Per-channel seconds are used only when there is exactly one entry per
                        // input. For example, 0.05 s at 2000 Hz gives 100 samples; the uint cast
                        // drops any fractional sample.
                        if (_timeDebounceDelays.Count == transformInputChans.Count)
                            _samplesDebounceDelays.Add(i, (uint)(_timeDebounceDelays[i] * transformInputChans[i].SampleRate));
                        else
                            _samplesDebounceDelays.Add(i, (uint)(TimeDebounce * transformInputChans[i].SampleRate));
                    }

                    if (!_directions.ContainsKey(i))
                        _directions.Add(i, Direction);

                    AddIChan(transformInputChans[i]);
                    if (!MultiThreshold)
                    {
                        // When the caller supplied one GUID per input, the marker takes
                        // outputGUIDs[i]; otherwise it gets a fresh GUID.
                        AddOChan(new ChannelEventMarker(transformInputChans[i].Name + "_" + Name, MarkerSource.TRANSFORM, MarkerType.NONE) {Id = inflexible ? outputGUIDs[i] : Guid.NewGuid()});
                        ChannelParentMap.Add(OutputChannels.Last().Id, new[] {transformInputChans[i].Id});
                    }
                }

                SetInputChannelCounts(transformInputChans.Count);

                if (!MultiThreshold)
                {
                    SetOutputChannelCounts(transformInputChans.Count);
                }
                else
                {
                    // With MultiThreshold, the single output uses outputGUIDs[0] when exactly one
                    // GUID was supplied.
                    AddOChan(new ChannelEventMarker(Name ?? "", MarkerSource.TRANSFORM, MarkerType.NONE) {Id = inflexible ? outputGUIDs[0] : Guid.NewGuid()});
                    ChannelParentMap.Add(OutputChannels.Last().Id, transformInputChans.Select(c => c.Id).ToArray());
                    SetOutputChannelCounts(1);
                }

                Initialized = true;
            }
        }

        /// <summary>
        /// Only the threshold and debounce counts are compared with the input count; directions are
        /// not checked here.
        /// </summary>
        public override bool VerifyChanConfiguration()
        {
            // check if threshold, direction, and debounce delay is valid and exists per input channel
            if (mNumInputChans != _thresholds.Count)
                throw new TransformChainException(
                    $"Number input channels {mNumInputChans} not equal to Thresholds {_thresholds.Count}");

            if (mNumInputChans != _samplesDebounceDelays.Count)
                throw new TransformChainException(
                    $"Number input channels {mNumInputChans} not equal to Debounce Delays {_samplesDebounceDelays.Count}");

            return true;
        }

        public override void ProcessData()
        {
            if (!MultiThreshold)
            {
                for (var i = 0; i < InputChannels.Count; i++)
                {
                    // The new buffer starts with its counter already at the full delay, so the
                    // first crossing is not suppressed. Its PreviousSample is the block's first
                    // sample, so that sample cannot count as a crossing. The first block therefore
                    // must not be empty.
                    if (_bufferInputChannels.Count < InputChannels.Count)
                        _bufferInputChannels.Add(new ThresholdBuffer
                        {
                            ChannelId = i,
                            NumberofDebouncePasses = (int) SamplesDebounceDelays[i],
                            SearchForThreshold = true,
                            SearchDirection = _directions[i],
                            PreviousSample = InputChannels[i].Samples[0],
                        });

                    List<double> tempoutput = new List<double>();
                    for (var j = 0; j < InputChannels[i].Samples.Count; j++)
                    {
                        // break out of loop if 'events' found
                        if (EventCount != 0 && EventCount == tempoutput.Count) break;

                        // Re-arming for Above happens once a sample drops below the threshold; for
                        // Below, once a sample rises above it.
                        if (_bufferInputChannels[i].SearchForThreshold == false)
                        {
                            switch (_bufferInputChannels[i].SearchDirection)
                            {
                                case ThresholdDirection.Above:
                                    if (InputChannels[i].Samples[j] < _thresholds[i])
                                        _bufferInputChannels[i].SearchForThreshold = true;
                                    break;
                                case ThresholdDirection.Below:
                                    if (InputChannels[i].Samples[j] > _thresholds[i])
                                        _bufferInputChannels[i].SearchForThreshold = true;
                                    break;
                            }
                        }

                        // ignore threshold results for duration of debounce time delay
                        if (_bufferInputChannels[i].NumberofDebouncePasses < SamplesDebounceDelays[i])
                            _bufferInputChannels[i].NumberofDebouncePasses++;
                        else
                        {
                            // With Both, events alternate between rising and falling, so
                            // falling crossings get the offset subtracted instead
                            // of added.
                            var reverseOffset = _directions[i] == ThresholdDirection.Both &&
                                                InputChannels[i].Samples[j] < _thresholds[i]; // falling crossings are reverse offsets

                            // All comparisons are strict, so a sample exactly equal to the
                            // threshold is on neither side. A signal that rests on the threshold
                            // produces no crossing on either edge.
                            switch (_bufferInputChannels[i].SearchDirection)
                            {
                                case ThresholdDirection.Above:
                                    if (InputChannels[i].Samples[j] > _thresholds[i] &&
                                        _bufferInputChannels[i].PreviousSample < _thresholds[i] &&
                                        _bufferInputChannels[i].SearchForThreshold)
                                    {
                                        // Records the crossing time in seconds, shifted by Offset,
                                        // rather than the sample index.
                                        tempoutput.Add(CalculateOffset(i, j, reverseOffset));
                                        _bufferInputChannels[i].NumberofDebouncePasses = 0;
                                        _bufferInputChannels[i].SearchForThreshold = false;
                                        _bufferInputChannels[i].PreviousSample = InputChannels[i].Samples[j];
                                        // A Both channel that has switched to Above continues
                                        // alternating by switching to Below after this event.
                                        if (_directions[i] == ThresholdDirection.Both)
                                            _bufferInputChannels[i].SearchDirection = ThresholdDirection.Below;
                                    }

                                    break;
                                case ThresholdDirection.Below:
                                    if (InputChannels[i].Samples[j] < _thresholds[i] &&
                                        _bufferInputChannels[i].PreviousSample > _thresholds[i] &&
                                        _bufferInputChannels[i].SearchForThreshold)
                                    {
                                        tempoutput.Add(CalculateOffset(i, j, reverseOffset));
                                        _bufferInputChannels[i].NumberofDebouncePasses = 0;
                                        _bufferInputChannels[i].SearchForThreshold = false;
                                        _bufferInputChannels[i].PreviousSample = InputChannels[i].Samples[j];
                                        if (_directions[i] == ThresholdDirection.Both)
                                            _bufferInputChannels[i].SearchDirection = ThresholdDirection.Above;
                                    }

                                    break;
                                // This case is reached only before a Both channel's first event,
                                // because every event replaces SearchDirection with Above or
                                // Below. It does not check the re-arm flag.
                                case ThresholdDirection.Both:
                                    if ((InputChannels[i].Samples[j] > _thresholds[i] &&
                                         _bufferInputChannels[i].PreviousSample < _thresholds[i]) ||
                                        (InputChannels[i].Samples[j] < _thresholds[i] &&
                                         _bufferInputChannels[i].PreviousSample > _thresholds[i]))
                                    {
                                        tempoutput.Add(CalculateOffset(i, j, reverseOffset));
                                        _bufferInputChannels[i].NumberofDebouncePasses = 0;
                                        _bufferInputChannels[i].PreviousSample = InputChannels[i].Samples[j];
                                        _bufferInputChannels[i].SearchForThreshold = false;
                                        // The next search looks for the opposite edge; after a
                                        // rising crossing, only a falling one counts.
                                        _bufferInputChannels[i].SearchDirection =
                                            (InputChannels[i].Samples[j] > _thresholds[i])
                                                ? ThresholdDirection.Below
                                                : ThresholdDirection.Above;
                                    }

                                    break;
                            }


                            // Every evaluated sample becomes the comparison point for the next
                            // one, including samples in blocks that follow.
                            _bufferInputChannels[i].PreviousSample = InputChannels[i].Samples[j];
                        }
                    }

                    // Event times for this block are appended to the matching output channel.
                    OutputChannels[i].Samples.AddRange(tempoutput);
                }
            }
        }

        /// <summary>
        /// Converts a sample index to seconds from the start of the block, adds or subtracts
        /// Offset, and clamps the result to the block's duration. At 100 Hz with 50 samples, index
        /// 20 and an Offset of 0.05 gives 0.25 s, or 0.15 s when reversed. An Offset of -0.3 gives
        /// -0.1, which is clamped to 0.
        /// </summary>
        private double CalculateOffset(int channelId, int index, bool reverseOffset = false)
        {
            double start = 0;
            // The block's duration in seconds, which is the upper clamp.
            double stop = 1 / InputChannels[channelId].SampleRate * InputChannels[channelId].Samples.Count;
            var newOffset = (1 / InputChannels[channelId].SampleRate * index) + (reverseOffset ? (-Offset) : (Offset));
            if (newOffset < start)
                return start;
            return newOffset > stop ? stop : newOffset;
        }
 
    }
}
