/*
 * Marker origins: two buttons, two channels or a transform, valued 0 to 4.
 */
namespace SolmeLix.Utils
{
    public enum MarkerSource
    {
        BUTTON_1,
        BUTTON_2,
        CHANNEL_A,
        CHANNEL_B,
        TRANSFORM
    }
}
