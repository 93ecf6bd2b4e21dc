/*
 * Simulated sensor component that owns a list of simulated channels and splits each incoming
 * simulated frame's flat data array among them in list order. LoadConfiguration copies SimChannels
 * into Chans. ParseFrames depends on that copy, because it reads counts from SimChannels[i] but
 * writes to Chans[i]. UnloadConfiguration empties both lists, and UpdateConfiguration accepts only
 * Simulated configurations.
 */
using System;
using System.Collections.Generic;


using SolmeLix.Frames;
using SolmeLix.Utils;
using System.Runtime.CompilerServices;
using SolmeLix.Configurations;
using SolmeLix.Exceptions;
using SolmeLix.Channels.Trigno;
using SolmeLix.Channels;
using SolmeLix.EvrelixDevices;
using SolmeLix.Channels.Simulated;
using SolmeLix.Contracts;
using SolmeLix.Configurations.Component;

namespace SolmeLix.Components.Simulated
{
    public class SensorSim : Component
    {
        public int PairNumber { get; set; }
        public SimCompConfig Configuration
        {
            get { return InternalConfiguration as SimCompConfig; }
            set { InternalConfiguration = value; }
        }

        public List<ChannelSim> SimChannels = new List<ChannelSim>();

        public SensorSim(Guid id) : base(id)
        {
            State = SelectionState.Allocated;
            DecompIsAllowed = false;
        }

        internal override void UpdateConfiguration(ComponentConfig config)
        {
            if (ConfigType.Simulated != config.Type)
            {
                throw new ComponentException("Error, incorrect configuration applied to trigno sensor ");
            }

            base.UpdateConfiguration(config);
        }

        internal override void LoadConfiguration()
        {
            Chans.Clear();
            foreach(var ch in SimChannels)
            {
                Chans.Add(ch);
            }
        }

        internal override void UnloadConfiguration()
        {
            Chans.Clear();
            SimChannels.Clear();
        }

        internal override void ParseFrames(FwFrame f)
        {
            // The frame must be a SimFrame; for any other frame type sf is null.
            var sf = f as SimFrame;
            int i = 0;
            for (int chanIndex = 0; chanIndex < SimChannels.Count; chanIndex++)
            {
                int samples;
                // A SamplesPerFrame of -1 makes the count vary by frame: it is read from
                // DataFrames, cycling by frame number, e.g. frame 7 with 3 entries uses entry 1.
                if (SimChannels[chanIndex].SamplesPerFrame == -1)
                    samples = SimChannels[chanIndex].DataFrames[(int)sf.FrameNumber % SimChannels[chanIndex].DataFrames.Length].Item2.Count;
                else
                    samples = SimChannels[chanIndex].SamplesPerFrame;

                // i is the running offset into mData. With two channels of 3 and 2 samples,
                // channel 0 gets mData[0..2] and channel 1 gets mData[3..4].
                for (int sample = i; sample < i + samples; sample++)
                {
                    Chans[chanIndex].AddSample(sf.mData[sample], false, true);
                }
                i += samples;
            }
        }
    }
}
