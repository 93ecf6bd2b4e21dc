using SolmeLix.Utils;

namespace SolmeLix.Configurations.Component
{
    /// <summary>
    /// Configuration of a simulated sensor.
    /// </summary>
    public class SimCompConfig : ComponentConfig
    {
        public SimCompConfig() : base(ConfigType.Simulated)
        {
        }
    }
}
