/*
 * Multiplies every sample of each input channel by a fixed factor and writes it to the output
 * channel with the same index. Flags are copied from the input unless the transform is static, in
 * which case they are set to false and true.
 */
namespace SolmeLix.Transforms
{
    public class TransformScale : Transform
    {
        private float mScale;
        public TransformScale (float scale)
        {
            mScale = scale;
            Name = string.Format("Scale_{0}", scale);
        }

        public override void ProcessData()
        {
            for (int j = 0; j < InputChannels.Count; j++)
            {
                for (int i = 0; i < InputChannels[j].Samples.Count; i++)
                {
                    if (!Static)
                    {
                        OutputChannels[j].AddSample((InputChannels[j].Samples[i] * mScale), InputChannels[j].LostFrameFlag[i], InputChannels[j].TriggeredSampleFlags[i]);
                    }
                    else
                    {
                        OutputChannels[j].AddSample((InputChannels[j].Samples[i] * mScale), false, true);
                    }
                }
            }
        }
    }
}
