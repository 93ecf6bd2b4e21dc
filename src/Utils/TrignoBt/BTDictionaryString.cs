/*
 * Names, as string constants, the columns of one sample-mode row. They fall into groups: four
 * identifying columns (type, description, mode, wide-bandwidth flag), six settings for each of
 * four analog channels, seven each for accelerometer and gyroscope, three each for magnetometer
 * and orientation, and three sensor-wide settings. XML attribute names are case-sensitive, so each
 * value must keep this exact spelling and case to find its column.
 */
namespace SolmeLix.Utils.TrignoBt
{
    /// <summary>
    /// The attribute names of the rows in the embedded resource BtSampleModes.xml.
    /// </summary>
    internal static class BTDictionaryString
    {
        internal const string Type = "Type";
        internal const string Description = "Description";
        internal const string Mode = "Mode";
        /// <summary>
        /// This is the only constant whose value differs from its identifier: the value puts an
        /// underscore between Wide and BW.
        /// </summary>
        internal const string WideBW = "Wide_BW";
        /// <summary>
        /// The analog block repeats the same six suffixes for channels 1 to 4, so the names of one
        /// channel differ from another's only in the digit after Analog_.
        /// </summary>
        internal const string Analog_1_SampleRate = "Analog_1_SampleRate";
        internal const string Analog_1_SampleSize = "Analog_1_SampleSize";
        internal const string Analog_1_Multiplex = "Analog_1_Multiplex";
        internal const string Analog_1_OpType = "Analog_1_OpType";
        internal const string Analog_1_OpWinSize = "Analog_1_OpWinSize";
        internal const string Analog_1_OpWinRate = "Analog_1_OpWinRate";
        internal const string Analog_2_SampleRate = "Analog_2_SampleRate";
        internal const string Analog_2_SampleSize = "Analog_2_SampleSize";
        internal const string Analog_2_Multiplex = "Analog_2_Multiplex";
        internal const string Analog_2_OpType = "Analog_2_OpType";
        internal const string Analog_2_OpWinSize = "Analog_2_OpWinSize";
        internal const string Analog_2_OpWinRate = "Analog_2_OpWinRate";
        internal const string Analog_3_SampleRate = "Analog_3_SampleRate";
        internal const string Analog_3_SampleSize = "Analog_3_SampleSize";
        internal const string Analog_3_Multiplex = "Analog_3_Multiplex";
        internal const string Analog_3_OpType = "Analog_3_OpType";
        internal const string Analog_3_OpWinSize = "Analog_3_OpWinSize";
        internal const string Analog_3_OpWinRate = "Analog_3_OpWinRate";
        internal const string Analog_4_SampleRate = "Analog_4_SampleRate";
        internal const string Analog_4_SampleSize = "Analog_4_SampleSize";
        internal const string Analog_4_Multiplex = "Analog_4_Multiplex";
        internal const string Analog_4_OpType = "Analog_4_OpType";
        internal const string Analog_4_OpWinSize = "Analog_4_OpWinSize";
        internal const string Analog_4_OpWinRate = "Analog_4_OpWinRate";
        /// <summary>
        /// Accelerometer and gyroscope share the same seven suffixes, with an underscore between
        /// every word (Sample_Rate), unlike the analog names (SampleRate).
        /// </summary>
        internal const string Acc_Sample_Rate = "Acc_Sample_Rate";
        internal const string Acc_Sample_Size = "Acc_Sample_Size";
        internal const string Acc_Range = "Acc_Range";
        internal const string Acc_ODR_Divider = "Acc_ODR_Divider";
        internal const string Acc_DLPF = "Acc_DLPF";
        internal const string Acc_Decimator = "Acc_Decimator";
        internal const string Acc_Selftest = "Acc_Selftest";
        internal const string Gyro_Sample_Rate = "Gyro_Sample_Rate";
        internal const string Gyro_Sample_Size = "Gyro_Sample_Size";
        internal const string Gyro_Range = "Gyro_Range";
        internal const string Gyro_ODR_Divider = "Gyro_ODR_Divider";
        internal const string Gyro_DLPF = "Gyro_DLPF";
        internal const string Gyro_Decimator = "Gyro_Decimator";
        internal const string Gyro_Selftest = "Gyro_Selftest";
        /// <summary>
        /// The magnetometer has only rate, size and self-test names, with no range, divider, filter
        /// or decimator.
        /// </summary>
        internal const string Mag_Sample_Rate = "Mag_Sample_Rate";
        internal const string Mag_Sample_Size = "Mag_Sample_Size";
        internal const string Mag_Selftest = "Mag_Selftest";
        /// <summary>
        /// Orientation has an ODR selection where accelerometer and gyroscope have an ODR divider,
        /// and it has no self-test name.
        /// </summary>
        internal const string Orientation_Sample_Rate = "Orientation_Sample_Rate";
        internal const string Orientation_Sample_Size = "Orientation_Sample_Size";
        internal const string Orientation_ODR_Selection = "Orientation_ODR_Selection";
        /// <summary>
        /// These last three belong to the whole sensor rather than to one channel.
        /// </summary>
        internal const string ConnectionTimeout = "ConnectionTimeout";
        internal const string FrameInterval = "FrameInterval";
        internal const string GPIO = "GPIO";
    }
}
