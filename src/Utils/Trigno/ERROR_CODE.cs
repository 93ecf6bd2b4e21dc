namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Result of a BaseComms command or read; 0 is success under both names.
    /// </summary>
    public enum ERROR_CODE
    {
        SUCCESS = 0,
        NO_ERROR = 0,
        NOT_OPEN,
        WRITE_FAILED,
        READ_FAILED,
        TIMEOUT,
        BAD_PACKET,
        NACK
    }
}
