/*
 * Produces synthetic frames for allocated SensorSim components in a paced loop. ReadFrames creates
 * one SimFrameBuilder per allocated component, each writing to the output queue. It then
 * repeatedly calls GenerateSimulatedData to fill mBridge, drains mBridge into the matching
 * builders and waits mInterval milliseconds, until mElapsedFrames reaches mTotalFrames or
 * StopReadFrames forces it there. Static events are kept per frame number and returned through
 * GetStaticEvents. mMultiplier and mInterval are static, so SetFrameConcatenation changes the
 * pacing of every instance.
 */
using SolmeLix.Channels.Simulated;
using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations;
using SolmeLix.Configurations.Component;
using SolmeLix.Contracts;
using SolmeLix.EvrelixDevices;
using SolmeLix.Frames;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolmeLix.DataSources
{
    class SimulatedDataSource : DataSource, ITrignoSimulatedManager
    {
        int mElapsedFrames = 0;
        double mSimulationTime = 0;
        /// <summary>
        /// SimulationTime scaled by 1000 against the millisecond interval: a value of 27 at
        /// multiplier 1 gives 27000 / 13.5 = 2000 frames, and multiplier 2 halves that to 1000.
        /// </summary>
        private int mTotalFrames { get { return (int) (mSimulationTime * 1000 / mInterval); } }
        internal static double mMultiplier = 1;
        /// <summary>
        /// In milliseconds; used as the Task.Delay between passes and, divided by 1000, as the
        /// per-frame time step given to the signal generators.
        /// </summary>
        internal static double mInterval { get { return 13.5 * mMultiplier; } } //Trigno RF sensing interval
        public bool IgnoreFirmwareRequirements { get { return _ignoreFirmwareRequirements; } set { _ignoreFirmwareRequirements = value; } }
        private Dictionary<uint, List<EventData>> SimulatedEventData = new Dictionary<uint, List<EventData>>();

        /// <summary>
        /// Returns a new list on each read, ordered by PairNumber; every registry value is cast to
        /// SensorSim, so a registered component of another type makes this throw.
        /// </summary>
        public List<SensorSim> Components
        {
            get
            {
                return ComponentRegistry.Values.Cast<SensorSim>().OrderBy(x => x.PairNumber).ToList();
            }
        }

        /// <summary>
        /// Holds the frames of one generation pass. Enumerating a BlockingCollection does not
        /// remove its items, so ReadFrames assigns a fresh collection after draining.
        /// </summary>
        BlockingCollection<SimulatedDataFrame> mBridge = new BlockingCollection<SimulatedDataFrame>();
        /// <summary>
        /// One builder per allocated component Id, created at the start of ReadFrames and reset
        /// when it ends; a builder left under the same key would make the next Add throw.
        /// </summary>
        public Dictionary<Guid, SimFrameBuilder> FrameProcessors = new Dictionary<Guid, SimFrameBuilder>();


        private bool _ignoreFirmwareRequirements = true;

        public SimulatedDataSource(string pipelineId) : base("Simulated Data Source",pipelineId)
        {
            DSType = SourceType.SIMULATED;
            Initialize();
        }

        public void Initialize()
        {
            mElapsedFrames = 0;
            mBridge = new BlockingCollection<SimulatedDataFrame>();
        }
        /// <summary>
        /// For each allocated component, concatenates the samples of its channels, in channel
        /// order, into one list; a channel with 2 samples per frame followed by one with 3 yields 5
        /// values. The offset comes from the last SHPF channel and stays 0 when there is none.
        /// mElapsedFrames advances once per pass, not once per component.
        /// </summary>
        void GenerateSimulatedData(object state)
        {
            foreach (KeyValuePair<Guid, Component> kvpComponent in ComponentRegistry.Where(c => c.Value.State == SelectionState.Allocated))
            {
                List<double> Data = new List<double>();
                ushort offset = 0;
                foreach (var channel in kvpComponent.Value.Chans)
                {
                    var sChan = (channel as ChannelSim);

                    if (sChan.SignalType == SignalType.SHPF)
                    {
                        // SHPF channels replay stored frames, wrapping with the modulo.
                        Data.AddRange(sChan.DataFrames[mElapsedFrames % sChan.DataFrames.Length].Item2);
                        // Uses the same wrapped index so that the offset belongs to the replayed
                        // frame; with 100 stored frames, frame 250 uses index 50.
                        offset = sChan.DataFrames[mElapsedFrames % sChan.DataFrames.Length].Item1;
                    }
                    else
                    {
                        for (int i = 0; i < sChan.SamplesPerFrame; i++)
                        {
                            double value = sChan.SignalGenerator.GetValue(mElapsedFrames, mInterval/1000, sChan.SamplesPerFrame, i);
                            Data.Add(value);
                        }
                    }
                }
                mBridge.Add(new SimulatedDataFrame(kvpComponent.Key, Data, offset));
            }
            mElapsedFrames++;
        }


        /// <summary>
        /// Removes each builder and disables each component without awaiting. Components returns a
        /// copy, so registry removals made by DisableSelectedComponent do not disturb the loop.
        /// </summary>
        internal override void UnconfigureComponents()
        {
            foreach (var component in Components)
            {
                FrameProcessors.Remove(component.Id);
                DisableSelectedComponent(component);
            }
            ClearAllStaticEvents();
        }


        /// <summary>
        /// The do-while runs at least one pass even when mTotalFrames is 0. With SHPFTimeOut set,
        /// every builder gets EndFrameProcess before the dictionary is reset.
        /// </summary>
        internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string version, string info)> outOfDateSensors, CancellationTokenSource cts)
        {
            // DsConfig must be a SimDsConfig set through SetConfiguration, or this cast throws.
            mSimulationTime = ((Configurations.DataSource.SimDsConfig)DsConfig).SimulationTime;
            mElapsedFrames = 0;
            foreach (KeyValuePair<Guid, Component> kvpComponent in ComponentRegistry.Where(c => c.Value.State == SelectionState.Allocated))
            {
                FrameProcessors.Add(kvpComponent.Key, new SimFrameBuilder(kvpComponent.Key, outputQueue));
            }
            do
            {
                GenerateSimulatedData(null);
                foreach (var collect in mBridge)
                {
                    FrameProcessors[collect.ID].ProcessFrame(collect.Data, collect.Offset);
                }
                mBridge = new BlockingCollection<SimulatedDataFrame>();
                await Task.Delay(TimeSpan.FromMilliseconds(mInterval));
            } while (mElapsedFrames < mTotalFrames);

            if (((Configurations.DataSource.SimDsConfig)DsConfig).SHPFTimeOut)
            {
                foreach (var p in FrameProcessors.Values)
                {
                    p.EndFrameProcess();
                }
            }
            FrameProcessors = new Dictionary<Guid, SimFrameBuilder>();
        }

        internal override Dictionary<uint, List<EventData>> GetStaticEvents()
        {
            return SimulatedEventData;
        }

        /// <summary>
        /// Appends to the list for frameNumber, creating that list on first use; duplicates are
        /// kept.
        /// </summary>
        public void AddStaticEvent(uint frameNumber, EventData eventData)
        {
            if (!SimulatedEventData.ContainsKey(frameNumber))
            {
                SimulatedEventData.Add(frameNumber, new List<EventData>() { eventData });
            }
            else
            {
                SimulatedEventData[frameNumber].Add(eventData);
            }
        }

        /// <summary>
        /// An unknown frame number is ignored, and a list emptied by removal stays under its key.
        /// </summary>
        public void RemoveStaticEvent(uint frameNumber, EventData eventData)
        {
            if (SimulatedEventData.ContainsKey(frameNumber))
            {
                SimulatedEventData[frameNumber].Remove(eventData);
            }
        }

        public void ClearAllStaticEvents()
        {
            SimulatedEventData.Clear();
        }

        /// <summary>
        /// Ends ReadFrames after its current pass, because the loop condition mElapsedFrames &lt;
        /// mTotalFrames then becomes false.
        /// </summary>
        internal override async Task StopReadFrames()
        {
            mElapsedFrames = mTotalFrames;
        }

        internal override void SetConfiguration(DataSourceConfig dsconfig)
        {
            DsConfig = dsconfig;
        }

        internal override void ConfigureDatasource()
        {
            Initialize();
        }

        internal override void ConfigureComponents()
        {
            foreach (var component in Components)
            {
                if (component.State == SelectionState.Allocated)
                    component.LoadConfiguration();
            }
        }

        internal override async Task<bool> ScanForComponents()
        {
            return true;
        }

        internal override async Task<bool> StreamInformation()
        {
            return true; 
        }

        internal override async Task<bool> StopStreamingInformation()
        {
            return true;
        }
         
        /// <summary>
        /// SHPF configurations are rejected with false. The target sensor is the given one, or else
        /// the first sensor in PairNumber order that has a non-SHPF channel, or else a new
        /// SensorSim with a fresh Id. The channel is appended before registration, so the Added
        /// event sees it.
        /// </summary>
        public bool AddSimulatedChannel(SimChanConfig config, SensorSim comp = null)
        {
            if(config.Signal == SignalType.SHPF)
            {
                return false;
            }
            if(comp == null)
            {
                comp = FindFirstNonSHPFSensor();
            }
            if (comp == null)
            {
                comp = new SensorSim(Guid.NewGuid());
            }
            comp.SimChannels.Add(new ChannelSim(config.SensorId, config.SamplesPerFrame, config.Unit, config.ChannelTiming, config.Signal, config.SignalFrequency, config.SignalOffset, config.Phase, config.Amplitude, config.Invert, config.Constants));
            if (!Components.Contains(comp))
            {
                AddComponent(comp);
            }

            return true;
        }

        /// <summary>
        /// Sets the static multiplier shared by all instances; 3 makes the interval 40.5 ms and
        /// cuts mTotalFrames to a third.
        /// </summary>
        public void SetFrameConcatenation(int frames)
        {
            SimulatedDataSource.mMultiplier = frames;
        }

        SensorSim FindFirstNonSHPFSensor()
        {
            foreach(var sensor in Components)
            {
                foreach(var ch in sensor.SimChannels)
                {
                    if(ch.SignalType != SignalType.SHPF)
                    {
                        return sensor;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Allocates the component whatever its current state, and always reports true.
        /// </summary>
        internal override async Task<bool> EnableSelectedComponent(Component component)
        {
            await Task.Run(() =>
            {
                return component.State = SelectionState.Allocated;
            });
            return true;
        }

        /// <summary>
        /// Steps a component down one state: Allocated becomes Available, and Available is removed
        /// from the registry. Invalid is logged and yields false, as does any other state.
        /// </summary>
        internal override async Task<bool> DisableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Allocated)
            {
                component.State = SelectionState.Available;
                return true;
            }
            if (component.State == SelectionState.Available)
            {
                var comp = new SensorSim(component.Id);
                comp.State = SelectionState.Invalid;
                RemovePhysicalComponent(component);
                return true;
            }
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, cannot disable an invalid component");
            }
            return false;
        }

        /// <summary>
        /// Drops the builders and any pending frames on a background task; registered components
        /// stay registered.
        /// </summary>
        internal override Task Destroy()
        {
            return Task.Factory.StartNew(() =>
            {
                FrameProcessors = new Dictionary<Guid, SimFrameBuilder>();
                mBridge = new BlockingCollection<SimulatedDataFrame>();
                return;
            });
        }

        protected override Dictionary<string, string> LoadDeviceInfo()
        {
            return new Dictionary<string, string>()
            {
                { "Base ID", "Simulated" }
            };
        }

        /// <summary>
        /// Both overloads delegate to AddPhysicalComponent and discard its result.
        /// </summary>
        public void AddComponent(Component component)
        {
            AddPhysicalComponent(component);
        }
        public void AddComponent(SensorSim SimComp)
        {
            AddPhysicalComponent(SimComp);
        }
        public void RemoveComponent(SensorSim SimComp)
        {
            RemovePhysicalComponent(SimComp);
        }
    }
}
