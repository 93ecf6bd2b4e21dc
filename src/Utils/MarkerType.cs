/*
 * WINDOW is implicitly 0 and the rest are set from 2, so no member equals 1.
 */
namespace SolmeLix.Utils
{
    public enum MarkerType
    {
        WINDOW,
        RISING_EDGE = 2,
        FALLING_EDGE = 3,
        NONE = 4
    }
}
