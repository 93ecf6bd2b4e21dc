/*
 * Generates a square wave of +1 and -1 on one output channel, one value per input sample. Each
 * value is the sign of a sine driven by the same kind of wrapping phase counter as
 * TransformSineWave. Input values are ignored; only the sample count and sample rate are used.
 */
using SolmeLix.Channels;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public class TransformSquareWave : Transform
    {
        private float mFrequency;
        /// <summary>
        /// A float counter that wraps once per period of the wave, so it stays small on long runs.
        /// </summary>
        private float mIndex;

        public TransformSquareWave(float frequency) : base()
        {
            Name = "Square_Wave";
            mFrequency = frequency;
            mIndex = 0;
        }

        public override bool VerifyChanConfiguration()
        {
            if (InputChannels.Count != 1 || OutputChannels.Count != 1)
            {
                throw new TransformChainException("Only one input and output channel allowed per Square Wave Transform.");
            }
            return true;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Given ids are used only when there is exactly one per input, and configuration fixes
            // both channel counts at one for verification.
            var doOutputGUIDsExist = (transformInputChans.Count == outputGUIDs.Count);
            if (!Initialized)
            {
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    var outputChan = AddInputOutputPair(transformInputChans[i], doOutputGUIDsExist ? outputGUIDs[i] : Guid.NewGuid());
                    outputChan.Type = ChannelTypes.ANALOG;
                }
                SetOutputChannelCounts(1);
                SetInputChannelCounts(1);
                Initialized = true;
            }
        }

        public override void ProcessData()
        {
            for(int i = 0; i < InputChannels[0].Samples.Count; i++)
            {
                // A sine of zero, as at the start of each period, counts as +1. At 80 samples per
                // second and 10 Hz, counter values 1 to 3 give +1 and 5 to 7 give -1.
                var square = Math.Sin(2 * Math.PI * mIndex * mFrequency / InputChannels[0].SampleRate) >= 0 ? 1 : -1;
                // The counter wraps every SampleRate / frequency samples and keeps any fraction,
                // so the phase carries on correctly across calls.
                mIndex = (float)((mIndex + 1) % (InputChannels[0].SampleRate / mFrequency));
                OutputChannels[0].AddSample(square, false, true);
            }
        }
    }
}
