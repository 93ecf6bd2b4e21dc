using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Configurations;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;

namespace SolmeLix.Tests
{
    /// <summary>
    /// The output side of a test pipeline: one raw-data transform over the sensors' channels, each mapped to its
    /// sensor, and the samples each channel delivers through CollectionDataReady.
    /// </summary>
    internal sealed class RawOutput
    {
        private readonly Dictionary<Guid, List<double>> mReceived;

        public RawOutput(Pipeline pipeline, params Component[] sensors)
        {
            var raw = new TransformRawData();
            raw.ConfigureTransform(sensors.SelectMany(s => s.Chans).ToList());
            pipeline.TransformManager.AddTransform(raw);
            var output = new OutputConfig();
            foreach (var sensor in sensors)
            {
                sensor.Chans.ForEach(c => output.MapGuid(c.Id, sensor.Id));
            }
            mReceived = sensors.SelectMany(s => s.Chans).ToDictionary(c => c.Id, c => new List<double>());
            pipeline.CollectionDataReady += (s, e) =>
            {
                lock (mReceived)
                {
                    foreach (var channel in e.Data.SelectMany(f => f.SensorData).SelectMany(d => d.ChannelData).Where(c => mReceived.ContainsKey(c.Id)))
                    {
                        mReceived[channel.Id].AddRange(channel.Data);
                    }
                }
            };
            Applied = pipeline.ApplyOutputConfigurations(output);
        }

        public bool Applied { get; }

        public List<double> Samples(Channel channel)
        {
            lock (mReceived)
            {
                return mReceived[channel.Id].ToList();
            }
        }
    }
}
