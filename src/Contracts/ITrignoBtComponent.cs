/*
 * Pairs a TrignoBt component's data source configuration with its properties, both settable.
 */
using SolmeLix.Components;
using SolmeLix.Utils.TrignoBt;

namespace SolmeLix.Contracts
{
    public interface ITrignoBtComponent
    {
        TrignoBTConfig DataSourceConfiguration { get; set; }
        TrignoBtProperties Properties { get; set; }
    }
}
