using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Configurations;
using SolmeLix.Exceptions;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
	/// <summary>
	/// Runs transform chains over stored data in one batch rather than live, tracking which source
	/// channel each final output came from.
	/// </summary>
	public class StaticTransform
	{
		private TransformManager transformManager;
		/// <summary>
		/// Keyed by the top-level source channel id; each value lists the final output channel ids
		/// derived from that source, one entry per chain it feeds.
		/// </summary>
		public Dictionary<Guid, List<Guid>> StaticTransformMap;
		private OutputConfig staticTransformConfig;

        /// <summary>
        /// Constructs the TransformManager object and creates a map
        /// for the output chan to child channel guid
        /// </summary>
        public StaticTransform()
		{
			transformManager = new TransformManager();
			StaticTransformMap = new Dictionary<Guid, List<Guid>>();
			staticTransformConfig = new OutputConfig();
		}




        /// <summary>
        /// Configures a single transform set as a static processing chain.
        /// </summary>
        /// <param name="transformSet"></param>
        public void ConfigureStaticTransforms(TransformSet transformSet)
        {
            ConfigureStaticTransforms(new List<TransformSet>() { transformSet });
        }

		/// <summary>
		/// Replaces any earlier configuration: the transform list, the source map and the parent
		/// config are all reset before the new sets are wired.
		/// </summary>
		public void ConfigureStaticTransforms(List<TransformSet> transformList)
		{
			transformManager.TransformList.Clear();
			StaticTransformMap = new Dictionary<Guid, List<Guid>>();
            staticTransformConfig = new OutputConfig();

			foreach (var set in transformList)
			{
				// Each transform in a set is fed by the outputs of the one before it, so the path
				// order in the set is the processing order.
				var inChans = set.mChannelGroup;
				foreach (var trans in set.mTransformPath)
				{
					//set static so it no long reshapes the channel sizes
					trans.SetStatic(true);

					foreach (var i in inChans)
					{
						// Input channels are flagged bound before configuration so later teardown
						// treats them as owned by a transform.
						i.IsBound = true;
					}
					transformManager.AddTransform(trans);
					trans.ConfigureTransform(inChans);
					ApiTrace.Message($"Configured {trans} with ID {trans.NodeId}");
					inChans = trans.OutputChannels;

					foreach (var o in trans.OutputChannels)
					{
						// Recording every intermediate output's parents lets GetTopParent walk
						// back from a final output to the original source channel.
						staticTransformConfig.MapGuid(o.Id, trans.GetParentGuids(o));
					}
				}

				//build the map between final output channel and channel of ultimate parent.

				foreach (var c in set.GetFinalOutputChannels())
				{
					// A final output can trace back to several sources, so it is added under each
					// of them.
					foreach (var id in staticTransformConfig.GetTopParent(c.Id))
					{
						if (!StaticTransformMap.ContainsKey(id))
						{
							StaticTransformMap.Add(id, new List<Guid>() { c.Id });
						}
						else
						{
							StaticTransformMap[id].Add(c.Id);
						}
					}
				}
			}


			// Must run after every transform is added so the dependency graph covers the whole
			// chain.
			transformManager.GenerateTopology();
		}




		/// <summary>
		/// takes in a list of the lists that correspond to
		/// arrays of channels in the preconfigured static 
		/// processing chain.
		/// 
		/// (represents running data thru all tranforms)
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public async Task<TransformData[]> ProcessStaticTransforms(Dictionary<Guid, (ushort, List<double>) >[] data)
        {
            // Clears leftover samples from a previous run so each call processes only the data
            // passed in.
            transformManager.FlushTransforms();

			// Inputs found in the data are refilled; intermediate ones are filled by the chain.
			foreach (var chan in from transform in transformManager.Transforms from chan in transform.InputChannels where data.Any(frame => frame.ContainsKey(chan.Id)) select chan)
			{
				chan.Samples.Clear();
				// Each dictionary in the array is one frame; every frame must contain every root
				// input id or the indexer throws KeyNotFoundException.
				var chanElems = from channel in data select channel[chan.Id].Item2;
				// Frames are concatenated in array order, e.g. frames of 3 and 2 samples give one
				// 5-sample input.
				chan.Samples.AddRange(chanElems.SelectMany(x=>x).ToList());
			}

			// Processing runs on a pool thread so callers can await without blocking.
			await Task.Run(() => transformManager.UpdateTransforms());

			return transformManager.GetTransformData();
		}

		public async Task<TransformData[]> ProcessStaticTransforms(Dictionary<Guid,List <double>> data)
		{
			transformManager.FlushTransforms();

			//rip through and load all the samples
			foreach (var c in transformManager.Transforms.SelectMany(m => m.InputChannels).Where(c => data.ContainsKey(c.Id)))
			{
                c.Samples.Clear();
				c.Samples.AddRange(data[c.Id]);
            }

			await Task.Run(() => transformManager.UpdateTransforms());

			return transformManager.GetTransformData();
		}




		/// <summary>
		/// Configues the list of transforms in order with the source input
		/// fed into the first transform in the list.
		/// Precondition: the list is correctly ordered, starting with the
		///               transform that is fed by the data source.
		/// </summary>
		/// <param name="transformList">and ordered chain of static transforms</param>
		/// <param name="sampleRate">all data is fed into a transform with this sample rate</param>
		/// <param name="data">the input data to be transformed in list form</param>
		/// <returns></returns>
		public static List<List<double>> RunStaticTransforms(List<Transform> transformList,double sampleRate,List<double> data)
		{
			//define the input channel	
			var input = new ChannelTransform(-1.0, -1, Units.UNKNOWN, ChannelTiming.Variable, sampleRate)
			{
				Samples = data
			};

			TransformManager tm = new TransformManager();
            var inChans = new List<Channel>() { input };

			// Used only to pick out outputs that descend from the synthetic input.
			OutputConfig outputConfig = new OutputConfig();

			//configure the transforms in the list for the given input channels
			foreach (var trans in transformList)
			{
                //set static so it no long reshapes the channel sizes
                trans.SetStatic(true);

                //set input chaanels isBound so they dont throw an exception when 
                //the pipeline deallocs
                foreach (var i in inChans)
                {
                    i.IsBound = true;
                }

                tm.AddTransform(trans);

				// Transforms are configured in list order, each fed by the previous one's outputs.
				trans.ConfigureTransform(inChans);

				inChans = trans.OutputChannels;

				//map the output channels to input chan
				//for easy identification of the processed data
				foreach (var o in trans.OutputChannels)
				{
					outputConfig.MapGuid(o.Id, trans.GetParentGuids(o));
				}
			}
			
			tm.GenerateTopology();

			tm.UpdateTransforms();

			var returnLists = new List<List<double>>();

			foreach (var output in tm.GetTransformData())
			{ 
				// Keeps only outputs whose top parent is the synthetic input, one list per such
				// output.
				if(outputConfig.GetTopParent(output.Id).Contains(input.Id))
				{
					returnLists.Add(output.Data);
				}
			}
			
			return returnLists;
		}

	}
}
