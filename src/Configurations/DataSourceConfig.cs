using SolmeLix.Utils;

namespace SolmeLix.Configurations
{
    /// <summary>
    /// Abstract class of all <see cref="Pipeline"/> configurations to derive from
    /// </summary>
    public abstract class DataSourceConfig
    {
        /// <summary>
        /// The type of configuration - to be validated when being deserialized by sub-types
        /// </summary>
        public ConfigType Type;

        //Defaulted to a type to allow constructor to exist in all sub-types
        protected DataSourceConfig(ConfigType t)
        {
            // Stores the type that subclasses check during deserialization.
            Type = t;
        }
    }

}
