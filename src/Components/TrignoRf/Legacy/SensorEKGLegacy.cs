using System;
using System.Linq;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The SensorEKGLegacy class constructs and loads up the Sensor EKG if consumer is using an EKGRx.
    /// </summary>
    public class SensorEKGLegacy : TrignoRFLegacy
    {
        /// <summary>
		/// Returns string name of the default sample mode for the sensor.
		/// </summary>
		/// <returns>The name of the default sample mode.</returns>
		public override string DefaultMode { get; }

        /// <summary>
		/// Constructor of the SensorEKGLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		public SensorEKGLegacy(Guid id, string friendlyName)
            : base(id, friendlyName, (int)TrignoRFLegacy.LegacySensorType.EKG)
        {
            // Kept as Available so the sensor can be picked as soon as it is built.
            State = Utils.SelectionState.Available;
            // The first listed sample mode is the default; an empty mode list makes First throw.
            DefaultMode = this.Configuration.SampleModes.First();
            // Selecting the default in the constructor leaves the sensor in a usable mode at once.
            this.SelectSampleMode(DefaultMode);
        }
    }
}
