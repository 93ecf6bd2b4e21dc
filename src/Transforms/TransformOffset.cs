/*
 * Adds a fixed offset to every sample of each input channel and writes the result to the output
 * channel with the same index. In non-static mode the input's lost-frame and trigger flags are
 * copied per sample; in static mode they are replaced by false and true.
 */
using System.Collections.Generic;

namespace SolmeLix.Transforms
{
    public class TransformOffset : Transform
    {
        private float mOffset;
        public TransformOffset (float offset)
        {
            mOffset = offset;
            Name = string.Format("Offset_{0}", offset);
        }

        public override void ProcessData()
        {
            for (int j = 0; j < InputChannels.Count; j++)
            {
                List<double> inputSamples = InputChannels[j].Samples;
                for (int i = 0; i < inputSamples.Count; i++)
                {
                    if (!Static)
                    {
                        OutputChannels[j].AddSample(inputSamples[i] + mOffset, InputChannels[j].LostFrameFlag[i], InputChannels[j].TriggeredSampleFlags[i]);
                    }
                    else
                    {
                        OutputChannels[j].AddSample(inputSamples[i] + mOffset, false, true);
                    }
                }
            }
        }
    }
}
