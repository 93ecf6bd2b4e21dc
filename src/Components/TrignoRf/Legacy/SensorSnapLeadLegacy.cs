using System;
using System.Linq;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The SensorSnapLeadLegacy class constructs and loads up the Lead sensor if consumer is using an EMG 2 Lead Rx.
    /// </summary>
    public class SensorSnapLeadLegacy : TrignoRFLegacy
    {
        /// <summary>
		/// Returns string name of the default sample mode for the sensor.
		/// </summary>
		/// <returns>The name of the default sample mode.</returns>
		public override string DefaultMode { get; }
        /// <summary>
		/// Constructor of the SensorSnapLeadLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		public SensorSnapLeadLegacy(Guid id, string friendlyName)
            : base(id, friendlyName, (int)TrignoRFLegacy.LegacySensorType.Lead)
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
