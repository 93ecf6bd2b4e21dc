/*
 * Two-way choice where EMG is 0, the default, and Simulate is 1.
 */
namespace SolmeLix.Utils.TrignoBt
{
    public enum EmgOrSimulate
    {
        EMG,
        Simulate
    }
}
