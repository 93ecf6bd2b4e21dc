/*
 * Frequency set identifiers numbered from zero, so CUSTOM is 7 and UNKNOWN 8.
 */
namespace SolmeLix.Utils.TrignoConfiguration
{
    public enum FREQUENCY_SETS
    {
        A,
        B,
        C,
        D,
        MFG1,
        MFG2,
        MFG3,
        CUSTOM,
        UNKNOWN
    }
}
