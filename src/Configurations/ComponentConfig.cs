using SolmeLix.Utils;

namespace SolmeLix.Configurations
{
    /// <summary>
    /// Abstract class used by all configurations to be deserialized - used to allow for multiple component types to be included in a collection together
    /// </summary>
    public abstract class ComponentConfig
    {
        /// <summary>
        /// The type of configuration - to be validated when being deserialized by sub-types
        /// </summary>
        public ConfigType Type;

        //Defaulted to a type to allow constructor to exist in all sub-types
        protected ComponentConfig(ConfigType t)
        {
            // Stores the type so that different component configs can share one collection and be
            // told apart.
            Type = t;
        }
    }
}
