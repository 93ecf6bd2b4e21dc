/*
 * Wraps one RF device pipeline, plus an optional simulated one, behind a polling interface. Init
 * validates the key and license, builds the device source and calls BaseConnect, which registers
 * the pipeline and wires the collection, component and YT-data events. Scanning, pairing and
 * component events keep SensorSelectionIndex current; Configure arms the pipeline with transforms
 * and trigger settings, and Start begins collection. Handlers running on pipeline threads append
 * samples to per-channel buffers keyed by channel Guid under dataLock and raise ready flags.
 * Callers test those flags with CheckDataQueue or CheckYTDataQueue, then drain with PollData or
 * PollYTData, while pairing calls are serialized by PipelineMutex.
 */
using SolmeLix.Components.TrignoRf;
using SolmeLix.Events;
using SolmeLix.EvrelixDevices;
using SolmeLix.DataConverters;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using SolmeLix.Components.Simulated;
using SolmeLix.Exceptions;
using SolmeLix.Transforms;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace Aero.TrignoComms
{
    public class AeroBase
    {
        
        // fields for instance variables
        private String key;
        private String license;
        /// <summary>
        /// Maps a display label (serial id plus a type suffix) to each RF component.
        /// UpdateSensorSelection replaces it with a new dictionary on every scan or component
        /// change, so position-based lookups such as selectSensor and ListSensorObj follow its
        /// current enumeration order.
        /// </summary>
        public Dictionary<String, SensorTrignoRf> SensorSelectionIndex = new Dictionary<String, SensorTrignoRf>();

        /// <summary>
        /// Set by Init to the RF source and overwritten by InitSimData with the simulated source.
        /// </summary>
        private IEvrelixDevice DeviceSource;
        /// <summary>
        /// The RF pipeline taken from the controller in BaseConnect; every RF operation in this
        /// class goes through it.
        /// </summary>
        private Pipeline RFPipeline;
        private Pipeline SimPipeline;

        private Guid SelectedSensor;
        private int TotalLostPackets;
        private int TotalDataPoints;
        private int prevCount = 1;

        private SolmeLix.Contracts.ITransformManager TransformManager;
        /// <summary>
        /// Holds a copy of SensorSelectionIndex made by scanSensorsAsync; the sample-mode calls
        /// index into this copy, not into the live index.
        /// </summary>
        private SensorList sensorList = new SensorList();

        private bool doneScan = false;
        private int devCount;
        private bool[] dataFlag;
        /// <summary>
        /// Set by a data handler once samples are buffered and cleared by PollData, so a caller can
        /// skip polling when nothing new arrived.
        /// </summary>
        private bool DataReady = false;
        /// <summary>
        /// Same role as DataReady for the time/value buffer, cleared by PollYTData.
        /// </summary>
        private bool YTDataReady = false;

        private bool logDataFlag = false;
        private string outputDirectory;

        private List<int> dataCount = new List<int>();
        /// <summary>
        /// Per-channel sample values; replaced with an empty dictionary when collection completes
        /// or StopData runs, so unpolled samples are dropped.
        /// </summary>
        private Dictionary<Guid, List<double>> _sensorData = new Dictionary<Guid, List<double>>();
        /// <summary>
        /// Per-channel (time, value) pairs, filled only when Start was called with ytdata true.
        /// </summary>
        private Dictionary<Guid, List<(double time, double value)>> _sensorYTData = new Dictionary<Guid, List<(double time, double value)>>();
        // Guards both buffers: the event handlers fill them on the pipeline's threads while the caller polls.
        private readonly object dataLock = new object();
        private Dictionary<Guid, List<(double time, double value)>>.KeyCollection keys;

        /// <summary>
        /// Count-one semaphore that lets one pairing run at a time; cancelPair also waits on it to
        /// learn when a running pairing has finished.
        /// </summary>
        public SemaphoreSlim PipelineMutex { get; private set; }
        /// <summary>
        /// Replaced at the start of each pairing, so cancelPair cancels only the most recent one.
        /// </summary>
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        public bool pairing = false;

        private bool SimStreamDone = false;

        /// <summary>
        /// Copied from Configure's arguments; when either trigger flag is on, CollectionDataReady
        /// keeps only samples flagged as triggering.
        /// </summary>
        public bool startTriggerEnabled = false;
        public bool stopTriggerEnabled = false;
        /// <summary>
        /// Raised by CollectionStarted and cleared by the first data arrival, which reports the
        /// start trigger.
        /// </summary>
        public bool waitingForStartTrigger = false;
        public bool waitingForStopTrigger = false;

        /// <summary>
        /// Chosen by Start; decides whether the YT handler stores (time, value) pairs or only the
        /// values.
        /// </summary>
        public bool getytdata = false;
        public bool pipelineConfigured = false;

        /// <summary>
        /// Position of the simulated pipeline in the controller's list, handed to SimLine when
        /// configuring it.
        /// </summary>
        private int SimPipeIdx;

        /// <summary>
        /// Counts data-handler calls (batches), not samples; StreamSim resets it before a new
        /// simulated run.
        /// </summary>
        private int totPackets = 0;
        
        /// <summary>
        /// Becomes true only after BaseConnect has registered the pipeline and wired every event.
        /// </summary>
        public bool isValidated = false;
        /// <summary>
        /// Set by StopData; CollectionComplete disarms the pipeline when it is true.
        /// </summary>
        public bool stopAndReset = false;

        
	    public AeroBase()
        {
            isValidated = false;
            stopAndReset = false;
	        // Initial count of one makes PipelineMutex behave as a lock.
	        PipelineMutex = new SemaphoreSlim(1);
        }

        /// <summary>
        /// Stores the credentials first because Init reads them from the fields; any exception from
        /// Init reaches the caller.
        /// </summary>
        public void ValidateBase(String key, String license)
        {
            this.key = key;
            this.license = license;
            this.Init();
        }
	    /// <summary>
	    /// A PipelineException while building the portable source is logged and rethrown, leaving
	    /// the field DeviceSource untouched. The local variable shadows the field; only the data
	    /// source returned by GetDataSource is kept in the field.
	    /// </summary>
	    public void Init()
	    {
            DeviceSourcePortable DeviceSource = null;
            try
            {
                DeviceSource = new DeviceSourcePortable(key, license);
            }

            catch (PipelineException)
            {
                Console.WriteLine("SolmeLix: Failed to validate key/license");
                throw;
            }
            // Routes the library's debug output to the console.
            DeviceSource.SetDebugOutputStream(Console.WriteLine);
            this.DeviceSource = DeviceSource.GetDataSource(SourceType.TRIGNO_RF, "Evrelix Pipeline");
            this.DeviceSource.Key = key;
            this.DeviceSource.License = license;

            // BaseConnect reads the DeviceSource field, so it must run after the field is set
            // above.
            BaseConnect();
        }

        public void BaseConnect()
        {
            try
            {
                // With more than one pipeline registered, the first is removed before adding.
                // Example: two registered, index 0 removed leaves one, adding makes two with the
                // new one at index 1; with one registered nothing is removed and the new one also
                // lands at index 1.
                if (PipelineController.Instance.PipelineIds.Count() > 1)
                {
                    PipelineController.Instance.RemovePipeline(0);
                }
                PipelineController.Instance.AddPipeline(DeviceSource, "");
                // The pipeline just added is taken to be the last entry in the controller's list.
                int pipelineIndex = PipelineController.Instance.PipelineIds.Count() - 1;

                RFPipeline = PipelineController.Instance.PipelineIds[pipelineIndex];
                TransformManager = PipelineController.Instance.PipelineIds[pipelineIndex].TransformManager;

                // Converts this pipeline's output into batches of (time, value) pairs per channel;
                // its DataReady is the data event wired here, so incoming samples reach the
                // buffers through CollectionDataReadyYT.
                LiveDataYTConverter ytConverter = new LiveDataYTConverter(RFPipeline);

                RFPipeline.CollectionStarted += CollectionStarted;
                RFPipeline.CollectionComplete += CollectionComplete;

                RFPipeline.TrignoRfManager.ComponentAdded += ComponentAdded;
                RFPipeline.TrignoRfManager.ComponentLost += ComponentLost;
                RFPipeline.TrignoRfManager.ComponentRemoved += ComponentRemoved;
                RFPipeline.TrignoRfManager.ComponentScanComplete += ComponentScanComplete;
                RFPipeline.TrignoRfManager.InformationScanTime = 3;


                ytConverter.DataReady += CollectionDataReadyYT;

                // Reached only when every step above succeeded.
                isValidated = true;

            }
            catch (PipelineException)
            {
                Console.WriteLine("SolmeLix: Failed To Initalize RF Data Source");
                // On failure the pipeline at index 0 is removed and DeviceSource cleared before
                // the exception is rethrown.
                PipelineController.Instance.RemovePipeline(0);
                DeviceSource = null;
                throw;
            }
        }

        /// <summary>
        /// With a start trigger enabled, marks the wait so that DataArrived reports the trigger on
        /// the first data; otherwise only logs.
        /// </summary>
        private void CollectionStarted(object sender, CollectionStartedEvent e)
        {

            if (startTriggerEnabled)
            {
                Console.WriteLine("Waiting for start trigger...");
                waitingForStartTrigger = true;

            }
            else 
            {
                Console.WriteLine("Collection Started");
            }
        }


        /// <summary>
        /// Walks batches, then sensors, then channels, then samples, creating a channel's list the
        /// first time its Guid is seen. With either trigger enabled, a sample is kept only when its
        /// TriggeringFlagsBySample entry is true: data [1, 2, 3] with flags [false, true, true]
        /// appends 2 and 3.
        /// </summary>
        private void CollectionDataReady(object sender, ComponentDataReadyEventArgs e)
        {
            DataArrived();

            lock (dataLock)
            {
                for (var j = 0; j < e.Data.Count(); j++)
                {
                    for (var x = 0; x < e.Data[j].SensorData.Count(); x++)
                    {
                        //this loop goes through the channels on the sensor.
                        for (var i = 0; i < e.Data[j].SensorData[x].ChannelData.Count(); i++)
                        {
                            if (!_sensorData.ContainsKey(e.Data[j].SensorData[x].ChannelData[i].Id))
                            {
                                _sensorData.Add(e.Data[j].SensorData[x].ChannelData[i].Id, new List<double>());
                            }

                            for (var k = 0; k < e.Data[j].SensorData[x].ChannelData[i].Data.Count(); k++)
                            {
                                if (startTriggerEnabled | stopTriggerEnabled)
                                {
                                    if (e.Data[j].SensorData[x].ChannelData[i].TriggeringFlagsBySample[k])
                                    {
                                        _sensorData[e.Data[j].SensorData[x].ChannelData[i].Id].Add(e.Data[j].SensorData[x].ChannelData[i].Data[k]);
                                    }
                                }
                                else
                                {
                                    _sensorData[e.Data[j].SensorData[x].ChannelData[i].Id].Add(e.Data[j].SensorData[x].ChannelData[i].Data[k]);
                                }
                            }
   
                        }
                    }
                }
                DataReady = true;
            }
            // Incremented outside the lock, once per event regardless of how many samples it
            // carried.
            totPackets ++;
        }

        /// <summary>
        /// The first data after a start-trigger wait reports that the trigger fired and, when a
        /// stop trigger is enabled, starts the stop wait that CollectionComplete reports.
        /// </summary>
        private void DataArrived()
        {
            if (startTriggerEnabled & waitingForStartTrigger)
            {
                waitingForStartTrigger = false;
                Console.WriteLine("Start Trigger Occured");
                if (stopTriggerEnabled)
                {
                    waitingForStopTrigger = true;
                }
            }
        }

        /// <summary>
        /// Each batch maps channel Guids to lists of (time, value) entries; getytdata picks the
        /// destination. Pairs go to _sensorYTData, or only the value part goes to _sensorData, and
        /// only the ready flag of the chosen buffer is raised.
        /// </summary>
        internal void CollectionDataReadyYT(object sender, YTDataReadyEventArgs e)
        {
            DataArrived();
            lock (dataLock)
            {
                for (var j = 0; j < e.YTData.Count(); j++)
                {
                    var ytChannels = e.YTData[j].Keys;

                    foreach (Guid id in ytChannels)
                    {
                        // Lists are created only in the buffer that getytdata selects, so the
                        // other buffer gains no keys.
                        if(getytdata && !(_sensorYTData.ContainsKey(id)))
                        {
                            _sensorYTData.Add(id, new List<(double time, double value)>());
                        }

                        if(!getytdata && !(_sensorData.ContainsKey(id)))
                        {
                            _sensorData.Add(id, new List<double>());
                        }

                        for (var i = 0; i < (e.YTData[j][id].Count()); i++)
                        {
                            // pass data as yt data
                            if(getytdata)
                            {
                                _sensorYTData[id].Add(e.YTData[j][id][i]);
                            }
                            // pass data as double
                            else
                            {
                                _sensorData[id].Add(e.YTData[j][id][i].data);
                            }    
                        }
                    }

                }

                if(getytdata)
                {
                    YTDataReady = true;
                }
                else
                {
                    DataReady = true;
                }
            }
            totPackets ++;
        }

        /// <summary>
        /// Reports a pending stop trigger, disarms when StopData asked for it, then replaces both
        /// buffers, discarding anything not yet polled.
        /// </summary>
        private void CollectionComplete(object sender, CollectionCompleteEvent e)
        {
            Console.WriteLine("Collection Complete");
            if (waitingForStopTrigger)
            {
                Console.WriteLine("Stop Trigger Occured");
                waitingForStopTrigger = false;
            }

            if(stopAndReset)
            {
                ResetPipeline();
            }
            
            //clear y data
            lock (dataLock)
            {
                _sensorData = new Dictionary<Guid, List<double>>();
                _sensorYTData = new Dictionary<Guid, List<(double time, double value)>>();
            }

        }
        /// <summary>
        /// Number of data events handled since the counter was last reset, not a sample count.
        /// </summary>
        public int GetTotalPackets()
        {
            return totPackets;
        }

		/// <summary>
		/// Stops the simulated pipeline; requires LoadDataSource to have set SimPipeline.
		/// </summary>
		public async void StopDataSim()
        {
            await SimPipeline.Stop();
        }

        private void CollectionStartedSim(object sender, CollectionStartedEvent e)
        {
            Console.WriteLine("Simulated Collection Started");
        }

        /// <summary>
        /// Returns early when the first batch is null; otherwise appends each channel's whole
        /// sample array with no trigger filtering.
        /// </summary>
        private void CollectionDataReadySim(object sender, ComponentDataReadyEventArgs e)
        {
            
            int lostPackets = 0;
            int dataPoints = 0;
            if (e.Data[0] == null)
            {
                return;
            }
            lock (dataLock)
            {
                for (var j = 0; j < e.Data.Count(); j++)
                {
                    for (var x = 0; x < e.Data[j].SensorData.Count(); x++)
                    {
                        //this loop goes through the channels on the sensor.
                        for (var i = 0; i < e.Data[j].SensorData[x].ChannelData.Count(); i++)
                        {
                            if (!_sensorData.ContainsKey(e.Data[j].SensorData[x].ChannelData[i].Id))
                            {
                                _sensorData.Add(e.Data[j].SensorData[x].ChannelData[i].Id, new List<double>());
                                _sensorData[e.Data[j].SensorData[x].ChannelData[i].Id].AddRange(e.Data[j].SensorData[x].ChannelData[i].Data);
                            }
                            else
                            {
                                _sensorData[e.Data[j].SensorData[x].ChannelData[i].Id].AddRange(e.Data[j].SensorData[x].ChannelData[i].Data);
                            }
                        
                        }
                    }
                }

                DataReady = true;
            }
            TotalLostPackets += lostPackets;
            TotalDataPoints += dataPoints;

            totPackets ++;
        }
        /// <summary>
        /// Sets the flag that CheckStreamStatus reports, telling a StreamSim caller the run ended.
        /// </summary>
        void CollectionCompleteSim(object sender, CollectionCompleteEvent e)
        {
            this.SimStreamDone = true;
        }

        /// <summary>
        /// When logging is on and no directory was set, Configure falls back to "./".
        /// </summary>
        public void setDataLog(bool setFlag)
        {
            this.logDataFlag = setFlag;
        }

        public bool getDataLog()
        {
            return this.logDataFlag;
        }

        public void setOutputDir(string outputDir)
        {
            this.outputDirectory = outputDir;
        }

        public string getOutputDir()
        {
            return this.outputDirectory;
        }


        /// <summary>
        /// Stores the trigger flags before configuring so the handlers see them from the first
        /// batch. DataLine applies the transforms, triggers and frameThroughput; pipelineConfigured
        /// becomes true only if the pipeline actually reached Armed.
        /// </summary>
        public void Configure(List<int> selectedSensors, List<TransformSet> selectedTransforms, int frameThroughput = 2, bool starttrigger = false, bool stoptrigger = false)
        {
            startTriggerEnabled = starttrigger;
            stopTriggerEnabled = stoptrigger;

            Aero.PipeLine.DataLine dataPipeline = new Aero.PipeLine.DataLine(RFPipeline);

            try
            {
                dataPipeline.ConfigurePipeline(selectedTransforms, starttrigger, stoptrigger, frameThroughput);
                // A refused input or output configuration throws nothing; it leaves the pipeline short of Armed.
                this.pipelineConfigured = RFPipeline.CurrentState == Pipeline.ProcessState.Armed;
            }
            catch (PipelineException pe)
            {
                // Any PipelineException leaves the pipeline unconfigured and disarmed; only the
                // overlapping-bandwidth error has its own message.
                if (pe.ToString().Contains("overlapping bandwidths"))
                {
                    Console.WriteLine("Aero Error: System Capacity Exceeded - Cannot Configure Pipeline");
                }
                this.pipelineConfigured = false;
                // Disarming after a failure returns the pipeline to a state where Configure can be
                // called again.
                ResetPipeline();
            }

            if (this.logDataFlag && this.outputDirectory == null)
            {
                this.outputDirectory = "./";
            }
         

        }

        /// <summary>
        /// getytdata is set before starting so the first batches already go to the chosen buffer.
        /// </summary>
        public async void Start(bool ytdata)
        {
            this.getytdata = ytdata;
            await RFPipeline.Start();
        }

        /// <summary>
        /// When the simulated pipeline is not Armed, scans, configures it through SimLine and
        /// records each channel's constant count into dataCount. A previous run that counted
        /// packets has its done flag and counter reset. The start runs on a thread-pool task that
        /// is not awaited, so this returns before streaming ends; CheckStreamStatus tells when it
        /// has finished.
        /// </summary>
        public async void StreamSim()
        {
            // The state is compared by its name rather than by enum value.
            if (SimPipeline.CurrentState.ToString() != "Armed")
            {
                await SimPipeline.Scan();
                var simPipeline = new Aero.PipeLine.SimLine(TransformManager, SimPipeline, SimPipeIdx);
                simPipeline.ConfigurePipeline();

                for (var i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
                {
                    for (int j = 0; j < SimPipeline.TrignoSimulatedManager.Components[i].SimChannels.Count; j++)
                    {

                        List<dynamic> SimData = SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].GetConstants();

                        dataCount.Add(SimData.Count);
                    }
                }
            }
            
            if(this.totPackets != 0)
            {
                this.SimStreamDone = false;
                this.totPackets = 0;
            }

            Task simRun = Task.Run(() =>
            {
                SimPipeline.Start().Wait();
            });
        }

        /// <summary>
        /// In the Off state the scan is waited for before configuring.
        /// </summary>
        public List<List<double>> getSimData()
        {
            if (SimPipeline.CurrentState.ToString() == "Off")
            {
                SimPipeline.Scan().Wait();
                var simPipeline = new Aero.PipeLine.SimLine(TransformManager, SimPipeline, SimPipeIdx);
                simPipeline.ConfigurePipeline();
            }

            List<List<double>> dataList = new List<List<double>>();
            for (var i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
            {
                for (int j = 0; j < SimPipeline.TrignoSimulatedManager.Components[i].SimChannels.Count; j++)
                {
                    
                    List<dynamic> SimData = SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].GetConstants();

                    double[] doubleData = new double[SimData.Count];
                    for (int k = 0; k < SimData.Count; k++)
                    {
                        doubleData[k] = Convert.ToDouble(SimData[k]);
                    }
                    dataList.Add(doubleData.ToList());
                    
                    dataCount.Add(SimData.Count);
                }
            }
            return dataList;
        }

        /// <summary>
        /// Each entry is "Type:rate" with SampleRate multiplied by 1000, so a channel whose
        /// SampleRate is 2 yields a string ending in ":2000".
        /// </summary>
        public List<string> GetSimFrequencies()
        {
            List<string> simFreqList = new List<string>();

            for (var i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
            {
                for (int j = 0; j < SimPipeline.TrignoSimulatedManager.Components[i].SimChannels.Count; j++)
                {
                    simFreqList.Add(SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].Type.ToString() + ":" + (SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].SampleRate * 1000).ToString() );
                }
            }

            return simFreqList;

        }

        public bool CheckStreamStatus()
        {
            return SimStreamDone;
        }

        /// <summary>
        /// When the pipeline reports Finished, keeps re-reading the state in a tight loop for up to
        /// two seconds and stops early on any change. If it is still Finished after two seconds,
        /// Finished is returned.
        /// </summary>
        public Pipeline.ProcessState GetPipelineState()
        {

            if (RFPipeline.CurrentState == Pipeline.ProcessState.Finished)
            {
                Stopwatch holdup = new Stopwatch();
                holdup.Start();
                while (holdup.Elapsed < TimeSpan.FromSeconds(2))
                {
                    if (RFPipeline.CurrentState != Pipeline.ProcessState.Finished)
                    {
                        break;
                    }
                }
            }
            return RFPipeline.CurrentState;
        }

		/// <summary>
		/// stopAndReset is set before stopping so CollectionComplete, raised as the pipeline
		/// finishes, can see whether to disarm; once Stop completes, both buffers are replaced
		/// again.
		/// </summary>
		public async void StopData(bool disarm = false)
        {
            stopAndReset = disarm;
            
            await RFPipeline.Stop();
            
            
            //clear y data
            lock (dataLock)
            {
                _sensorData = new Dictionary<Guid, List<double>>();
                _sensorYTData = new Dictionary<Guid, List<(double time, double value)>>();
            }

        }

        public async void ResetPipeline()
        { 
            // Cleared before disarming so callers never see a configured flag for a pipeline being
            // disarmed.
            this.pipelineConfigured = false;
            await RFPipeline.DisarmPipeline();
        }

        public bool CheckDataQueue()
        {
            return DataReady;
        }

        public bool CheckYTDataQueue()
        {
            return YTDataReady;
        }

        /// <summary>
        /// Copies and then clears each channel list, keeping the keys so later samples append to
        /// the same entries. The event handlers write the same dictionary, under the same lock.
        /// </summary>
        public Dictionary<Guid, List<double>> PollData()
        {
            Dictionary<Guid, List<double>> dataDict = new Dictionary<Guid, List<double>>();

            lock (dataLock)
            {
                try
                {
                    // Clearing the lists in place keeps each channel's key, so the handlers keep
                    // appending to the same entries.
                    foreach (var key in _sensorData.Keys.ToList())
                    {
                        dataDict.Add(key, _sensorData[key].ToList());
                        _sensorData[key].Clear();
                    }
                }
                catch (ArgumentException arg)
                {
                    // On this exception the entries copied so far are returned and the rest stay
                    // buffered; the ready flag is still cleared below.
                    Console.WriteLine("Aero Error: Argument Exception at PollData()");
                }

                DataReady = false;
            }
            return dataDict;
        }

        /// <summary>
        /// Same procedure as PollData for the (time, value) buffer: copy each list, clear it, keep
        /// its key and clear YTDataReady.
        /// </summary>
        public Dictionary<Guid, List<(double time, double value)>> PollYTData()
        {
            Dictionary<Guid, List<(double time, double value)>> dataDict = new Dictionary<Guid, List<(double time, double value)>>();
            
            lock (dataLock)
            {
                try 
                {          
                    foreach (var key in _sensorYTData.Keys.ToList())
                    {
                        dataDict.Add(key, _sensorYTData[key].ToList());
                        _sensorYTData[key].Clear();
                    }
                }
                catch (ArgumentException arg)
                {
                    Console.WriteLine("Aero Error: Argument Exception at PollYTData()");
                }

                YTDataReady = false;
            }

            return dataDict;
        }
        
	    /// <summary>
	    /// A finished scan rebuilds the label index from the manager's current components.
	    /// </summary>
	    private void ComponentScanComplete(object sender, ComponentScanCompletedEventArgs e)
        {
            UpdateSensorSelection();
            
        }

        /// <summary>
        /// Builds each label from the sensor's Sid plus a suffix chosen by the string form of its
        /// type code. Codes 14, 16 and 17 get fixed suffixes; any other code gets a letter computed
        /// as Type + 'A', so code 2 gives "C". Two sensors producing the same label would make Add
        /// throw.
        /// </summary>
        private void UpdateSensorSelection()
        {
            SensorSelectionIndex = new Dictionary<String, SensorTrignoRf>();

            foreach (SensorTrignoRf S in RFPipeline.TrignoRfManager.Components)
            {
                string temp = S.Properties.Sid.ToString();
                switch (S.Properties.Type.ToString())
                {
                    case "14":
                        temp += " (Trigno Avanti)";
                        break;
                    case "16":
                        temp += " (Avanti Quattro)";
                        break;
                    case "17":
                        temp += " (Avanti Galileo)";
                        break;
                    default:
                        temp += " (Type " + ((char)(S.Properties.Type + 'A')).ToString() + " Legacy Trigno Sensor)";
                        break;
                }
                SensorSelectionIndex.Add(temp, S);
            }
        }

	    public void ComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            // A component appearing ends the pairing state, so the pairing flag is cleared here as
            // well as in pairSensors.
            pairing = false;
            UpdateSensorSelection();
        }


        public void ComponentLost(object sender, ComponentLostEventArgs e)
        {
            UpdateSensorSelection();
        }

        public void ComponentRemoved(object sender, ComponentRemovedEventArgs e)
        {
            UpdateSensorSelection();
        }

        /// <summary>
        /// Indexes into the copy taken by scanSensorsAsync, so a scan must have run first.
        /// </summary>
        public void setSampleMode(int componentNum, string sampleMode)
        {
            sensorList.setSampleMode(componentNum,sampleMode);
        }

    	public List<string> getSampleMode()
        {
            return sensorList.getSampleMode();
        }

        public void AddSimComponent(SensorSim component)
        {
            SimPipeline.TrignoSimulatedManager.AddComponent(component);
            
        }

        /// <summary>
        /// After the scan, copies the label index into sensorList once per entry; each copy
        /// replaces the previous one with the same content. With no sensors found, sensorList is
        /// left as it was.
        /// </summary>
        public async Task scanSensorsAsync()
        {
            
            Console.WriteLine("Scanning...");
            
            await this.RFPipeline.Scan();

            Console.WriteLine("Scan Complete");

            for (var i = 0; i < SensorSelectionIndex.Count; i++)
            {
                sensorList.AddSensor(SensorSelectionIndex);
            }
        }

        /// <summary>
        /// Returns false only when no sensors are indexed. selectSensor is fire-and-forget, so this
        /// returns before the selections complete.
        /// </summary>
        public bool SelectAllSensors()
        {
            bool status = true;
            if(SensorSelectionIndex.Count == 0)
            {
                status = false;
            }
            
            for (var i = 0; i < SensorSelectionIndex.Count; i++)
            {
                selectSensor(i);
            }
            return status;
        }

    	/// <summary>
    	/// Labels have the form "(PairNumber) FriendlyName", in the index's enumeration order.
    	/// </summary>
    	public string[] ListSensors()
        {
            List<string> keyLabels = new List<string>();

            foreach (KeyValuePair<string, SensorTrignoRf> entry in SensorSelectionIndex)
            {
                var sensor = entry.Value;
                keyLabels.Add("(" + sensor.PairNumber.ToString() + ") " + sensor.FriendlyName);

            }
            return keyLabels.ToArray();
        }

        public int GetScannedSensorCount()
        {
            return SensorSelectionIndex.Count;
        }

        /// <summary>
        /// The position counts into the index's values in enumeration order; an out-of-range
        /// position throws IndexOutOfRangeException.
        /// </summary>
        public String[] ListSensorModes(int selectedSensor)
        {
            return SensorSelectionIndex.Values.ToArray()[selectedSensor].Configuration.SampleModes;
        }

        public SensorTrignoRf ListSensorObj(int selectedSensor)
        {
            return SensorSelectionIndex.Values.ToArray()[selectedSensor];
        }

        /// <summary>
        /// The token source is replaced and pairing set before waiting on the mutex. A component is
        /// added only while the current count does not exceed SupportedNumberOfSlots, passing -1 as
        /// the pair number. Any exception is logged and yields false; the finally block always
        /// clears pairing and releases the mutex.
        /// </summary>
        public async Task<bool> pairSensors()
        {
            _tokenSource = new CancellationTokenSource();
            pairing = true;
            await PipelineMutex.WaitAsync();
            try
            {
                var trigno = RFPipeline.TrignoRfManager;
                if (trigno.Components.ToList().Count <= trigno.SupportedNumberOfSlots())
                {
                    return await trigno.AddTrignoComponent(_tokenSource.Token, -1, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                pairing = false;
                PipelineMutex.Release();
            }

            return false;
        }
        /// <summary>
        /// Same as the overload above, but passes the caller's pair number to AddTrignoComponent.
        /// </summary>
        public async Task<bool> pairSensors(int pairnumber)
        {
            _tokenSource = new CancellationTokenSource();
            pairing = true;
            await PipelineMutex.WaitAsync();
            try
            {
                var trigno = RFPipeline.TrignoRfManager;
                if (trigno.Components.ToList().Count <= trigno.SupportedNumberOfSlots())
                {
                    return await trigno.AddTrignoComponent(_tokenSource.Token, pairnumber, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                pairing = false;
                PipelineMutex.Release();
            }

            return false;
        }

        /// <summary>
        /// Cancels the latest pairing token, then takes and releases the mutex so it returns only
        /// after any running pairing has left its finally block.
        /// </summary>
        public async Task cancelPair()
        {
            _tokenSource?.Cancel();

            await PipelineMutex.WaitAsync();
            PipelineMutex.Release();

            pairing = false;

            Console.WriteLine("Aero: Pairing Canceled");
        }


        /// <summary>
        /// Picks the key at the given position in the index, records the sensor's Id, and then
        /// starts an asynchronous selection that the caller cannot await.
        /// </summary>
        public async void selectSensor(int num)
        {
            var key = SensorSelectionIndex.Keys.ElementAt(num);
            var sensor = SensorSelectionIndex[key];
            SelectedSensor = sensor.Id;
            await RFPipeline.TrignoRfManager.SelectComponentAsync(sensor);
        }

        #region AERO_INTERNAL
        /// <summary>
        /// Matching is exact and case-sensitive; any unmatched name, for example "volts", maps to
        /// UNKNOWN.
        /// </summary>
        internal Units GetAPIUnit(String units)
        {
            switch (units)
            {
                case "VOLTS":
                    return Units.VOLTS;
                case "MILLIVOLTS":
                    return Units.MILLIVOLTS;
                case "G":
                    return Units.G;
                case "MICROTESLA":
                    return Units.MICROTESLA;
                case "DEG_S":
                    return Units.DEG_S;
                case "DEGS":
                    return Units.DEGS;
                case "Quaternion":
                    return Units.Quaternion;
                case "QuaternionAccuracy":
                    return Units.QuaternionAccuracy;
                case "Orientation":
                    return Units.Orientation;
                case "OrientationAccuracy":
                    return Units.OrientationAccuracy;
                case "Hz":
                    return Units.Hz;
                default:
                    return Units.UNKNOWN;
            }
        }

        /// <summary>
        /// Only the first space-separated word decides the type, except that "EMG RMS" maps to RMS
        /// while plain "EMG" maps to EMG. An empty string splits into one empty word and maps to
        /// UNKNOWN.
        /// </summary>
        internal ChannelTypes GetChannelTypes(String internalName)
        {
            var types = internalName.Split(' ');

            switch (types[0])
            {
                case "ACC":
                    return ChannelTypes.ACC;
                case "ACCURACY":
                    return ChannelTypes.ACCURACY;
                case "ANALOG":
                    return ChannelTypes.ANALOG;
                case "ArithmeticMean":
                    return ChannelTypes.ArithmeticMean;
                case "Debug":
                    return ChannelTypes.Debug;
                case "EMG":
                    if (types.Length > 1 && types[1] == "RMS")
                    {
                        return ChannelTypes.RMS;
                    }
                    return ChannelTypes.EMG;
                case "RMS":
                    return ChannelTypes.RMS;
                case "GYRO":
                    return ChannelTypes.GYRO;
                case "MAG":
                    return ChannelTypes.MAG;
                case "MedianFrequency":
                    return ChannelTypes.MedianFrequency;
                case "ORIENTATION":
                    return ChannelTypes.ORIENTATION;
                case "SkinCheck":
                    return ChannelTypes.SkinCheck;
                case "UNKNOWN":
                default:
                    return ChannelTypes.UNKNOWN;
            }
        }

	    #endregion
        

        #region Unused Functions

        [Obsolete]

        // only used to initialize sim
        public void InitSimData()
        {
            // Builds a simulated source with the stored credentials and overwrites the
            // DeviceSource field before registering it through LoadDataSource.
            var DeviceSource = new DeviceSourcePortable(key, license);
            DeviceSource.SetDebugOutputStream(Console.WriteLine);
            this.DeviceSource = DeviceSource.GetDataSource(SourceType.SIMULATED, "Evrelix Pipeline");
            this.DeviceSource.Key = key;
            this.DeviceSource.License = license;
            LoadDataSource(this.DeviceSource);
            
        }
        // if only one pipeline is needed, load source
        [Obsolete]
        public void LoadDataSource (IEvrelixDevice ds) {
            
            // Appends the pipeline and takes the last index as its position, then wires the
            // simulated handlers and stores that index for SimLine.
            PipelineController.Instance.AddPipeline(ds, "");
            int pipelineIndex = PipelineController.Instance.PipelineIds.Count() - 1;

            SimPipeline = PipelineController.Instance.PipelineIds[pipelineIndex];
            TransformManager = PipelineController.Instance.PipelineIds[pipelineIndex].TransformManager;

            SimPipeline.CollectionStarted += this.CollectionStartedSim;
            SimPipeline.CollectionDataReady += this.CollectionDataReadySim;
            SimPipeline.CollectionComplete += this.CollectionCompleteSim;
            this.SimPipeIdx = pipelineIndex;
        }

        #endregion
    }
}
