/*
 * Turns one frame's channel data and event markers into time-stamped values, with time zero at the
 * start trigger. Callers set the start trigger once before any Parse and may set the stop trigger
 * once; Parse hands each channel's samples to its ChannelYTConverterBase, times events from the
 * frame start, and on the last frame marks samples past the stop trigger.
 */
using SolmeLix.DataConverters.Models;
using System;
using System.Collections.Generic;
using SolmeLix.DataConverters.Utility;

namespace SolmeLix.DataConverters
{
    /// <summary>
    /// Result of one Parse: sample lists keyed by channel Guid and event times in seconds.
    /// </summary>
    public class YTData
    {
        public Dictionary<Guid, List<(double time, double data)>> ParsedData;
        public List<double> ParsedEvents;

        public YTData()
        {
            ParsedData = new Dictionary<Guid, List<(double time, double data)>>();
            ParsedEvents = new List<double>();
        }

    }
    public class YTDataConverter
    {
        /// <summary>
        /// Offsets are microseconds within a 0.0135 s frame; 13499 is the largest accepted, so
        /// using it as the stop trigger places the cut at the very end of the last frame.
        /// </summary>
        public const ushort NO_START_TRIGGER = 0;
        public const ushort NO_STOP_TRIGGER = 13499;

        /// <summary>
        /// Converted trigger times are never negative, so -1 marks unset without clashing; the same
        /// -1 replaces the time of samples past the stop trigger.
        /// </summary>
        private const double UNSET_TRIGGER_TIME = -1d;
        private const double OUTSIDE_OF_TRIGGER_TIME = -1d;

        private static readonly UnitConverter _unitConverter = new UnitConverter();
        private static readonly FrameTimeCalculator _frameStartTimeCalculator = new FrameTimeCalculator();

        private readonly IReadOnlyDictionary<Guid, ChannelYTConverterBase> _channelInfo;
        private readonly int _frameConcatenationLength;

        private double _startTriggerTimeSeconds = UNSET_TRIGGER_TIME;
        private double _stopTriggerTimeSeconds = UNSET_TRIGGER_TIME;

        public YTDataConverter(IReadOnlyDictionary<Guid, ChannelYTConverterBase> channelInfo,
                               int frameConcatenationLength)
        {
            _channelInfo = channelInfo;
            _frameConcatenationLength = frameConcatenationLength;
        }

        /// <summary>
        /// The frame start is index times concatenation length times 0.0135 s minus the start
        /// trigger; isLastFrame turns on stop-trigger marking.
        /// </summary>
        public YTData Parse(IEnumerable<ChannelFrameData> frameData, IEnumerable<Transforms.EventData>? frameEvents, int concatenatedFrameIndex, bool isLastFrame)
        {
            if (_startTriggerTimeSeconds == UNSET_TRIGGER_TIME)
            {
                throw new InvalidOperationException(
                 "Cannot convert data if the start trigger time has not been set");
            }

            var YTData = new YTData();

            foreach (var chan in frameData)
            {
                // A Guid missing from the channel map throws KeyNotFoundException, and a Guid
                // repeated within one frame makes the Add below throw.
                var converter = _channelInfo[chan.Guid];
                var samples = chan.IsDropped ? converter.ConvertDroppedSamples(chan.Samples) : chan.Samples;

                var convertedSamples = converter.ConvertSamples(
                    concatenatedFrameIndex: concatenatedFrameIndex,
                    frameConcatenationLength: _frameConcatenationLength,
                    startTriggerTimeSeconds: _startTriggerTimeSeconds,
                    offset: ConvertOffsetTimeToSeconds(chan.Offset),
                    samples: samples
                );
                YTData.ParsedData.Add(chan.Guid, convertedSamples);
            }

            // get the start time of the current frame
            var frameStartTime = _frameStartTimeCalculator
               .GetFrameStartTime(
                   concatenatedFrameIndex: concatenatedFrameIndex,
                   frameConcatenationLength: _frameConcatenationLength,
                   startTriggerTimeSeconds: _startTriggerTimeSeconds);

            if (frameEvents != null)
            {
                foreach (var ev in frameEvents)
                {
                    // Event times are microseconds from the frame start.
                    double value = ev.EventTime / 1_000_000.0d;
                    YTData.ParsedEvents.Add(frameStartTime + value);
                }
            }

            // apply any trigger adjustments
            if (isLastFrame && _stopTriggerTimeSeconds != UNSET_TRIGGER_TIME)
            {
                // calculate the last outside of trigger time value
                double timeOfLowestOutsideTriggerValue = frameStartTime
                    + _frameStartTimeCalculator.GetFrameTimeLength(_frameConcatenationLength - 1)
                    + _stopTriggerTimeSeconds;

                // Example: concatenation length 1, frame 99, start trigger 0 and stop offset 5000
                // give 1.3365 + 0 + 0.005 = 1.3415 s; with length 3 the cut moves two frame
                // intervals later, into the last sub-frame. Samples past it keep their value but
                // get time -1.
                foreach (var chanSamples in YTData.ParsedData.Values)
                {
                    for (int i = 0; i < chanSamples.Count; i++)
                    {
                        var (time, data) = chanSamples[i];
                        // if outside of the trigger period, update to the standard "outside of trigger value"
                        if (time > timeOfLowestOutsideTriggerValue)
                        {
                            chanSamples[i] = (OUTSIDE_OF_TRIGGER_TIME, data);
                        }
                    }
                }
            }

            return YTData;
        }

        /// <summary>
        /// A second call throws, so each instance serves a single stream; the offset must be at
        /// most 13499 µs.
        /// </summary>
        public void SetStartTriggerTime(ushort startTriggerOffset)
        {
            if (_startTriggerTimeSeconds != UNSET_TRIGGER_TIME)
            {
                throw new InvalidOperationException(
                    "Start trigger time was already set: cannot set start trigger time multiple times");
            }

            _startTriggerTimeSeconds = ConvertOffsetTimeToSeconds(startTriggerOffset);
        }

        public void SetStopTriggerTime(ushort stopTriggerOffset)
        {
            if (_stopTriggerTimeSeconds != UNSET_TRIGGER_TIME)
            {
                throw new InvalidOperationException(
                    "Stop trigger time was already set: cannot set stop trigger time multiple times");
            }

            _stopTriggerTimeSeconds = ConvertOffsetTimeToSeconds(stopTriggerOffset);
        }

        /// <summary>
        /// Example: 5000 becomes 0.005 s; anything above 13499 throws ArgumentException.
        /// </summary>
        private static double ConvertOffsetTimeToSeconds(ushort offset)
        {
            if (offset > NO_STOP_TRIGGER)
            {
                throw new ArgumentException($"{nameof(offset)} cannot be greater than {NO_STOP_TRIGGER}", nameof(offset));
            }

            return _unitConverter.ToSeconds(offset);
        }
    }
}
