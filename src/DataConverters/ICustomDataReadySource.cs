using System;
using SolmeLix.Events;

namespace SolmeLix.DataConverters
{
    /// <summary>
    /// Lets a source push whole frames out of the pipeline.
    /// </summary>
    public interface ICustomDataReadySource
    {
        /// <summary>
        /// When a full frame is ready, this event will be triggered to send that frame out of the pipeline
        /// </summary>
        event EventHandler<ComponentDataReadyEventArgs> CollectionDataReady;
    }
}
