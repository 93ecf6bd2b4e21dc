/*
 * Configuration kinds, one per source family plus UNDEFINED, valued 0 to 4.
 */
namespace SolmeLix.Utils
{
    public enum ConfigType
    {
        Simulated,
        TrignoBle,
        TrignoRf,
        TrignoLink,
        UNDEFINED
    }
}
