using System;

namespace SolmeLix.Channels.BT
{
    using SolmeLix.Utils;

    /// <summary>
    ///     IMU Accelerometer Channel for a wifi sensor.
    /// </summary>
    public class ChannelWifiAcc : ChannelBt
    {
        #region Properties

        /// <summary>
        ///     Gets or sets the range to g factor.
        /// </summary>
        /// <value>
        ///     The range to g factor.
        /// </value>
        private float Range_To_G_Factor { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is self test.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is self test; otherwise, <c>false</c>.
        /// </value>
        private bool IsSelfTest { get; }

        #endregion

        /// <summary>
        /// The entries line up with the sensitivity table: ±2 g at 16384 LSB/g, down to ±16 g at
        /// 2048 LSB/g. The range must be 0 to 3.
        /// </summary>
        private readonly float[] _MinRange = new float[] {-2, -4, -8, -16};
        private readonly float[] _MaxRange = new float[] {2, 4, 8, 16};
        internal readonly float[] _SensitivityScaleFactor = new[] {16384.0f, 8192.0f, 4096.0f, 2048.0f};

        internal ChannelWifiAcc(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ACC, Units.G)
        {
            IsSelfTest = selfTest;
            Range_To_G_Factor = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            // Gain is reported as 1 here, even though samples are still divided by the sensitivity
            // factor.
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Outside self-test, signed counts are divided by LSB per g. For example, 4096 counts
            // at range 2 gives 1 g.
            return IsSelfTest ? (short) sample : ((short) sample / Range_To_G_Factor);
        }
    }

    /// <summary>
    ///     IMU Gyroscope Channel for a wifi sensor.
    /// </summary>
    public class ChannelWifiGyro : ChannelBt
    {
        #region Properties

        /// <summary>
        ///     Gets or sets the range to deg factor.
        /// </summary>
        /// <value>
        ///     The range to deg factor.
        /// </value>
        private float Range_To_Deg_Factor { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is self test.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is self test; otherwise, <c>false</c>.
        /// </value>
        private bool IsSelfTest { get; }

        #endregion

        private readonly float[] _MinRange = new[] {-250f, -500f, -1000f, -2000f};
        private readonly float[] _MaxRange = new[] {+250f, +500f, +1000f, +2000f};

        internal readonly float[] _SensitivityScaleFactor = new[] {131.0f, 65.5f, 32.8f, 16.4f};

        internal ChannelWifiGyro(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.GYRO, Units.DEG_S)
        {
            IsSelfTest = selfTest;
            Range_To_Deg_Factor = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            // Gain is reported as 1, even though samples are divided by LSB per deg/s.
            Gain = 1;
        }


        public override double GetScaledSample(double sample)
        {
            // For example, 328 counts at range 2 gives 10 deg/s.
            return IsSelfTest ? (short) sample : ((short) sample / Range_To_Deg_Factor);
        }
    }

    /// <summary>
    ///     IMU Magnetometer Channel for a wifi sensor.
    ///     Note: Magnetometer data does not have a scale range. There is a "bias correction calculation" that
    ///     needs to be performed on the raw data, but that requires tri-axis, so we will not be doing that.
    /// </summary>
    public class ChannelWifiMag : ChannelBt
    {
        #region Properties

        /// <summary>
        ///     Gets or sets the range to mt factor.
        /// </summary>
        /// <value>
        ///     The range to mt factor.
        /// </value>
        private float Range_To_Mt_Factor { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is self test.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is self test; otherwise, <c>false</c>.
        /// </value>
        private bool IsSelfTest { get; }

        #endregion

        internal ChannelWifiMag(int samplesPerFrame, int sampleSize, float frameInterval, bool selfTest)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.MAG, Units.MICROTESLA)
        {
            IsSelfTest = selfTest;
            MinValue = -100;
            MaxValue = +100;
            Gain = 1;
        }


        public override double GetScaledSample(double sample)
        {
            // Full scale of 32768 counts maps to 4915 µT. Self-test returns the raw signed count.
            return IsSelfTest ? (short) sample : (((short) sample) * 4915f / 32768f);
        }
    }

    internal class ChannelWifiMedianFrequency : ChannelBt
    {
        private double InternalGain;

        private readonly double frequency;
        private readonly int size;
        private readonly int nativeSize;

        private readonly double Y;

        public ChannelWifiMedianFrequency(int samplesPerFrame, int rawsampleSize, float frameIntervalAsSec, int range,
            int winSize, int adcSampleRate)
            : base(samplesPerFrame, rawsampleSize, frameIntervalAsSec, ChannelTypes.MedianFrequency, Units.Hz)
        {
            frequency = (double) adcSampleRate / frameIntervalAsSec;
            size = rawsampleSize;
            // For example, a window of 1024 gives a native size of 9. The window size must be
            // positive, or the log is invalid.
            nativeSize = (int) Math.Log(winSize, 2) - 1;
            Y = (size > nativeSize) ? Math.Pow(2, size - nativeSize) : 1;
            // Output is in Hz per count: the frame frequency divided by 2^(size+1).
            InternalGain = frequency / Math.Pow(2, size + 1);
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Adding half a bin places the value at the centre of its quantisation step.
            return (sample + (Y / 2.0)) * InternalGain;
        }
    }

    /// <summary>
    ///     IMU Orientation Channel for a wifi sensor.
    /// </summary>
    public class ChannelWifiImOrientation : ChannelBt
    {
        internal ChannelWifiImOrientation(int samplesPerFrame, int sampleSize, float frameInterval)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ORIENTATION, Units.Orientation)
        {
            MinValue = -1;
            MaxValue = +1;
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Unlike the other orientation channel, this does no wrap above 2^31. The cast to int
            // relies on the sample already being in signed range, with 30 fractional bits.
            return ((int) sample) * Math.Pow(2, -30);
        }
    }


    /// <summary>
    ///     IMU Orientation Accuracy Channel for a wifi sensor.
    /// </summary>
    public class ChannelWifiOrientationAccuracy : ChannelBt
    {
        internal ChannelWifiOrientationAccuracy(int samplesPerFrame, float frameInterval)
            : base(samplesPerFrame, 32, frameInterval, ChannelTypes.ACCURACY, Units.OrientationAccuracy)
        {
            MinValue = -1;
            MaxValue = +1;
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // The value has 13 fractional bits, so 8192 maps to 1.0.
            return ((int) sample) * Math.Pow(2, -13);
        }
    }

    internal class ChannelWifiRMS : ChannelBt
    {
        private float InternalGain;
        private readonly float[] _MinRange = new[] {0f, 0f, 0f, 0f};
        private readonly float[] _MaxRange = new[] {0.012f, 0.012f, 0.0055f, 0.0055f};

        private readonly float[] _SensitivityScaleFactor = new[] {150.0f, 150.0f, 300.0f, 300.0f};

        internal ChannelWifiRMS(int samplesPerFrame, int sampleSize, float frameInterval, int range)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.RMS, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }


        public override double GetScaledSample(double sample)
        {       
            // The square root of a sum of squares gives ADC counts. These are then scaled to volts
            // and divided by the sensitivity for the range.
            return Math.Sqrt(sample) * 3.3 / 65535 / InternalGain;
        }

        }
}
