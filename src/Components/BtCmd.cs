/*
 * Names the command strings used for BtCmd requests as internal constants. Most come in GET_ and
 * SET_ pairs over one property, such as manufacturer, model number, serial number, hardware and
 * firmware revision strings, data stream, device mode, error status, LED level, analog power and
 * accelerometer, gyro, magnetometer and orientation configuration. Being const, each value is
 * compiled as literal text into every use within this assembly. The exact text, including case and
 * spelling, is what callers get, so an edit here changes the command sent.
 */
namespace SolmeLix.Components
{
    internal static class BtCmd
    {

        /// <summary>
        /// Fault log configuration can be read and written, while the fault log count is get-only.
        /// </summary>
        public const string GetFaultLogConfiguration = "GET_FAULTLOG_CONFIGURATION";
        public const string SetFaultLogConfiguration = "SET_FAULTLOG_CONFIGURATION";
        public const string GetFaultLogCount = "GET_FAULTLOG_COUNT";
        public const string GetManfString = "GET_MF_STR";
        public const string SetManfString = "SET_MF_STR";
        public const string GetModelNumberString = "GET_MODEL_NUMBER_STRING";
        public const string SetModelNumberString = "SET_MODEL_NUMBER_STRING";
        public const string GetSerialNumberString = "GET_SERIAL_NUMBER_STRING";
        public const string SetSerialNumberString = "SET_SERIAL_NUMBER_STRING";
        public const string GetHardwareRevisionString = "GET_HARDWARE_REVISION_STRING";
        public const string SetHardwareRevisionString = "SET_HARDWARE_REVISOIN_STRING";
        public const string GetFirmwareRevisionString = "GET_FIRMWARE_REVISION_STRING";
        public const string SetFirmwareRevisionString = "SET_FIRMWARE_REVISOIN_STRING";
        public const string SetDataStream = "SET_DS";
        public const string GetDataStream = "GET_DS";
        public const string SetDeviceMode = "SET_DEVICE_MODE";
        public const string GetDeviceMode = "GET_DEVICE_MODE";
        public const string SetErrorStatus = "SET_ERROR_STATUS";
        public const string GetErrorStatus = "GET_ERROR_STATUS";
        /// <summary>
        /// The requested frame interval and supervision timeout have both get and set commands, but
        /// their current values are get-only.
        /// </summary>
        public const string SetRequestedFrameInterval = "SET_REQUESTED_FRAME_INT";
        public const string GetRequestedFrameInterval = "GET_REQUESTED_FRAME_INT";
        public const string GetCurrentFrameInterval = "GET_CURRENT_FRAME_INTERVAL";
        public const string SetRequestedSupervisionTimeout = "SET_REQUESTED_SUPERVISION_TIMEOUT";
        public const string GetRequestedSupervisionTimeout = "GET_REQUESTED_SUPERVISION_TIMEOUT";
        public const string GetCurrentSupervisionTimeout = "GET_CURRENT_SUPERVISION_TIMEOUT";
        /// <summary>
        /// Analog configuration has four numbered slots, 0 to 3, each with its own set and get
        /// command.
        /// </summary>
        public const string SetAnalogConfig0 = "SET_ANALOG_CONFIG_0";
        public const string SetAnalogConfig1 = "SET_ANALOG_CONFIG_1";
        public const string SetAnalogConfig2 = "SET_ANALOG_CONFIG_2";
        public const string SetAnalogConfig3 = "SET_ANALOG_CONFIG_3";
        public const string GetAnalogConfig0 = "GET_ANALOG_CONFIG_0";
        public const string GetAnalogConfig1 = "GET_ANALOG_CONFIG_1";
        public const string GetAnalogConfig2 = "GET_ANALOG_CONFIG_2";
        public const string GetAnalogConfig3 = "GET_ANALOG_CONFIG_3";
        /// <summary>
        /// Battery voltage drop, battery voltage, power-on count, cumulative on time and self-test
        /// information have get commands only.
        /// </summary>
        public const string GetBattVDrop = "GET_BATTERY_VOLTAGE_DROP";
        public const string GetLEDLevel = "GET_LED_LEVEL";
        public const string SetLEDLevel = "SET_LED_LEVEL";
        public const string GetAnalogPwr = "GET_ANALOG_PWR";
        public const string SetAnalogPwr = "SET_ANALOG_PWR";
        public const string GetDoVal = "GET_DO_VAL";
        public const string SetDoVal = "SET_DO_VAL";
        public const string GetBattV = "GET_BATT_V";
        public const string GetPwronCt = "GET_PWR_CT";
        public const string GetCumulativeTime = "GET_CUMULATIVE_ON_TIME";
        public const string GetSelftestInformation = "GET_SELFTEST_INFORMATION";
        public const string GetAccConfig = "GET_ACC_CONFIG";
        public const string SetAccConfig = "Set_ACC_CONFIG";
        public const string GetGyroConfig = "GET_GYRO_CONFIG";
        public const string SetGyroConfig = "SET_GYRO_CONFIG";
        public const string GetMagConfig = "GET_MAG_CONFIG";
        public const string SetMagConfig = "SET_MAG_CONFIG";
        public const string GetOrientationConfig = "GET_ORIENTATION_CONFIG";
        public const string SetOrientationConfig = "SET_ORIENTATION_CONFIG";
    }
}
