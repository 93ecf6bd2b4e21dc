/*
 * Settings holder for the EmgOrSimulate mode, the frame interval and the sample frequency.
 */
namespace SolmeLix.Utils.TrignoBt
{
    public class TrignoBTConfig
    {
        public EmgOrSimulate EOS { get; set; }
        public float frameInterval { get; set; }
        public double SampleFrequency { get; set; }
    }
}
