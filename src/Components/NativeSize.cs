/*
 * QuadraticMean, RMS and Orientation are 32; the other seven members are 16.
 */
namespace SolmeLix.Components
{
    internal enum NativeSize
    {
        EMG = 16,
        ArithmeticMean = 16,
        QuadraticMean = 32,
        MedianFrequency = 16,
        RMS = 32,
        ACC = 16,
        GYRO = 16,
        MAG = 16,
        Orientation = 32,
        Accuracy = 16,
    }
}
