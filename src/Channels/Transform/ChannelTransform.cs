/*
 * Channel whose samples are stored unchanged, since GetScaledSample returns its input. It can be
 * built from explicit frame settings or by copying the settings of an existing channel under a new
 * name and unit. In every case SampleRate is a fixed value set once in the constructor, replacing
 * the base class's samples-per-frame over frame-interval formula.
 */
using SolmeLix.Utils;
using System;

namespace SolmeLix.Channels.Transform
{
    public class ChannelTransform : Channel
    {
        public double InitialOffset;
        public ChannelTransform(double frameInterval, int samplesPerFrame, Units unit, ChannelTiming channelTiming, double sampleRate) : base(unit, channelTiming, true)
        {
            FrameInterval = frameInterval;
            SamplesPerFrame = samplesPerFrame;
            Unit = unit;
            SampleRate = sampleRate; 
        }

        public ChannelTransform(double frameInterval, int samplesPerFrame, Units unit, ChannelTiming channelTiming) : base(unit, channelTiming, true)
        {
            FrameInterval = frameInterval;
            SamplesPerFrame = samplesPerFrame;
            Unit = unit;
            // The int divided by the double gives floating-point division, e.g. 2 / 0.0135 ≈
            // 148.1.
            SampleRate = samplesPerFrame / frameInterval;
        }

        /// <summary>
        /// Copies the base channel's descriptive and timing settings but not its samples, so the
        /// new channel starts with empty lists.
        /// </summary>
        public ChannelTransform(Channel baseChan, string channelName, Units unit) : base(unit, baseChan.ChannelTiming, true)
        {
            Name = channelName;
            InternalName = channelName;
            Type = baseChan.Type;
            NativeSampleRate = baseChan.NativeSampleRate;
            FrameInterval = baseChan.FrameInterval;
            SamplesPerFrame = baseChan.SamplesPerFrame;
            MinValue = baseChan.MinValue;
            MaxValue = baseChan.MaxValue;
            SampleSize = baseChan.SampleSize;
            SampleRate = baseChan.SampleRate;
        }
        public override double GetScaledSample(double sample)
        {
            return sample;
        }

        public override double SampleRate { get; }

       
    }
}
