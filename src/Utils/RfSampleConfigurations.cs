namespace SolmeLix.Utils
{
    public enum RfSampleConfigurations
    {
        /// <summary>
        /// None is 0. Other modes take their number from their position, so adding a mode in the
        /// middle renumbers everything after it.
        /// </summary>
        None,
        Trigno2509_SELFTEST_DISABLE,
        Trigno2509_SELFTEST_ENABLE,
        EMG_ACC_2G,
        EMG_ACC_4G,
        EMG_ACC_8G,
        EMG_ACC_16G,
        /// <summary>
        /// Names give the accelerometer range in g and the gyro range in degrees per second.
        /// </summary>
        EMG_IM_2G_250DPS,
        EMG_IM_4G_250DPS,
        EMG_IM_8G_250DPS,
        EMG_IM_16G_250DPS,
        EMG_IM_2G_500DPS,
        EMG_IM_4G_500DPS,
        EMG_IM_8G_500DPS,
        EMG_IM_16G_500DPS,
        EMG_IM_2G_1000DPS,        //2509 Specific Rev3,  modes of operation: EMG_IMU IM_2G_1000DPS
        EMG_IM_4G_1000DPS,        //2509 Specific Rev3
        EMG_IM_8G_1000DPS,        //2509 Specific Rev3
        EMG_IM_16G_1000DPS,        //2509 Specific Rev3
        EMG_IM_2G_2000DPS,        //2509 Specific Rev3
        EMG_IM_4G_2000DPS,        //2509 Specific Rev3
        EMG_IM_8G_2000DPS,        //2509 Specific Rev3
        EMG_IM_16G_2000DPS,        //2509 Specific Rev3
        EMG_IM_SELFTEST,
        EMG_IM_OFFSET,
        /// <summary>
        /// The trailing number tells the orientation modes apart; 30 is the default.
        /// </summary>
        EMG_IM_ORIENTATION_1,
        EMG_IM_ORIENTATION_5,
        EMG_IM_ORIENTATION_15,
        EMG_IM_ORIENTATION_30, //default
        EMG_IM_ORIENTATION_51,
        EMG_IM_ORIENTATION_56,
        EMG_IM_ORIENTATION_60,
        EMG_IM_ORIENTATION_102,
        EMG_IM_ORIENTATION_112,
        EMG_IM_ORIENTATION_225,
        /// <summary>
        /// The bandwidth tests map to entries in SampleConfigurations.ini, named in the comments.
        /// </summary>
        SINGLE_BANDWIDTH_TEST,  // Updated 9/10/19 to match default trigno 16kHz, 1.6kHz, 16kHz  SampleConfigurations.ini->SINGLE_BANDWIDTH_TEST->2
        DOUBLE_BANDWIDTH_TEST,// Updated 9/10/19 to match default trigno 8kHz, 800Hz, 8kHz SampleConfigurations.ini->DOUBLE_BANDWIDTH_TEST->1
        TRIPLE_BANDWIDTH_TEST, // Updated 9/10/19 to match default trigno 4kHz, 400Hz, 4kHz SampleConfigurations.ini->TRIPLE_BANDWIDTH_TEST->0
        QUADRUPLE_BANDWIDTH_TEST, // Updated 9/10/19 dev sane 2kHz, 200Hz, 2kHz SampleConfigurations.ini->QUADRUPLE_BANDWIDTH_TEST->2
        MULTIPLEX_1CH_2SIG,
        MULTIPLEX_2CH_4SIG,
        MULTIPLEX_3CH_2SIG,
        MULTIPLEX_4CH_4SIG,
        MULTIPLEX_4CH_4SIG_MAX,
        MEAN_4SIG_DIFF,
        RMS_4SIG_DIFF,
        RMS_16SIG_500
    }
}
