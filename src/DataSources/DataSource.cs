/*
 * Holds the registry of components for one device source, raises component and data events to
 * subscribers, and declares the abstract operations that concrete sources implement for scanning,
 * configuring, selecting and streaming. Components enter through AddPhysicalComponent or
 * UpdateComponent and leave through RemovePhysicalComponent or LostComponent. Each of these paths
 * edits ComponentRegistry and raises events through ProcessComponentEvent, and each registered
 * component forwards its property changes as ComponentPropChanged. Selection calls first check
 * that the pipeline resolved by PipelineIdentifier is Connected, then hand off to the subclass.
 * ProcessFrameData routes queued frames of this source's type either to an RF diagnostic table or
 * to the matching component's parser, and LatestFirmware compares dash-separated hexadecimal
 * revision strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Configurations;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno.MemoryManager;

namespace SolmeLix.DataSources
{
    internal abstract class DataSource
    {
        /// <summary>
        /// ProcessComponentEvent handles only Added, Removed, ScanComplete, Lost and NotResponding;
        /// passing Selected or Deselected reaches its default branch and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected enum ComponentEvent
        {
            Added,
            Removed,
            Selected,
            Deselected,
            ScanComplete,
            Lost,
            NotResponding
        }
        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers calls that
        /// no-op rather than a null reference; ComponentDebug and ProcessComponentEvent rely on
        /// this and invoke the events without null checks.
        /// </summary>
        public event EventHandler<ComponentAddedEventArgs> ComponentAdded = delegate { };

        public event EventHandler<ComponentRemovedEventArgs> ComponentRemoved = delegate { };

        public event EventHandler<ComponentScanCompletedEventArgs> ComponentScanComplete = delegate { };

        public event EventHandler<ComponentDebuggingStuff> ComponentDebugging = delegate { };

        public event EventHandler<ComponentLostEventArgs> ComponentLost = delegate { };

        public event EventHandler<ComponentPropChangedEventArgs> ComponentPropChanged = delegate { };

        public event EventHandler<ComponentNotRespondingArgs> ComponentNotResponding = delegate { };

        /// <summary>
        /// Keyed by Component.Id. Every add, replace and remove in this class goes through this
        /// dictionary, and MaxSampleRate, ProcessFrameData and the selection calls read from it.
        /// </summary>
        internal ConcurrentDictionary<Guid, Component> ComponentRegistry = new ConcurrentDictionary<Guid, Component>();

        /// <summary>
        /// Keyed by the same Id as ComponentRegistry; SetConfiguration(Component, ComponentConfig)
        /// inserts or replaces entries, and ComponentConfigurations maps them back to Component
        /// instances.
        /// </summary>
        internal ConcurrentDictionary<Guid, ComponentConfig> ConfigurationRegistry =
            new ConcurrentDictionary<Guid, ComponentConfig>();

        private int ComponentSelectionFailedTimeout = 5000;

        public event EventHandler<DataReadyEventArgs> DataReady = delegate { };

        internal int AdaptiveScanTime = 10;
        internal MemoryManager mDeviceMemory = new MemoryManager();

        /// <summary>
        /// ProcessFrameData skips frames whose DSType differs from this value; a subclass sets it
        /// in its constructor, as SimulatedDataSource does.
        /// </summary>
        internal SourceType DSType = SourceType.UNDEFINED;

        public DataSource(string name, string pipelineId)
        {
            Name = name;
            PipelineIdentifier = pipelineId;
        }

        public IFileThing Pointer;

        internal string Name;

        /// <summary>
        /// Key used to resolve the owning Pipeline from PortableIoc in SelectComponentAsync and
        /// DeselectComponentAsync.
        /// </summary>
        internal string PipelineIdentifier;

        public List<Dictionary<string, string>> Info;
        internal DataSourceConfig DsConfig;

        #region Overridable Functions
        protected virtual void OnDataReady(DataReadyEventArgs e)
        {
            DataReady?.Invoke(this, e);
        }

        internal virtual void SetConfiguration(DataSourceConfig config)
        {
            DsConfig = config;
        }
        #endregion

        #region Data Source Class Definitions
        internal abstract Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string version, string info)> outOfDateSensors, CancellationTokenSource cts);

        internal abstract Task StopReadFrames();

        internal abstract void ConfigureDatasource();

        internal abstract void ConfigureComponents();

        internal abstract void UnconfigureComponents();

        internal abstract Task<bool> ScanForComponents();

        internal abstract Task<bool> StreamInformation();

        internal abstract Task<bool> StopStreamingInformation();

        internal abstract Task<bool> EnableSelectedComponent(Component component);

        internal abstract Task<bool> DisableSelectedComponent(Component component);

        internal abstract Task Destroy();
        #endregion

        #region Static Event Management
        internal virtual Dictionary<uint, List<EventData>> GetStaticEvents()
        {
            return new Dictionary<uint, List<EventData>>();
        }
        #endregion

        #region Sources Abstracted Functions
        internal virtual bool AddPhysicalComponent(Component component)
        {
           return AddComponent(component);
        }

        /// <summary>
        /// Membership is tested by equality against the registry values rather than by Id, so an
        /// object that is not in the registry gets false even when its Id is registered.
        /// </summary>
        internal virtual bool RemovePhysicalComponent(Component component)
        {
            if (!ComponentRegistry.Values.Contains(component))
                return false;
            return RemoveComponent(component);
        }

        /// <summary>
        /// Registered components raise PropertiesAvailable, and this handler re-publishes it as
        /// this source's ComponentPropChanged, using the Trigno RF properties carried by the event.
        /// </summary>
        private void Component_PropertiesAvailable(object sender, ComponentPropChangedEventArgs e)
        {
            ProcessComponentPropertyChange(e.Component, e.GetTrignoRf());
        }

        /// <summary>
        /// Returns false for an unknown Id. With removeComponent true, subscribers see Removed
        /// before Lost; with false the entry stays registered and only Lost is raised.
        /// </summary>
        internal bool LostComponent(Component component, bool removeComponent = true)
        {
            if (!ComponentRegistry.ContainsKey(component.Id))
            {
                return false;
            }

            if (removeComponent)
                RemoveComponent(component);
            ProcessComponentEvent(ComponentEvent.Lost, component);
            return true;
        }

        /// <summary>
        /// Swaps in a new instance under an existing Id. The handler is detached from the old
        /// instance first so that it stops forwarding property changes, and is then attached to the
        /// new one. Subscribers receive Added, not a separate update event, and an unknown Id
        /// returns false without registering anything.
        /// </summary>
        internal bool UpdateComponent(Component component)
        {
            if (!ComponentRegistry.ContainsKey(component.Id))
            {
                return false;
            }

            ComponentRegistry[component.Id].PropertiesAvailable -= Component_PropertiesAvailable;
            ComponentRegistry[component.Id] = component;
            component.PropertiesAvailable += Component_PropertiesAvailable;
            ProcessComponentEvent(ComponentEvent.Added, component);
            return true;
        }

        internal bool ContainComponent(Guid id)
        {
            return ComponentRegistry.ContainsKey(id);
        }

        /// <summary>
        /// Returns null for an unknown Id instead of throwing.
        /// </summary>
        internal Component GetComponent(Guid id)
        {
            if (!ComponentRegistry.ContainsKey(id))
            {
                return null;
            }
            return ComponentRegistry[id];
        }

        /// <summary>
        /// A snapshot array of Ids; later changes to the registry do not alter an array already
        /// returned.
        /// </summary>
        internal Guid[] ComponentIdList => ComponentRegistry.Keys.ToArray();

        /// <summary>
        /// Selected means State is Allocated; an unknown Id reads as not selected.
        /// </summary>
        internal bool IsComponentSelected(Guid id)
        {
            if (!ComponentRegistry.ContainsKey(id))
            {
                return false;
            }

            return ComponentRegistry[id].State == SelectionState.Allocated;
        }

        public void ComponentDebug(string message)
        {
            ComponentDebugging.Invoke(this, new ComponentDebuggingStuff { Message = message });
        }
        public virtual bool CancelledPairingCleanup()
        {
            return false;
        }

        public virtual bool EraseMemory(int baseIndex = 0)
        {
            return true;
        }

        #endregion
        /// <summary>
        /// Builds a new dictionary on each read, turning the Id of each configuration back into its
        /// registered Component through GetComponent.
        /// </summary>
        public Dictionary<Component, ComponentConfig> ComponentConfigurations
        {
            get
            {
                var temp = new Dictionary<Component, ComponentConfig>();
                foreach (var kvpConfig in ConfigurationRegistry)
                {
                    temp.Add(GetComponent(kvpConfig.Key), kvpConfig.Value);
                }
                return temp;
            }
        }
        /// <summary>
        /// Largest rate among bound channels of Allocated components, or 0 when there are none.
        /// SensorTrignoRfGen2 channels use NativeSampleRate and other channels use SampleRate; when
        /// a channel's SampleRate is 0, the chosen rate is quartered. Example: a Gen2 channel with
        /// NativeSampleRate 2000 and SampleRate 0 contributes 500, while one with SampleRate 1000
        /// contributes its native 2000.
        /// </summary>
        internal double MaxSampleRate
        {
            get
            {
                double max = 0;
                foreach (var kvpComponent in ComponentRegistry
                    .Where((component) => component.Value.State == SelectionState.Allocated))
                {
                    foreach (var channel in kvpComponent.Value.Chans)
                    {
                        if (channel.IsBound)
                        {
                            double sr = kvpComponent.Value is SolmeLix.Components.TrignoRf.SensorTrignoRfGen2 ? channel.NativeSampleRate : channel.SampleRate;
                            if (channel.SampleRate == 0)
                            {
                                max = Math.Max(max, sr / 4);
                            }
                            else
                                max = Math.Max(max, sr);
                        }
                    }
                }
                return max;
            }
        }

        protected abstract Dictionary<string, string> LoadDeviceInfo();

        /// <summary>
        /// Scan, InformationMode and StopInfoMode await the subclass operation and discard its bool
        /// result.
        /// </summary>
        public async Task Scan()
        {
            await ScanForComponents();
        }

        public async Task InformationMode()
        {
            await StreamInformation();
        }

        public async Task StopInfoMode()
        {
            await StopStreamingInformation();
        }

        /// <summary>
        /// outOfDateSensors, recovering and repairSensors are used only for ScanComplete, whose
        /// arguments carry the ComponentRegistry dictionary itself rather than a copy.
        /// </summary>
        protected void ProcessComponentEvent(ComponentEvent e, Component c, Dictionary<string, (string version, string info)> outOfDateSensors = null, bool recovering = false, bool repairSensors = false)
        {
            switch (e)
            {
                case ComponentEvent.Added:
                    ComponentAdded(this, new ComponentAddedEventArgs { Component = c });
                    break;
                case ComponentEvent.Removed:
                    ComponentRemoved(this, new ComponentRemovedEventArgs { Component = c });
                    break;
                case ComponentEvent.ScanComplete:
                    ComponentScanComplete(this, new ComponentScanCompletedEventArgs { ComponentDictionary = ComponentRegistry, OutOfDateSensors = outOfDateSensors, IsRecovering = recovering, RepairSensors = repairSensors});
                    break;
                case ComponentEvent.Lost:
                    ComponentLost(this, new ComponentLostEventArgs { Component = c });
                    break;
                case ComponentEvent.NotResponding:
                    ComponentNotResponding.Invoke(this, new ComponentNotRespondingArgs { Component = c });
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e), e, null);
            }
        }

        protected void ProcessComponentPropertyChange(Component comp, ComponentProperties properties)
        {
            ComponentPropChanged(this, new ComponentPropChangedEventArgs(properties) { Component = comp });
        }

        /// <summary>
        /// Walks the frames queued at FrameQ.Q[frameIdx] and skips those from other source types.
        /// RF diagnostic frames are gathered into RadioData by frame number and then by slot,
        /// creating the inner table on first use; a repeated frame number and slot pair throws from
        /// Dictionary.Add. All other frames go to the registered component's ParseFrames.
        /// </summary>
        internal void ProcessFrameData(FrameQueue FrameQ, int frameIdx,
            Dictionary<uint, Dictionary<int, string>> RadioData)
        {
            for (var idx = 0; idx < FrameQ.Q[frameIdx].Count; idx++)
            {
                if (DSType == FrameQ.Q[frameIdx][idx].DSType)
                {
                    if (FrameQ.Q[frameIdx][idx].ComponentId == TrignoRfDataSource.RfDiagnosticGuid)
                    {
                        if (!RadioData.ContainsKey(FrameQ.Q[frameIdx][idx].FrameNumber))
                        {
                            RadioData.Add(FrameQ.Q[frameIdx][idx].FrameNumber, new Dictionary<int, string>());
                        }
                        RadioData[FrameQ.Q[frameIdx][idx].FrameNumber].Add(((RFDiagnosticFrame)FrameQ.Q[frameIdx][idx]).Slot, ((RFDiagnosticFrame)FrameQ.Q[frameIdx][idx]).RadioData);
                    }
                    // A frame of a unit removed during the run is dropped.
                    else if (ComponentRegistry.TryGetValue(FrameQ.Q[frameIdx][idx].ComponentId, out Component component))
                    {
                        component.ParseFrames(FrameQ.Q[frameIdx][idx]);
                    }
                }
            }
        }

        #region Device API 

        #region Component API
        /// <summary>
        /// Returns false unless the pipeline is Connected, and also returns false for an
        /// unregistered component without calling EnableSelectedComponent. The subclass result is
        /// passed back unchanged and logged only on success.
        /// </summary>
        public async Task<bool> SelectComponentAsync(Component component)
        {
            if (PortableIoc.Instance.Resolve<Pipelines.Pipeline>(PipelineIdentifier).CurrentState != Pipelines.Pipeline.ProcessState.Connected)
            {
                ApiTrace.Message("PipelineController Not in Connect State, operation declined");
                return false;
            }
            if (this.ComponentRegistry.ContainsKey(component.Id))
            {
                bool enabled = await EnableSelectedComponent(component);
                if (enabled)
                    ApiTrace.Message("Component {0} Selected", component.Id);
                return enabled;
            }
            return false;
        }

        /// <summary>
        /// Applies the same Connected and registry checks as selection; an unregistered component
        /// is logged and yields false.
        /// </summary>
        public async Task<bool> DeselectComponentAsync(Component component)
        {

            if (PortableIoc.Instance.Resolve<Pipelines.Pipeline>(PipelineIdentifier).CurrentState != Pipelines.Pipeline.ProcessState.Connected)
            {
                ApiTrace.Message("PipelineController Not in Connect State, operation declined");
                return false;
            }
            if (this.ComponentRegistry.ContainsKey(component.Id))
            {
                return await DisableSelectedComponent(component);
            }
            ApiTrace.Message("Error: Component not in registry");
            return false;
        }

        /// <summary>
        /// When the Id is already registered, the indexer replaces the entry and the following
        /// TryAdd does nothing. In either case the handler is attached to the passed instance and
        /// Added is raised, so a replacement also returns true.
        /// </summary>
        private bool AddComponent(Component component)
        {
            if (this.ComponentRegistry.ContainsKey(component.Id))
            {
                try
                {
                    this.ComponentRegistry[component.Id] = component;
                }
                catch
                {
                    return false;
                }
            }
            ApiTrace.Message("component added:{0}", component.Id);
            this.ComponentRegistry.TryAdd(component.Id, component);
            component.PropertiesAvailable += Component_PropertiesAvailable;
            ProcessComponentEvent(ComponentEvent.Added, component);
            return true;
        }

        /// <summary>
        /// Removes by Id, detaches the property handler from the passed instance and raises
        /// Removed; an unknown Id returns false and raises no event.
        /// </summary>
        private bool RemoveComponent(Component component)
        {
            if (!this.ComponentRegistry.ContainsKey(component.Id))
            {
                return false;
            }
            ApiTrace.Message("component removed:{0}", component.Id);
            ComponentRegistry.TryRemove(component.Id, out Component removedComponent);
            component.PropertiesAvailable -= Component_PropertiesAvailable;
            ProcessComponentEvent(ComponentEvent.Removed, component);
            return true;
        }
        #endregion
        #endregion

        /// <summary>
        /// Inserts or replaces the configuration under the component's Id, and always returns true.
        /// </summary>
        public bool SetConfiguration(Component component, ComponentConfig config)
        {
            if (this.ConfigurationRegistry.ContainsKey(component.Id))
            {
                ConfigurationRegistry[component.Id] = config;
            }
            else
            {
                ConfigurationRegistry.TryAdd(component.Id, config);
            }
            return true;
        }
    }


    /// <summary>
    /// Latest firmware revisions as dash-separated hexadecimal major-minor pairs; multi-part
    /// entries list several revisions separated by '|'.
    /// </summary>
    public static class LatestFirmware
    {
        public static string LegacyIM = "25-66";
        public static string Legacy = "30-18";
        public static string Avanti = "40-44";
        public static string Base = "29-19 | 15-06 | 08-06 | 20-08";
        public static string Centro = "06-00-00 | 04-00 ";
        public static string Maize = "60-29";

        /// <summary>
        /// Spaces are removed from both strings, then revisions are compared position by position
        /// over the segments of latest. Each segment is split at '-' and both halves are parsed as
        /// hexadecimal; test fails if any major differs or if its minor is lower. Example: with
        /// latest "1A-05", test "1A-0C" passes because 0x0C = 12 is at least 5, while "1B-0C" fails
        /// on the major.
        /// </summary>
        public static bool CheckFirmware(string latest, string test)
        {
            test = test.Replace(" ","");
            var testRevisions = test.Split('|');
            latest = latest.Replace(" ","");
            var latestRevisions = latest.Split('|');

            for (int i = 0; i < latestRevisions.Length; i++)
            {
                var testVer = testRevisions[i].Split('-');
                var testMajor = int.Parse(testVer[0], System.Globalization.NumberStyles.HexNumber);
                var testMinor = int.Parse(testVer[1], System.Globalization.NumberStyles.HexNumber);

                var latestVer = latestRevisions[i].Split('-');
                var latestMajor = int.Parse(latestVer[0], System.Globalization.NumberStyles.HexNumber);
                var latestMinor = int.Parse(latestVer[1], System.Globalization.NumberStyles.HexNumber);
                if (testMajor != latestMajor || testMinor < latestMinor)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads only the fifth '|'-separated revision of test (index 4), and reports incompatible
        /// only when that revision parses as major 0 and minor 0, such as "00-00".
        /// </summary>
        public static bool CheckAnalogOutCompatible(string test)
        {
            test = test.Replace(" ", "");
            var testRevisions = test.Split('|');
            var appSBDRevision = testRevisions[4].Split('-');
            var appSBDMajor = int.Parse(appSBDRevision[0], System.Globalization.NumberStyles.HexNumber);
            var appSBDMinor = int.Parse(appSBDRevision[1], System.Globalization.NumberStyles.HexNumber);
            if (appSBDMajor == 0 && appSBDMinor == 0)
                return false;
            return true;
        }
    }

    class NamespaceDoc
    {
    }
}
