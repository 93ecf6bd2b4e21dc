using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Channels;
using SolmeLix.Contracts;
using SolmeLix.Exceptions;
using SolmeLix.Channels.Transform;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Base node of the processing graph; it owns its input and output channels and is scheduled by
    /// a TransformManager.
    /// </summary>
    public abstract class Transform : ITransform
    {
        internal Dictionary<Guid, Channel> InputChans = new Dictionary<Guid, Channel>();
        internal Dictionary<Guid, Channel> OutputChans = new Dictionary<Guid, Channel>();
        //<channel guid, list of parent guids>
        protected Dictionary<Guid, Guid[]> ChannelParentMap = new Dictionary<Guid, Guid[]>();
        protected int mNumInputChans;
        protected int mNumOutputChans;


        /// <summary>
        /// List of transforms providing input into this transform.
        /// </summary>
        internal List<Guid> ParentNodes = new List<Guid>();

        /// <summary>
        /// List of transforms where the output of this transform provides input for
        /// </summary>
        internal List<Guid> ChildNodes = new List<Guid>();

        /// <summary>
        /// graph node guid
        /// </summary>
        internal Guid NodeId;

        private TransformManager mTransformManager;


        /// <summary>
        /// Abstracted Function, which allows for the definition of this transform functionality.
        /// </summary>
        public abstract void ProcessData();

        /// <summary>
        /// List if input channels for this transform.
        /// </summary>
        public List<Channel> InputChannels => InputChans.Values.ToList();

        /// <summary>
        /// List of output channels for this transform.
        /// </summary>
        public List<Channel> OutputChannels => OutputChans.Values.ToList();

        /// <summary>
        /// Flag which determines if this transform has been initalized other than the constructor
        /// is initialized
        /// </summary>
        protected bool Initialized { get; set; }

        /// <summary>
        /// The name of this transform for dispaly to user.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// True if the transform will be configured in a static-processing
        /// chain otherwise False. It is false by default, until manually set
        /// it will be consider not static
        /// </summary>
        internal bool Static { get; set; }

        /// <summary>
        /// The type of this transform.
        /// </summary>
        public TransformType Type { get; protected set; }

        /// <summary>
        /// Base constructor assigns a random guid to the node id
        /// </summary>
        protected Transform()
        {
            // min and max keep each random part positive; the last eight bytes of the id are
            // always zero.
            var min = 1;
            var max = 100000000; // arbitrary limit to avoid negative values
            Random rand = new Random(Guid.NewGuid().GetHashCode());
            NodeId = new Guid(rand.Next(min, max),
                                  (short)rand.Next(min, max),
                                  (short)rand.Next(min, max),
                                  new byte[8]);
        }

        
        /// <summary>
        /// Used to add Input channel that will provide data to this transform.
        /// </summary>
        /// <param name="ch">Input Channel.</param>
        public void AddIChan(Channel ch)
        {
            // The channel is flagged bound even when the duplicate check below throws.
            ch.IsBound = true;

            if (InputChans.ContainsKey(ch.Id))
            {
                throw new TransformChainException("Error, cannot add the same input channel twice");
            }

            InputChans.Add(ch.Id, ch);
            if (!(this is TransformRawData))
                ApiTrace.Message("Added Input channel with ID {0}", ch.Id);
        }

        /// <summary>
        /// Method to remove an Input channel, if it is available.
        /// </summary>
        /// <param name="ch">Input channel</param>
        public void RemoveIChan(Channel ch)
        {
            // The bound flag is cleared before the lookup, so it is cleared even when removal
            // throws.
            ch.IsBound = false;

            if (InputChans.ContainsKey(ch.Id))
            {
                InputChans.Remove(ch.Id);
                if (!(this is TransformRawData))
                    ApiTrace.Message("Removed Input channel with ID {0}", ch.Id);
            }
            else
                throw new ChannelBindingException("Error, Cannot remove an unbound input channel");
        }

        /// <summary>
        /// Add an Output channel to diplay data calculated by this transform.
        /// </summary>
        /// <param name="ch">Output channel.</param>
        public void AddOChan(Channel ch)
        {
            if (Static)
            {
                // In static mode output channels are uncapped so a whole batch fits without
                // trimming.
                ch.MaxSampleCount = int.MaxValue;
            }

            if (OutputChans.ContainsKey(ch.Id))
            {
                throw new TransformChainException("Error, cannot add the same output channel twice");
            }

            OutputChans.Add(ch.Id, ch);
            if (!(this is TransformRawData))
                ApiTrace.Message("Added Output channel with ID {0}", ch.Id);
        }

        /// <summary>
        /// Method to remove an output channel, if it is available
        /// </summary>
        /// <param name="ch">Output channel</param>
        public void RemoveOChan(Channel ch)
        {
            if (OutputChans.ContainsKey(ch.Id))
            {
                OutputChans.Remove(ch.Id);
                if (!(this is TransformRawData))
                    ApiTrace.Message("Removed Output channel with ID {0}", ch.Id);
            }
            else
                throw new ChannelBindingException("Error, Cannot remove an unbound output channel");
        }
      

        /// <summary>
        /// Method to link an existing input channel to a new output channel.
        /// 
        /// Output channels that do not have any input channels linked to them will only produce zeros.
        /// </summary>
        /// <param name="input">Existing input channel.</param>
        /// <param name="outputID">Output channel ID.</param>
        /// <returns>New output channel</returns>
        public Channel AddInputOutputPair(Channel input, Guid outputID)
        {
            AddIChan(input);
            // Copies settings from the input and names the output after the input and this
            // transform.
            ChannelTransform output = new ChannelTransform(input,input.Name + "_" + this.Name, input.Unit)
            {
                Id = outputID
            };
            AddOChan(output);
            ChannelParentMap.Add(outputID, new[] { input.Id });
            return output;
        }

        /// <summary>
        /// Clears samples and per-sample flags but keeps the channels bound to the transform.
        /// </summary>
        internal void FlushChans()
        {
            foreach (var chan in InputChans)
            {
                chan.Value.Samples.Clear();
                chan.Value.LostFrameFlag.Clear();
                chan.Value.TriggeredSampleFlags.Clear();
            }

            foreach (var chan in OutputChans)
            {
                chan.Value.Samples.Clear();
                chan.Value.LostFrameFlag.Clear();  
                chan.Value.TriggeredSampleFlags.Clear();
            }
        }

        /// <summary>
        /// Method to define the number of input channels for this transform.
        /// </summary>
        /// <param name="inputChansCount">The number of input channels for this tranform</param>
        public void SetInputChannelCounts(int inputChansCount)
        {
            // Fails only if more inputs are already bound than the new limit allows.
            if(InputChans.Keys.Count() > inputChansCount)
            {
                throw new ChannelBindingException("Error, More Input Channels are already allocated then the maximum allowed");
            }
            mNumInputChans = inputChansCount;
        }

        /// <summary>
        /// Method to define the number of output channels for this transform.
        /// </summary>
        /// <param name="outputChannelCount">The number of output channels for this transform</param>
        public void SetOutputChannelCounts(int outputChannelCount)
        {
            mNumOutputChans = outputChannelCount;
        }

        /// <summary>
        /// Method to connect the TransformManager object, which is required
        /// for update function implementation
        /// </summary>
        /// <param name="tm"></param>
        internal void ConnectTransformManager(TransformManager tm)
        {
            mTransformManager = tm;
        }

        /// <summary>
        /// Drops all channels and clears Initialized so the next ConfigureTransform rebuilds them.
        /// </summary>
        internal virtual void Reset()
        {
            InputChans.Clear();
            OutputChans.Clear();
            ChannelParentMap.Clear();

            Initialized = false;
        }

        public virtual void ConfigureTransform(List<Channel> inputs)
        {
            //overload in case there is not preffered list
            ConfigureTransform(inputs, new List<Guid>());
        }

        public virtual void ConfigureTransform(List<Channel> inputs, List<Guid> outputIds)
        {
            // Preferred ids are used only when there is exactly one per input; otherwise every
            // output gets a new random id.
            var usePrefferedIds = inputs.Count == outputIds.Count;

            // A second call on an initialized transform adds nothing, so the chain cannot be
            // rewired without Reset.
            if (!Initialized)
            {
                for (var i = 0; i < inputs.Count; i++)
                {
                    AddInputOutputPair(inputs[i], usePrefferedIds ? outputIds[i] : Guid.NewGuid());
                }

                SetInputChannelCounts(inputs.Count);
                SetOutputChannelCounts(inputs.Count);
            }

            Initialized = true;
        }

        public Guid[] GetParentGuids(Channel OutputChan)
        {
            return ChannelParentMap[OutputChan.Id];
        }

        internal void DisconnectTransformManager()
        {
            mTransformManager = null;
        }

        /// <summary>
        /// A node with no children counts as a leaf even when it also has no parents.
        /// </summary>
        internal NodeType GetNodeType()
        {
            if (ChildNodes.Count == 0)
            {
                return NodeType.LEAF;
            }

            if (ParentNodes.Count == 0)
            {
                return NodeType.ROOT;
            }

            return NodeType.PARENT;
        }

        internal bool VerifyChanCounts()
        {
            return InputChans.Count == mNumInputChans && OutputChannels.Count == mNumOutputChans;
        }

        public virtual bool VerifyChanConfiguration()
        {
            return true;
        }

        /// <summary>
        /// Roots start at once; children wait for every parent's task, so parents must be
        /// registered in Tasks first.
        /// </summary>
        internal void Process()
        {
            if (ParentNodes.Count == 0)
            {
                ProcessRoot();
                return;
            }

            ProcessChild();
        }

        /// <summary>
        /// Given that this node is a child node, it will instruct the transform manager
        /// to register a new task based on the completion of the tasks it is dependent on
        /// 
        /// The task instructed is to process data.
        /// </summary>
        private void ProcessChild()
        {
            // If a parent's task is not yet in Tasks, the lookup throws KeyNotFoundException.
            mTransformManager.Tasks[this.NodeId] = Task.Factory.ContinueWhenAll(GetParentTasks(ParentNodes).ToArray(), (tasks) =>
                                                                                Update(), TaskContinuationOptions.AttachedToParent);
        }

        /// <summary>
        /// Given that this node is a root node it will instruct the transform manager
        /// to register a new task
        /// 
        /// The task instruction is to process data.
        /// </summary>
        private void ProcessRoot()
        {
            mTransformManager.Tasks[this.NodeId] = Task.Factory.StartNew(() => Update(), TaskCreationOptions.AttachedToParent);
        }

        /// <summary>
        /// Restricted.
        /// 
        /// Internal function, executing this transform manager instructed task. 
        /// </summary>
        private void Update()
        {
            ProcessData();
        }


        public virtual void SetStatic(bool isStatic)
        {
            Static = isStatic;
        }


        /// <summary>
        /// Given a list of input component indexes, the function returns the list of 
        /// input components to process data from.
        /// </summary>
        /// <param name="idxs"></param>
        /// <returns></returns>
        private  List<Task> GetParentTasks(List<Guid> idxs)
        {
            return idxs.Select(t => mTransformManager.Tasks[t]).ToList();
        }

    }



    /// <summary>
    /// Transform used to convert acquired samples for plotting and viewing in user-defined units.
    /// </summary>
    public class TransformCalibratedData : Transform
    {
        readonly Utils.Functions.IFunction _calibrationFunction;
        readonly Units _outputUnit;

        /// <summary>
        /// Constructor for the CalibratedDataTransform.
        /// </summary>
        /// <param name="calibrationFunction">Calibration function and coefficients.</param>
        /// <param name="outputUnit">The expected output units.</param>
        public TransformCalibratedData(Utils.Functions.IFunction calibrationFunction, Units outputUnit)
        {
            _calibrationFunction = calibrationFunction;
            _outputUnit = outputUnit;
            Name = "Calibrated";
        }

        /// <summary>
        /// Calibrate transform configuration routine.
        /// </summary>
        /// <param name="transformInputChans">calibrated input channels</param>
        /// <param name="outputGUIDs">output channel IDs. This function has been overloaded
        /// to accept on this list
        /// </param>
        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Unlike the base, Initialized is set only inside the block, with each output taking
            // the requested unit.
            var usePrefferedIds = transformInputChans.Count == outputGUIDs.Count;

            if (!Initialized)
            {
                for (var i = 0; i < transformInputChans.Count; i++)
                {
                    var ot = AddInputOutputPair(transformInputChans[i], usePrefferedIds ? outputGUIDs[i] : Guid.NewGuid());
                    ot.Unit = _outputUnit;
                }
                SetOutputChannelCounts(transformInputChans.Count);
                SetInputChannelCounts(transformInputChans.Count);
                Initialized = true;
            }

        }

        /// <summary>
        /// Verifies that the calibrated transform output channels are the same sample rate as the input channels
        /// </summary>
        /// <returns></returns>
        public override bool VerifyChanConfiguration()
        {
            for (var i = 0; i < InputChannels.Count; i++)
            {
                // Any difference in native rate, however small, throws instead of returning false.
                if (Math.Abs(InputChannels[i].NativeSampleRate - OutputChannels[i].NativeSampleRate) != 0.0)
                {
                    throw new TransformChainException($"Input channel {i} and Output channel {i} sample rates do not match.");
                }
            }

            return true;
        }


        /// <summary>
        /// Calibrate transform processing function.
        /// </summary>
        public override void ProcessData()
        {
            for (var i = 0; i < InputChannels.Count; i++)
            {
                var data = InputChannels[i].Samples;
                for (var j = 0; j < data.Count; j++)
                {
                    // Live mode copies the per-sample lost-frame and trigger flags, so those lists
                    // must be as long as the samples.
                    if (!Static)
                    {
                        //when streaming live data process it all
                        OutputChannels[i].AddSample(_calibrationFunction.CalculateY(data[j]),
                            InputChannels[i].LostFrameFlag[j],
                            InputChannels[i].TriggeredSampleFlags[j]);
                    }
                    else
                    {
                        // static data should only triggered from the start frame to the end frame
                        OutputChannels[i].AddSample(_calibrationFunction.CalculateY(data[j]), false, true);
                    }
                }
            }
        }
    }
}
