/*
 * Simulated signal shapes, numbered from zero in order, so Sine is 0 and UserDefined is 10.
 */
namespace SolmeLix.Utils.Simulated
{
    public enum SignalType
    {
        Sine,
        Square,
        Triangle,
        Sawtooth,
        Pulse,
        WhiteNoise,
        GaussNoise,
        DigitalNoise,
        Constant,
        SHPF,
        UserDefined
    }
}
