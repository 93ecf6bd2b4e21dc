/*
 * Writes one sample per input channel per call: the spread between that channel's largest and
 * smallest sample. An empty input makes Max throw.
 */
using System.Linq;

namespace SolmeLix.Transforms
{
    public class TransformPeakToPeak : Transform
    {
        public TransformPeakToPeak() : base()
        {
            Name = "Peak_to_Peak";
        }

        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                OutputChannels[i].AddSample(InputChannels[i].Samples.Max() - InputChannels[i].Samples.Min(), false, true);
            }
        }
    }
}
