/*
 * Passes input channels through as output channels. Configuration registers each channel as both
 * input and output, so normally nothing needs copying. The manager's GetTransformFrames reads
 * these outputs as per-sensor data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Exceptions;
using static System.Math;

namespace SolmeLix.Transforms
{
    public class TransformRawData : Transform
    {
        public TransformRawData() : base()
        {
            Name = "Raw_Data";
        }

        public override void ConfigureTransform(List<Channel> transformInputChans)
        {
            if (!Initialized)
            {
                SetOutputChannelCounts(transformInputChans.Count);
                SetInputChannelCounts(transformInputChans.Count);
                foreach (var chan in transformInputChans)
                {
                    AddIChan(chan);
                    AddOChan(chan);

                    // Each channel is recorded as its own parent.
                    ChannelParentMap.Add(chan.Id, new[] {chan.Id});
                }
                Initialized = true;
            }
        }

        public override bool VerifyChanConfiguration()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Pairs are matched by index, so input i is checked against output i.
                if (Abs(InputChannels[i].NativeSampleRate - OutputChannels[i].NativeSampleRate) != 0)
                {
                    throw new TransformChainException(
                        $"Input channel {i} and Output channel {i} sample rates do not match.");
                }
            }
            return true;
        }

        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Only outputs that are separate objects from their inputs receive copies, and
                // each copied sample keeps its lost-frame and trigger flags.
                if (!ReferenceEquals(InputChannels[i], OutputChannels[i]))
                {
                    var inputSamples = InputChannels[i].Samples;
                    for (int j = 0; j < inputSamples.Count; j++)
                    {
                        OutputChannels[i].AddSample(inputSamples[j], InputChannels[i].LostFrameFlag[j], InputChannels[i].TriggeredSampleFlags[j]);
                    }
                }
            }
        }
    }
}
