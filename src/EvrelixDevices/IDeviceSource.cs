namespace SolmeLix.EvrelixDevices
{
    /// <summary>
    /// Returns the source for a type, tied to a unique pipeline identifier.
    /// </summary>
    public interface IDeviceSource
    {
        // the uniquePipelineIdentifier has been moved into this layer now, removing data from upper layers to reduce confusion.
        IEvrelixDevice GetDataSource(SourceType type, string uniquePipelineIdentifier);
    }
}
