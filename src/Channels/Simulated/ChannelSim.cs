/*
 * Represents a simulated channel whose waveform settings are mirrored into a SignalGenerator. Each
 * signal property setter stores a private copy and forwards the value to the generator. The
 * generator therefore has to exist before any setter runs, which is why both constructors create
 * it first. The frame interval is SimulatedDataSource.mInterval divided by 1000, and samples pass
 * through GetScaledSample unchanged.
 */
namespace SolmeLix.Channels.Simulated
{
    using System.Collections.Generic;
    using SolmeLix.Utils;
    using SolmeLix.Utils.Simulated;

    public class ChannelSim : Channel
    {
        /// <summary>
        /// Created in each constructor, and the signal property setters write through to it.
        /// Replacing it later would leave the new instance without the settings already stored in
        /// the private fields.
        /// </summary>
        internal SignalGenerator SignalGenerator;

        SignalType pSignalType;
        float pFrequency;
        float pPhase;
        float pAmplitude;
        float pOffset;
        bool pInvert;
        List<object> pConstantValue;

        (ushort, List<double>)[] pData;

        public double InternalGain;
        public double InternalOffset;
        public double ExternalOffset;

        #region Properties

        /// <summary>
        ///     Gets or sets the type of the signal, I.E., SineWave or Sawtooth
        /// </summary>
        public SignalType SignalType
        {
            get { return pSignalType; }
            set
            {
                pSignalType = value;
                SignalGenerator.SignalType = pSignalType;
            }
        }

        /// <summary>
        ///     Gets or sets the frequency of the signal.
        /// </summary>
        /// <value>
        ///     The frequency.
        /// </value>
        public float Frequency
        {
            get { return pFrequency; }
            set
            {
                pFrequency = value;
                SignalGenerator.Frequency = pFrequency;
            }
        }

        /// <summary>
        ///     Gets or sets the phase.
        /// </summary>
        /// <value>
        ///     The phase.
        /// </value>
        public float Phase
        {
            get { return pPhase; }
            set
            {
                pPhase = value;
                SignalGenerator.Phase = pPhase;
            }
        }

        /// <summary>
        ///     Gets or sets the amplitude.
        /// </summary>
        /// <value>
        ///     The amplitude.
        ///     Value is not allowed to be zero
        /// </value>
        public float Amplitude
        {
            get { return pAmplitude; }
            set
            {
                // A zero assignment is ignored entirely, so neither the stored value nor the
                // generator changes. The constructor's default Amplitude of 0 therefore leaves
                // pAmplitude at 0 and sends nothing to the generator.
                if (value != 0)
                {
                    pAmplitude = value;
                    SignalGenerator.Amplitude = pAmplitude;
                }
            }
        }

        /// <summary>
        ///     Gets or sets the offset.
        /// </summary>
        /// <value>
        ///     The offset.
        /// </value>
        public float Offset
        {
            get { return pOffset; }
            set
            {
                pOffset = value;
                SignalGenerator.Offset = pOffset;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="ChannelSim" /> is invert.
        /// </summary>
        /// <value>
        ///     <c>true</c> if invert; otherwise, <c>false</c>.
        /// </value>
        public bool Invert
        {
            get { return pInvert; }
            set
            {
                pInvert = value;
                SignalGenerator.Invert = pInvert;
            }
        }

        public List<object> ConstantValue
        {
            get { return pConstantValue; }
            set
            {
                pConstantValue = value;
                SignalGenerator.Constants = pConstantValue;
            }
        }

        /// <summary>
        /// Plain storage with no link to the generator; it stays null until assigned.
        /// </summary>
        public (ushort, List<double>)[] DataFrames
        {
            get { return pData; }
            set { pData = value; }
        }

        public override double SampleRate { get; }
        public int SensorId { get; }

        #endregion


        #region Constructors

        public ChannelSim(int sensorId, int SamplesPerFrame, Units Unit,
            ChannelTiming channelTiming, SignalType SignalType, float Frequency = 0, float Offset = 0,
            float Phase = 0,
            float Amplitude = 0, bool Invert = false, List<object> ConstantValue = null)
            : base(Unit, channelTiming, true)
        {
            SensorId = sensorId;
            this.SamplesPerFrame =
                SamplesPerFrame;

            // mInterval is divided by 1000 to get FrameInterval, so mInterval 100 gives 0.1.
            FrameInterval = DataSources.SimulatedDataSource.mInterval / 1000.0;
            // Uses the parameter rather than the property: 10 samples per frame over 0.1 gives a
            // rate of 100.
            SampleRate = SamplesPerFrame / FrameInterval;
            this.Unit = Unit;


            // Must run before the property assignments below, because their setters write to
            // SignalGenerator.
            SignalGenerator = new SignalGenerator();

            this.SignalType = SignalType;
            this.Frequency = Frequency;
            this.Offset = Offset;
            this.Phase = Phase;
            this.Amplitude = Amplitude;
            this.Invert = Invert;
            this.ConstantValue = ConstantValue;
        }


        /// <summary>
        /// Takes the sample rate directly instead of deriving it, and forwards only SignalType to
        /// the generator. The other signal settings stay as the generator already has them.
        /// </summary>
        public ChannelSim(int sensorId, int SamplesPerFrame, Units Unit,
            ChannelTiming channelTiming, SignalType SignalType, double ChannelSampleRate)
            : base(Unit, channelTiming, true)
        {
            SensorId = sensorId;
            this.SamplesPerFrame =
                SamplesPerFrame;


            FrameInterval = DataSources.SimulatedDataSource.mInterval / 1000.0;

            SignalGenerator = new SignalGenerator();
            this.Unit = Unit;
            this.SignalType = SignalType;
            SampleRate = ChannelSampleRate;
        }

        #endregion

        public override double GetScaledSample(double sample)
        {
            return sample;
        }

        public List<object> GetConstants()
        {
            // Reads the generator's list rather than pConstantValue.
            return this.SignalGenerator.Constants;
        }
    }
}
