/*
 * Generates a sine wave on one output channel, one value per input sample. The input supplies only
 * the sample count and sample rate, not values. The phase counter persists across calls, so the
 * wave continues smoothly from one call to the next.
 */
using SolmeLix.Channels;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public class TransformSineWave : Transform
    {
        private float mFrequency;
        private float mAmplitude;
        /// <summary>
        /// A float counter that wraps once per sine period, so it stays small on long runs.
        /// </summary>
        private float mIndex;

        public TransformSineWave(float frequency, float amplitude) : base()
        {
            Name = "Sine_Wave";
            mFrequency = frequency;
            mAmplitude = amplitude;
            mIndex = 0;
        }

        public override bool VerifyChanConfiguration()
        {
            if (InputChannels.Count != 1 || OutputChannels.Count != 1)
            {
                throw new TransformChainException("Only one input and output channel allowed per Sine Wave Transform.");
            }
            return true;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Given ids are used only when there is exactly one per input; otherwise fresh ids are
            // generated.
            var doOutputGUIDsExist = (transformInputChans.Count == outputGUIDs.Count);
            if (!Initialized)
            {
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    var outputChan = AddInputOutputPair(transformInputChans[i], doOutputGUIDsExist ? outputGUIDs[i] : Guid.NewGuid());
                    outputChan.Type = ChannelTypes.ANALOG;
                }
                // Both counts are fixed at one, and VerifyChanConfiguration throws for any other
                // number of channels.
                SetOutputChannelCounts(1);
                SetInputChannelCounts(1);
                Initialized = true;
            }
        }

        public override void ProcessData()
        {
            for(int i = 0; i < InputChannels[0].Samples.Count; i++)
            {
                var sine = mAmplitude * Math.Sin(2 * Math.PI * mIndex * mFrequency / InputChannels[0].SampleRate);
                // The counter wraps every SampleRate / frequency samples and keeps any fractional
                // remainder, so the phase stays continuous. At 40 samples per second and 10 Hz it
                // cycles 0, 1, 2, 3, and counter value 1 gives the full amplitude.
                mIndex = (float)((mIndex + 1) % (InputChannels[0].SampleRate / mFrequency));
                OutputChannels[0].AddSample(sine, false, true);
            }
        }
    }
}
