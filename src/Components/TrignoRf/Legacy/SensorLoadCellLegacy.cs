using System;
using System.Linq;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The SensorLoadCellLegacy class constructs and loads up the Sensor Load Cell if consumer is using an LCRx.
    /// </summary>
    public class SensorLoadCellLegacy : TrignoRFLegacy
    {
        /// <summary>
		/// Returns string name of the default sample mode for the sensor.
		/// </summary>
		/// <returns>The name of the default sample mode.</returns>
		public override string DefaultMode { get; }

        /// <summary>
		/// Constructor of the SensorLoadCellLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		public SensorLoadCellLegacy(Guid id, string friendlyName)
            : base(id, friendlyName, (int)TrignoRFLegacy.LegacySensorType.LoadCell)
        {
            // Kept as Available so the sensor can be picked as soon as it is built.
            State = Utils.SelectionState.Available;
            // The first listed sample mode becomes the default, so the configuration must hold at
            // least one mode or First throws.
            DefaultMode = this.Configuration.SampleModes.First();
            // Selecting the default here means the sensor is usable without a separate mode
            // choice.
            this.SelectSampleMode(DefaultMode);
        }
    }
}
