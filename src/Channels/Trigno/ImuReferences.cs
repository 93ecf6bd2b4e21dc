namespace SolmeLix.Interface
{
    /// <summary>
    /// IMU range codes as TrignoRfCompConfig stores them in Range_4 (accelerometer, in g) and
    /// Range_5 (gyroscope, in degrees per second).
    /// </summary>
    internal static class ImuReferences
    {
        internal const int Imu_Range2 = 2;
        internal const int Imu_Range4 = 4;
        internal const int Imu_Range8 = 8;
        internal const int Imu_Range16 = 16;

        internal const int Imu_Range250 = 250;
        internal const int Imu_Range500 = 500;
        internal const int Imu_Range1000 = 1000;
        internal const int Imu_Range2000 = 2000;
    }
}
