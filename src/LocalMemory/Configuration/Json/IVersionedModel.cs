using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Json
{
    /// <summary>
    /// All our json models have a version
    /// This way when we add new fields to the configuration, we can update the version automatically
    /// and ignore reading from the files
    /// Then we can move the old configuration to a backup file
    /// it also keeps a "user" version as well.
    /// "-1" means that the version will be first in the json file and will be easy to see in the file.
    /// </summary>
    internal interface IVersionedModel
    {
        /// <summary>
        /// Order -1 writes Version before the other fields in the JSON.
        /// </summary>
        [JsonProperty(Order = -1)]
        int Version { get; }
    }
}
