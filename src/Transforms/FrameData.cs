/*
 * Plain containers that hold one acquired frame: per-sensor channel samples and trigger flags,
 * transform outputs, event markers and a nested radio-data dictionary, plus flags and offsets that
 * mark a start or stop frame. The constructors only store what they are given. The two exceptions
 * are ChannelData, which starts with empty lists for callers to fill, and TransformData, which
 * copies its samples.
 */
using System;
using System.Collections.Generic;
namespace SolmeLix.Transforms
{
    public class ChannelData
    {
        public Guid Id { get;  }

        public List<double> Data;

        // if the data is dropped then this will not be ssociated 
        // with data. If the data is repeated then it will only be 
        // associated with the first sensor data duplicated.
        public List<bool> TriggeringFlagsBySample;
        
        public ChannelData(Guid id)
        {
            Id = id;
            // Both lists start empty and are public fields, so callers append to them directly.
            // Keep Data and TriggeringFlagsBySample the same length so index i refers to the same
            // sample in each.
            Data = new List<double>();
            TriggeringFlagsBySample = new List<bool>();
        }
    }

    public class SensorData
    {
        public Guid Id { get;  }

        public ushort FrameOffset { get; }

        public bool IsDroppedPacket { get; }

        public ChannelData[] ChannelData { get; }

        public SensorData(Guid id, bool drop, ushort frameOffset, ChannelData[] channelData)
        {
            this.Id = id;
            IsDroppedPacket = drop;
            // The array is kept by reference, so later changes the caller makes to it show through
            // this object.
            ChannelData = channelData; 
            FrameOffset = frameOffset;
        }
    }

    public class FrameData
    {
        public bool IsStartFrame { get;  }

        public bool IsStopFrame { get;  }

        public ushort StartTriggerOffset { get;  }

        public ushort StopTriggerOffset { get;  }

        public uint FrameNumber { get; }

        // this is a by-frame dump of the event markers
        // including event id and timestamp
        public EventData[] EventMarkers { get; }


        public SensorData[] SensorData { get; }

        public TransformData[] TransformData { get; }

        public Dictionary<uint, Dictionary<int, string>> RadioData;

        /// <summary>
        /// Only the first five arguments are required. A frame built without the rest is neither a
        /// start nor a stop frame, and both trigger offsets are 0.
        /// </summary>
        public FrameData(uint fn, SensorData[] sensorData, TransformData[] transformChannels,
                         Dictionary<uint, Dictionary<int, string>> radioData,
                         EventData[] eventMarkers,
                         bool startFrame = false, bool stopFrame = false,
                         ushort startTriggerOffset = 0, ushort stopTriggerOffset = 0 )
        {
            FrameNumber = fn;
            SensorData = sensorData;
            TransformData = transformChannels;
            IsStartFrame = startFrame;
            IsStopFrame = stopFrame;
            this.StartTriggerOffset = startTriggerOffset;
            this.StopTriggerOffset = stopTriggerOffset;
            this.EventMarkers = eventMarkers;
            this.RadioData = radioData;
        }
    }

    public class TransformData
    {
        public Guid Id { get; }

        public List<Double> Data;

        public TransformData(Guid id, List<Double> data)
        {
            Id = id;
            // The samples are copied into a new list, so later edits to the caller's list do not
            // reach this object. AddRange throws if data is null.
            Data = new List<double>();
            Data.AddRange(data);
        }
    }

    public class EventData
    {
        public Guid Id { get; }

        public double EventTime;

        public EventData(Guid id, double eventTime)
        {
            Id = id;
            EventTime = eventTime;
        }
    }
}
