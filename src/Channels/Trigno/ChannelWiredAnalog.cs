/*
 * Wired analog channel with the same two-gain voltage scaling as ChannelCentroAnalog, except that
 * each result is rounded to six decimal places. InputGain is 2^(input − 4), and raw words are
 * SampleSize + 1 bits in two's complement.
 */
using System;
using SolmeLix.Utils;
using static SolmeLix.Utils.TrignoCentro.WiredAnalogInputSettings;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelWiredAnalog : ChannelTrigno
    {
        private double InputGain;
        private double OutputGain;
        internal ChannelWiredAnalog(int samplesPerFrame, int sampleSize, InputGain input, OutputGain output, bool enableChannel = true) : base(samplesPerFrame, sampleSize, Units.VOLTS, ChannelTiming.Fixed, enableChannel)
        {
            InputGain = Math.Pow(2, (byte)input - 4);
            switch (output)
            {
                case SolmeLix.Utils.TrignoCentro.WiredAnalogInputSettings.OutputGain.X1:
                    OutputGain = 1;
                    break;
                case SolmeLix.Utils.TrignoCentro.WiredAnalogInputSettings.OutputGain.V1_375:
                    OutputGain = 1.375;
                    break;
                case SolmeLix.Utils.TrignoCentro.WiredAnalogInputSettings.OutputGain.V1_25: 
                    OutputGain = 1.25;
                    break;
            }
        }

        public override double GetScaledSample(double sample)
        {
            // With SampleSize 16 and both gains at 1, raw 131071 becomes -1 and raw 32768 gives
            // 4.096 × 0.5 = 2.048; the rounding then keeps six decimals.
            if (sample >= Math.Pow(2, SampleSize))
                sample = sample - Math.Pow(2, SampleSize + 1);

            double temp = 4.096 * (sample / (Math.Pow(2, SampleSize) * InputGain * OutputGain));
            return Math.Round(temp, 6);
        }
    }
}
