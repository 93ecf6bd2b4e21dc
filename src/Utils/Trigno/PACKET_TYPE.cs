namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// One-byte message codes. Most requests use an even code and their acknowledgement the next
    /// odd code, e.g. PING 0x64 and PING_ACK 0x65. Unsolicited messages such as DROPPED_FRAME,
    /// BATTERY or TRIGGER_DATA have no ACK partner, and that even/odd pattern breaks in places, so
    /// look up pairs by name, not arithmetic.
    /// </summary>
    public enum PACKET_TYPE
    {
        /// <summary>
        /// Zero is the default of an unset field, so it marks a packet whose type was never
        /// assigned.
        /// </summary>
        NOT_INITIALIZED_OR_UNDEFINED = 0,
        WIRELESS_SENSOR_DATA = 0x01,
        DROPPED_FRAME = 0x02,
        RF_DIAGNOSTIC_INFO = 0x03,
        BATTERY = 0x04,
        START_TRIGGER_INFO = 0x05,
        STOP_TRIGGER_INFO = 0x06,
        DSP_BUFFER_FAILURE = 0x07,
        USB_CONTROLLER_FAILURE = 0x08,
        SENSOR_INFORMATION = 0x09,
        PAIR_SENSOR = 0x0A,
        /// <summary>
        /// 0x0B pairs with 0x0A; the abort pair follows at 0x0C/0x0D.
        /// </summary>
        PAIR_SENSOR_ACK = 0x0B,

        PAIR_SENSOR_ABORT = 0x0C,
        PAIR_SENSOR_ABORT_ACK = 0x0D,

        SENSOR_PAIRED_RESPONSE = 0x0E,
        /// <summary>
        /// Assignments are split across four 8-sensor groups, covering sensor numbers 0 to 31.
        /// </summary>
        SET_SENSOR_NUMBER_ASSIGNMENTS_0_7 = 0x0F,
        SET_SENSOR_NUMBER_ASSIGNMENTS_0_7_ACK = 0x10,
        SET_SENSOR_NUMBER_ASSIGNMENTS_8_15 = 0x11,
        SET_SENSOR_NUMBER_ASSIGNMENTS_8_15_ACK = 0x12,
        SET_SENSOR_NUMBER_ASSIGNMENTS_16_23 = 0x13,
        SET_SENSOR_NUMBER_ASSIGNMENTS_16_23_ACK = 0x14,
        SET_SENSOR_NUMBER_ASSIGNMENTS_24_31 = 0x15,
        SET_SENSOR_NUMBER_ASSIGNMENTS_24_31_ACK = 0x16,

        GET_SENSOR_NUMBER_ASSIGNMENTS_0_7 = 0x17,
        GET_SENSOR_NUMBER_ASSIGNMENTS_0_7_ACK = 0x18,
        GET_SENSOR_NUMBER_ASSIGNMENTS_8_15 = 0x19,
        GET_SENSOR_NUMBER_ASSIGNMENTS_8_15_ACK = 0x1A,
        GET_SENSOR_NUMBER_ASSIGNMENTS_16_23 = 0x1B,
        GET_SENSOR_NUMBER_ASSIGNMENTS_16_23_ACK = 0x1C,
        GET_SENSOR_NUMBER_ASSIGNMENTS_24_31 = 0x1D,
        GET_SENSOR_NUMBER_ASSIGNMENTS_24_31_ACK = 0x1E,

        /// <summary>
        /// Single-message forms of the grouped set/get commands above.
        /// </summary>
        SET_SENSOR_NUMBER_ASSIGNMENTS = 0x1F,
        SET_SENSOR_NUMBER_ASSIGNMENTS_ACK = 0x20,

        GET_SENSOR_NUMBER_ASSIGNMENTS = 0x21,
        /// <summary>
        /// The spelling differs from the SET member; code referring to this name must match it
        /// exactly.
        /// </summary>
        GET_SENSOR_NUMNER_ASSIGNMENTS_ACK = 0x22,

        READ_DATA_FROM_FLASH = 0x23,
        READ_DATA_FROM_FLASH_ACK = 0x24,
        WRITE_DATA_TO_FLASH = 0x25,
        WRITE_DATA_TO_FLASH_ACK = 0x26,

        ERASE_FLASH = 0x27,
        ERASE_FLASH_ACK = 0x28,

        /// <summary>
        /// Sent on its own with no request partner, so the even/odd pairing shifts after it.
        /// </summary>
        OPERATION_COMPLETE = 0x29,

        READ_FAULT_LOG_SIZE = 0x2A,
        READ_FAULT_LOG_SIZE_ACK = 0x2B,

        READ_FAULT_LOG_ENTRY = 0x2C,
        READ_FAULT_LOG_ENTRY_ACK = 0x2D,

        ERASE_FAULT_LOG = 0x2E,
        ERASE_FAULT_LOG_ACK = 0x2F,

        SET_DATA_GATHERING_CONFIGURATION = 0x30,
        SET_DATA_GATHERING_CONFIGURATION_ACK = 0x31,

        SET_DONGLE_CONFIGURATION = 0x32,
        SET_DONGLE_CONFIGURATION_ACK = 0x33,

        SET_GLOBAL_SENSOR_CONFIGURATION = 0x34,
        SET_GLOBAL_SENSOR_CONFIGURATION_ACK = 0x35,

        SET_UNIQUE_SERIAL_NUMBER = 0x36,
        SET_UNIQUE_SERIAL_NUMBER_ACK = 0x37,

        SET_DAC_OUTPUT_CONTROL = 0x38,
        SET_DAC_OUTPUT_CONTROL_ACK = 0x39,

        ASSIGN_FREQUENCY_SET = 0x3A,
        ASSIGN_FREQUENCY_SET_ACK = 0x3B,

        SET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP = 0x3C,
        SET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP_ACK = 0x3D,

        SET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP = 0x3E,
        SET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP_ACK = 0x3F,

        SET_INDIVIDUAL_SENSOR_CONFIGURATION = 0x40,
        SET_INDIVIDUAL_SENSOR_CONFIGURATION_ACK = 0x41,

        GET_CURRENT_MODE = 0x42,
        GET_CURRENT_MODE_ACK = 0x43,

        GET_CURRENT_FREQUENCY_SET = 0x44,
        GET_CURRENT_FREQUENCY_SET_ACK = 0x45,

        GET_FIRMWARE_VERSION = 0x46,
        GET_FIRMWARE_VERSION_ACK = 0x47,

        GET_UNIQUE_SERIAL_NUMBER = 0x48,
        GET_UNIQUE_SERIAL_NUMBER_ACK = 0x49,

        GET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP = 0x4A,
        GET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP_ACK = 0x4B,

        GET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP = 0x4C,
        GET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP_ACK = 0x4D,

        GET_INDIVIDUAL_SENSOR_CONFIGURATION = 0x4E,
        GET_INDIVIDUAL_SENSOR_CONFIGURATION_ACK = 0x4F,

        GET_DAC_OUTPUT_CONTROL_SETTING = 0x50,
        GET_DAC_OUTPUT_CONTROL_SETTING_ACK = 0x51,

        GET_DATA_GATHERING_CONFIGURATION = 0x52,
        GET_DATA_GATHERING_CONFIGURATION_ACK = 0x53,

        /// <summary>
        /// Spelled as declared; callers must use this exact name.
        /// </summary>
        GET_DONGLE_CONFIGUARION = 0x54,
        GET_DONGLE_CONFIGUARION_ACK = 0x55,

        GET_GLOBAL_SENSOR_CONFIGURATION = 0x56,
        GET_GLOBAL_SENSOR_CONFIGURATION_ACK = 0x57,

        READ_NORDIC_ADDRESS = 0x58,
        READ_NORDIC_ADDRESS_ACK = 0x59,

        START_SENDING_SENSOR_ASSIGNMENTS = 0x5A,
        START_SENDING_SENSOR_ASSIGNMENTS_ACK = 0x5B,

        RESET_ALL = 0x5C,
        RESET_ALL_ACK = 0x5D,

        STOP_GATHERING_DATA = 0x5E,
        STOP_GATHERING_DATA_ACK = 0x5F,

        TURN_OFF_ALL_SENSORS = 0x60,
        TURN_OFF_ALL_SENSORS_ACK = 0x61,

        SOFT_RESET = 0x62,
        SOFT_RESET_ACK = 0x63,

        PING = 0x64,
        PING_ACK = 0x65,

        ENABLE_START_INPUT_TRIGGER = 0x66,
        ENABLE_START_INPUT_TRIGGER_ACK = 0x67,

        ENABLE_STOP_INPUT_TRIGGER = 0x68,
        ENABLE_STOP_INPUT_TRIGGER_ACK = 0x69,

        ENABLE_OUTPUT_TRIGGERS = 0x6A,
        ENABLE_OUTPUT_TRIGGERS_ACK = 0x6B,

        ENABLE_ALL_TRIGGERS = 0x6C,
        ENABLE_ALL_TRIGGERS_ACK = 0x6D,

        DISABLE_ALL_TRIGGERS = 0x6E,
        DISABLE_ALL_TRIGGERS_ACK = 0x6F,

        START_GATHERING_DATA = 0x70,
        START_GATHERING_DATA_ACK = 0x71,

        ENABLE_BLE_MODE = 0x72,
        ENABLE_BLE_MODE_ACK = 0x73,

        ENABLE_CUSTOM_RF_MODE = 0x74,
        ENABLE_CUSTOM_RF_MODE_ACK = 0x75,

        ENTER_DFU_MODE = 0x76,
        ENTER_DFU_MODE_ACK = 0x77,

        /// <summary>
        /// Four DAC control groups A-D, each with a matching get command at 0x82-0x89.
        /// </summary>
        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A = 0x78,
        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A_ACK = 0x79,

        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B = 0x7A,
        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B_ACK = 0x7B,

        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C = 0x7C,
        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C_ACK = 0x7D,

        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D = 0x7E,
        SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D_ACK = 0x7F,

        SET_VIDEO_SYNC_OUTPUT = 0x80,
        SET_VIDEO_SYNC_OUTPUT_ACK = 0x81,

        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A = 0x82,
        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A_ACK = 0x83,

        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B = 0x84,
        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B_ACK = 0x85,

        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C = 0x86,
        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C_ACK = 0x87,

        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D = 0x88,
        GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D_ACK = 0x89,

        GET_VIDEO_SYNC_OUTPUT = 0x8A,
        GET_VIDEO_SYNC_OUTPUT_ACK = 0x8B,

        /// <summary>
        /// Streamed data messages without acknowledgements; the pairing resumes at 0x8E.
        /// </summary>
        ANT_SENSOR_DATA = 0x8C,
        BLE_SENSOR_DATA = 0x8D,

        CONFIGURE_AVANTI_BOARD = 0x8E,
        CONFIGURE_AVANTI_BOARD_ACK = 0x8F,

        GET_AVANTI_BOARD_CONFIGURATION = 0x90,
        GET_AVANTI_BOARD_CONFIGURATION_ACK = 0x91,

        READ_AVANTI_BOARD_ID = 0x92,
        READ_AVANTI_BOARD_ID_ACK = 0x93,

        ACTIVATE_AVANTI_BOOTLOADER = 0x94,
        ACTIVATE_AVANTI_BOOTLOADER_ACK = 0x95,

        ACTIVATE_AVANTI_BLE = 0x96,
        ACTIVATE_AVANTI_BLE_ACK = 0x97,

        SET_BLE_CHANNEL_MAP = 0x98,
        SET_BLE_CHANNEL_MAP_ACK = 0x99,

        SET_LINK_CONFIGURATION = 0x9A,
        SET_LINK_CONFIGURATION_ACK = 0x9B,

        SEARCH_FOR_ANT_SENSORS = 0x9C,
        SEARCH_FOR_ANT_SENSORS_ACK = 0x9D,

        STOP_SEARCH_FOR_ANT_SENSORS = 0x9E,
        STOP_SEARCH_FOR_ANT_SENSORS_ACK = 0x9F,

        /// <summary>
        /// Unsolicited scan result; the pairing offset shifts again after it.
        /// </summary>
        FOUND_ANT_SENSOR_RESPONSE = 0xA0,

        CONFIGURE_ANT = 0xA1,
        CONFIGURE_ANT_ACK = 0xA2,

        REMOVE_ANT_SENSOR = 0xA3,
        REMOVE_ANT_SENSOR_ACK = 0xA4,

        SEARCH_FOR_BLE_SENSORS = 0xA5,
        SEARCH_FOR_BLE_SENSORS_ACK = 0xA6,

        STOP_SEARCH_FOR_BLE_SENSORS = 0xA7,
        STOP_SEARCH_FOR_BLE_SENSORS_ACK = 0xA8,

        /// <summary>
        /// Unsolicited result reported during a BLE search.
        /// </summary>
        FOUND_BLE_SENSOR_RESPONSE = 0xA9,

        CONNECT_TO_BLE_SENSOR = 0xAA,
        CONNECT_TO_BLE_SENSOR_ACK = 0xAB,

        DISCONNECT_FROM_BLE_SENSOR = 0xAC,
        DISCONNECT_FROM_BLE_SENSOR_ACK = 0xAD,

        /// <summary>
        /// Unsolicited, and BLE_CONNECTION_RESULT follows with no ACK either.
        /// </summary>
        UNEXPECTED_BLE_SENSOR_DISCONNECT = 0xAE,

        BLE_CONNECTION_RESULT = 0xAF,

        SEND_COMMAND_TO_BLE_SENSOR = 0xB0,
        SEND_COMMAND_TO_BLE_SENSOR_ACK = 0xB1,

        BLE_COMMAND_RESULT = 0xB2,

        GET_LINK_CONFIGURATION = 0xB3,
        GET_LINK_CONFIGURATION_ACK = 0xB4,

        GET_ANT_CONFIGURATION = 0xB5,
        GET_ANT_CONFIGURATION_ACK = 0xB6,

        GET_BLE_CONFIGURATION = 0xB7,
        GET_BLE_CONFIGURATION_ACK = 0xB8,

        REQUEST_BLE_CONNECTION_INTERVAL = 0xB9,
        REQUEST_BLE_CONNECTION_INTERVAL_ACK = 0xBA,

        GET_BLE_CHANNEL_MAP = 0xBB,
        GET_BLE_CHANNEL_MAP_ACK = 0xBC,

        GET_CONNECTED_DEVICE_LIST = 0xBD,
        GET_CONNECTED_DEVICE_LIST_ACK = 0xBE,

        GET_CONNECTED_DEVICE_ATTRIBUTES = 0xBF,
        GET_CONNECTED_DEVICE_ATTRIBUTES_ACK = 0xC0,

        GET_GADGET_CONFIGURATION = 0xC1,
        GET_GADGET_CONFIGURATION_ACK = 0xC2,

        SET_GADGET_CONFIGURATION = 0xC3,
        SET_GADGET_CONFIGURATION_ACK = 0xC4,

        GET_WIRED_ANALOG_CHANNEL_CONFIGURATION = 0xC5,
        GET_WIRED_ANALOG_CHANNEL_CONFIGURATION_ACK = 0xC6,

        SET_WIRED_ANALOG_CHANNEL_CONFIGURATION = 0xC7,
        SET_WIRED_ANALOG_CHANNEL_CONFIGURATION_ACK = 0xC8,

        GET_TRIGGER_CONFIGURATION = 0xC9,
        GET_TRIGGER_CONFIGURATION_ACK = 0xCA,

        SET_TRIGGER_CONFIGURATION = 0xCB,
        SET_TRIGGER_CONFIGURATION_ACK = 0xCC,

        START_WIRELESS_BEACONS = 0xCD,
        START_WIRELESS_BEACONS_ACK = 0xCE,

        STOP_WIRELESS_BEACONS = 0xCF,
        STOP_WIRELESS_BEACONS_ACK = 0xD0,

        ENTER_TEST_MODE = 0xD1,
        ENTER_TEST_MODE_ACK = 0xD2,

        /// <summary>
        /// Data and queue status messages between 0xD3 and 0xD5 have no ACK partner.
        /// </summary>
        WIRED_ANALOG_DATA = 0xD3,

        TRIGGER_DATA = 0xD4,

        OUTSTANDING_QUEUE_PACKETS = 0xD5,

        GET_FILE_COUNT = 0xD6,
        GET_FILE_COUNT_ACK = 0xD7,

        GET_FILE_ATTRIBUTES = 0xD8,
        GET_FILE_ATTRIBUTES_ACK = 0xD9,

        /// <summary>
        /// File transfer runs initialize, blocks, then finalize or abort; failures map to
        /// ACKNOWLEDGMENT_CODE 10-15.
        /// </summary>
        INITIALIZE_SEND_FILE = 0xDA,
        INITIALIZE_SEND_FILE_ACK = 0xDB,

        SEND_FILE_BLOCK = 0xDC,
        SEND_FILE_BLOCK_ACK = 0xDD,

        ABORT_SEND_FILE = 0xDE,
        ABORT_SEND_FILE_ACK = 0xDF,

        FINALIZE_SEND_FILE = 0xE0,
        FINALIZE_SEND_FILE_ACK = 0xE1,

        INITIALIZE_GET_FILE = 0xE2,
        INITIALIZE_GET_FILE_ACK = 0xE3,

        GET_FILE_BLOCK = 0xE4,
        GET_FILE_BLOCK_ACK = 0xE5,

        ABORT_GET_FILE = 0xE6,
        ABORT_GET_FILE_ACK = 0xE7,

        FINALIZE_GET_FILE = 0xE8,
        FINALIZE_GET_FILE_ACK = 0xE9,

        DELETE_FILE = 0xEA,
        DELETE_FILE_ACK = 0xEB,

        READ_MICRO_FAULT_LOG = 0xEC,
        READ_MICRO_FAULT_LOG_ACK = 0xED,

        ERASE_MICRO_FAULT_LOG = 0xEE,
        ERASE_MICRO_FAULT_LOG_ACK = 0xEF,

        START_FIRMWARE_UPDATE = 0xF0,
        START_FIRMWARE_UPDATE_ACK = 0xF1,

        /// <summary>
        /// Unsolicited progress report during a firmware update.
        /// </summary>
        ASYNC_FW_UPDATE_STATUS = 0xF2,

        BLE_SCAN_FOR_AVANTI_DEVICES = 0xF3,
        BLE_SCAN_FOR_AVANTI_DEVICES_ACK = 0xF4,

        BLE_CONNECT = 0xF5,
        BLE_CONNECT_ACK = 0xF6,

        BLE_REGISTER_NOTIFICATIONS = 0xF7,
        BLE_REGISTER_NOTIFICATIONS_ACK = 0xF8,

        BLE_WRITE_CHARACTERISTIC = 0xF9,
        BLE_WRITE_CHARACTERISTIC_ACK = 0xFA,

        BLE_READ_CHARACTERISTIC = 0xFB,
        BLE_READ_CHARACTERISTIC_ACK = 0xFC,

        BLE_NOTIFY_CHARACTERISTIC_CHANGE = 0xFD,

        /// <summary>
        /// Highest code used; 0xFF is left unassigned.
        /// </summary>
        ERROR = 0xFE
    };
}
