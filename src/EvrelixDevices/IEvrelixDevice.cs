/*
 * Describes a device: pipeline identifier, template object, current source types, and settable
 * License and Key.
 */
using System.Collections.Generic; //for Lists

namespace SolmeLix.EvrelixDevices
{
    public interface IEvrelixDevice
    {
        string PipelineIdentifier { get; }
        object SourceTemplate { get; }
        List<SourceType> CurrentSourceTypes { get; }
        string License { get; set; }
        string Key { get; set; }
    }
}
