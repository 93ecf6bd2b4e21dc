using System;
using System.Linq;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoRf
{
    /// <summary>
    /// An RF sensor of a current (non-legacy) type: its channels follow the attributes of its
    /// sample mode, and it starts in the first mode of its type.
    /// </summary>
    public class SensorTrignoRfGen2 : SensorTrignoRf
    {
        public override string DefaultMode => Configuration.SampleModes.First();

        internal SensorTrignoRfGen2(Guid id, string friendlyName, int type) : base(id, friendlyName, type)
        {
            State = SelectionState.Available;
            SelectSampleMode(DefaultMode);
        }
    }
}
