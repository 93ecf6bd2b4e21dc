/*
 * Channel for a wired analog input that turns signed raw counts into volts using an input gain and
 * an output gain chosen at construction.
 */
using System;
using SolmeLix.Utils;
using static SolmeLix.Utils.TrignoCentro.WiredAnalogInputSettings;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelCentroAnalog : ChannelTrigno
    {
        private double InputGain;
        private double OutputGain;
        internal ChannelCentroAnalog(int samplesPerFrame, int sampleSize, InputGain input, OutputGain output, bool enableChannel = true) : base(samplesPerFrame, sampleSize, Units.VOLTS, ChannelTiming.Fixed, enableChannel)
        {
            // InputGain is 2 raised to the enum's byte value minus 4; e.g. a value of 4 gives 1
            // and a value of 6 gives 4.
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
            // Values at or above 2^SampleSize are read as negative, so the raw word is SampleSize
            // + 1 bits wide in two's complement: with SampleSize 16, 131071 becomes -1. A positive
            // example: raw 32768 with both gains at 1 gives 4.096 × 0.5 = 2.048.
            if (sample >= Math.Pow(2, SampleSize))
                sample = sample - Math.Pow(2, SampleSize + 1);

            return 4.096 * (sample / (Math.Pow(2, SampleSize) * InputGain * OutputGain));
        }

    }
}
