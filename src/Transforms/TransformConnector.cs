using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Configurations;
using SolmeLix.Contracts;
using SolmeLix.DataSources;
using SolmeLix.Pipelines;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Wires transforms into a pipeline's or a bare manager's transform list and builds the
    /// matching output configuration.
    /// </summary>
    public class TransformConnector
    {
        readonly Pipeline _pipeline;
        readonly ITransformManager _transformManager;


        /// <summary>
        /// Used to instantiate a Transform Connector with a full Pipeline.
        /// </summary>
        /// <param name="CurrentPipeline">Instance of a Pipeline</param>
        public TransformConnector(Pipeline CurrentPipeline)
        {
            _pipeline = CurrentPipeline;
            _transformManager = CurrentPipeline.TransformManager;
        }

        /// <summary>
        /// Used to instantiate a Transform Connector without a full Pipeline.
        /// </summary>
        /// <param name="CurrentTransformManager">Instance of a TransformManager</param>
        public TransformConnector(ITransformManager CurrentTransformManager)
        {
            // With no pipeline, the raw-data pass-through setup is skipped by the SetupTransforms
            // overloads.
            _transformManager = CurrentTransformManager;
        }

        /// <summary>
        /// Needs a pipeline; calling it after the transform-manager-only constructor throws
        /// NullReferenceException.
        /// </summary>
        public OutputConfig SetUpRawData()
        {
            //Are there any existing transforms in the queue?
            ClearTransforms();

            var outputConfiguration = new OutputConfig();

            //what Sensors do you have?
            foreach (DataSource source in _pipeline.mDataSources.Values)
            {
                // Only allocated components get a raw-data pass-through.
                var selectedComps = from comp in source.ComponentRegistry.Values
                                    where comp.State == SelectionState.Allocated
                                    select comp;

                foreach (var sensor in selectedComps)
                {
                    var chans = sensor.Chans.ToList();
                    var rawData = new TransformRawData();
                    _transformManager.AddTransform(rawData);
                    rawData.ConfigureTransform(chans);
                    ApiTrace.Message($"Configured {rawData} with ID {rawData.NodeId}");

                    //will help us map the output channels to the components they came from
                    foreach (var o in rawData.OutputChannels)
                    {
                        outputConfiguration.MapGuid(o.Id, sensor.Id);
                    }
                    // The channel count grows by each sensor's outputs, e.g. two sensors of 4
                    // channels give 8.
                    outputConfiguration.NumChannels += rawData.OutputChannels.Count;
                }
            }

            return outputConfiguration;
        }

        /// <summary>
        /// To setup an output configuration with a list of TransformSet objects,
        /// in user-defined paths.
        /// 
        /// If more than one is desired, add them to the list then call this method.
        /// </summary>
        /// <param name="transformConfiguration">list that specify the transform object
        /// and the channel on which it will process</param>
        /// <returns>OutputConfig member which contains the output configuration</returns>
        public OutputConfig SetupTransforms(List<TransformSet> transformConfiguration)
        {
            return SetupTransforms(new List<Transform>(), transformConfiguration);
        }

        public OutputConfig SetupTransforms(List<Transform> transforms,
                                            List<TransformSet> transformConfiguration)
        {

            void mapInputAndOutputChannels(OutputConfig outConfig, Transform transform)
            {
                foreach (var o in transform.OutputChannels)
                {
                    outConfig.MapGuid(o.Id, transform.GetParentGuids(o));
                }
            }

            //Are there any existing transforms in the queue?
            ClearTransforms();

            var outputConfigution = new OutputConfig();

            //add in the raw data transforms into the transform manager
            if (_pipeline != null)
            {
                // Replaces the empty config so raw-data mappings and counts come first.
                outputConfigution = SetUpRawData();
            }

            //add in the transforms from the paramater list into the 
            //transform manager in the list
            foreach (var transform in transforms)
            {
                // These transforms are added as already configured; their outputs are only mapped
                // here.
                _transformManager.AddTransform(transform);
                mapInputAndOutputChannels(outputConfigution, transform);  
            }

            // iterate through based on user selected configuration
            foreach (var set in transformConfiguration)
            {
                var inChans = set.mChannelGroup;
                var configChans = new List<Channel>();
                foreach (var trans in set.mTransformPath)
                {
                    foreach (var i in inChans)
                    {
                        i.IsBound = true;
                    }
                    _transformManager.AddTransform(trans);
                    trans.ConfigureTransform(inChans);
                    ApiTrace.Message($"Configured {trans} with ID {trans.NodeId}");
                    mapInputAndOutputChannels(outputConfigution, trans);
                    inChans = trans.OutputChannels;
                    configChans = trans.OutputChannels;
                }
                // Only the last transform's outputs in each path are counted, since those are what
                // the set delivers.
                outputConfigution.NumChannels += configChans.Count;
            }


            return outputConfigution;
        }




        /// <summary>
        /// Sets up only the raw data pass thru transforms of the pipeline.
        /// </summary>
        /// <returns>OutputConfig member: Contains the output configuration of the pipline and their names</returns>
        public OutputConfig SetupTransforms()
        {
            //Are there any existing transforms in the queue?
            ClearTransforms();

            var outputConfiguration = new OutputConfig();

            // add in a pass thru channel for raw data 
            // capture --> to map the channels to their sensor component.
            if (_pipeline != null)
            {
                outputConfiguration = SetUpRawData();
            }


            return outputConfiguration;
        }



        /// <summary>
        /// This Method will link the ChannelTransform pairs that users will select.
        /// </summary>
        /// <param name="transformConfiguration">Channels and the transform path to apply to them.</param>
        /// <returns>OutputConfig member: Contains the output configuration of the pipline and their names</returns>
        public OutputConfig SetupTransforms(TransformSet transformConfiguration)
        {
            List<TransformSet> listTransformConfig = new List<TransformSet> { transformConfiguration };

            return SetupTransforms(listTransformConfig);
        }




        [Obsolete("This method is deprecated, switched to SetupTransforms(List<TransformSet> transfromConfiguration).")]
        public (OutputConfig, Dictionary<Channel, string>) SetupTransforms(Dictionary<Transform, List<Components.Component>> selectedTransforms)
        {
            //Are there any existing transforms in the queue?
            ClearTransforms();

            var outputConfiguration = new OutputConfig();
            //stores a tuple for output channel to name of component that produced channel
            var channelsAndNames = new Dictionary<Channel, string>();

            foreach (var path in selectedTransforms.Keys)
            {
                var selectedComponents = selectedTransforms[path];

                var target = path;

                _transformManager.AddTransform(target);

                var inChans = new List<Channel>();

                // The cast throws if a selected component is not a SensorTrignoRf.
                foreach (SensorTrignoRf component in selectedComponents)
                {
                    inChans.AddRange(component.Chans);
                }

                target.ConfigureTransform(inChans);

                ApiTrace.Message($"Configured {target} with ID {target.NodeId}");

                outputConfiguration.NumChannels += target.OutputChannels.Count;
                var i = 0;

                foreach (var o in target.OutputChannels)
                {
                    channelsAndNames.Add(o, o.Name);
                    // Pairs outputs to inputs by position, which holds for the one-to-one pairing
                    // of the base ConfigureTransform.
                    outputConfiguration.MapGuid(target.OutputChannels[i].Id, target.InputChannels[i].Id);
                    i++;
                }
            }

            return (outputConfiguration, channelsAndNames);
        }

        /// <summary>
        /// Only the manager's list is cleared; transforms keep their channels and Initialized
        /// state.
        /// </summary>
        void ClearTransforms()
        {
            // Are there any existing transforms in the queue?
            _transformManager.TransformList.Clear();
        }
    }
}
