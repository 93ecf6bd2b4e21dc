using System;
using System.Linq;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    /// <summary>
    /// The SensorIMLegacy class constructs and loads up the IM sensor if consumer is using an IM Rx.
    /// </summary>
    public class SensorImLegacy : SensorTrignoRf
    {
        /// <summary>
		/// Returns string name of the default sample mode for the sensor.
		/// </summary>
		/// <returns>The name of the default sample mode.</returns>
		public override string DefaultMode { get; }
        /// <summary>
		/// Constructor of the SensorImLegacy class.
		/// </summary>
		/// <param name="id">Unique identifier for this sensor.</param>
		/// <param name="friendlyName">End-user-friendly, configurable name for this sensor.</param>
		internal SensorImLegacy(Guid id, string friendlyName)
            : base(id, friendlyName, (int)TrignoRFLegacy.LegacySensorType.IMU)
        {
            // This type derives from SensorTrignoRf rather than TrignoRFLegacy, so it does not get
            // the legacy frame parsing; it is still made Available on construction.
            State = Utils.SelectionState.Available;
            // The first listed sample mode is the default; an empty mode list makes First throw.
            DefaultMode = this.Configuration.SampleModes.First();
            // Selecting the default in the constructor leaves the sensor in a usable mode at once.
            this.SelectSampleMode(DefaultMode);
        }
    }
}
