/*
 * Measurement units numbered implicitly from VOLTS = 0 in declaration order. UNKNOWN is 36 and
 * Seconds is 37. Inserting a member before an existing one shifts every later value.
 */
namespace SolmeLix.Utils
{
    public enum Units
    {
        VOLTS = 0,
        MILLIVOLTS,
        G,
        MICROTESLA,
        DEG_S,
        DEGS,
        Quaternion,
        QuaternionAccuracy,
        Orientation,
        OrientationAccuracy,
        Hz,
        Percentage,
        N_4cm2,
        N,
        Revolutions,
        g_dl,
        BPM,
        METERS_SECOND,
        METERS,
        RPM,
        RADIANS_S,
        Nm,
        WATTS,
        Amplitude,
        Kilograms,
        Cycle,
        L,
        L_min,
        mL_kg_min,
        mL_min,
        BrPM,
        Celsius,
        Fahrenheit,
        Ounces,
        Milligrams,
        Milliseconds,
        UNKNOWN,
        Seconds,
    }
}
