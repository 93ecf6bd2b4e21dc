using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Configurations;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Contracts;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Exceptions;
using SolmeLix.LocalMemory;
using SolmeLix.LocalMemory.Configuration.Trigger;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Licensing;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoCentro;
using SolmeLix.Utils.TrignoConfiguration;
using Plugin.BLE.Abstractions.Contracts;
using Stateless;
using SolmeLix.DataSources;

namespace SolmeLix.Pipelines
{
    /// <summary>
    /// This is the core of the api, it is used to interact with evrelix device datasources to configure, and
    /// run data collections using embedded devices
    /// DeviceType - The device interface that created this Pipeline class
    /// </summary>
    public sealed class Pipeline
    {
        private double _runTime;

        internal enum Command
        {
            Scan,
            InfoMode,
            StopInfoMode,
            Disarm,
            ArmInputConfig,
            ArmOutputConfig,
            Arm,
            Start,
            Stop,
            Timeout,
        }

        public enum ProcessState
        {
            Off,
            Connected,
            InputsConfigured,
            OutputsConfigured,
            Armed,
            Running,
            Finished
        }

        /// <summary>
        /// Gets the current state of the pipeline for debug/display purposes
        /// </summary>
        public ProcessState CurrentState => mPipelineState.State;

        /// <summary>
        /// This event gets hit when the machine connects to the PipelineController and begins listening for triggers
        /// </summary>
        public event EventHandler<CollectionStartedEvent> CollectionStarted = delegate { };
        /// <summary>
        /// This event hits once all datasources have been completed.
        /// </summary>
        public event EventHandler<CollectionCompleteEvent> CollectionComplete = delegate { };
        /// <summary>
        /// This event hits when the PipelineController has completed and processes all the information
        /// </summary>
        public event EventHandler<ComponentDataReadyEventArgs> CollectionDataReady = delegate { };
        /// <summary>
        /// This event hits when a pass through of all the rfnodes has neen completed
        /// </summary>
        public event EventHandler<ScanCompletedEvent> PipelineScanCompleted = delegate { };
        private CancellationTokenSource cts;
        private BlockingCollection<Frames.FwFrame> mFrameQueue;
        internal ILocalMemory mLocalMemory;
        internal Dictionary<SourceType, DataSource> mDataSources;
        private List<SourceType> mActiveSources;
        private Dictionary<SourceType, DataSourceConfig> mConfigurations;
        internal TransformManager mTransformManager;
        private Consumer mConsumer;
        private StateMachine<ProcessState, Command> mPipelineState;
        internal IFileThing mFileThing;
        private bool mIsStopFromOutside;
        private readonly IEvrelixDevice mDeviceType;
        private IFileThing mFileInterface;
        /// <summary>
        /// A Dictionary containing key value pairs of SourceType and a list of key value pairs containing Evrelix device information.
        /// Applications and services should use this information to determine the types and quantity of active sensors for the pipeline.
        /// The Key of the dictionary is the SourceType, BT, RF, Link, Simulated, etc.
        /// </summary>
        public Dictionary<SourceType, List<Dictionary<string, string>>> DataSourceInfo
        {
            get
            {
                var info = new Dictionary<SourceType, List<Dictionary<string, string>>>();
                // Only RF and Link info is reported. BT and simulated sources never appear here.
                if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
                {
                    info.Add(SourceType.TRIGNO_RF, mDataSources[SourceType.TRIGNO_RF].Info);
                }
                if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
                {
                    info.Add(SourceType.TRIGNO_LINK, mDataSources[SourceType.TRIGNO_LINK].Info);
                }
                return info;
            }
        }
        /// <summary>
        /// Interface that contains the transform manager for the pipeline
        /// </summary>
        public ITransformManager TransformManager => mTransformManager;
        /// <summary>
        /// Interface to allow control over the RF specific factors
        /// </summary>
        public ITrignoRfManager TrignoRfManager
        {
            get
            {
                if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
                {
                    // The cast yields null if the RF entry is not a TrignoRfDataSource.
                    return mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource;
                }

                throw new PipelineException("Error, no RF subsystem found");
            }
        }
        /// <summary>
        /// Interface to allow control over the Link specific factors
        /// </summary>
        public ITrignoLinkManager TrignoLinkManager
        {
            get
            {
                if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
                {
                    return mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource;
                }
                throw new PipelineException("Error, no Trigno Link subsystem found");
            }
        }
        /// <summary>
        /// Interface to allow control over the BT factors
        /// </summary>
        public ITrignoBtManager TrignoBtManager
        {
            get
            {
                if (mDataSources.ContainsKey(SourceType.TRIGNO_BT))
                {
                    return mDataSources[SourceType.TRIGNO_BT] as TrignoBtDataSource;
                }
                throw new PipelineException("Error, no BT subsystem found");
            }
        }
        /// <summary>
        /// Interface to allow for control of the simulated datasource
        /// </summary>
        public ITrignoSimulatedManager TrignoSimulatedManager
        {
            get
            {
                if (mDataSources.ContainsKey(SourceType.SIMULATED))
                {
                    return mDataSources[SourceType.SIMULATED] as SimulatedDataSource;
                }
                throw new PipelineException("Error, no simulated subsystem found");
            }
        }
        /// <summary>
        /// Returns the currently set run time for data collections
        /// Setter checks to see that you are within about 12 days of runtime to protect against overflow issues
        /// </summary>
        public double RunTime
        {
            get => _runTime;
            set
            {
                // 2000 per second of run time must fit in an int, so anything above int.MaxValue /
                // 2000 (about 1073741.8 s, roughly 12.4 days) is clamped to 1073741 s. Example:
                // 600 s gives 1,200,000, which is kept as is.
                if (value * 2000 <= int.MaxValue) { _runTime = value; }
                else { _runTime = 1073741; }
            }
        }
        /// <summary>
        /// Sets the offsets for simulated timestamps if both the raw and the SHPF is used. Also gets the total runtime
        /// for the simulator if raw data was collected and sets SHPF to the right runtime
        /// </summary>
        /// <param name="startOffset">The offset for the raw data timestamps</param>
        /// <param name="stopOffset">The offset for the SHPF data timestamps</param>
        /// <returns>Whether the timestamps and runtime were both correctly set or not</returns>
        public bool TimeoutWithSHPF(ushort startOffset = 0, ushort stopOffset = 0)
        {
            var max = 0;
            // This throws PipelineException when there is no simulated source.
            foreach (var comp in TrignoSimulatedManager.Components)
            {
                foreach (var chan in comp.SimChannels)
                {
                    if (chan.SignalType == SignalType.SHPF)
                    {
                        max = chan.DataFrames.Length;
                    }
                }
            }

            // mInterval is in milliseconds per frame, so 2000 frames at 0.5 ms gives 1000 ms,
            // which is 1 s. max comes from the last SHPF channel seen, not the longest.
            var time = Math.Round((max * SimulatedDataSource.mInterval), 4) / 1000;
            // max - 1 is passed as the last frame index. With no SHPF channel this is -1.
            TimeAlignmentUtility.RegisterSimulatedTimestamps(max - 1, startOffset, stopOffset);
            ((SimDsConfig)mConfigurations[SourceType.SIMULATED]).SHPFTimeOut = true;
            if (time > 0)
            {
                ((SimDsConfig)mConfigurations[SourceType.SIMULATED]).SimulationTime = time;
                RunTime = time;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns an enumerable array containing the source types that are currently supported by the pipeline
        /// </summary>
        public List<SourceType> GetActiveDataSources()
        {
            return mActiveSources;
        }
        /// <summary>
        /// Sets the configure list of datasources to the list
        /// Only usable when pipeline is not currently configured or running.
        /// </summary>
        /// <param name="sources">A List of SourceTypes to add as active sources</param>
        public void SetActiveDataSources(List<SourceType> sources)
        {
            if (CurrentState != ProcessState.Off && CurrentState != ProcessState.Connected)
                throw new PipelineException("Error: Cannot change Active Datasources while the pipeline is configured. Please disarm before retrying.");
            // The list is rebuilt in mDataSources key order, and requested types the pipeline
            // lacks are dropped.
            mActiveSources.Clear();
            mActiveSources = mDataSources.Keys.Where(x => sources.Contains(x)).ToList();
        }
        /// <summary>
        /// Sets the configure list of datasources to the list
        /// Only usable when pipeline is not currently configured or running.
        /// </summary>
        /// <param name="source">A single SourceType to add as an active source</param>
        public void SetActiveDataSources(SourceType source)
        {
            if (CurrentState != ProcessState.Off && CurrentState != ProcessState.Connected)
                throw new PipelineException("Error: Cannot change Active Datasources while the pipeline is configured. Please disarm before retrying.");
            mActiveSources.Clear();
            // A type the pipeline lacks leaves the active list empty rather than throwing.
            mActiveSources = mDataSources.ContainsKey(source) ? new List<SourceType>() { source } : new List<SourceType>();
        }
        /// <summary>
        /// Returns an enumerable array containing the source types that are currently supported by the pipeline.
        /// Default behavior is to load everything that is supported by the device from your vendor key.
        /// </summary>
        public SourceType[] GetDataSourceTypes()
        {
            return mDataSources.Keys.ToArray();
        }

        internal Pipeline(IEvrelixDevice dev, string localMemoryOverride)
        {
            mLocalMemory = new LocalMemory.LocalMemory(localMemoryOverride);
            mDataSources = new Dictionary<SourceType, DataSource>();
            mConfigurations = new Dictionary<SourceType, DataSourceConfig>();
            mDeviceType = dev;
            if (!InitDataSource(dev))
            {
                throw new PipelineException("Error in DataSource Initialization...");
            }
            if (!InitStateMachine())
            {
                throw new PipelineException("Error in State Machine Initialization...");
            }
            if (!InitTransformManager())
            {
                throw new PipelineException("Error in Transform Manager Initialization...");
            }
        }
        internal bool VerifyLicense()
        {
            return Licensing.Licensing.VerifyLicense(mDeviceType.License, mDeviceType.Key  );
        }
        public void SetFileInterface(IFileThing thing)
        {
            mFileInterface = thing;
        }

        /// <summary>
        /// A refused trigger is logged and reported as true here, so callers return false instead
        /// of letting Stateless throw.
        /// </summary>
        private bool FoundBadTransition(Command cmd)
        {
            if (!mPipelineState.CanFire(cmd))
            {
                ApiTrace.Message($"Error, cannot transition from {mPipelineState.State} via {cmd} command");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Given a combination of motion base, schanel, consumer, and signal stack types
        /// register and scan for the available sensors.
        /// Should be the first thing called before trying to collect data. Validate the selections on the return of the method
        /// prior to calling arm.
        /// will raise the PipelineScanComplete when satisfied that it is successful, some sensors may not be available on the first pass.
        /// </summary>
        /// <returns>Success or failure if the scan executed</returns>
        public async Task<bool> Scan()
        {
            if (FoundBadTransition(Command.Scan))
                return false;

              await mPipelineState.FireAsync(Command.Scan);
            return true;
        }
        /// <summary>
        /// Begins Information mode, which initally gathers existence,
        /// name, information, and battery level for all sensors.
        /// 
        /// Once all information is gathered, it continues to gather battery level once per second
        /// until the Stop InfoMode command is received. 
        /// 
        /// See Also: SensorData
        /// </summary>
        public async Task<bool> StartInformationStream()
        {
            if (FoundBadTransition(Command.InfoMode))
                return false;
            await mPipelineState.FireAsync(Command.InfoMode);
            return true;
        }
        /// <summary>
        /// Stops Information mode that will stop the battery levels from
        /// being collected, leaving out just provided nodes available for 
        /// </summary>
        public async Task<bool> StopInformationStream()
        {
            if (FoundBadTransition(Command.StopInfoMode))
                return false;
            await mPipelineState.FireAsync(Command.StopInfoMode);
            return true;
        }
        /// <summary>
        /// Returns all local trigger memory from system
        /// </summary>
        public TriggerStorage LocalTriggerMemory => mLocalMemory.Trigger;

        /// <summary>
        /// Automatically selects the input configurations for RF, Link, and BT if found
        /// </summary>
        /// <returns>Whether the Pipeline was configured by this method or not</returns>
        public bool ApplyInputConfigurations()
        {
            // The order of precedence is RF, then Link, then BT, then the simulator. Only the
            // first one present is configured.
            if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
            {
                if (mDataSources[SourceType.TRIGNO_RF] is TrignoCentroDataSource)
                {
                    // Centro uses the trigger settings read from local trigger memory. Other RF
                    // hardware gets legacy triggers with both flags false.
                    var ct = LocalTriggerMemory.Read();
                    var btc = new TrignoDsConfig();
                    btc.SetCentroTrigger(ct.InputTrigger, ct.StartOutputTrigger, ct.StopOutputTrigger, ct.IsEventButton1Enabled, ct.IsEventButton2Enabled, ct.BeaconSync);
                    btc.Trigger.SetStart(ct.IsStartInputTriggerEnabled);
                    btc.Trigger.SetStop(ct.IsStopInputTriggerEnabled);
                    return ApplyInputConfigurations(btc);
                }
                var ltc = new TrignoDsConfig();
                ltc.SetLegacyTrigger(false, false);
                return ApplyInputConfigurations(ltc);
            }
            if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
            {
                var ltc = new LinkDsConfig();
                return ApplyInputConfigurations(ltc);
            }
            if (mDataSources.ContainsKey(SourceType.TRIGNO_BT))
            {
                var ltc = new BTDsConfig();
                return ApplyInputConfigurations(ltc);
            }
            if (mDataSources.ContainsKey(SourceType.SIMULATED))
            {
                SimDsConfig ltc = new SimDsConfig();
                return ApplyInputConfigurations(ltc);
            }

            return false;
        }

        /// <summary>
        /// Configures the device in a specific method with a custom DataSourceConfig object
        /// </summary>
        /// <param name="dsConfig">The data source config object</param>
        /// <returns>Whether the pipeline was configured by this method or not</returns>
        public bool ApplyInputConfigurations(DataSourceConfig dsConfig)
        {
            if (FoundBadTransition(Command.ArmInputConfig))
                return false;

            SourceType stype = SourceType.UNDEFINED;
            switch (dsConfig.Type)
            {
                case ConfigType.Simulated:
                    if (mDataSources.ContainsKey(SourceType.SIMULATED))
                    {
                        stype = SourceType.SIMULATED;
                    }
                    break;
                case ConfigType.TrignoBle:
                    if (mDataSources.ContainsKey(SourceType.TRIGNO_BT))
                    {
                        stype = SourceType.TRIGNO_BT;
                    }
                    break;
                case ConfigType.TrignoRf:
                    if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
                    {
                        stype = SourceType.TRIGNO_RF;
                    }
                    break;
                case ConfigType.TrignoLink:
                    if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
                    {
                        stype = SourceType.TRIGNO_LINK;
                    }
                    break;
                case ConfigType.UNDEFINED:
                default:
                    if (mDataSources.ContainsKey(SourceType.UNDEFINED))
                    {
                        stype = SourceType.UNDEFINED;
                    }
                    break;
            }

            // An unmatched config type, or a source that is missing from this pipeline, leaves
            // stype UNDEFINED, and the call returns false without a transition.
            if (stype != SourceType.UNDEFINED)
            {
                // At least one component must be found, and at least one must be Allocated, before
                // the input configuration is accepted.
                if (mDataSources[stype].ComponentRegistry.Values.Count == 0)
                {
                    ApiTrace.Message($"{mDataSources[stype].Name} Error: no components found to configure in this datasource");
                    return false;
                }
                if (mDataSources[stype].ComponentRegistry.Values.Count(x => x.State == SelectionState.Allocated) == 0)
                {
                    ApiTrace.Message("Error: no components allocated for " + mDataSources[stype].Name + ", please select a component to continue");
                    return false;
                }
                mConfigurations[stype] = dsConfig;
                // With no explicit selection, the configured source alone becomes active.
                if (mActiveSources.Count == 0)
                {
                    mActiveSources = new List<SourceType>() { stype };
                }
                foreach (var dsType in mActiveSources)
                {
                    if (mDataSources.ContainsKey(dsType))
                    {
                        // The stored config is looked up by the source's own DSType, so every
                        // active source needs an entry in mConfigurations.
                        mDataSources[dsType].SetConfiguration(mConfigurations[mDataSources[dsType].DSType]);
                    }
                }
                // This moves Connected to InputsConfigured, where the entry actions configure the
                // data sources first and then the components.
                mPipelineState.Fire(Command.ArmInputConfig);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Configures the device for an output measure configuration. 
        /// or changes the frequency of the system BASED ON the state of the pipeline
        /// </summary>
        /// <param name="outConfig"></param>
        /// <returns>Whether the pipeline is configured or changes the </returns>
        public bool ApplyOutputConfigurations(OutputConfig outConfig)
        {
            // Wired analog channel settings are pushed to every Centro base before the state
            // check. They are sent even if the transition is then refused.
            if (mActiveSources.Contains(SourceType.TRIGNO_RF))
            {
                foreach (var ds in mDataSources.Values)
                {
                    if (ds is TrignoCentroDataSource)
                    {
                        for (var i = 0; i < (ds as TrignoCentroDataSource).mTrignoComms.Length; i++)
                        {
                            WiredAnalogInputSettings.SetWiredAnalogChannelConfiguration(ref (ds as TrignoCentroDataSource).mTrignoComms[i], (ds as TrignoCentroDataSource).mWiredAnalogInputSettings[i]);
                        }
                    }
                }
            }
            if (FoundBadTransition(Command.ArmOutputConfig))
                return false;

            mTransformManager.SetOutputConfig(outConfig);
            // Entering OutputsConfigured builds the transform topology and then immediately fires
            // Arm, so a successful call leaves the pipeline in Armed.
            mPipelineState.Fire(Command.ArmOutputConfig);

            return true;

        }

        public async Task<bool> DisarmPipeline()
        {
            if (FoundBadTransition(Command.Disarm))
                return false;
            await mPipelineState.FireAsync(Command.Disarm);

            return true;
        }

        public async Task<bool> Start()
        {
            if (FoundBadTransition(Command.Start))
                return false;

            // The run-time check runs after the transition check, so a bad state returns false
            // before a zero run time can throw.
            if (RunTime <= 0)
                throw new PipelineException("Error: Cannot Start Collection with a runtime of Zero or less...");

            await mPipelineState.FireAsync(Command.Start);

            return true;
        }

        public async Task<bool> Stop()
        {
            if (FoundBadTransition(Command.Stop))
                return false;
            await mPipelineState.FireAsync(Command.Stop);

            return true;
        }

        private bool InitDataSource(IEvrelixDevice ds, TRIGNO_TYPE priorityHardware = TRIGNO_TYPE.CENTRO)
        {
            ApiTrace.Message("Initializing new data source(s) . . . ");

            var nRfNodes = 0;
            var liteNodes = new int[0];
            var linkNodes = new int[0];
            var centroNodes = new int[0];
            BaseComms.CountConnectedBases(ref nRfNodes, ref liteNodes, ref linkNodes, ref centroNodes);

            // Only one RF hardware family is kept. With the default priority, Centro bases win
            // over base stations and Lite bases. The fallback prefers base stations over Lite, and
            // then Centro over base stations.
            if (priorityHardware == TRIGNO_TYPE.CENTRO && centroNodes.Count() > 0)
            {
                nRfNodes = 0;
                liteNodes = new int[0];
            }
            else if (priorityHardware == TRIGNO_TYPE.BASESTATION && nRfNodes > 0)
            {
                liteNodes = new int[0];
                centroNodes = new int[0];
            }
            else if (priorityHardware == TRIGNO_TYPE.LITE && liteNodes.Count() > 0)
            {
                nRfNodes = 0;
                centroNodes = new int[0];
            }
            else
            {
                if (nRfNodes > 0)
                {
                    liteNodes = new int[0];
                }
                if (centroNodes.Count() > 0)
                {
                    nRfNodes = 0;
                }
            }

            foreach (var type in ds.CurrentSourceTypes)
            {
                switch (type)
                {
                    #region BT
                    case SourceType.TRIGNO_BT:
                        mDataSources.Add(type, new TrignoBtDataSource((IAdapter)ds.SourceTemplate, ds.PipelineIdentifier));
                        mConfigurations.Add(type, new BTDsConfig());
                        break;
                    #endregion
                    #region RF
                    case SourceType.TRIGNO_RF:
                        var bmls = mLocalMemory.Settings.Settings.IsBaseMemoryEnabled ? (LocalMemory.BaseMemory.IBaseMemoryLocalStorage)new LocalMemory.BaseMemory.BaseMemoryLocalStorage(mLocalMemory.TrignoSystemState) : new LocalMemory.BaseMemory.DisabledBaseMemoryLocalStorage(false);
                        ApiTrace.Message("Base memory is '" + (mLocalMemory.Settings.Settings.IsBaseMemoryEnabled ? "ENABLED" : "DISABLED") + "'");
                        if (centroNodes.Length != 0)
                        {
                            var tBases = new BaseComms[centroNodes.Length];
                            for (var i = 0; i < centroNodes.Length; i++)
                            {
                                tBases[i] = new BaseComms(i, TRIGNO_TYPE.CENTRO);
                            }
                            mDataSources.Add(type, new TrignoCentroDataSource(tBases, ds.PipelineIdentifier, bmls));
                            mConfigurations.Add(type, new TrignoDsConfig());
                        }
                        else if (nRfNodes > 0)
                        {
                            var tBases = new BaseComms[nRfNodes];
                            for (var i = 0; i < nRfNodes; i++)
                            {
                                tBases[i] = new BaseComms(i, TRIGNO_TYPE.BASESTATION);
                            }
                            mDataSources.Add(type, new TrignoRfDataSource(tBases, ds.PipelineIdentifier, bmls));
                            mConfigurations.Add(type, new TrignoDsConfig());
                        }
                        else
                        {
                            // This branch is reached only when there are no Centro and no
                            // base-station nodes, so in effect it holds just the Lite bases,
                            // indexed by their reported ids.
                            var tBases = new BaseComms[nRfNodes + liteNodes.Length];
                            for (var i = 0; i < nRfNodes; i++)
                            {
                                tBases[i] = new BaseComms(i, TRIGNO_TYPE.BASESTATION);
                            }
                            var index = 0;
                            foreach (var id in liteNodes)
                            {
                                tBases[nRfNodes + index] = new BaseComms(id, TRIGNO_TYPE.LITE);
                                index++;
                            }
                            mDataSources.Add(type, new TrignoRfDataSource(tBases, ds.PipelineIdentifier, bmls));
                            mConfigurations.Add(type, new TrignoDsConfig());
                        }
                        break;
                    #endregion
                    #region LINK
                    case SourceType.TRIGNO_LINK:
                        var linkBaseList = new BaseComms[linkNodes.Length];
                        var linkBaseCount = 0;
                        foreach (var id in linkNodes)
                        {
                            linkBaseList[linkBaseCount] = new BaseComms(id, TRIGNO_TYPE.LINK);
                            var size = 0;
                            var out1 = new byte[0];
                            // A base that does not answer PING gets a soft reset and a one-second
                            // pause. It is added either way.
                            if (linkBaseList[linkBaseCount].SendCommandWithReply(PACKET_TYPE.PING, 0, out1, out size) != ERROR_CODE.SUCCESS)
                            {
                                linkBaseList[linkBaseCount].SendCommandWithReply(PACKET_TYPE.SOFT_RESET, 0, out1, out size);
                                Thread.Sleep(1000);
                            }
                            linkBaseCount++;
                        }

                        // A Link data source is registered only if at least one Link base was
                        // found, but its configuration is always added. This keeps OnUnconfigure
                        // able to reset every key.
                        if (linkBaseCount > 0)
                        {
                            mDataSources.Add(type, new TrignoLinkDataSource(linkBaseList, ds.PipelineIdentifier));
                        }
                        // The config is registered even without a data source, so mConfigurations
                        // can hold keys that mDataSources lacks.
                        mConfigurations.Add(type, new LinkDsConfig());
                        break;
                    #endregion
                    #region SIMULATED
                    case SourceType.SIMULATED:
                        mDataSources.Add(type, new SimulatedDataSource(ds.PipelineIdentifier));
                        mConfigurations.Add(type, new SimDsConfig());
                        break;
                    #endregion
                    case SourceType.UNDEFINED:
                        break;
                    default:
                        // Any source type not handled above aborts construction.
                        throw new ArgumentOutOfRangeException();
                }
            }


            /// verify if the RF is setup correctly
            if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
            {
                // An RF source with no devices is dropped along with its configuration, so the RF
                // manager getters throw instead of returning an empty source.
                if ((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).DeviceCount < 1)
                {
                    mDataSources.Remove(SourceType.TRIGNO_RF);
                    mConfigurations.Remove(SourceType.TRIGNO_RF);
                }
            }

            // This stays -1 when no row key contains " ID".
            var linkBaseId = -1;
            /// verify if both RF and Link are configured together
            if (mDataSources.ContainsKey(SourceType.TRIGNO_RF) && mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
            {
                var hasCentro = false;
                // Only the first RF device's info row is examined. The " ID" row gives the base id
                // passed to the Link source, and any "Centro" row marks Centro hardware.
                foreach (var row in (mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).Info[0].Keys)
                {
                    if (row.Contains(" ID"))
                    {
                        // int.Parse throws if the value under an " ID" key is not numeric, and
                        // that aborts construction.
                        linkBaseId = int.Parse((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).Info[0][row]);
                    }
                    if (row.Contains("Centro"))
                    {
                        hasCentro = true;
                    }
                }
                (mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).GetBaseFrequencies(0, out int custom_1, out int custom_2, out int ble1, out int ble2);
                // Frequencies come back in MHz. The Link subsystem takes offsets from 2400, so
                // 2402 MHz becomes 2.
                custom_1 -= 2400;
                custom_2 -= 2400;
                ble1 -= 2400;
                ble2 -= 2400;
                (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).SetFrequencies(linkBaseId, custom_1, custom_2, ble1, ble2, hasCentro);
                (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).SetBLEfrequencySet(custom_1, custom_2, ble1, ble2);
            }
            else if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
            {
                (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).AllowUnsynchronizedData = true;
            }
            /// the active sources are reset to none
            mActiveSources = new List<SourceType>();
            return true;
        }

        private bool InitStateMachine()
        {
            #region Define the states and their transitions of the pipeline state machine.
            try
            {
                ApiTrace.Message("Initializing State Machine...");
                mPipelineState = new StateMachine<ProcessState, Command>(ProcessState.Off);

                #region Define what happens in the Off process state

                ApiTrace.Message("Initializing Off State...");
                mPipelineState.Configure(ProcessState.Off)
                    .Permit(Command.Scan, ProcessState.Connected); //on scan move to connect

                #endregion

                #region Define what happens in the Connected process state

                ApiTrace.Message("Initializing Connected State...");
                // Connected is re-entered on Scan, InfoMode and StopInfoMode. Each entry runs only
                // the action tied to the trigger that caused it.
                mPipelineState.Configure(ProcessState.Connected)
                    .OnEntryFromAsync(Command.Scan, async () => { await OnConnect(); })
                    .OnEntryFromAsync(Command.InfoMode, async () => { await StartInformationMode(); })
                    .OnEntryFromAsync(Command.StopInfoMode, async () => { await StopInformationMode(); })
                    .OnEntryFromAsync(Command.Disarm, async () => { await OnUnconfigure(); })
                    .Permit(Command.ArmInputConfig, ProcessState.InputsConfigured)
                    .PermitReentry(Command.Scan)
                    .PermitReentry(Command.InfoMode)
                    .PermitReentry(Command.StopInfoMode);//on scan move to configured
                #endregion

                #region Define what happens in the Configured process state
                ApiTrace.Message("Initializing Input Configuration State...");
                mPipelineState.Configure(ProcessState.InputsConfigured)
                    .OnEntryFrom(Command.ArmInputConfig, OnConfigureDataSource)
                    .OnEntryFrom(Command.ArmInputConfig, OnConfigureComponents)
                    .Permit(Command.Disarm, ProcessState.Connected) //disarm move to connected
                    .Permit(Command.ArmOutputConfig, ProcessState.OutputsConfigured);//go from outputs to configured
                #endregion

                #region Define what happens in the Armed process state
                ApiTrace.Message("Initializing Output Configuration State...");
                mPipelineState.Configure(ProcessState.OutputsConfigured)
                    .OnEntryFrom(Command.ArmOutputConfig, OnConfigureTransforms)
                    .OnEntryFrom(Command.ArmOutputConfig, OnArm)
                    .Permit(Command.Arm, ProcessState.Armed)//on arm from config move to ready
                    .Permit(Command.Disarm, ProcessState.Connected); //disarm move to connected
                #endregion

                #region Define what happens in the Ready process state
                ApiTrace.Message("Initializing Ready State...");
                mPipelineState.Configure(ProcessState.Armed)
                    .Permit(Command.Start, ProcessState.Running) //start moves to Run
                    .Permit(Command.Disarm, ProcessState.Connected); //disarm moves to connected
                #endregion  

                #region Define what happens in the Running process state
                ApiTrace.Message("Initializing Running State...");
                // Running allows only Stop and Timeout, so Disarm during a collection is refused.
                mPipelineState.Configure(ProcessState.Running)
                    .OnEntry(OnRun)
                    .Permit(Command.Stop, ProcessState.Finished) //on no errors stop and move to finish  
                    .Permit(Command.Timeout, ProcessState.Finished);//on timeout move to finish on timout
                #endregion

                #region Define what happens in the Finished process state
                ApiTrace.Message("Initializing Finished State...");
                mPipelineState.Configure(ProcessState.Finished)
                    .OnEntryFrom(Command.Stop, async () => { await OnFinish(); })
                    .OnEntryFrom(Command.Timeout, async () => { await OnTimeout(); })
                    .Permit(Command.ArmOutputConfig, ProcessState.Armed);
                #endregion
            }
            catch (Exception)
            {

                ApiTrace.Message("State Machine could not be initialized...");
                return false;
            }
            #endregion

            return true;
        }

        private bool InitTransformManager()
        {
            try
            {
                mTransformManager = new TransformManager();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool InitLogFile(IFileThing filething)
        {
            try
            {
                mFileThing = filething;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task OnConnect()
        {
            var tasks = new Task[mDataSources.Count];
            var i = 0;
            foreach (var ds in mDataSources.Values)
            {
                // Each source scans on its own thread-pool task, and the scan-complete event fires
                // only after all of them finish. A fault in any scan surfaces from WhenAll as an
                // AggregateException.
                tasks[i] = Task.Run(() => { ds.Scan().Wait(); });
                ++i;
            }
            await Task.WhenAll(tasks);
            PipelineScanCompleted(this, new ScanCompletedEvent() { msg = "Pipeline Scan Complete.", });
        }

        private async Task StartInformationMode()
        {
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    await mDataSources[type].InformationMode();
                }
            }
        }

        private async Task StopInformationMode()
        {
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    await mDataSources[type].StopInfoMode();
                }
            }
        }

        private async Task OnUnconfigure()
        {
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    mDataSources[type].UnconfigureComponents();
                }
            }
            // The keys are copied to an array because entries are reassigned while iterating.
            // Every type goes back to a default config.
            foreach (var type in mConfigurations.Keys.ToArray())
            {
                switch (type)
                {
                    case SourceType.SIMULATED:
                        mConfigurations[type] = new SimDsConfig();
                        break;
                    case SourceType.TRIGNO_BT:
                        mConfigurations[type] = new BTDsConfig();
                        break;
                    case SourceType.TRIGNO_RF:
                        mConfigurations[type] = new TrignoDsConfig();
                        break;
                    case SourceType.TRIGNO_LINK:
                        mConfigurations[type] = new LinkDsConfig();
                        break;
                }
            }
            mTransformManager.ResetTransforms();
            // Clearing the active sources means the next input configuration falls back to RF-only
            // unless a selection is made again.
            mActiveSources.Clear();
        }

        private void OnConfigureTransforms()
        {
            mTransformManager.GenerateTopology();
        }

        private void OnConfigureComponents()
        {
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    mDataSources[type].ConfigureComponents();
                }
            }
            // Double-time is copied from RF to Link only when both exist and both are active.
            if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK) && mDataSources.ContainsKey(SourceType.TRIGNO_RF) && mActiveSources.Contains(SourceType.TRIGNO_LINK) && mActiveSources.Contains(SourceType.TRIGNO_RF))
            {
                (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).SetDoubleTime((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).DoubleTimeActive());
            }
        }

        private void OnConfigureDataSource()
        {
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    mDataSources[type].ConfigureDatasource();
                }
            }
        }

        /// <summary>
        /// This fires from inside an entry action. Stateless queues it by default and runs it after
        /// the current transition completes.
        /// </summary>
        private void OnArm()
        {
            mPipelineState.Fire(Command.Arm);
        }

        /// <summary>
        /// This is async void because Stateless's OnEntry takes an Action. The Start call returns
        /// once the tasks are launched, not when the collection ends.
        /// </summary>
        private async void OnRun()
        {
            mFrameQueue = new BlockingCollection<Frames.FwFrame>();
            mConsumer = new Consumer(mDeviceType.PipelineIdentifier);
            // The collection token expires at twice the run time, so a 10 s run is force-cancelled
            // after 20,000 ms if the readers and consumer have not finished by then.
            cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(RunTime * 1000 * 2));
            mConsumer.SendData += RaiseDataReady;
            mConsumer.ConsumerComplete += RaiseConsumerComplete;
            CollectionStarted(this, new CollectionStartedEvent());
            if (mActiveSources.Count == 0)
                mActiveSources = mDataSources.Keys.ToList();
            // The consumer always takes the last slot, at index mActiveSources.Count, so one slot
            // is reserved beyond the readers.
            var outTasks = new Task[mActiveSources.Count + 1];
            var outTaskId = 0;
            var outOfDateSensors = new Dictionary<string, (string, string)>();
            foreach (var dstype in mActiveSources)
            {
                if (mDataSources.ContainsKey(dstype))
                {
                    // Each reader gets the same queue, the same outOfDateSensors dictionary and
                    // the same token. Stopping a collection depends on cancelling cts or on
                    // StopReadFrames.
                    outTasks[outTaskId] = Task.Run(() => { mDataSources[dstype].ReadFrames(mFrameQueue, outOfDateSensors, cts).Wait(); });
                    ++outTaskId;
                }
            }
            // The consumer is given the run time and the start time so it can decide when the
            // collection ends. When it finishes, ConsumerComplete drives the Timeout transition
            // unless Stop already ran.
            outTasks[mActiveSources.Count] = Task.Run(() => mConsumer.Start(mFrameQueue, RunTime, DateTime.Now, cts));
            // This waits for every reader and the consumer. Only then is the machine moved back to
            // Armed, which allows another Start without re-running the input configuration.
            await Task.WhenAll(outTasks);
            // ArmOutputConfig is the only transition out of Finished, and it leads straight to
            // Armed. This fires synchronously inside an async void entry action, so any exception
            // from here on cannot be observed by the caller of Start.
            mPipelineState.Fire(Command.ArmOutputConfig);
            TimeAlignmentUtility.Reset();
            CollectionComplete(this, new CollectionCompleteEvent() { msg = "Data Collection Complete." });
        }
        
        private async Task OnFinish()
        {
            // The flag tells RaiseConsumerComplete that the consumer finished because of Stop, so
            // it must not also fire Timeout. Without it, the Stop path would try a second
            // transition out of Finished.
            mIsStopFromOutside = true;
            ApiTrace.Message("PipelineController OnFinish");
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    await mDataSources[type].StopReadFrames();
                }
            }
            // Cancellation comes after every source has stopped reading, so the consumer drains
            // whatever the readers already queued before its token trips.
            cts.Cancel();
        }

        private async Task OnTimeout()
        {
            ApiTrace.Message("PipelineController OnTimeout");
            foreach (var type in mActiveSources)
            {
                if (mDataSources.ContainsKey(type))
                {
                    await mDataSources[type].StopReadFrames();
                }
            }
        }

        /// <summary>
        /// Sources are destroyed and the state machine is rebuilt back to Off. The old machine's
        /// configuration is discarded.
        /// </summary>
        private async Task OnDisconnect()
        {
            if (cts != null) cts.Cancel();
            foreach (var ds in mDataSources.Values)
            {
                await ds.Destroy();
            }
            if (!InitStateMachine())
            {
                throw new PipelineException("Error in State Machine Initialization...");
            }
        }

        private void RaiseDataReady(object sender, ComponentDataReadyEventArgs e)
        {
            CollectionDataReady(this, e);
        }

        /// <summary>
        /// This is reached either after Stop, where the flag is set and cleared here once, or on
        /// natural expiry, where Timeout moves Running to Finished.
        /// </summary>
        private void RaiseConsumerComplete(object sender, ConsumerCompleteEventArgs e)
        {
            if (mIsStopFromOutside)
            {
                mIsStopFromOutside = false;
                return;
            }
            mPipelineState.Fire(Command.Timeout);
        }
        /// <summary>
        /// Change actual devices rf frequency set
        /// </summary>
        /// <param name="freqSet">The frequency set enum specifying the mode to change the device(s)</param>
        /// <param name="overrideIndex">The index of the device to set only, when no device specifies all rf based devices</param>
        /// <returns>whether the frequency set was set correctly to the devices</returns>
        public bool ChangeFrequencySet(FREQUENCY_SETS freqSet, int overrideIndex = -1)
        {
            var foundRF = true;
            // Without an index every RF and Link device is set.
            if (overrideIndex == -1)
            {
                foreach (var ds in mDataSources.Values)
                {
                    if (ds is TrignoRfDataSource)
                    {
                        for (int i = 0; i < (ds as TrignoRfDataSource).DeviceCount; i++)
                        {
                            // foundRF starts true and is ANDed with every result, so it is true only
                            // if every device succeeded. With no RF or Link source it stays true.
                            foundRF &= (ds as TrignoRfDataSource).ChangeFrequencySet(i, freqSet);
                        }
                    }
                    else if (ds is TrignoLinkDataSource)
                    {
                        foundRF &= (ds as TrignoLinkDataSource).SetBLEfrequencySet(freqSet);
                    }
                }
            }
            // When an index is given, only that device is set.
            if (overrideIndex != -1)
            {
                foreach (var ds in mDataSources.Values)
                {
                    if (ds is TrignoRfDataSource)
                    {
                        foundRF &= (ds as TrignoRfDataSource).ChangeFrequencySet(overrideIndex, freqSet);
                    }
                }
            }
            return foundRF;
        }
        /// <summary>
        /// This erases all flash memory on all datasources
        /// this could be used for front end applications
        /// </summary>
        /// <returns></returns>
        public bool EraseAllFlashMemory()
        {
            var result = true;
            foreach (var type in mDataSources.Keys)
            {
                // Every source is asked to erase, even after one fails. The result is true only if
                // all succeed.
                result &= mDataSources[type].EraseMemory(0);
            }
            return result;
        }
    }
}
