/*
 * Holds a settable sensor count for a data source config whose base is built with the TrignoBle
 * config type.
 */
using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    public class BTDsConfig : DataSourceConfig
    {
        private int mNumberOfSensors;
        public int NumberOfSensors
        {
            get => mNumberOfSensors;
            set => mNumberOfSensors = value;
        }

        public BTDsConfig() : base(ConfigType.TrignoBle)
        {

        }
    }
}
