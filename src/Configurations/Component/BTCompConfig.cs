namespace SolmeLix.Configurations.Component
{
    using SolmeLix.Utils;
    using SolmeLix.Utils.TrignoBt;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Maintain sensor configuration
    /// </summary>
    public class BTCompConfig : ComponentConfig
    {
        #region INTERNAL-OPERATION-WINDOW-SIZE-RANGE
        private readonly int MIN_OPERATE_WIN_SIZE = 0;
        // OperateWindowSize range: (2048(bw 20-450)/4096(wideBW))*3 = 12288 but measured max is 11000
        private readonly int MAX_OPERATE_WIN_SIZE = 11000;
        // MedianFreq OperateWindowSize range: OperateWindowSize <= MAX_OPERATE_WIN_SIZE (See MedianFreqOperatorCore)
        private readonly int MIN_MEDIAN_FREQUENCY_WIN_SIZE = 32;
        private readonly int MAX_MEDIAN_FREQUENCY_WIN_SIZE = 2048;
        #endregion

        #region VALID-SAMPLING-INFO
        // valid size range of analog data
        private readonly int MIN_ANALOG_DATA_SIZE = 2;
        private readonly int MAX_ANALOG_DATA_SIZE = 32;

        // valid size range of imu data
        private readonly int MIN_IMU_DATA_SIZE = 2;
        private readonly int MAX_IMU_DATA_SIZE = 16;
        // valid size range of orientation data
        private readonly int MIN_ORIENTATION_SIZE = 4;
        private readonly int MAX_ORIENTATION_SIZE = 32;
        // max byte number of a block
        // 20 + 26 (10 : timestamp + lastpacket + dirtyflag,  16 : fault log)
        private readonly int MAX_SAMPLE_BYTE = 115;

        private readonly int MAX_CUMULATIVE_FREQUENCY = 13334;  //ConnectionInterval(48, 50, 52, 54)/ FrameInterval(7.5ms)/ 13334= 0.96 <  1.0?
        private readonly int ANALOG_NUM = 4;
        private readonly float ACC_ODR_MAX_HZ = 4500.0f;
        private readonly float GYRO_ODR_MAX_HZ = 9000.0f;
        private readonly float MAG_MAX_HZ = 100.0f;
        private readonly float ACC_GYRO_ADC_MAX_HZ = 1000.0f;

        private readonly int ORIENTATION_ACCURACY_SAMPLESIZE = 16;
        internal static readonly UInt16[] _minOdrDividerAccel = { 1, 2, 4, 8, 1 };    //BMI160 datasheet page25
        internal static readonly UInt16[] _minOdrDividerGyro = { 1, 1, 2, 4, 8, 16, 32, 64 };    //BMI160 datasheet page25
        internal static readonly UInt16[] _AccOdrDecimatorSelection = { 4, 8, 16, 32, 1 };
        internal static readonly UInt16[] _GyroOdrDecimatorSelection = { 1, 2, 4, 8, 16, 32, 64, 128 };

        // Sample frame rate range
        private readonly int MIN_FRAME_INTERVAL = 7500;       // page 29: 2) Check frame rate suggested range.
        private readonly int MAX_FRAME_INTERVAL = 200000;     // page 29: 2) Check frame rate suggested range.
        #endregion

        #region INTERNAL-STATE
        private int mFrameInterval;
        private int mConnectionSupervisionTimeout;
        private int mNumChannels;
        private int mGPIO;
        private int[] mChanSamplingSizes;
        private int[] mChanSamplingRates;
        private int[] mChanOperationWindowSize;
        private int[] mChanOperationUpdateRate;
        private int[] mChanMultiplex;
        private int[] mChanOperationType;
        private bool[] mChanIsOperationEnabled;
        private bool[] mChanIsMultiplexEnabled;
        private bool mIsAcc;
        private bool mIsGyro;
        private bool mIsMag;
        private bool mIsOrientation;
        private bool mIsFaultLog;
        private int mAccSampleRate;
        private int mAccSampleSize;
        private int mAccRange;
        private int mAccODRDivider;
        private int mAccDLPF;
        private int mAccDecimator;
        private int mAccSelfTest;
        private int mGyroSampleRate;
        private int mGyroSampleSize;
        private int mGyroRange;
        private int mGyroODRDivider;
        private int mGyroDLPF;
        private int mGyroDecimator;
        private int mGyroSelfTest;
        private int mMagSampleRate;
        private int mMagSampleSize;
        private int mMagSelfTest;
        private int mOrientationSampleRate;
        private int mOrientationSampleSize;
        private int mOrientationODRSelection;
        private int mExportEnabled;
        private int mEraseAtPowerDown;
        private bool _wideBW;
        #endregion

        #region VALID-SAMPLING-RATE-ENUM
        /// <summary>
        /// Sample rate multiplex
        /// </summary>
        public enum Multiplex
        {
            /// <summary>
            /// one sample point per packet
            /// </summary>
            One = 1,
            /// <summary>
            /// two sample points per packet
            /// </summary>
            Two = 2,
            /// <summary>
            /// four sample points per packet
            /// </summary>
            Four = 4,
            /// <summary>
            /// eight sample points per packet
            /// </summary>
            Eight = 8,
            /// <summary>
            /// sixteen sample points per packet
            /// </summary>
            Sixteen = 16
        }

        /// <summary>
        /// Operation types
        /// </summary>
        public enum OperationType
        {
            /// <summary>
            /// Operator - None (default)
            /// </summary>
            None = 0,
            /// <summary>
            /// Operator - Arithmetic mean
            /// </summary>
            ArithmeticMean = 1,
            /// <summary>
            /// Operator - Quadratic mean (RMS)
            /// </summary>
            QuadraticMean = 2,
            /// <summary>
            /// Operator - Median frequency
            /// </summary>
            MedianFrequency = 3
        }

        /// <summary>
        /// Analog channels
        /// </summary>
        public enum AnalogChannel
        {
            /// <summary>
            /// Analog Channel 1
            /// </summary>
            Ana1 = 0,
            /// <summary>
            /// Analog Channel 2
            /// </summary>
            Ana2,
            /// <summary>
            /// Analog Channel 3
            /// </summary>
            Ana3,
            /// <summary>
            /// Analog Channel 4
            /// </summary>
            Ana4
        }

        /// <summary>
        /// FlashLog ExportEnabled
        /// </summary>
        public enum ExportEnabled
        {
            /// <summary>
            /// ExportEnabled  0
            /// </summary>
            Zero = 0,
            /// <summary>
            /// ExportEnabled  1
            /// </summary>
            One = 1
        }

        /// <summary>
        /// FlashLog EraseAtPowerDown
        /// </summary>
        public enum EraseAtPowerDown
        {
            /// <summary>
            /// EraseAtPowerDown  0
            /// </summary>
            Zero = 0,
            /// <summary>
            /// EraseAtPowerDown  1
            /// </summary>
            One = 1
        }
        #endregion

        #region DIGITAL/ANALOG-IO
        internal bool DigitalOutput0;
        internal bool DigitalOutput1;
        internal bool AnalogPowerControl;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="BTCompConfig"/> class
        /// </summary>
        public BTCompConfig() :
            base(ConfigType.TrignoBle)
        {
            mNumChannels = ANALOG_NUM;
            // Assume initial values (internal configuration) are all zeroes
            mChanSamplingSizes = new int[ANALOG_NUM];
            mChanSamplingRates = new int[ANALOG_NUM];
            mChanOperationWindowSize = new int[ANALOG_NUM];
            mChanOperationUpdateRate = new int[ANALOG_NUM];
            mChanMultiplex = new int[ANALOG_NUM];
            mChanOperationType = new int[ANALOG_NUM];
            mChanIsOperationEnabled = new bool[ANALOG_NUM];
            mChanIsMultiplexEnabled = new bool[ANALOG_NUM];

            Attributes = new Dictionary<string, int>();
            SampleModesInternal = new Dictionary<string, int>();
            WideBWModesInternal = new Dictionary<string, bool>();
        }

        #region BTCompConfig_Properties
        internal Dictionary<string, int> Attributes;
        internal Dictionary<string, int> SampleModesInternal;
        internal Dictionary<string, bool> WideBWModesInternal;

        /// <summary>
        /// Gets value indicating whether true if WideBW sample mode is set.
        /// </summary>
        public bool WideBW
        {
            get
            {
                // Throws KeyNotFoundException until a mode has been loaded, because the
                // constructor leaves Attributes empty.
                return this.Attributes["Wide_BW"].Equals(1);
            }
        }

        /// <summary>
        /// Gets a value indicating whether true if WideBW sample mode is supported or not.
        /// </summary>
        /// <param name="mode">The sample mode to query for WideBW support.</param>
        /// <returns>True if WideBW sample mode is supported, false otherwise.</returns>
        public bool IsWideBW(string mode)
        {
            return WideBWModesInternal.ContainsKey(mode) ? WideBWModesInternal[mode] : false;
        }

        /// <summary>
        /// Gets the number of analog channels
        /// </summary>
        public int NumChannels
        {
            get
            {
                return mNumChannels;
            }
        }

        /// <summary>
        /// Gets frame interval
        /// </summary>
        public int FrameIntervalAsMicroSeconds
        {
            get { return mFrameInterval; }
        }

        /// <summary>
        /// Gets frame interval
        /// </summary>
        public float FrameIntervalAsSeconds
        {
            get { return ((float)mFrameInterval) / 1000000.0f; }
        }

        /// <summary>
        /// Gets connection supervision timeout
        /// </summary>
        public int ConnectionSuperVisionTimeout
        {
            get
            {
                return mConnectionSupervisionTimeout;
            }
        }

        /// <summary>
        /// Gets the sample mode key
        /// </summary>
        public int SampleMode
        {
            get
            {
                if (this.Attributes.ContainsKey("Mode"))
                {
                    return this.Attributes["Mode"];
                }

                return -1;
            }
        }

        /// <summary>
        /// Gets the sample key string.
        /// </summary>
        public string SampleKeyString
        {
            get
            {
                if (this.Attributes.ContainsKey(BTDictionaryString.Mode))
                {
                    var mode = this.Attributes[BTDictionaryString.Mode];
                    // Mode numbers are mapped back to descriptions by searching the values. A mode
                    // that is not in the list returns null, and if two descriptions share a
                    // number, the first one wins.
                    return this.SampleModesInternal.FirstOrDefault(x => x.Value == mode).Key;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the list of available sample modes.
        /// </summary>
        public string[] SampleModes
        {
            get
            {
                return this.SampleModesInternal.Keys.ToArray();
            }
        }
        #endregion

        #region BTCompConfig_Methods

        /// <summary>
        /// Populate the sample modes list from the btSampleModes embedded resoure XML file.
        /// </summary>
        /// <param name="sensortype">The sensor type.</param>
        /// <returns>The minimum sample mode.</returns>
        internal int PopulateSampleModes(string sensortype)
        {
            var assembly = System.Reflection.IntrospectionExtensions.GetTypeInfo(this.GetType()).Assembly;
            var resourceStream = assembly.GetManifestResourceStream("SolmeLix.BtSampleModes.xml");
            using (resourceStream)
            {
                XDocument doc = XDocument.Load(resourceStream);

                // 30 is the public value for trigno discover
                var elements = doc.Descendants("row");
                IEnumerable<XElement> element;
                // "30" loads every row. Other types match with a substring test on the Type
                // attribute, so a short type string can also match longer ones.
                if (sensortype.Equals("30"))
                {
                    element = elements;
                }
                else
                {
                    element = elements.Where(x => x.Attribute(BTDictionaryString.Type).Value.Contains(sensortype));
                }

                foreach (var node in element)
                {
                    var description = node.Attribute(BTDictionaryString.Description).Value.Trim();
                    var mode = int.Parse(node.Attribute(BTDictionaryString.Mode).Value);
                    var widebw = int.Parse(node.Attribute(BTDictionaryString.WideBW).Value);

                    // Dictionary.Add throws on a repeated description, including one left over
                    // from an earlier call on the same instance.
                    this.SampleModesInternal.Add(description, mode);
                    this.WideBWModesInternal.Add(description, widebw.Equals(1));
                }
            }

            // Throws InvalidOperationException when no row matched, because Min has nothing to
            // compare.
            return this.SampleModesInternal.Select(x => x.Value).Min();
        }

        /// <summary>
        /// Populate the sample modes list from an embedded resource
        /// </summary>
        /// <param name="modes">The list of available modes.</param>
        internal void PopulateSampleModes(int[] modes)
        {
            var assembly = System.Reflection.IntrospectionExtensions.GetTypeInfo(this.GetType()).Assembly;
            var resourceStream = assembly.GetManifestResourceStream("SolmeLix.BtSampleModes.xml");
            using (resourceStream)
            {
                XDocument doc = XDocument.Load(resourceStream);
                foreach (var node in doc.Descendants("row"))
                {
                    var mode = int.Parse(node.Attribute(BTDictionaryString.Mode).Value);
                    // Unlike the string overload, descriptions are not trimmed here and wide-BW
                    // flags are not recorded, so IsWideBW returns false for modes added this way.
                    if (modes.Contains(mode))
                    {
                        var description = node.Attribute(BTDictionaryString.Description).Value;
                        this.SampleModesInternal.Add(description, mode);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the sample mode by the sample mode string.
        /// </summary>
        /// <param name="sampleMode">The human readable sample mode.</param>
        /// <returns>True if the sample mode was set, false otherwise.</returns>
        public bool SelectSampleMode(string sampleMode)
        {
            // Returns false for an unknown description without touching the current configuration.
            return this.SampleModesInternal.ContainsKey(sampleMode) && this.LoadSampleModeInfo(this.SampleModesInternal[sampleMode]);
        }

        /// <summary>
        /// Selects the sample configuration from an existing config object
        /// </summary>
        /// <param name="config">The config to pull properties from.</param>
        /// <returns>True if selected config is successful, false otherwise.</returns>
        public bool SelectSampleConfig(BTCompConfig config)
        {
            if (config == null)
            {
                return false;
            }

            // Analog
            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana1,
                config.GetChanSamplingRate(0),
                config.GetChanSamplingSize(0),
                (Multiplex)(config.GetChanMultiplex(0)),
                (OperationType)(config.GetChanOperationType(0)),
                config.GetChanOperateWindowSize(0),
                config.GetChanOperateUpdateRate(0));

            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana2,
                config.GetChanSamplingRate(1),
                config.GetChanSamplingSize(1),
                (Multiplex)(config.GetChanMultiplex(1)),
                (OperationType)(config.GetChanOperationType(1)),
                config.GetChanOperateWindowSize(1),
                config.GetChanOperateUpdateRate(1));

            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana3,
                config.GetChanSamplingRate(2),
                config.GetChanSamplingSize(2),
                (Multiplex)(config.GetChanMultiplex(2)),
                (OperationType)(config.GetChanOperationType(2)),
                config.GetChanOperateWindowSize(2),
                config.GetChanOperateUpdateRate(2));

            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana4,
                config.GetChanSamplingRate(3),
                config.GetChanSamplingSize(3),
                (Multiplex)(config.GetChanMultiplex(3)),
                (OperationType)(config.GetChanOperationType(3)),
                config.GetChanOperateWindowSize(3),
                config.GetChanOperateUpdateRate(3));

            // Acc
            this.SetAccConfiguration(
                config.AccSampleRate,
                config.AccSampleSize,
                config.AccRange,
                config.AccOdr,
                config.AccDlpf,
                config.AccDecimator,
                config.AccSelfTestInt);

            // Gyro
            this.SetGyroConfiguration(
                config.GyroSampleRate,
                config.GyroSampleSize,
                config.GyroRange,
                config.GyroOdr,
                config.GyroDlpf,
                config.GyroDecimator,
                config.GyroSelfTestInt);

            // Mag
            this.SetMagConfiguration(
                config.MagSampleRate,
                config.MagSampleSize,
                config.MagSelfTestInt);

            // Orientation
            this.SetOrientationConfiguration(
                config.OrientationSampleRate,
                config.OrientationSampleSize,
                config.OrientationODR);

            // The setters' results are ignored. An invalid value in the source config leaves this
            // instance's earlier value in place, and the method still returns true.
            this.SetConnectionSupervisionTimeout(config.ConnectionSuperVisionTimeout);
            this.SetFrameInterval(config.FrameIntervalAsMicroSeconds);
            this.SetGPIO(config.GPIO);

            return true;
        }

        /// <summary>
        /// Load the sample mode info.
        /// </summary>
        /// <param name="mode">The mode to load.</param>
        /// <returns>True if the mode was successfully loaded, false otherwise.</returns>
        internal bool LoadSampleModeInfo(int mode)
        {
            try
            {
                // A fresh dictionary is made on each load, so attributes from an earlier mode
                // never carry over. On failure it can be left partly filled.
                this.Attributes = new Dictionary<string, int>();

                // Get the root of the embedded resource
                var assembly = System.Reflection.IntrospectionExtensions.GetTypeInfo(this.GetType()).Assembly;
                var resourceStream = assembly.GetManifestResourceStream("SolmeLix.BtSampleModes.xml");
                using (resourceStream)
                {
                    XDocument doc = XDocument.Load(resourceStream);
                    // All rows with this Mode are flattened together, so a duplicate row makes Add
                    // throw, which is caught below as a failed load.
                    var elements = doc.Descendants("row").Where(i => (string)i.Attribute("Mode") == mode.ToString());
                    var attributes = elements.Attributes();
                    foreach (var attr in attributes)
                    {
                        // Special case for FlashLog Collection
                        if (int.TryParse(attr.Value, out int val))
                        {
                            this.Attributes.Add(attr.Name.LocalName, val);
                        }
                        else
                        {
                            // Non-numeric attributes such as the description are stored as -1, so
                            // every key has a value.
                            this.Attributes.Add(attr.Name.LocalName, -1);
                        }
                    }
                }

                // Any Attributes key that this mode lacks throws KeyNotFoundException here, and
                // the method returns false. The setters' own false results are ignored, so
                // out-of-range values just leave the earlier settings in place.
                this.SetConfigurationByMode();
            }
            catch (Exception)
            {
                ApiTrace.Message("Failed to load sample modes...");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the configuration by mode.
        /// </summary>
        private void SetConfigurationByMode()
        {
            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana1, Attributes[BTDictionaryString.Analog_1_SampleRate],
                Attributes[BTDictionaryString.Analog_1_SampleSize],
                (Multiplex)Attributes[BTDictionaryString.Analog_1_Multiplex],
                (OperationType)Attributes[BTDictionaryString.Analog_1_OpType],
                Attributes[BTDictionaryString.Analog_1_OpWinSize],
                Attributes[BTDictionaryString.Analog_1_OpWinRate]);

            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana2,
                Attributes[BTDictionaryString.Analog_2_SampleRate],
                Attributes[BTDictionaryString.Analog_2_SampleSize],
                (Multiplex)Attributes[BTDictionaryString.Analog_2_Multiplex],
                (OperationType)Attributes[BTDictionaryString.Analog_2_OpType],
                Attributes[BTDictionaryString.Analog_2_OpWinSize],
                Attributes[BTDictionaryString.Analog_2_OpWinRate]);

            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana3,
                Attributes[BTDictionaryString.Analog_3_SampleRate],
                Attributes[BTDictionaryString.Analog_3_SampleSize],
                (Multiplex)Attributes[BTDictionaryString.Analog_3_Multiplex],
                (OperationType)Attributes[BTDictionaryString.Analog_3_OpType],
                Attributes[BTDictionaryString.Analog_3_OpWinSize],
                Attributes[BTDictionaryString.Analog_3_OpWinRate]);

            this.SetAnalogChanConfiguration(
                AnalogChannel.Ana4,
                Attributes[BTDictionaryString.Analog_4_SampleRate],
                Attributes[BTDictionaryString.Analog_4_SampleSize],
                (Multiplex)Attributes[BTDictionaryString.Analog_4_Multiplex],
                (OperationType)Attributes[BTDictionaryString.Analog_4_OpType],
                Attributes[BTDictionaryString.Analog_4_OpWinSize],
                Attributes[BTDictionaryString.Analog_4_OpWinRate]);

            this.SetAccConfiguration(
                Attributes[BTDictionaryString.Acc_Sample_Rate],
                Attributes[BTDictionaryString.Acc_Sample_Size],
                Attributes[BTDictionaryString.Acc_Range],
                Attributes[BTDictionaryString.Acc_ODR_Divider],
                Attributes[BTDictionaryString.Acc_DLPF],
                Attributes[BTDictionaryString.Acc_Decimator],
                Attributes[BTDictionaryString.Acc_Selftest]);

            this.SetGyroConfiguration(
                Attributes[BTDictionaryString.Gyro_Sample_Rate],
                Attributes[BTDictionaryString.Gyro_Sample_Size],
                Attributes[BTDictionaryString.Gyro_Range],
                Attributes[BTDictionaryString.Gyro_ODR_Divider],
                Attributes[BTDictionaryString.Gyro_DLPF],
                Attributes[BTDictionaryString.Gyro_Decimator],
                Attributes[BTDictionaryString.Gyro_Selftest]);

            this.SetMagConfiguration(
                Attributes[BTDictionaryString.Mag_Sample_Rate],
                Attributes[BTDictionaryString.Mag_Sample_Size],
                Attributes[BTDictionaryString.Mag_Selftest]);

            this.SetOrientationConfiguration(
                Attributes[BTDictionaryString.Orientation_Sample_Rate],
                Attributes[BTDictionaryString.Orientation_Sample_Size],
                Attributes[BTDictionaryString.Orientation_ODR_Selection]);

            this.SetConnectionSupervisionTimeout(Attributes[BTDictionaryString.ConnectionTimeout]);
            this.SetFrameInterval(Attributes[BTDictionaryString.FrameInterval]);
            this.SetGPIO(Attributes[BTDictionaryString.GPIO]);
        }

        /// <summary>
        /// Sets the value for GPIO
        /// </summary>
        /// <param name="input">The GPIO as a number between 0-3</param>
        /// <returns>true if set, false otherwise</returns>
        public bool SetGPIO(int input)
        {
            if (input < 0 || input > 3)
            {
                return false;
            }

            mGPIO = input;
            return true;
        }

        /// <summary>
        /// Gets the value for GPIO
        /// </summary>
        public byte GPIO
        {
            get
            {
                return (byte)mGPIO;
            }
        }

        /// <summary>
        /// Sets frame interval
        /// </summary>
        /// <param name="input">input</param>
        /// <returns>suceeded or not</returns>
        public bool SetFrameInterval(int input)
        {
            // Unit: Micro Seconds
            // input % (FRAME_UNIT_TIME / FRAME_UNIT_PER_SAMPLE) != 0 || input < (frame unit time (1250) * 3 slots * 2 satellites)
            if (input % 1250 != 0 || input < MIN_FRAME_INTERVAL || input > MAX_FRAME_INTERVAL)
            {
                return false;
            }

            mFrameInterval = input;
            return true;
        }

        /// <summary>
        /// Sets connection supervision timeout
        /// </summary>
        /// <param name="input">input</param>
        /// <returns>Suceeded or not</returns>
        public bool SetConnectionSupervisionTimeout(int input)
        {
            // Range: 400~32000 and should be an integer multiple of 10
            if (input % 10 != 0 || input < 400 || input > 32000)
            {
                return false;
            }

            mConnectionSupervisionTimeout = input;
            return true;
        }

        /// <summary>
        /// Gets ACC sample rate
        /// </summary>
        public int AccSampleRate
        {
            get { return mAccSampleRate; }
        }

        /// <summary>
        /// Gets ACC sample size
        /// </summary>
        public int AccSampleSize
        {
            get { return mAccSampleSize; }
        }

        /// <summary>
        /// Gets ACC sample frequency in Hz
        /// </summary>
        public double AccSampleHz
        {
            // Samples per frame are turned into Hz. For example, 2 per 7500 us frame gives 266.67
            // Hz. With the frame interval still zero, this gives Infinity or NaN rather than
            // throwing.
            get { return mAccSampleRate * 1000000.0 / mFrameInterval; }
        }

        /// <summary>
        /// Gets ACC range
        /// </summary>
        public int AccRange
        {
            get { return mAccRange; }
        }

        /// <summary>
        /// Gets ACC ODR divider
        /// </summary>
        public int AccOdr
        {
            get { return mAccODRDivider; }
        }

        /// <summary>
        /// Gets ACC DLPF
        /// </summary>
        public int AccDlpf
        {
            get { return mAccDLPF; }
        }

        /// <summary>
        /// Gets ACC decimator
        /// </summary>
        public int AccDecimator
        {
            get { return mAccDecimator; }
        }

        /// <summary>
        /// Gets a value indicating whether acc selftest is enabled
        /// </summary>
        public bool AccSelfTest
        {
            get { return mAccSelfTest > 0; }
        }

        /// <summary>
        /// Gets the value of acc selftest
        /// </summary>
        public int AccSelfTestInt
        {
            get { return mAccSelfTest; }
        }

        /// <summary>
        /// Gets gyro sample rate
        /// </summary>
        public int GyroSampleRate
        {
            get { return mGyroSampleRate; }
        }

        /// <summary>
        /// Gets gyro sample size
        /// </summary>
        public int GyroSampleSize
        {
            get { return mGyroSampleSize; }
        }

        /// <summary>
        /// Gets gyro sample frequency in Hz
        /// </summary>
        public double GyroSampleHz
        {
            get { return mGyroSampleRate * 1000000.0 / mFrameInterval; }
        }

        /// <summary>
        /// Gets gyro range
        /// </summary>
        public int GyroRange
        {
            get { return mGyroRange; }
        }

        /// <summary>
        /// Gets gyro ODR divider
        /// </summary>
        public int GyroOdr
        {
            get { return mGyroODRDivider; }
        }

        /// <summary>
        /// Gets gyro DLPF
        /// </summary>
        public int GyroDlpf
        {
            get { return mGyroDLPF; }
        }

        /// <summary>
        /// Gets gyro decimator
        /// </summary>
        public int GyroDecimator
        {
            get { return mGyroDecimator; }
        }

        /// <summary>
        /// Gets a value indicating whether gyro selftest is enabled
        /// </summary>
        public bool GyroSelfTest
        {
            get { return mGyroSelfTest > 0; }
        }

        /// <summary>
        /// Gets the value of gyro selftest
        /// </summary>
        public int GyroSelfTestInt
        {
            get { return mGyroSelfTest; }
        }

        /// <summary>
        /// Gets mag sample rate
        /// </summary>
        public int MagSampleRate
        {
            get { return mMagSampleRate; }
        }

        /// <summary>
        /// Gets mag sample size
        /// </summary>
        public int MagSampleSize
        {
            get { return mMagSampleSize; }
        }

        /// <summary>
        /// Gets mag sample frequency in Hz
        /// </summary>
        public double MagSampleHz
        {
            get { return mMagSampleRate * 1000000.0 / mFrameInterval; }
        }

        /// <summary>
        /// Gets a value indicating whether mag selftest is enabled
        /// </summary>
        public bool MagSelfTest
        {
            get { return mMagSelfTest > 0; }
        }

        /// <summary>
        /// Gets the value of mag selftest
        /// </summary>
        public int MagSelfTestInt
        {
            get { return mMagSelfTest; }
        }

        /// <summary>
        /// Gets orientation sample rate
        /// </summary>
        public int OrientationSampleRate
        {
            get { return mOrientationSampleRate; }
        }

        /// <summary>
        /// Gets orientation sample size
        /// </summary>
        public int OrientationSampleSize
        {
            get { return mOrientationSampleSize; }
        }

        /// <summary>
        /// Gets orientation odr
        /// </summary>
        public int OrientationODR
        {
            get { return mOrientationODRSelection; }
        }

        /// <summary>
        /// Gets orientation accuracy sample rate
        /// </summary>
        public int OrientationAccuracySampleRate
        {
            get { return mOrientationSampleRate; }
        }

        /// <summary>
        /// Gets orientation accuracy sample size
        /// </summary>
        public int OrientationAccuracySampleSize
        {
            get { return this.ORIENTATION_ACCURACY_SAMPLESIZE; }
        }

        /// <summary>
        /// Gets orientation sample frequency in Hz
        /// </summary>
        public double OrientationSampleHz
        {
            get { return mOrientationSampleRate * 1000000.0 / mFrameInterval; }
        }

        internal void GetAccCharacteristicByteArray(out byte[] outByteArray)
        {
            outByteArray = new byte[9];
            outByteArray[0] = (byte)mAccSampleRate;
            // Fields are little-endian: the low byte comes first. The sample rate and the ODR
            // divider take two bytes each. For example, a divider of 4096 becomes 0x00, 0x10.
            outByteArray[1] = (byte)((mAccSampleRate >>> 8) & 0xff);
            outByteArray[2] = (byte)mAccSampleSize;
            outByteArray[3] = (byte)mAccRange;
            outByteArray[4] = (byte)mAccODRDivider;
            outByteArray[5] = (byte)((mAccODRDivider >>> 8) & 0xff);
            outByteArray[6] = (byte)mAccDLPF;
            outByteArray[7] = (byte)mAccDecimator;
            outByteArray[8] = (byte)mAccSelfTest;
        }

        internal void GetGyroCharacteristicByteArray(out byte[] outByteArray)
        {
            outByteArray = new byte[9];
            outByteArray[0] = (byte)mGyroSampleRate;
            outByteArray[1] = (byte)((mGyroSampleRate >>> 8) & 0xff);
            outByteArray[2] = (byte)mGyroSampleSize;
            outByteArray[3] = (byte)mGyroRange;
            outByteArray[4] = (byte)mGyroODRDivider;
            outByteArray[5] = (byte)((mGyroODRDivider >>> 8) & 0xff);
            outByteArray[6] = (byte)mGyroDLPF;
            outByteArray[7] = (byte)mGyroDecimator;
            outByteArray[8] = (byte)mGyroSelfTest;
        }

        internal void GetMagCharacteristicByteArray(out byte[] outByteArray)
        {
            outByteArray = new byte[4];
            outByteArray[0] = (byte)mMagSampleRate;
            outByteArray[1] = (byte)((mMagSampleRate >>> 8) & 0xff);
            outByteArray[2] = (byte)mMagSampleSize;
            outByteArray[3] = (byte)mMagSelfTest;
        }

        internal void GetOrientationCharacteristicByteArray(out byte[] outByteArray)
        {
            outByteArray = new byte[4];
            outByteArray[0] = (byte)mOrientationSampleRate;
            outByteArray[1] = (byte)((mOrientationSampleRate >>> 8) & 0xff);
            outByteArray[2] = (byte)mOrientationSampleSize;
            outByteArray[3] = (byte)mOrientationODRSelection;
        }

        internal void GetFaultLogCharacteristicByteArray(out byte[] outByteArray)
        {
            outByteArray = new byte[2];
            outByteArray[0] = (byte)mExportEnabled;
            outByteArray[1] = (byte)mEraseAtPowerDown;
        }

        internal void GetAnanlogChannelByteArray(int index, out byte[] outByteArray)
        {
            outByteArray = new byte[9];
            // GetChanSamplingRate already returns a byte, so the high byte here is always 0.
            // Window size and update rate do carry 16 bits.
            outByteArray[0] = GetChanSamplingRate(index);
            outByteArray[1] = (byte)((GetChanSamplingRate(index) >>> 8) & 0xff);
            outByteArray[2] = GetChanSamplingSize(index);
            outByteArray[3] = GetChanMultiplex(index);
            outByteArray[4] = GetChanOperationType(index);
            outByteArray[5] = (byte)GetChanOperateWindowSize(index);
            outByteArray[6] = (byte)((GetChanOperateWindowSize(index) >>> 8) & 0xff);
            outByteArray[7] = (byte)GetChanOperateUpdateRate(index);
            outByteArray[8] = (byte)((GetChanOperateUpdateRate(index) >>> 8) & 0xff);
        }

        /// <summary>
        /// Sets analog channel configurations
        /// </summary>
        /// <param name="ch">Analog channel</param>
        /// <param name="sampleRate">Sample rate</param>
        /// <param name="sampleSize">Sample size</param>
        /// <param name="multiplex">Multiplex</param>
        /// <param name="operateType">Operation type</param>
        /// <param name="operateWindowSize">Operation window size</param>
        /// <param name="operateUpdateRate">Operation update rate</param>
        /// <returns>true if setting was successful</returns>
        public bool SetAnalogChanConfiguration(
            AnalogChannel ch,
            int sampleRate,
            int sampleSize,
            Multiplex multiplex,
            OperationType operateType,
            int operateWindowSize,
            int operateUpdateRate)
        {
            // Check channel, sample rate, sample size, and operate window size
            if ((int)ch >= 0 &&
                (int)ch < NumChannels &&
                sampleRate >= 0 &&
                sampleSize >= this.MIN_ANALOG_DATA_SIZE &&
                sampleSize <= this.MAX_ANALOG_DATA_SIZE &&
                operateWindowSize >= this.MIN_OPERATE_WIN_SIZE &&
                operateWindowSize <= this.MAX_OPERATE_WIN_SIZE)
            {
                // Check Median frequency operate window size
                if (operateType == OperationType.MedianFrequency &&
                    (operateWindowSize < this.MIN_MEDIAN_FREQUENCY_WIN_SIZE ||
                    operateWindowSize > this.MAX_MEDIAN_FREQUENCY_WIN_SIZE ||
                    !TrignoBTUtils.IsPowerOfTwo(operateWindowSize)))
                {
                    return false;
                }

                // Check operation update rate
                // Requirement: Max update rate = Sample rate (value greater than sample rate is meaningless)
                if (operateType != OperationType.None && sampleRate < operateUpdateRate)
                {
                    return false;
                }

                // Fields are written only after every check passes, so a rejected call leaves the
                // channel unchanged.
                mChanSamplingRates[(int)ch] = sampleRate;
                mChanSamplingSizes[(int)ch] = sampleSize;
                mChanOperationWindowSize[(int)ch] = operateWindowSize;
                mChanOperationUpdateRate[(int)ch] = operateUpdateRate;
                mChanMultiplex[(int)ch] = (int)multiplex;
                mChanOperationType[(int)ch] = (int)operateType;
                mChanIsOperationEnabled[(int)ch] = (operateType != OperationType.None);
                mChanIsMultiplexEnabled[(int)ch] = (multiplex != Multiplex.One);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets ACC configurations
        /// </summary>
        /// <param name="sampleRate">Sample rate</param>
        /// <param name="sampleSize">Sample size</param>
        /// <param name="range">Range</param>
        /// <param name="divider">Divider</param>
        /// <param name="dlpf">DLPF</param>
        /// <param name="decimator">Decimator</param>
        /// <param name="selftest">Selfttest</param>
        /// <returns>true if setting succeeded</returns>
        public bool SetAccConfiguration(
            int sampleRate,
            int sampleSize,
            int range,
            int divider,
            int dlpf,
            int decimator,
            int selftest)
        {
            if (sampleRate < 0 ||
                sampleSize < this.MIN_IMU_DATA_SIZE ||
                sampleSize > this.MAX_IMU_DATA_SIZE ||
                range < 0 ||
                range > 3 ||
                divider < 0 ||
                divider > 4096 ||
                dlpf < 0 ||
                dlpf > 7 ||
                decimator < 0 ||
                decimator > 4 ||
                selftest < 0)
            {
                return false;
            }

            mAccSampleRate = sampleRate;
            mAccSampleSize = sampleSize;
            mAccRange = range;
            mAccODRDivider = divider;
            mAccDLPF = dlpf;
            mAccDecimator = decimator;
            mAccSelfTest = selftest;

            // A sample rate of zero turns the sensor off. The other fields are still stored and
            // are still packed into the byte arrays.
            mIsAcc = (sampleRate != 0);

            return true;
        }

        /// <summary>
        /// Sets Gyro configurations
        /// </summary>
        /// <param name="sampleRate">Sample rate</param>
        /// <param name="sampleSize">Sample size</param>
        /// <param name="range">Range</param>
        /// <param name="divider">Divider</param>
        /// <param name="dlpf">DLPF</param>
        /// <param name="decimator">Decimator</param>
        /// <param name="selftest">Selfttest</param>
        /// <returns>true if setting succeeded</returns>
        public bool SetGyroConfiguration(
            int sampleRate,
            int sampleSize,
            int range,
            int divider,
            int dlpf,
            int decimator,
            int selftest)
        {
            if (sampleRate < 0 ||
                sampleSize < this.MIN_IMU_DATA_SIZE ||
                sampleSize > this.MAX_IMU_DATA_SIZE ||
                range < 0 ||
                range > 3 ||
                divider < 0 ||
                divider > 256 ||
                dlpf < 0 ||
                dlpf > 7 ||
                decimator < 0 ||
                decimator > 7 ||
                selftest < 0)
            {
                return false;
            }

            mGyroSampleRate = sampleRate;
            mGyroSampleSize = sampleSize;
            mGyroRange = range;
            mGyroODRDivider = divider;
            mGyroDLPF = dlpf;
            mGyroDecimator = decimator;
            mGyroSelfTest = selftest;

            mIsGyro = (sampleRate != 0);

            return true;
        }

        /// <summary>
        /// Sets Mag configurations
        /// </summary>
        /// <param name="sampleRate">Sample rate</param>
        /// <param name="sampleSize">Sample size</param>
        /// <param name="selftest">Selfttest</param>
        /// <returns>true if setting succeeded</returns>
        public bool SetMagConfiguration(
            int sampleRate,
            int sampleSize,
            int selftest)
        {
            if (sampleRate < 0 ||
                sampleSize < this.MIN_IMU_DATA_SIZE ||
                sampleSize > this.MAX_IMU_DATA_SIZE ||
                selftest < 0)
            {
                return false;
            }

            mMagSampleRate = sampleRate;
            mMagSampleSize = sampleSize;
            mMagSelfTest = selftest;

            mIsMag = (sampleRate != 0);

            return true;
        }

        /// <summary>
        /// Sets orientation configurations
        /// </summary>
        /// <param name="sampleRate">Sample rate</param>
        /// <param name="sampleSize">Sample size</param>
        /// <param name="odr">Orientation data rate(0: 11.375 Hz, 1: 22.75 Hz, 2: 45.5 Hz, 3: 91 Hz, 4: 182 Hz, 5: 364 Hz, 6: 728 Hz, 7: 1456 Hz, 8: 2912 Hz, 9: 5824 Hz)</param>
        /// <returns>true if setting succeeded</returns>
        public bool SetOrientationConfiguration(
            int sampleRate,
            int sampleSize,
            int odr)
        {
            // Orientation configuration check
            if (sampleRate < 0 || sampleSize < this.MIN_ORIENTATION_SIZE || sampleSize > this.MAX_ORIENTATION_SIZE || odr < 0 || odr > 9)
            {
                return false;
            }

            // Done
            mOrientationSampleRate = sampleRate;
            mOrientationSampleSize = sampleSize;
            mOrientationODRSelection = odr;

            mIsOrientation = (sampleRate != 0);

            return true;
        }

        /// <summary>
        /// Sets FlashLog configuration.
        /// </summary>
        /// <param name="export">The flashlog export enabled setting.</param>
        /// <param name="erase">The flashlog power down erase flag.</param>
        /// <returns>True if the configuration can be set.</returns>
        public bool SetFaultLogConfiguration(
            ExportEnabled export,
            EraseAtPowerDown erase)

        {
            mExportEnabled = (int)export;
            mEraseAtPowerDown = (int)erase;
            // Only an export value of 1 turns on the fault log. The erase flag does not affect
            // whether it is enabled.
            mIsFaultLog = (mExportEnabled == 1);
            return true;
        }

        /// <summary>
        /// Gets sample rate of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>Sample rate</returns>
        public byte GetChanSamplingRate(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                // The stored rate is cut to its low byte, so values above 255 wrap.
                return (byte)mChanSamplingRates[channelNum];
            }

            return 0;
        }

        /// <summary>
        /// Gets operation window size of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>Operate window size</returns>
        public UInt16 GetChanOperateWindowSize(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                return (UInt16)mChanOperationWindowSize[channelNum];
            }

            return 0;
        }

        /// <summary>
        /// Gets operation update rate of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number</param>
        /// <returns>Operation update rate</returns>
        public Int16 GetChanOperateUpdateRate(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                return (Int16)mChanOperationUpdateRate[channelNum];
            }

            return 0;
        }

        /// <summary>
        /// Gets sample size of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>Sample size</returns>
        public byte GetChanSamplingSize(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                return (byte)mChanSamplingSizes[channelNum];
            }

            return 0;
        }

        /// <summary>
        /// Gets multiplex value of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>Multiplex value</returns>
        public byte GetChanMultiplex(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                return (byte)mChanMultiplex[channelNum];
            }

            return 0;
        }

        /// <summary>
        /// Gets operation type of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>Operator</returns>
        public OperationType GetChanOperationTypeEnum(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                return (OperationType)mChanOperationType[channelNum];
            }

            return OperationType.None;
        }

        /// <summary>
        /// Gets operation type of specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>Operator</returns>
        public byte GetChanOperationType(int channelNum)
        {
            if (channelNum >= 0 && channelNum < NumChannels)
            {
                return (byte)mChanOperationType[channelNum];
            }

            return 0;
        }

        /// <summary>
        /// Checks whether operation is enabled at specified analog channel
        /// </summary>
        /// <param name="channelNum">Channel number: 0 to three</param>
        /// <returns>true if opertion is enabled</returns>
        public bool IsChanOperated(int channelNum)
        {
            return (channelNum >= 0 &&
                channelNum < NumChannels &&
                mChanIsOperationEnabled[channelNum]);
        }

        /// <summary>
        /// Checks whether particular channel is available
        /// </summary>
        /// <param name="channelNum">Channel number</param>
        /// <returns>true if the channel is available</returns>
        public bool IsChannelAvailable(int channelNum)
        {
            // Besides being in range, a channel counts as available only with a positive rate and
            // a size within 2..32.
            if (channelNum < 0 || channelNum >= mNumChannels)
            {
                return false;
            }

            // Verify sample size
            if (mChanSamplingSizes[channelNum] < this.MIN_ANALOG_DATA_SIZE ||
                mChanSamplingSizes[channelNum] > this.MAX_ANALOG_DATA_SIZE)
            {
                return false;
            }

            // Verify sampling rate
            if (mChanSamplingRates[channelNum] <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a value indicating whether acc is enabled
        /// </summary>
        public bool IsAccEnabled
        {
            get { return mIsAcc; }
        }

        /// <summary>
        /// Gets a value indicating whether gyro is enabled
        /// </summary>
        public bool IsGyroEnabled
        {
            get { return mIsGyro; }
        }

        /// <summary>
        /// Gets a value indicating whether mag is enabled
        /// </summary>
        public bool IsMagEnabled
        {
            get { return mIsMag; }
        }

        /// <summary>
        /// Gets a value indicating whether orientation is enabled
        /// </summary>
        public bool IsOrientationEnabled
        {
            get { return mIsOrientation; }
        }

        /// <summary>
        /// Gets a value indicating whether flashlog is enabled
        /// </summary>
        public bool IsFaultLogEnabled
        {
            get { return mIsFaultLog; }
        }

        /// <summary>
        /// Checks whether other configurations such as sampling rate, multiplex, sample size, etc are compatible
        /// </summary>
        /// <returns>true if this is a compatible sample config</returns>
        public bool IsComponentAvailable()
        {
            // Verify frame rate
            if (FrameIntervalAsMicroSeconds % 1250 != 0 ||
                FrameIntervalAsMicroSeconds < this.MIN_FRAME_INTERVAL ||
                FrameIntervalAsMicroSeconds > this.MAX_FRAME_INTERVAL)
            {
                return false;
            }

            // Frame-wide maxima found in one pass over the analog channels: the highest rate times
            // multiplex, the highest numbered channel with a nonzero rate, and the summed bytes
            // per frame.
            int maxSamplingRateAfterMultiplex = 0;
            int maxNumBytesinInterval = 0;
            int maxNumChannel = 0;
            for (int i = 0; i < NumChannels; i++)
            {
                // Channel order sort
                if (mChanSamplingRates[i] * mChanMultiplex[i] > maxSamplingRateAfterMultiplex)
                {
                    maxSamplingRateAfterMultiplex = mChanSamplingRates[i] * mChanMultiplex[i];
                }

                // Find max analog number
                if (mChanSamplingRates[i] > 0)
                {
                    // The channel count is the highest channel index in use plus one, not how many
                    // channels are on. For example, only Ana3 active gives 3.
                    maxNumChannel = i + 1;
                }

                // A channel with an operator sends its update-rate results instead of raw samples,
                // so bytes per frame are counted from the update rate. For example, rate 20 with
                // update rate 2 counts only 2 samples.
                int operatedSample = IsChanOperated(i)
                    ? mChanOperationUpdateRate[i]
                    : mChanSamplingRates[i];

                // Rule2. Check estimated byte number per frame
                int bytesInSample = ((mChanSamplingSizes[i] * operatedSample * mChanMultiplex[i]) + 8 - 1) / 8; // CELING CALCULATION

                // The total byte count is summed here and compared with MAX_SAMPLE_BYTE once the
                // sensor bytes are added.
                maxNumBytesinInterval = maxNumBytesinInterval + bytesInSample;
            }

            if (IsAccEnabled)
            {
                // Three axes per sample, rounded up to bytes. For example, rate 3 and size 16 give
                // (144 + 7) / 8 = 18 bytes.
                int bytesInSample = ((AccSampleRate * AccSampleSize * 3) + 8 - 1) / 8; // CELING CALCULATION
                maxNumBytesinInterval += bytesInSample;

                // Check the validity of Acc internal configuration
                if (mAccODRDivider > 0 && mAccODRDivider * _AccOdrDecimatorSelection[mAccDecimator] > ACC_ODR_MAX_HZ)
                {
                    return false;
                }

                // Check Acc sampleRate with ADC clock
                if (mAccSampleRate * 1000000 / mFrameInterval > ACC_GYRO_ADC_MAX_HZ)
                {
                    return false;
                }
            }

            if (IsGyroEnabled)
            {
                int bytesInSample = ((GyroSampleRate * GyroSampleSize * 3) + 8 - 1) / 8; // CELING CALCULATION
                maxNumBytesinInterval += bytesInSample;

                // Check the validity of Gyro ODR divder, decimator
                if (mGyroODRDivider > 0 && mGyroODRDivider * _GyroOdrDecimatorSelection[mGyroDecimator] > GYRO_ODR_MAX_HZ)
                {
                    return false;
                }

                // Check Gyro sampleRate with ADC clock
                if (mGyroSampleRate * 1000000 / mFrameInterval > ACC_GYRO_ADC_MAX_HZ)
                {
                    return false;
                }
            }

            if (IsMagEnabled)
            {
                int bytesInSample = ((MagSampleRate * MagSampleSize * 3) + 8 - 1) / 8; // CELING CALCULATION
                maxNumBytesinInterval += bytesInSample;

                // Check Mag sampleRate with ADC clock
                if (mMagSampleRate * 1000000 / mFrameInterval > MAG_MAX_HZ)
                {
                    return false;
                }
            }

            // ACC & GYRO Dependency Check
            if (IsAccEnabled && IsGyroEnabled && mAccODRDivider != mGyroODRDivider)
            {
                return false;
            }

            if (IsOrientationEnabled)
            {
                // Orientation (float x 4) & Accuracy (2)
                int bytesInSample = ((OrientationSampleRate * OrientationSampleSize * 4) + this.ORIENTATION_ACCURACY_SAMPLESIZE + 8 - 1) / 8; // CELING CALCULATION
                maxNumBytesinInterval += bytesInSample;

                // Check Orientation sampleRate with ADC clock
                if (mOrientationSampleRate * 1000000 / mFrameInterval > 500.0f)
                {
                    return false;
                }
            }

            // BOSCH EXCLUSIVE CASE
            if (IsOrientationEnabled && (IsAccEnabled || IsGyroEnabled || IsMagEnabled))
            {
                return false;
            }

            // Rule2. Analog and sensor bytes per frame must fit in a block
            if (maxNumBytesinInterval > MAX_SAMPLE_BYTE)
            {
                return false;
            }

            // Rule 1. Check Cumulative Sample Frequency
            if ((maxSamplingRateAfterMultiplex * 1000000 * maxNumChannel) / (FrameIntervalAsMicroSeconds) > MAX_CUMULATIVE_FREQUENCY)
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
