/*
 * Device source kinds; SIMULATED is 0 and UNDEFINED, last, is 4.
 */
namespace SolmeLix.EvrelixDevices
{
    public enum SourceType
    {
        SIMULATED,
        TRIGNO_BT,
        TRIGNO_RF,
        TRIGNO_LINK,
        UNDEFINED
    }
}
