/*
 * Only EMG carries a non-zero offset; the other nine members all equal zero and are aliases.
 */
namespace SolmeLix.Components
{
    internal enum NativeOffset
    {
        EMG = 0x8000,
        ArithmeticMean = 0x00,
        QuadraticMean = 0x00,
        MedianFrequency = 0x00,
        RMS = 0x00,
        ACC = 0x00,
        GYRO = 0x00,
        MAG = 0x00,
        Orientation = 0x00,
        Accuracy = 0x00,
    }
}
