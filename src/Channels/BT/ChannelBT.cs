/*
 * Turns raw integer readings from a sensor frame into scaled values through GetScaledSample.
 * ChannelBt's constructor fixes timing to ChannelTiming.Fixed, enables the channel and stores the
 * frame shape. Each subclass constructor then picks an entry from its four-entry tables by range,
 * setting MinValue, MaxValue and Gain, plus a private divisor that GetScaledSample actually uses.
 * The voltage-style channels recentre an unsigned count around 32768 before scaling. The IMU
 * channels read the count as signed, and the orientation and median-frequency channels use
 * power-of-two scaling.
 */
using System;

namespace SolmeLix.Channels.BT
{
    using SolmeLix.Utils;
    using System.Diagnostics;

    /// <summary>
    /// Base for the channel classes below; it adds sample size and a public gain to the shared
    /// Channel state.
    /// </summary>
    public abstract class ChannelBt : Channel
    {
        #region Properties

        /// <summary>
        ///     The size of the sample.
        ///     The sample size will always be either 16-bits or 32-bits.
        ///     If the data is packed, the channel will extract the 16-bit value, otherwise this value gets set.
        /// </summary>
        internal int SampleSize;

        /// <summary>
        ///     The gain.
        /// </summary>
        public double Gain;

        #endregion

        /// <summary>
        /// Sets the shared Channel fields after base has received the unit, fixed timing and an
        /// enabled flag. Subclasses overwrite MinValue, MaxValue and Gain in their own
        /// constructors, so those values only hold once the subclass constructor finishes.
        /// </summary>
        protected ChannelBt(int samplesPerFrame, int sampleSize, float frameInterval,
            ChannelTypes type, Units unit)
            : base(unit, ChannelTiming.Fixed, true)
        {
            Type = type;
            SamplesPerFrame = samplesPerFrame;
            SampleSize = sampleSize;
            FrameInterval = frameInterval;
        }
    }

    internal class ChannelBtArithmeticMean : ChannelBt
    {
        /// <summary>
        /// _MinRange, _MaxRange and _SensitivityScaleFactor are parallel, so index i of each
        /// describes the same range setting.
        /// </summary>
        private readonly float[] _MinRange = new[] {-0.012f, -0.012f, -0.0055f, -0.0055f};
        private readonly float[] _MaxRange = new[] {0.012f, 0.012f, 0.0055f, 0.0055f};

        private readonly float[] _SensitivityScaleFactor = new[] {150.0f, 150.0f, 300.0f, 300.0f};
        /// <summary>
        /// Private copy of the divisor that GetScaledSample uses. Gain gets the same value but is
        /// public, so changing Gain later does not alter the scaling.
        /// </summary>
        private float InternalGain;

        /// <summary>
        /// range indexes all three tables, so any value outside 0 to 3 throws
        /// IndexOutOfRangeException here.
        /// </summary>
        internal ChannelBtArithmeticMean(int samplesPerFrame, int sampleSize, float frameInterval, int range)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ArithmeticMean, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Recentres the unsigned count, then converts it. Raw 40000 gives 40000 - 32768 =
            // 7232; times 3.3 / 65535 that is about 0.36417, and divided by 150 (range 0) about
            // 0.0024278. Raw values from 0 to 65535 land in -32768 to 32767, and the short cast
            // drops any fraction toward zero.
            return (short) (sample - 32768.0) * 3.3 / 65535 / InternalGain;
        }
    }

    /// <summary>
    /// Uses the same recentring as the other voltage channels but has no gain divisor, so only the
    /// 3.3 / 65535 step applies.
    /// </summary>
    internal class ChannelBtDebug : ChannelBt
    {
        internal ChannelBtDebug(int samplesPerFrame, int sampleSize, float frameInterval)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.Debug, Units.VOLTS)
        {
        }

        public override double GetScaledSample(double sample)
        {
            // Raw 0 gives -32768 * 3.3 / 65535, about -1.65003, and raw 32768 gives 0.
            return  (short) (sample - 32768.0) * 3.3 / 65535;
        }
    }

    internal class ChannelBtEmg : ChannelBt
    {
        /// <summary>
        /// InternalOffset is added before the gain division and ExternalOffset after it. Both stay
        /// 0 when the four-argument constructor is used.
        /// </summary>
        private float InternalGain;
        private float InternalOffset;
        private float ExternalOffset;


        private readonly float[] _MinRange = new[] {-0.012f, -0.012f, -0.0055f, -0.0055f};
        private readonly float[] _MaxRange = new[] {0.012f, 0.012f, 0.0055f, 0.0055f};
        private readonly float[] _SensitivityScaleFactor = new[] {150f, 150f, 300f, 300f};

        /// <summary>
        /// These tables feed the five-argument constructor. Every FSR entry holds the same values,
        /// so for FSR the range only changes MinValue and MaxValue.
        /// </summary>
        internal readonly float[] FSRAdapterGain = new[]
            {30.769232f, 30.769232f, 30.769232f, 30.769232f};

        internal readonly float[] FSRAdapterInternalOffset = new[] {1.6f, 1.6f, 1.6f, 1.6f};
        internal readonly float[] FSRAdapterExternalOffset = new[] {0f, 0f, 0f, 0f};

        internal readonly float[] GoniometerAdapterGain = new[]
            {1813f, 2221f, 1413f, 2221f};

        internal readonly float[] GoniometerAdapterInternalOffset = new[] {0f, 0f, 0f, 0f};
        internal readonly float[] GoniometerAdapterExternalOffset = new[] {0f, 0f, 0f, 0f};

        internal readonly float[] LoadCellSensorGain = new[]
            {1015f, 2025f, 506f, 2025f};

        internal readonly float[] LoadCellSensorInternalOffset = new[] {0f, 0f, 0f, 0f};
        internal readonly float[] LoadCellSensorExternalOffset = new[] {0f, 0f, 0f, 0f};


        /// <summary>
        /// Plain EMG setup: the gain comes from the sensitivity table and the offsets stay 0, so
        /// GetScaledSample reduces to the ChannelBtArithmeticMean formula.
        /// </summary>
        internal ChannelBtEmg(int samplesPerFrame, int sampleSize, float frameInterval, int range)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.EMG, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            Gain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
        }

        /// <summary>
        /// type picks which table feeds InternalGain, InternalOffset and ExternalOffset, and any
        /// unmatched type falls back to the plain EMG sensitivity. range still indexes _MinRange
        /// and _MaxRange for every type, so it must be 0 to 3 even in the branches that ignore it
        /// for gain.
        /// </summary>
        internal ChannelBtEmg(int samplesPerFrame, int sampleSize, float frameInterval, int range, int type)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.EMG, Units.VOLTS)
        {
            if (type == 30) // 2.0 Acc
            {
                InternalGain = 1.0f;
                Gain = 1.0;
                InternalOffset = 0.0f;
                ExternalOffset = 0.0f;
            }
            else if (type == 20) // 2.0 Fsr
            {
                InternalGain = FSRAdapterGain[range];
                Gain = FSRAdapterGain[range];
                InternalOffset = FSRAdapterInternalOffset[range];
                ExternalOffset = FSRAdapterExternalOffset[range];
            }
            else if (type == 22) // 2.0 Load Cell
            {
                InternalGain = LoadCellSensorGain[range];
                Gain = LoadCellSensorGain[range];
                InternalOffset = LoadCellSensorInternalOffset[range];
                ExternalOffset = LoadCellSensorExternalOffset[range];
            }
            else if (type == 23) // 2.0 Goniometer
            {
                InternalGain = GoniometerAdapterGain[range];
                Gain = GoniometerAdapterGain[range];
                InternalOffset = GoniometerAdapterInternalOffset[range];
                ExternalOffset = GoniometerAdapterExternalOffset[range];
            }
            else if (type == 25) //2.0 Barometer
            {
                InternalGain = -0.321f;
                // Written as the exact double that the float -0.321f holds, so Gain equals
                // InternalGain as it does in the other branches.
                Gain = -0.3210000097751617431640625;
                InternalOffset = -1.674f;
                ExternalOffset = -5.0f;
            }
            else
            {
                InternalGain = _SensitivityScaleFactor[range];
                Gain = _SensitivityScaleFactor[range];
                InternalOffset = 0.0f;
                ExternalOffset = 0.0f;
            }

            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
        }

        public override double GetScaledSample(double sample)
        {
            // The internal offset is added after recentring, then the sum is divided by the gain
            // and the external offset is added. Barometer example: raw 32768 gives 0 + -1.674 =
            // -1.674; divided by -0.321 that is about 5.215, and adding -5 gives about 0.215.
            var unscaled = (short) (sample - 32768.0) * 3.3 / 65535 + InternalOffset;
            return unscaled / InternalGain + ExternalOffset;
        }
    }

    /// <summary>
    /// Uses the same tables and formula as ChannelBtArithmeticMean but registers as
    /// ChannelTypes.Debug.
    /// </summary>
    internal class ChannelBtFaultLog : ChannelBt
    {
        private float InternalGain;
        private readonly float[] _MinRange = new[] {-0.012f, -0.012f, -0.0055f, -0.0055f};
        private readonly float[] _MaxRange = new[] {0.012f, 0.012f, 0.0055f, 0.0055f};

        private readonly float[] _SensitivityScaleFactor = new[] {150.0f, 150.0f, 300.0f, 300.0f};

        public ChannelBtFaultLog(int samplesPerFrame, int sampleSize, float frameInterval, int range)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.Debug, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            return (short) (sample - 32768.0) * 3.3 / 65535 / InternalGain;
        }
    }

    /// <summary>
    ///     IMU Accelerometer Channel for a BT sensor.
    /// </summary>
    public class ChannelBtImAcc : ChannelBt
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
        /// Each divisor maps the signed 16-bit count span onto its limit: 32768 / 16384 = 2 and
        /// 32768 / 2048 = 16, matching _MaxRange.
        /// </summary>
        private readonly float[] _MinRange = new float[] {-2, -4, -8, -16};
        private readonly float[] _MaxRange = new float[] {+2, +4, +8, +16};

        internal readonly float[] _SensitivityScaleFactor = new[] {16384.0f, 8192.0f, 4096.0f, 2048.0f};

        internal ChannelBtImAcc(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ACC, Units.G)
        {
            IsSelfTest = selfTest;
            Range_To_G_Factor = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // In self test the signed count is returned unscaled. Otherwise range 1 turns raw 8192
            // into 8192 / 8192 = 1.0 g.
            return IsSelfTest ? (short) sample : ((short) sample / Range_To_G_Factor);
        }
    }


    /// <summary>
    ///     IMU Gyroscope Channel for a BT sensor.
    /// </summary>
    public class ChannelBtImGyro : ChannelBt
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

        /// <summary>
        /// The divisors roughly map the signed count span onto these limits: 32768 / 131 is about
        /// 250.1 and 32768 / 16.4 about 1998.
        /// </summary>
        private readonly float[] _MinRange = new[] {-250f, -500f, -1000f, -2000f};
        private readonly float[] _MaxRange = new[] {+250f, +500f, +1000f, +2000f};

        internal readonly float[] _SensitivityScaleFactor = new[] {131.0f, 65.5f, 32.8f, 16.4f};

        internal ChannelBtImGyro(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.GYRO, Units.DEG_S)
        {
            IsSelfTest = selfTest;
            Range_To_Deg_Factor = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }


        public override double GetScaledSample(double sample)
        {
            // Range 0 turns raw 1310 into 1310 / 131 = 10, while self test returns the count
            // itself.
            return IsSelfTest ? (short) sample : ((short) sample / Range_To_Deg_Factor);
        }
    }

    /// <summary>
    ///     IMU Magnetometer Channel for a BT sensor.
    ///     Note: Magnetometer data does not have a scale range. There is a "bias correction calculation" that
    ///     needs to be performed on the raw data, but that requires tri-axis, so we will not be doing that.
    /// </summary>
    public class ChannelBtImMag : ChannelBt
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

        /// <summary>
        /// There is no range argument: the limits are fixed at ±100, Gain is 1, and the conversion
        /// factor is a constant in GetScaledSample.
        /// </summary>
        internal ChannelBtImMag(int samplesPerFrame, int sampleSize, float frameInterval, bool selfTest)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.MAG, Units.MICROTESLA)
        {
            IsSelfTest = selfTest;
            MinValue = -100;
            MaxValue = +100;
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {           
            // The signed count is multiplied by 4915 / 32768, about 0.15 per count, so raw 100
            // gives about 15.0. The cast comes before the multiply, so only the integer part of
            // the raw value counts.
            return IsSelfTest ? (short) sample : (((short) sample * 4915f / 32768f));
        }
    }

    /// <summary>
    ///     IMU Orientation Channel for a BT sensor.
    /// </summary>
    public class ChannelBtImOrientation : ChannelBt
    {
        internal ChannelBtImOrientation(int samplesPerFrame, int sampleSize, float frameInterval)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ORIENTATION, Units.Orientation)
        {
            MinValue = -1;
            MaxValue = +1;
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Treats the raw value as an unsigned 32-bit word. Anything at or above 2^31 has 2^32
            // subtracted to become its signed form, which keeps the int cast in range. Raw
            // 3221225472 becomes -1073741824, which times 2^-30 gives -1.0, and raw 1073741824
            // gives 1.0.
            if (sample >= Math.Pow(2, 31))
                sample = sample - Math.Pow(2, 32);
            return ((int) sample) * Math.Pow(2, -30);
        }
    }

    /// <summary>
    ///     IMU Orientation Accuracy Channel for a BT sensor.
    /// </summary>
    public class ChannelBtImOrientationAccuracy : ChannelBt
    {
        /// <summary>
        /// Always passes a sample size of 32 to the base, whatever the caller uses.
        /// </summary>
        internal ChannelBtImOrientationAccuracy(int samplesPerFrame, float frameInterval)
            : base(samplesPerFrame, 32, frameInterval, ChannelTypes.ACCURACY, Units.OrientationAccuracy)
        {
            MinValue = -1;
            MaxValue = +1;
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Fixed-point with 13 fractional bits: raw 8192 gives 1.0 and raw 4096 gives 0.5.
            // Unlike the orientation channel, there is no unsigned correction.
            return ((int) sample) * Math.Pow(2, -13);
        }
    }

    internal class ChannelBtMedianFrequency : ChannelBt
    {
        private double InternalGain;

        private readonly double frequency;
        private readonly int size;
        private readonly int nativeSize;

        private readonly double Y;

        public ChannelBtMedianFrequency(int samplesPerFrame, int rawsampleSize, float frameIntervalAsSec, int range,
            int winSize, int adcSampleRate)
            : base(samplesPerFrame, rawsampleSize, frameIntervalAsSec, ChannelTypes.MedianFrequency, Units.Hz)
        {
            // Example: adcSampleRate 1000 with frameIntervalAsSec 1.0 gives a frequency of 1000.
            frequency = (double) adcSampleRate / frameIntervalAsSec;
            size = rawsampleSize;
            // The base-2 log of winSize, truncated by the cast, minus one: winSize 256 gives 8 - 1
            // = 7.
            nativeSize = (int) Math.Log(winSize, 2) - 1;
            // Y is 2 raised to the number of bits by which the raw size exceeds nativeSize, and 1
            // otherwise. Size 8 with nativeSize 7 gives Y = 2.
            Y = (size > nativeSize) ? Math.Pow(2, size - nativeSize) : 1;
            // With the example numbers this is 1000 / 2^(8 + 1) = 1000 / 512 = 1.953125.
            InternalGain = frequency / Math.Pow(2, size + 1);
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Adds half of Y before scaling, so with the constructor example raw 10 gives (10 + 1)
            // * 1.953125 = 21.484375 Hz.
            return (sample + (Y / 2.0)) * InternalGain;
        }
    }

    internal class ChannelBtRMS : ChannelBt
    {
        private float InternalGain;
        /// <summary>
        /// The lower limit is 0 for every range because the result comes from a square root.
        /// </summary>
        private readonly float[] _MinRange = new[] {0f, 0f, 0f, 0f};
        private readonly float[] _MaxRange = new[] {0.012f, 0.012f, 0.0055f, 0.0055f};

        private readonly float[] _SensitivityScaleFactor = new[] {150.0f, 150.0f, 300.0f, 300.0f};

        internal ChannelBtRMS(int samplesPerFrame, int sampleSize, float frameInterval, int range)
            : base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.RMS, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Takes the square root of the raw value, then applies the same voltage and gain steps
            // without the 32768 recentring. Raw 1000000 gives 1000 * 3.3 / 65535 / 150, about
            // 0.000336. A negative raw value gives NaN from Math.Sqrt.
            return Math.Sqrt(sample) * 3.3 / 65535 / InternalGain;
        }
    }
}
