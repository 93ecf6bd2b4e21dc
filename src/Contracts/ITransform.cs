/*
 * Exposes a transform's input and output channel lists as get-only properties.
 */
using System.Collections.Generic;
using SolmeLix.Channels;

namespace SolmeLix.Contracts
{
    public interface ITransform
    {
        List<Channel> InputChannels { get; }
        List<Channel> OutputChannels { get; }
    }
}
