namespace SolmeLix.Configurations.Component
{
    using SolmeLix.Components.TrignoRf.Legacy;
    using SolmeLix.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Sample modes of one Trigno RF sensor type. Each mode name maps to the base's mode register
    /// (AvailableSampleModes) and to the frame layout attributes that the sensor builds its
    /// channels from. Rates are samples per 13.5 ms frame and sizes are bits; every mode's frame
    /// fits the 60 bytes of one slot.
    /// </summary>
    public class TrignoRfCompConfig : ComponentConfig
    {
        /// <summary>
        /// Attribute keys. Groups 0 to 3 are analog, 4 accelerometer, 5 gyroscope, 6 magnetometer
        /// and 7 orientation.
        /// </summary>
        public static class RfDictionary
        {
            public const string Mode = "Mode";
            public const string Sample_Rate = "Sample_Rate";
            public const string Sample_Rate_1 = "Sample_Rate_1";
            public const string Sample_Rate_2 = "Sample_Rate_2";
            public const string Sample_Rate_3 = "Sample_Rate_3";
            public const string Sample_Rate_4 = "Sample_Rate_4";
            public const string Sample_Rate_5 = "Sample_Rate_5";
            public const string Sample_Rate_6 = "Sample_Rate_6";
            public const string Sample_Rate_7 = "Sample_Rate_7";
            public const string Num_Mux_Signals = "Num_Mux_Signals";
            public const string Num_Mux_Signals_1 = "Num_Mux_Signals_1";
            public const string Num_Mux_Signals_2 = "Num_Mux_Signals_2";
            public const string Num_Mux_Signals_3 = "Num_Mux_Signals_3";
            public const string Sample_Size = "Sample_Size";
            public const string Sample_Size_1 = "Sample_Size_1";
            public const string Sample_Size_2 = "Sample_Size_2";
            public const string Sample_Size_3 = "Sample_Size_3";
            public const string Op_Update_Rate = "Op_Update_Rate";
            public const string Op_Update_Rate_1 = "Op_Update_Rate_1";
            public const string Op_Update_Rate_2 = "Op_Update_Rate_2";
            public const string Op_Update_Rate_3 = "Op_Update_Rate_3";
            public const string Sample_Size_Per_Axis_4 = "Sample_Size_Per_Axis_4";
            public const string Sample_Size_Per_Axis_5 = "Sample_Size_Per_Axis_5";
            public const string Sample_Size_Per_Axis_6 = "Sample_Size_Per_Axis_6";
            public const string Range_4 = "Range_4";
            public const string Range_5 = "Range_5";
            public const string Element_Size_7 = "Element_Size_7";
        }

        public static class RfSubmodeDictionary
        {
            /// <summary>
            /// Input range: 0 is ±5.5, anything else ±11.
            /// </summary>
            public const string R = "R";
        }

        private readonly Dictionary<string, Dictionary<string, int>> mModes = new Dictionary<string, Dictionary<string, int>>();

        internal Dictionary<string, int> Attributes;
        internal bool DigitalOutput0;
        internal bool DigitalOutput1;
        internal bool DigitalOutput2;

        /// <summary>
        /// Mode name to the base's mode register.
        /// </summary>
        public Dictionary<string, int> AvailableSampleModes { get; } = new Dictionary<string, int>();

        public string[] SampleModes => AvailableSampleModes.Keys.ToArray();

        public string ModeString { get; private set; } = "";

        /// <summary>
        /// The mode register of the loaded mode.
        /// </summary>
        public int SampleMode => Attributes[RfDictionary.Mode];

        public int SensorType { get; }

        /// <summary>
        /// The legacy sensors (except the IMU, whose channels follow the attributes) send one
        /// fixed layout. The wired analog input (238) and the event marker (237) have no modes.
        /// Every other type gets the EMG_ACC and EMG_IM modes of RfSampleConfigurations, whose
        /// values are the mode registers.
        /// </summary>
        public TrignoRfCompConfig(int sensorType) : base(ConfigType.TrignoRf)
        {
            SensorType = sensorType;
            Attributes = Layout(0);
            if (sensorType < 14 && sensorType != (int)TrignoRFLegacy.LegacySensorType.IMU)
            {
                var legacy = AddMode("LEGACY", (int)RfSampleConfigurations.None);
                legacy[RfDictionary.Sample_Rate] = 26;
                legacy[RfDictionary.Num_Mux_Signals] = 1;
                legacy[RfDictionary.Sample_Size] = 16;
                legacy[RfDictionary.Sample_Rate_4] = 2;
            }
            else if (sensorType != 237 && sensorType != 238)
            {
                foreach (RfSampleConfigurations c in Enum.GetValues(typeof(RfSampleConfigurations)))
                {
                    // EMG_ACC_<g>G: 26 EMG samples and one accelerometer sample per axis (58 bytes);
                    // EMG_IM_<g>G_<dps>DPS: 24 EMG samples plus one accelerometer and one gyroscope
                    // sample per axis (60 bytes).
                    var m = Regex.Match(c.ToString(), @"^EMG_(ACC|IM)_(\d+)G(_(\d+)DPS)?$");
                    if (!m.Success)
                        continue;
                    bool imu = m.Groups[4].Success;
                    var mode = AddMode(c.ToString(), (int)c);
                    mode[RfDictionary.Sample_Rate] = imu ? 24 : 26;
                    mode[RfDictionary.Num_Mux_Signals] = 1;
                    mode[RfDictionary.Sample_Size] = 16;
                    mode[RfDictionary.Sample_Rate_4] = 1;
                    mode[RfDictionary.Sample_Size_Per_Axis_4] = 16;
                    mode[RfDictionary.Range_4] = int.Parse(m.Groups[2].Value);
                    if (imu)
                    {
                        mode[RfDictionary.Sample_Rate_5] = 1;
                        mode[RfDictionary.Sample_Size_Per_Axis_5] = 16;
                        mode[RfDictionary.Range_5] = int.Parse(m.Groups[4].Value);
                    }
                }
            }
            if (AvailableSampleModes.Count > 0)
                LoadSampleModeInfo(SampleModes[0]);
        }

        private static Dictionary<string, int> Layout(int register)
        {
            var layout = typeof(RfDictionary).GetFields().ToDictionary(f => (string)f.GetValue(null), f => 0);
            layout[RfDictionary.Mode] = register;
            layout[RfSubmodeDictionary.R] = 0;
            return layout;
        }

        private Dictionary<string, int> AddMode(string name, int register)
        {
            AvailableSampleModes.Add(name, register);
            mModes.Add(name, Layout(register));
            return mModes[name];
        }

        public void LoadSampleModeInfo(string mode)
        {
            Attributes = new Dictionary<string, int>(mModes[mode]);
            ModeString = mode;
        }

        /// <summary>
        /// Loads the mode whose register the base reports.
        /// </summary>
        internal void LoadSampleModeInfo(int mode)
        {
            LoadSampleModeInfo(AvailableSampleModes.First(x => x.Value == mode).Key);
        }

        internal void LoadSampleModeInfo(int mode, bool dio_0, bool dio_1)
        {
            DigitalOutput0 = dio_0;
            DigitalOutput1 = dio_1;
            LoadSampleModeInfo(mode);
        }
    }
}
