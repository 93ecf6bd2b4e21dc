/*
 * Abstract base for one stream of sensor samples. It holds the channel's description (name, type,
 * value range, unit, timing) and turns raw device values into stored readings through each
 * subclass's GetScaledSample. AddSample is the single path for data into the channel. It keeps
 * Samples, LostFrameFlag and TriggeredSampleFlags in step, so index i in each list describes the
 * same sample. GetUnitName and GetUnits translate between the Units enum and display labels in
 * both directions.
 */
using SolmeLix.Utils;
using System;
using System.Collections.Generic;

namespace SolmeLix.Channels
{
    public abstract class Channel
    {
        public double FrameInterval;
        public string Name;
        public string InternalName;
        public ChannelTypes Type;
        public double MaxValue;
        public double MinValue;
        /// <summary>
        /// AddSample checks this cap before adding anything. It is internal, so only code in this
        /// assembly can change it.
        /// </summary>
        internal int MaxSampleCount { get; set; } = 5000;

        public int SamplesPerFrame { get; set; }

        public int SampleSize { get; set; }
        /// <summary>
        /// Derived as samples per frame divided by frame interval, e.g. 26 samples over an interval
        /// of 0.0135 gives about 1925.9. This is double division, so a zero interval yields
        /// infinity or NaN rather than an exception. Subclasses may override it with a fixed value.
        /// </summary>
        public virtual double SampleRate { get { return (double)SamplesPerFrame / FrameInterval; } }
        public double NativeSampleRate { get; set; }
        public Units Unit { get; set; }

        public virtual string GetUnitName()
        {
            return GetUnitName(Unit);
        }
        /// <summary>
        /// Maps each unit to its short display label; UNKNOWN and any value without a case reach
        /// the default branch. Quaternion and Orientation share one label, and so do the two
        /// accuracy units.
        /// </summary>
        public static string GetUnitName(Units unit)
        {
            switch (unit)
            {
                case Units.MILLIVOLTS:
                    return "mV";
                case Units.G:
                    return "G";
                case Units.DEG_S:
                    return "deg/s";
                case Units.MICROTESLA:
                    return "µT";
                case Units.Quaternion:
                case Units.Orientation:
                    return "Quaternions";
                case Units.QuaternionAccuracy:
                case Units.OrientationAccuracy:
                    return "Orientation Accuracy";
                case Units.Hz:
                    return "Hz";
                case Units.DEGS:
                    return "deg";
                case Units.Percentage:
                    return "%";
                case Units.VOLTS:
                    return "V";
                case Units.g_dl:
                    return "g/dl";
                case Units.BPM:
                    return "BPM";
                case Units.N:
                    return "N";
                case Units.RPM:
                    return "RPM";
                case Units.METERS:
                    return "m"; 
                case Units.METERS_SECOND:
                    return "m/s";
                case Units.Cycle:
                    return "Cycle(s)";
                case Units.L:
                    return "L";
                case Units.L_min:
                    return "L/min";
                case Units.mL_kg_min:
                    return "mL/kg/min";
                case Units.Revolutions:
                    return "rev";
                case Units.RADIANS_S:
                    return "rad/s";
                case Units.Nm:
                    return "N m";
                case Units.WATTS:
                    return "W";
                case Units.Kilograms:
                    return "kg";
                case Units.BrPM:
                    return "BrPM";
                case Units.mL_min:
                    return "mL/min";
                case Units.Celsius:
                    return "°C";
                case Units.Fahrenheit:
                    return "°F";
                case Units.Ounces:
                    return "oz";
                case Units.Milligrams:
                    return "mg";
                case Units.Seconds:
                    return "s";
                case Units.UNKNOWN:
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reverse lookup by exact, case-sensitive comparison with GetUnitName for every enum
        /// value, returning the first match in Enum.GetValues order, which is ascending by
        /// underlying value. Because some labels are shared, "Quaternions" can only ever yield
        /// whichever of Quaternion or Orientation comes first. A string with no match gives
        /// UNKNOWN.
        /// </summary>
        public static Units GetUnits(string unitString)
        {
            var units = Enum.GetValues(typeof(Units)) as Units[];
            foreach (var unit in units)
            {
                if (Channel.GetUnitName(unit) == unitString)
                {
                    return unit;
                }
            }
            return Units.UNKNOWN;
        }

        public bool IsBound { get; set; }
        public bool IsEnabled { get; set; }
        public ChannelTiming ChannelTiming { get; }
        public Guid Id { get; set; }
        /// <summary>
        /// Every instance gets a fresh Guid and empty sample lists. Unit, timing and enabled state
        /// come from the subclass, which fills in the remaining fields itself.
        /// </summary>
        protected Channel(Units unit, ChannelTiming channelTiming, bool enableChannel = true)
        {
            Unit = unit;
            ChannelTiming = channelTiming;
            IsEnabled = enableChannel;
            Id = Guid.NewGuid();
            Samples = new List<double>();
            LostFrameFlag = new List<bool>();
            TriggeredSampleFlags = new List<bool>();
        }

        /// <summary>
        /// Converts one raw device value into the channel's unit. AddSample calls it for every
        /// sample except lost frames.
        /// </summary>
        public abstract double GetScaledSample(double sample);

        public List<double> Samples { get; set; }
        public List<bool> LostFrameFlag { get; set; }
        internal List<bool> TriggeredSampleFlags { get; set; }
        public virtual void AddSample(double sample, bool lostframe=false, bool triggered=true)
        {
            // Once more than MaxSampleCount samples are stored, each further call logs a trace
            // message and returns without touching any of the three lists, so they stay the same
            // length.
            if(Samples.Count > MaxSampleCount)
            {
                Utils.ApiTrace.Message("Channel Internal Storage Limit, no new samples will be added...");
                return;
            }
            // A lost frame is stored as 0 without calling GetScaledSample. Its LostFrameFlag entry
            // is what tells it apart from a real zero reading.
            if (!lostframe)
                Samples.Add(this.GetScaledSample(sample));
            else
                Samples.Add(0);
            LostFrameFlag.Add(lostframe);
            TriggeredSampleFlags.Add(triggered);
        }
    }

    internal class NamespaceDoc
    {
    }
}
