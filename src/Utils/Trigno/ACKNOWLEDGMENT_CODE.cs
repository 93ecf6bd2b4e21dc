/*
 * Int-backed result codes in numbered groups starting at 0, 10, 20 and 30, where SUCCESS is 0.
 */
namespace SolmeLix.Utils.Trigno
{
    public enum ACKNOWLEDGMENT_CODE : int
    {
        SUCCESS,
        GENERIC_FAILUE,
        INVALID_PARAMETER,
        INVALID_STATE,
        INVALID_SENSOR_CONFIGURATION,
        INVALID_FREQUENCY_CONFIGURATION,


        /// <summary>
        /// Members after an explicit value count upward from it, so MD5SUM_MISMATCH is 12 and
        /// EMPTY_FAULT_LOG is 15.
        /// </summary>
        PATH_DOES_NOT_EXIST = 10,
        FILE_LENGTH_MISMATCH_POST_TRANSFER,
        MD5SUM_MISMATCH,
        FILE_LENGTH_MISMATCH_PRE_TRANSFER,
        BLOCK_ID_MISMATCH,
        EMPTY_FAULT_LOG,

        DFU_INVALID_DEVICE_ID = 20,
        DFU_INVALID_DEVICE_TYPE,
        DFU_INVALID_FILE_NAME,
        DFU_INVALID_FILE_TYPE,
        DFU_DECRYPTION_FAILURE,

        BLE_NOT_CONNECTED = 30
    };
}
