/*
 * Pairs a TrignoRf component's configuration with its properties, both settable.
 */
using SolmeLix.Components;
using SolmeLix.Configurations.Component;

namespace SolmeLix.Contracts
{
    public interface ITrignoRfComponent
    {
        TrignoRfCompConfig Configuration { get; set; }
        TrignoProperties Properties { get; set; }
    }
}
