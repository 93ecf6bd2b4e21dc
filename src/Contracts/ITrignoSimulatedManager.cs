using System.Collections.Generic;
using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations.Component;
using SolmeLix.Transforms;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Manager for simulated sensors, static events and frame concatenation.
    /// </summary>
    public interface ITrignoSimulatedManager : IManager
    {
        List<SensorSim> Components { get; }
        void AddComponent(SensorSim sensor);
        void AddComponent(Component sensor);
        void RemoveComponent(SensorSim sensor);
        /// <summary>
        /// Static events are keyed by frame number.
        /// </summary>
        void AddStaticEvent(uint frameNumber, EventData eventData);
        void RemoveStaticEvent(uint frameNumber, EventData eventData);

        //this is a temporary thing, in the future we will move to a Set(x) pattern.
        bool AddSimulatedChannel(SimChanConfig config, SensorSim comp = null);
        void SetFrameConcatenation(int frames);
    }
}
