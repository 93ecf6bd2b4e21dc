using System;
using System.Linq;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The SensorAnalogInputLegacy class constructs and loads up the Input sensor if consumer is using an AIRx in ALL ANALOG MODE.
    /// </summary>
    public class SensorAnalogInputLegacy : TrignoRFLegacy
    {
        /// <summary>
		/// Returns string name of the default sample mode for the sensor.
		/// </summary>
		/// <returns>The name of the default sample mode.</returns>
		public override string DefaultMode { get; }

        /// <summary>
		/// Constructor of the SensorAnalogInputLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		public SensorAnalogInputLegacy(Guid id, string friendlyName)
            : base(id, friendlyName, (int)TrignoRFLegacy.LegacySensorType.Input)
        {
            // The base constructor already sets Available; it is set again here so this type never
            // depends on the base order for its selection state.
            State = Utils.SelectionState.Available;
            // The first listed sample mode becomes the default, so the configuration must hold at
            // least one mode or First throws.
            DefaultMode = this.Configuration.SampleModes.First();
            this.SelectSampleMode(DefaultMode);
        }
    }
}
