/*
 * Writes one sample per input channel per call: the RMS of that channel's current samples,
 * computed by the imported TimeDomain.RMS.
 */
using static Signals.Features.TimeDomain;

namespace SolmeLix.Transforms
{
    public class TransformRMS : Transform
    {
        public TransformRMS() : base()
        {
            Name = "RMS";
        }

        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                OutputChannels[i].AddSample(RMS(InputChannels[i].Samples.ToArray()), false, true);
            }
        }
    }
}
