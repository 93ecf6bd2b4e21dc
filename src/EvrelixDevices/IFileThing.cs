namespace SolmeLix.EvrelixDevices
{
    public interface IFileThing
    {
        void SaveFile(string path); //arbitrary
        /// <summary>
        /// Two-dimensional array laid out as channels by frames.
        /// </summary>
        void SaveBytes(byte[,] data); // for Simulated Raw Data [Channels x Frames]
        void SaveBytes(byte[] data, string checksum);
    }
}
