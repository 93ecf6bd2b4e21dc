/*
 * Mutable value struct holding one channel's slot, offset, sample size and two sample flags.
 */
namespace SolmeLix.Utils.TrignoConfiguration
{
    public struct DAC_CHANNEL_CONFIGURATION_CONTROL
    {
        public int slot;
        public int offset;
        public bool signedSamples;
        public bool sampleSkip;
        public int sampleSize;
    };
}
