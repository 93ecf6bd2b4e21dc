/*
 * Gathers the samples a pipeline delivers per channel. It subscribes to CollectionDataReady, skips
 * null frames and appends each channel's Data to a list keyed by channel id. It then applies a
 * raw-data output configuration and records whether that succeeded. Samples takes the same lock
 * and returns a copy, so callers can read while events keep appending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;

namespace SolmeLix.Tests
{
    /// <summary>
    /// The output side of a test pipeline: the raw-data output configuration (TransformConnector.SetUpRawData) and
    /// the samples each channel delivers through CollectionDataReady.
    /// </summary>
    internal sealed class RawOutput
    {
        private readonly Dictionary<Guid, List<double>> mReceived = new Dictionary<Guid, List<double>>();

        public RawOutput(Pipeline pipeline)
        {
            // The handler is attached before the output configuration is applied, so it is already
            // in place for any data that follows.
            pipeline.CollectionDataReady += (s, e) =>
            {
                lock (mReceived)
                {
                    foreach (var channel in e.Data.Where(f => f != null).SelectMany(f => f.SensorData).SelectMany(d => d.ChannelData))
                    {
                        if (!mReceived.ContainsKey(channel.Id))
                        {
                            mReceived[channel.Id] = new List<double>();
                        }
                        mReceived[channel.Id].AddRange(channel.Data);
                    }
                }
            };
            Applied = pipeline.ApplyOutputConfigurations(new TransformConnector(pipeline).SetUpRawData());
        }

        public bool Applied { get; }

        public List<double> Samples(Channel channel)
        {
            lock (mReceived)
            {
                // The copy keeps callers from seeing later appends; an id that never arrived gives
                // an empty list, not an exception.
                return mReceived.TryGetValue(channel.Id, out var samples) ? samples.ToList() : new List<double>();
            }
        }
    }
}
