using System;
using System.Linq;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The SensorDRLegacy class constructs and loads up the DR sensor.
    /// </summary>
    public class SensorDRLegacy : TrignoRFLegacy
    {
        /// <summary>
		/// Returns string name of the default sample mode for the sensor.
		/// </summary>
		/// <returns>The name of the default sample mode.</returns>
		public override string DefaultMode { get; }
        /// <summary>
		/// Constructor of the SensorDRLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		public SensorDRLegacy(Guid id, string friendlyName)
            : base(id, friendlyName, (int)TrignoRFLegacy.LegacySensorType.DirectionRelative)
        {
            // Kept as Available so the sensor can be picked as soon as it is built.
            State = Utils.SelectionState.Available;
            // First throws if the configuration lists no sample modes, so construction needs at
            // least one.
            DefaultMode = this.Configuration.SampleModes.First();
            // Selecting the default here means the sensor is usable without a separate mode
            // choice.
            this.SelectSampleMode(DefaultMode);
        }
    }
}
