/*
 * Simulated-type data source config that carries a sensor count, an interval, a simulation time
 * and a timeout flag as plain settable values.
 */
using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    public class SimDsConfig : DataSourceConfig
    {
        private int mNumberOfSensors;
        /// <summary>
        /// Interval starts at -1 until a caller sets it.
        /// </summary>
        private float mInterval = -1;

        public int NumberOfSensors
        {
            get => mNumberOfSensors;
            set => mNumberOfSensors = value;
        }

        public float Interval
        {
            get => mInterval;
            set => mInterval = value;
        }

        public double SimulationTime { get; set; }

        public bool SHPFTimeOut { get; set; }


        public SimDsConfig() : base(ConfigType.Simulated)
        {

        }
    }
}
