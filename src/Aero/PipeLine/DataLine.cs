/*
 * Configures a live Trigno pipeline for streaming and returns the output configuration that was
 * applied. Each ConfigurePipeline call builds a fresh TrignoDsConfig, arms its start and stop
 * triggers, and sets the frame throughput on the shared PipelineController.Instance rather than on
 * the held pipeline. It then applies the input side, has the one TransformConnector made in the
 * constructor turn the transform sets into an output configuration, applies that, and sets RunTime
 * to double.MaxValue. Input is always applied before the transforms are set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix;
using SolmeLix.Channels;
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
    public class DataLine
    {
        Pipeline RFPipeline;
        TransformConnector transformManager;

        public DataLine(Pipeline RFPipeline)
        {
            this.RFPipeline = RFPipeline;

            transformManager = new TransformConnector(RFPipeline);
        }

        /// <summary>
        /// Both defaults are false, so no trigger is armed unless asked, and throughput defaults to
        /// 2; the same OutputConfig that was applied is returned to the caller.
        /// </summary>
        public OutputConfig ConfigurePipeline(List<TransformSet> selectedTransforms, bool startTrigger = false, bool stopTrigger = false, int frameThroughput = 2)
        {
            var input_conf = new TrignoDsConfig();

            input_conf.ArmTrigger(startTrigger, stopTrigger);

            PipelineController.Instance.SetFrameThroughput(frameThroughput);

            RFPipeline.ApplyInputConfigurations(input_conf);

            var output_conf = transformManager.SetupTransforms(selectedTransforms);

            RFPipeline.ApplyOutputConfigurations(output_conf);

            RFPipeline.RunTime = double.MaxValue;
            return output_conf;
        }
        /// <summary>
        /// Passes an empty transform list, so the connector builds its output configuration from no
        /// selected transform sets.
        /// </summary>
        public OutputConfig ConfigurePipeline(bool startTrigger = false, bool stopTrigger = false, int frameThroughput = 2)
        {
            return ConfigurePipeline(new List<TransformSet>(), startTrigger, stopTrigger, frameThroughput);
        }

        [Obsolete("This method is deprecated, switched to ConfigurePipeline(List<TransformSet> selectedTransforms).")]
        public Dictionary<Channel,string> ConfigurePipeline(Dictionary<Transform,List<Component>> selectedTransforms, bool startTrigger = false, bool stopTrigger = false, int frameThroughput = 2)
        {
            var input_conf = new TrignoDsConfig();

            input_conf.ArmTrigger(startTrigger, stopTrigger);

            PipelineController.Instance.SetFrameThroughput(frameThroughput);

            RFPipeline.ApplyInputConfigurations(input_conf);
            var newTransforms = new List<TransformSet>();
            foreach (var kvp in selectedTransforms)
            {
                // Flattens every component's channels for one transform, e.g. components with
                // channels [a,b] and [c] give [a,b,c] paired with that transform in one
                // TransformSet.
                var chans = kvp.Value.SelectMany(c => c.Chans).ToList();
                newTransforms.Add(new TransformSet(chans, kvp.Key));
            }

            var output_conf = transformManager.SetupTransforms(newTransforms);
            var chanName = new Dictionary<Channel, string>();

            RFPipeline.ApplyOutputConfigurations(output_conf);


            RFPipeline.RunTime = double.MaxValue;
            return chanName;
        }
    }
}
