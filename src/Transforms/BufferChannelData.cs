/*
 * Plain data holder that pairs a channel's name and id with a sample array and two integer
 * counters; it has no behaviour of its own.
 */
namespace SolmeLix.Transforms
{
    public class BufferChannelData
    {
        public string ChannelName { get; set; }
        public int ChannelId { get; set; }
        public double[] Data { get; set; }
        public int LeftoverDataId { get; set; }
        public int PastNumberOfPasses { get; set; }
    }
}
