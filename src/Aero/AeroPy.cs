/*
 * Forwards validation, scanning, pairing, sensor selection, sample modes, IO configuration and
 * streaming calls to a single AeroBase instance, and adds state checks and console warnings around
 * them. Calls that start work are gated on baseClass.isValidated and on the pipeline state name
 * from GetPipelineState. Scanning, pairing and sample-mode changes run from Off or Connected, and
 * from Armed after first calling ResetPipeline. The expected order is ValidateBase, then scan or
 * pair and select sensors, then Configure, then Start (which only acts in Armed), then polling,
 * and finally Stop (which only acts in Running).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Aero.TrignoComms;
using SolmeLix.Utils;
using SolmeLix.Transforms;
using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Components.Simulated;
using System.Dynamic;

namespace Aero
{

    /// <summary>
    /// Holds no pipeline state of its own apart from the transform list and the sensor list used by
    /// the obsolete methods; state queries such as GetPipelineState, CheckPairStatus and
    /// IsPipelineConfigured read straight from baseClass.
    /// </summary>
    public class AeroPy : DynamicObject
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every call in this class acts on
        /// the same AeroBase instance and its validation and pipeline state.
        /// </summary>
        AeroBase baseClass;
        /// <summary>
        /// Rebuilt on every Configure or StreamData call and null until the first of them; it stays
        /// empty for raw data, so a raw configuration passes no transform sets to
        /// baseClass.Configure.
        /// </summary>
        List<TransformSet> selectedTransforms;
        /// <summary>
        /// Only filled by AddSensortoList and read by StreamData, which takes its channels from
        /// here rather than from its index list.
        /// </summary>
        List<Component> sensorList;

        //Constructor  
        public AeroPy()
        {
            baseClass = new AeroBase();
            sensorList = new List<Component>();
        }

        // **************************************
        // Validation
        // **************************************

        // Validation method - must be called in order to run API
        public void ValidateBase(string key, string license) {
            // The scan, pair, select and Start methods check baseClass.isValidated and only print
            // the not-validated error while it is false, so this has to be called before them.
            baseClass.ValidateBase(key, license);
        }
        

        // **************************************
        // Pairing
        // **************************************

        //Scan to list all sensors available (unpaired) by unique ID
        public Task ScanSensors()
        {

            // The scan task is returned only when validated and in Off, Connected or Armed; when
            // not validated or in any other state this returns null, so a caller awaiting the
            // result must check for null first.
            if (baseClass.isValidated)
            {
                if (GetPipelineState() == "Off" || GetPipelineState() == "Connected")
                    return baseClass.scanSensorsAsync();
                else if (GetPipelineState() == "Armed")
                {
                    // An armed pipeline is reset before the scan, and the same reset-then-act
                    // pattern recurs in both PairSensor overloads and SetSampleMode.
                    Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the scan)");
                    ResetPipeline();
                    return baseClass.scanSensorsAsync();
                }
            }
            else
                BaseNotValidated();

            return null;
            
        }

        /// <summary>
        /// Copies the values of SensorSelectionIndex and orders them by PairNumber, so the result
        /// does not depend on dictionary enumeration order; pair numbers 3, 1, 2 come back as 1, 2,
        /// 3, and equal pair numbers keep their enumeration order because LINQ orderby is stable.
        /// </summary>
        public SensorTrignoRf[] GetScannedSensorsFound() {
            List<SensorTrignoRf> sortedSensorList = new List<SensorTrignoRf>();
            foreach (var s in baseClass.SensorSelectionIndex.Values)
            {
                sortedSensorList.Add(s);
            }
            return (from p in sortedSensorList
                    orderby p.PairNumber ascending
                    select p).ToArray();
        }

        //Start pairing
        public Task<bool> PairSensor()
        {
            // Stays null unless a pair call is made, so an unvalidated call or a state other than
            // Off, Connected or Armed yields a null task rather than a false result.
            Task<bool> pairValid = null;

            if (baseClass.isValidated) {

                if (GetPipelineState() == "Off" || GetPipelineState() == "Connected")
                    pairValid = baseClass.pairSensors();
                else if (GetPipelineState() == "Armed")
                {
                    Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the pair)");
                    ResetPipeline();
                    pairValid = baseClass.pairSensors();
                }
            }
            else
                BaseNotValidated();

            return pairValid;

        }

        /// <summary>
        /// Same gating as the parameterless overload, but passes the given pair number through to
        /// baseClass.pairSensors and logs the call in the Off or Connected branch.
        /// </summary>
        public Task<bool> PairSensor(int pairnumber)
        {
            Task<bool> pairValid = null;

            if (baseClass.isValidated) {

                if (GetPipelineState() == "Off" || GetPipelineState() == "Connected")
                {
                    Console.WriteLine("Aero Calling Pair Operation...");
                    pairValid = baseClass.pairSensors(pairnumber);
                }
                else if (GetPipelineState() == "Armed")
                {
                    Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the pair)");
                    ResetPipeline();
                    pairValid = baseClass.pairSensors(pairnumber);
                }
            }
            else
                BaseNotValidated();

            return pairValid;
        }

        /// <summary>
        /// CancelPair uses this flag to skip the cancel call when no pairing is in progress.
        /// </summary>
        public bool CheckPairStatus()
        {
            return baseClass.pairing;
        }

        /// <summary>
        /// Being async void, the caller cannot await completion or observe an exception from
        /// cancelPair; control returns to the caller once the awaited cancel first yields.
        /// </summary>
        public async void CancelPair()
        {
            if (CheckPairStatus()) {
                await baseClass.cancelPair();
            }
        }

        //Select sensors from scanned list
        public bool SelectAllSensors()
        {
            // Returns false without selecting when not validated; otherwise returns whatever
            // baseClass.SelectAllSensors reports.
            if (baseClass.isValidated) {
                return baseClass.SelectAllSensors();
            }
            else {
                BaseNotValidated();
                return false;
            }
        }

        /// <summary>
        /// Unlike SelectAllSensors, reports no result, so an unvalidated call is visible only
        /// through the printed error.
        /// </summary>
        public void SelectSensor(int sensorNum)
        {
            if (baseClass.isValidated)
                baseClass.selectSensor(sensorNum);
            else
                BaseNotValidated();
        }


        // **************************************
        // Sensor configuration
        // **************************************

        //Returning the sensor object at the given index

        public SensorTrignoRf GetSensorObject(int sensorNo)
        {
            // No validation or state check here; the index is passed straight to
            // baseClass.ListSensorObj, and GetCurrentSensorMode builds on this lookup.
            return baseClass.ListSensorObj(sensorNo);
        }

        public String GetCurrentSensorMode(int sensorNo)
        {
            return (GetSensorObject(sensorNo)).Configuration.ModeString;
        }

        public List<String> GetAllSampleModes() {
            return baseClass.getSampleMode();
        }

        /// <summary>
        /// Does not check validation; in Running or any state other than Off, Connected or Armed,
        /// the mode change is skipped without a message.
        /// </summary>
        public void SetSampleMode(int componentNum, string sampleMode) {
            if (GetPipelineState() == "Off" || GetPipelineState() == "Connected") {
                baseClass.setSampleMode(componentNum, sampleMode);
            } else if (GetPipelineState() == "Armed") {
                Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the mode change)");
                ResetPipeline();
                baseClass.setSampleMode(componentNum, sampleMode);
            }
        }

        public String[] GetSensorNames()
        {
            return baseClass.ListSensors();
        }
        //Returning an array of availible sensor modes for that sensor
        public String[] AvailibleSensorModes(int sensorSelected)
        {
            return baseClass.ListSensorModes(sensorSelected);
        }


        // **************************************
        // IO Configuration
        // **************************************

        public void Configure(bool startTrigger = false, bool stopTrigger = false)
        {
            Console.WriteLine("Aero - Configure (Start Trigger = " + startTrigger.ToString() + "; Stop Trigger = " + stopTrigger.ToString() + ")");
            selectedTransforms = new List<TransformSet>();
            // The transform is always raw here, so the overload below adds no transform set.
            Transform trans = CreateTransform("raw");
            //List of sensors
            List<int> sensorIndex = new List<int>();
            // Builds indexes from zero to the scanned count minus one, so with three scanned
            // sensors the list is [0, 1, 2].
            for (int i = 0; i < baseClass.GetScannedSensorCount(); i++) //Initialize SensorIndex to include all paired sensors
                sensorIndex.Add(i);
            // Passes 2 as the frame throughput and forwards both trigger flags unchanged.
            Configure(sensorIndex, trans, 2, startTrigger, stopTrigger);
        }

        //Set the transfomations for each component (raw, rms, etc) pass in a sensors index, transform type, and frame throughput. Like stream setup
        public void Configure(List<int> index, Transform newTransform, int frameThroughput, bool startTrigger = false, bool stopTrigger = false)
        {
            selectedTransforms = new List<TransformSet>();
            // Only a non-raw transform gets a transform set, built from the channels of the
            // indexed sensors; raw data is configured with an empty list.
            if (!(newTransform is TransformRawData))
            {
                // The channels are those of the sensors at the given indexes.
                selectedTransforms.Add(new TransformSet(index.SelectMany(i => GetSensorObject(i).Chans).ToList(), newTransform));
            }
            baseClass.Configure(index, selectedTransforms, frameThroughput, startTrigger, stopTrigger);
        }

        public bool IsPipelineConfigured()
        {
            return baseClass.pipelineConfigured;
        }


        // **************************************
        // Amplitude Data Capture
        // **************************************

        //Start listening for data on paired sensors based on the given constructor args
        public void Start(bool ytdata = false)
        {

            // Requires both validation and the Armed state; from any other state only a warning
            // naming the current state is printed, so the pipeline has to be armed before this
            // call.
            if (baseClass.isValidated)
            {
                if (GetPipelineState() == "Armed")
                    baseClass.Start(ytdata);
                else
                    Console.WriteLine("Aero Warning: SolmeLix pipeline cannot run start command from " + GetPipelineState() + " state. Pipeline must be in the Armed state to start collection.");
            }
            else
                BaseNotValidated();
        }

        //Stop streaming
        public void Stop()
        {
            // Does not check validation; only a Running pipeline is stopped, passing false to
            // StopData, whereas the obsolete StopData passes true.
            if (GetPipelineState() == "Running")
                baseClass.StopData(false);
            else
                Console.WriteLine("Aero Warning: SolmeLix pipeline cannot run stop command from " + GetPipelineState() + " state. Pipeline must be in the Running state to stop collection.");
        }

        public void ResetPipeline()
        {

            // Acts only from Armed; the scan, pair and mode methods call this right after seeing
            // Armed, so their reset reaches baseClass.ResetPipeline unless the state changes in
            // between.
            if (GetPipelineState() == "Armed")
                baseClass.ResetPipeline();
            else
                Console.WriteLine("Aero Warning: SolmeLix pipeline cannot reset pipeline from " + GetPipelineState() + " state. Pipeline must be in the Armed state to reset to the connected state.");
        }

        /// <summary>
        /// CheckDataQueue and CheckYTDataQueue let a caller test the queues before calling PollData
        /// or PollYTData, all four passing straight to baseClass.
        /// </summary>
        public bool CheckDataQueue()
        {
            return baseClass.CheckDataQueue();
        }

        public bool CheckYTDataQueue()
        {
            return baseClass.CheckYTDataQueue();
        }

        public Dictionary<Guid, List<double>> PollData()
        {
            return baseClass.PollData();
        }

        public Dictionary<Guid, List<(double, double)>> PollYTData()
        {
            return baseClass.PollYTData();
        }


        // **************************************
        // Pipeline State Functions 
        // **************************************

        public string GetPipelineState() {
            // Converts the base's state value to its name, and every state check in this class
            // compares against these names: Off, Connected, Armed and Running.
            return baseClass.GetPipelineState().ToString();
        }

        public bool IsWaitingForStartTrigger() {
            return baseClass.waitingForStartTrigger;
        }

        public bool IsWaitingForStopTrigger() {
            return baseClass.waitingForStopTrigger;
        }

        public int GetTotalPackets() {
            return baseClass.GetTotalPackets();
        }

        
        // **************************************
        // API Internal Functions 
        // **************************************
        
        private void BaseNotValidated()
        {
            // Only prints, leaving each caller to pick its own fallback, so ScanSensors and
            // PairSensor return null and SelectAllSensors returns false.
            Console.WriteLine("Aero Error: Base not validated; Make sure your key/ license strings are correct");
        }

        //Transform factory
        public Transform CreateTransform(string type)
        {
            // Lower-casing makes the match case-insensitive, so "RMS" yields a WindowedRMS, while
            // any unrecognised name such as "fft" falls back to raw data.
            type = type.ToLower();
            if (type == "raw")
                return (new TransformRawData());
            else if (type == "rms")
                return new WindowedRMS();
            else
                return new TransformRawData();
        }

        public string GetAPIUnitsEnumString(int i)
        {
            // Casts the integer to Units and returns its name; if Units is an enum with no member
            // for the value, ToString returns the number itself, so 99 would come back as "99".
            return ((Units) i).ToString();
        }

        public string GetAPIChannelTypeEnumString(int i)
        {
            // Same conversion for ChannelTypes, letting callers turn numeric channel type codes
            // into names.
            return ((ChannelTypes)i).ToString();
        }



        // **************************************
        // All methods below are deprecated 
        // **************************************

        [Obsolete] public void StopDataSim()
        {
        }

        [Obsolete] public void AddSimComponent(SensorSim component)
        {
        }

        [Obsolete] public void StreamSim()
        {
        }

        [Obsolete] public List<List<double>> GetSimData()
        {
            return null;
        }

        [Obsolete] public bool CheckStreamStatus()
        {
            return false;
        }

        [Obsolete] public List<string> GetSimFrequencies()
        {
            return null;
        }

        /// <summary>
        /// Acts as an alias of SelectAllSensors but skips the validation check, printing a notice
        /// first.
        /// </summary>
        [Obsolete] public bool ConnectSensors() //select all paired sensors
        {
            Console.WriteLine("Warning: AeroPy.ConnectSensors method is deprecated; Use the AeroPy.SelectAllSensors() method");
            return baseClass.SelectAllSensors();
        }

        [Obsolete] public void SelectSensors(int sensorNum)
        {
            Console.WriteLine("Warning: AeroPy.SelectSensors method is deprecated; Use the AeroPy.SelectSensor(int sensorNum) method");
            baseClass.selectSensor(sensorNum);
        }

        /// <summary>
        /// Configures and starts in one call; Start still requires validation and the Armed state,
        /// so if the pipeline is not armed after configuration only the warning is printed.
        /// </summary>
        [Obsolete] public void StreamData(List<int> index, Transform newTransform, int frameThroughput) //Set the transfomations for each component (raw, rms, etc) pass in a sensors index, transform type, and frame throughput. 
        {
            Console.WriteLine("Warning: AeroPy.StreamData() method is deprecated; Use the AeroPy.ConfigureIO() + AeroPy.Start() methods instead");
            selectedTransforms = new List<TransformSet>();
            if (!(newTransform is TransformRawData))
            {
                selectedTransforms.Add(new TransformSet(sensorList.SelectMany(c => c.Chans).ToList(),
                        newTransform));                
            }
            baseClass.Configure(index, selectedTransforms, frameThroughput, false, false);

            Start(false);
        }

        [Obsolete] public void StopData()
        {
            Console.WriteLine("Warning: AeroPy.StopData() method is deprecated; Use the AeroPy.Stop() method instead");
            baseClass.StopData(true);
        }

        [Obsolete] public void StreamOn(int[] sensorOn)
        {
            Console.WriteLine("Warning: AeroPy.StreamOn() method is deprecated");
        }

        [Obsolete] public void StreamOff(int[] sensorOff)
        {
            Console.WriteLine("Warning: AeroPy.StreamOff() method is deprecated");
        }

        [Obsolete] public void InitSensors()
        {
            Console.WriteLine("Warning: AeroPy.InitSensors() method is deprecated");
        }

        [Obsolete] public void SetDataLog(bool dataSave)
        {
            baseClass.setDataLog(dataSave);
        }

        [Obsolete] public bool GetDataLog()
        {
            return baseClass.getDataLog();
        }

        [Obsolete] public void SetOutputDir(String outputDir)
        {
            baseClass.setOutputDir(outputDir);
        }

        [Obsolete] public String GetOutputDir()
        {
            return baseClass.getOutputDir();
        }

        /// <summary>
        /// The dataType argument is ignored, so this validates exactly like the two-argument
        /// overload.
        /// </summary>
        [Obsolete] public void ValidateBase(string key, string license, string dataType) {
            baseClass.ValidateBase(key, license);
        }
        /// <summary>
        /// Builds the list that StreamData draws channels from; ClearSensorList empties it again.
        /// </summary>
        [Obsolete] public void AddSensortoList(SensorTrignoRf SelectedSensor)
        {
            sensorList.Add(SelectedSensor);
        }

        [Obsolete] public void ClearSensorList()
        {
            sensorList.Clear();
        }

    }
}
