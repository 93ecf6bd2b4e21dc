using SolmeLix.Components;
using SolmeLix.Configurations.Component;

namespace SolmeLix.Contracts
{
    //always make the interface our first part
    //well interface and dto set
    //then we can implement later
    //then we can unit test too since this is just to provide a skeleton to match to the real deal
    internal interface ITrignoSimulatedComponent
    {
        /// <summary>
        /// Configuration and properties held by a simulated component.
        /// </summary>
        SimCompConfig Configuration { get; set; }
        SimulatedProperties Properties { get; set; }
    }
}
