/*
 * Each named frequency's numeric value equals that number, except DISABLED, which is 0, and ERROR,
 * which is 19.
 */
namespace SolmeLix.Utils.TrignoConfiguration
{
    public enum VIDEO_SYNC_FREQUENCY
    {
        DISABLED = 0,
        SEVENTY_FOUR = 74,
        THIRTY_SEVEN = 37,
        TWENTY_FOUR = 24,
        EIGHTTEEN = 18,
        ERROR = 19
    };

}
