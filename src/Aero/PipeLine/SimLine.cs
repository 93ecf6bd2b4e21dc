/*
 * Configures a simulated pipeline and, through an older path, builds a raw-data transform over the
 * allocated simulated sensors. ConfigurePipeline registers a one-sensor SimDsConfig in
 * PortableIoc, sets frame throughput to 1 and applies input through
 * PipelineController.Instance.PipelineIds[PipelineIdx]. It builds output from a new
 * TransformConnector on SimPipeline and applies it to that same indexed entry. It prints timings
 * to the console and then sets the run time. GenerateTransforms instead clears SimPipeline's
 * transform list, fills the injected ITransformManager, and maps each output channel to its
 * sensor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SolmeLix;
using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations;
using SolmeLix.Configurations.Component;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Contracts;
using SolmeLix.DataConverters;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;

namespace Aero.PipeLine
{
    public class SimLine
    {
        private Pipeline SimPipeline;
        private bool[] sensorFlag;
        /// <summary>
        /// Only when this is set and m_streamTime is above zero does ConfigurePipeline use
        /// m_streamTime as RunTime; otherwise it uses int.MaxValue.
        /// </summary>
        private bool m_streamTimer;
        private int m_streamTime; //number of seconds that data will stream for

        /// <summary>
        /// Filled by GenerateTransforms; ConfigurePipeline does not use it and builds a new
        /// TransformConnector on SimPipeline instead.
        /// </summary>
        private ITransformManager TransformManager;
        /// <summary>
        /// Selects the PipelineController entry that receives input, output and run time, while
        /// transforms are built against SimPipeline.
        /// </summary>
        private int PipelineIdx;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="TransformManager"></param>
        /// <param name="SimPipeline"></param>
        /// <param name="PipelineIdx">Pipeline index</param>
        public SimLine(ITransformManager TransformManager, Pipeline SimPipeline, int PipelineIdx)
        {
            this.TransformManager = TransformManager;
            this.SimPipeline = SimPipeline;
            this.PipelineIdx = PipelineIdx;
        }
        public bool ConfigurePipeline(List<TransformSet> transfroms)
        {
            // sw spans input setup and transform generation, but it stops before output is
            // applied, so that step is not timed.
            var sw = new Stopwatch();
            sw.Start();

            var inputConfiguration = new SimDsConfig
            {
                NumberOfSensors = 1
            };
            // Register the SimDsConfig that we are using
            if (PortableIoc.Instance.CanResolve<SimDsConfig>())
            {
                // Drops any earlier SimDsConfig registration before adding the factory, which
                // returns this same captured instance on each resolve.
                PortableIoc.Instance.Unregister<SimDsConfig>();
            }
            PortableIoc.Instance.Register(ioc => inputConfiguration);

            // Set the pipeline to use the correct frame throughput
            PipelineController.Instance.SetFrameThroughput(1);

            // Set the sim source rate
            try
            {
                // Any exception here, from the index or the apply call, is swallowed. The later
                // calls use the same indexer outside a try block, so a bad index still fails
                // there.
                PipelineController.Instance.PipelineIds[PipelineIdx].ApplyInputConfigurations(inputConfiguration);
            }
            catch { }

            // Set up the configuration of the transforms
            var sw2 = new Stopwatch();
            sw2.Start();
            var outputConfiguration = new TransformConnector(SimPipeline).SetupTransforms(transfroms);
            sw2.Stop();
            Console.WriteLine("generate transforms time (ms): " + sw2.ElapsedMilliseconds);
            sw.Stop();
            Console.WriteLine("Transform total time elapsed (ms): {0}", sw.ElapsedMilliseconds);

            PipelineController.Instance.PipelineIds[PipelineIdx].ApplyOutputConfigurations(outputConfiguration);
            // Example: with the timer set and m_streamTime 30, RunTime becomes 30; with
            // m_streamTime 0, it falls back to int.MaxValue.
            if (m_streamTimer && m_streamTime > 0)
            {
                PipelineController.Instance.PipelineIds[PipelineIdx].RunTime = m_streamTime;
            }
            else
            {
                PipelineController.Instance.PipelineIds[PipelineIdx].RunTime = int.MaxValue;
            }

            PipelineController.Instance.PipelineIds[PipelineIdx].TimeoutWithSHPF(0, 0);

            // Returns true whenever the method finishes without throwing.
            return true;
        }

        public bool ConfigurePipeline()
        {
            return ConfigurePipeline(new List<TransformSet>());
        }

        [Obsolete("This method is deprecated, switched to SetupTransforms via TransformConnector.")]
        public OutputConfig GenerateTransforms()
        {
            // Clear out the existing TransformManagaer
            this.SimPipeline.TransformManager.TransformList.Clear();

            // Find out how many sensors are selected, and how many channels are selected
            int selectedSensors = 0;
            int selectedChannels = 0;
            // First pass counts channels over Allocated sensors only, so the raw transform's input
            // and output counts equal the total, e.g. sensors with 3 and 2 channels give 5.
            for (int i = 0; i < this.SimPipeline.TrignoSimulatedManager.Components.Count; i++)
            {
                if (this.SimPipeline.TrignoSimulatedManager.Components[i].State == SelectionState.Allocated)
                {
                    var sensorSim = this.SimPipeline.TrignoSimulatedManager.Components[i];

                    selectedSensors++;
                    selectedChannels += sensorSim.SimChannels.Count;
                }
            }

            // If there are no transform in the manager, add it
            if (TransformManager.TransformList.Count == 0)
            {
                TransformRawData transform = new TransformRawData();
                transform.SetInputChannelCounts(selectedChannels);
                transform.SetOutputChannelCounts(selectedChannels);
                TransformManager.AddTransform(transform);
            }

            // Generate the OutputConfiguration that will come with the transform
            Transform transformToBuild = TransformManager.TransformList[0];
            OutputConfig outputConfiguration = new OutputConfig();
            outputConfiguration.NumChannels = selectedChannels;
            // Iterate through the configurations, and update the properties necessary for the transform
            int channelIndex = 0;
            foreach (var sensorSim in this.SimPipeline.TrignoSimulatedManager.Components)
            {
                if (sensorSim.State == SelectionState.Allocated)
                {
                    for (int j = 0; j < sensorSim.SimChannels.Count; j++)
                    {
                        var sim = sensorSim.SimChannels[j];

                        // Each output channel keeps its source channel's frame interval and
                        // samples per frame, with volts and fixed timing.
                        var channelTransform = new SolmeLix.Channels.Transform.ChannelTransform(sim.FrameInterval, sim.SamplesPerFrame,
                            Units.VOLTS, ChannelTiming.Fixed);

                        TransformManager.AddInputChannel(transformToBuild, sim);
                        TransformManager.AddOutputChannel(transformToBuild, channelTransform);

                        // channelIndex runs across all allocated sensors, so with 3 and 2
                        // channels, outputs 0 to 2 map to the first sensor's Id and 3 to 4 to the
                        // second's.
                        outputConfiguration.MapGuid(transformToBuild.OutputChannels[channelIndex].Id, sensorSim.Id);
                        channelIndex++;
                    }
                }
            }

            return outputConfiguration;
        }
    }
}
