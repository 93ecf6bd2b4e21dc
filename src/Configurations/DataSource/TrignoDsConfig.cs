/*
 * Configures a TrignoRf-type data source with a trigger object created in the constructor, plus
 * internal DAQ, LED brightness and transmit-power fields. SetLegacyTrigger chooses only the start
 * and stop flags and resets every other trigger section to fresh defaults. SetCentroTrigger calls
 * it first and then overwrites those sections with the caller's values. The obsolete ArmTrigger
 * forwards to SetLegacyTrigger.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    public class TrignoDsConfig : DataSourceConfig
    {
        public TrignoTrigger Trigger { get; }

        internal bool DaqSet = false;
        internal float LEDBrightness = 1.0f;
        internal bool ReducedBaseTransmitPower = false;
        internal bool ReducedSensorTransmitPower = false;

        public TrignoDsConfig() : base(ConfigType.TrignoRf)
        {
            Trigger = new TrignoTrigger();
        }

        [Obsolete("This method is deprecated, utilize SetLegacyTrigger(bool start, bool stop) for legacy start/stop trigger set up.")]
        public void ArmTrigger(bool start, bool stop)
        {
            SetLegacyTrigger(start, stop);
        }

        [Obsolete("This method is deprecated, utilize SetLegacyTrigger(bool start, bool stop) for legacy start/stop trigger set up.")]
        public void DisarmTrigger()
        {
            Trigger.Disarm();
        }

        public void SetLegacyTrigger(bool start, bool stop)
        {
            Trigger.SetStart(start);
            Trigger.SetStop(stop);
            Trigger.SetInputTrigger(new InputTrigger());
            Trigger.SetOutputTrigger(new OutputTrigger(), new OutputTrigger());
            Trigger.SetEventMarkers(false, false);
            Trigger.SetBeacons(new BeaconSync());
        }

        public void SetCentroTrigger(InputTrigger inputTrigger, OutputTrigger startOutputTrigger, OutputTrigger stopOutputTrigger, bool marker1, bool marker2, BeaconSync beacons)
        {
            // A non-default input trigger type turns the start and stop flags on. The legacy reset
            // also clears the other sections before they are replaced below.
            if (inputTrigger.Type != default(InputTrigger.InputTriggerType))
            {
                SetLegacyTrigger(true, true);
            }
            else
            {
                SetLegacyTrigger(false, false);
            }

            Trigger.SetInputTrigger(inputTrigger);
            // Output triggers are applied only when neither push button is used. Otherwise the
            // fresh OutputTrigger instances from the legacy reset stay in place.
            if (!inputTrigger.PushButton1Start && !inputTrigger.PushButton2Stop)
            {
                Trigger.SetOutputTrigger(startOutputTrigger, stopOutputTrigger);
            }
            Trigger.SetEventMarkers(marker1, marker2);
            Trigger.SetBeacons(beacons);
        }

        /// <summary>
        /// Clamps to the 0..1 range, so 1.5 becomes 1.0 and -0.2 becomes 0.0.
        /// </summary>
        public void SetLEDBrightness(float percent)
        {
            if (percent > 1.0f)
            {
                percent = 1.0f;
            }
            else if (percent < 0.0f)
            {
                percent = 0.0f;
            }
            LEDBrightness = percent;
        }

        public void SetTransmitControl(bool reducedBaseTransmitPower, bool reducedSensorTransmitPower)
        {
            ReducedBaseTransmitPower = reducedBaseTransmitPower;
            ReducedSensorTransmitPower = reducedSensorTransmitPower;
        }
    }
}
