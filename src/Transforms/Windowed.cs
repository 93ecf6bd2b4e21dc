/*
 * Slides a window over each input channel's incoming frames and carries data between calls so that
 * a window can span frame boundaries. The constructors, or a derived ConfigureTransform, fill the
 * window settings and moving windows for each channel, keyed by channel position; key -1 holds a
 * shared template until the channels are known. On each ProcessData call, GetUpdatedInputSignal
 * merges the buffered tail with the new samples and the channel's moving window filters the
 * result. The input and output buffers, keyed by channel Id, then record where the filter stopped
 * so the next call can resume there. PushNextFrame and PushNextStaticFrame are static array
 * helpers for that merging, and Reset and Clear discard the buffered state.
 */
using SolmeLix.Channels;
using Signals;
using Signals.Features;
using Signals.Filters;
using Signals.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public abstract class Windowed : Transform
    {
        /// <summary>
        /// Window settings per input channel position. Key -1 holds the template from a
        /// single-window constructor when several input channels are expected, and a derived
        /// ConfigureTransform adds per-channel entries and then removes it.
        /// </summary>
        private Dictionary<int, WindowSettings> _windowSettings;
        /// <summary>
        /// Moving window per channel position. ProcessData reads it with its loop counter, so keys
        /// must run from 0 to count-1 by the time data flows. A -1 entry that is still here after
        /// configuration is what Reset trims back to.
        /// </summary>
        private Dictionary<int, MovingWindow> _movingWindows;
        /// <summary>
        /// True until the first ProcessData completes. It lets an empty first frame still run
        /// through the filter, and Clear sets it again.
        /// </summary>
        private bool _isFirstPass;
        /// <summary>
        /// Set only by the constructors that take counts; the parameterless constructor leaves both
        /// at 0.
        /// </summary>
        private int _inputChannelsCount;
        private int _outputChannelsCount;
        /// <summary>
        /// The real-time and no-delay flags are static, so every Windowed instance shares them;
        /// the down-sampling flag belongs to each transform.
        /// </summary>
        private static bool _realTime = true;
        private static bool _noDelay = true;
        /// <summary>
        /// Any type except Rectangular makes the constructors and ConfigureTransform fill each
        /// setting with weights of the window's length.
        /// </summary>
        public WindowType WindowType { get; protected set; }
        /// <summary>
        /// When true, each pass emits one frame (the last windowed array). When false, each call
        /// emits passes times SampleIncrement samples, stitched from the previous and current
        /// windowed arrays.
        /// </summary>
        private bool _isDownSampled = true;

        /// <summary>
        /// Per input channel Id: the merged signal last given to the filter, the index where
        /// filtering stopped (LeftoverDataId) and the number of passes made. GetUpdatedInputSignal
        /// reads these back on the next call.
        /// </summary>
        private Dictionary<Guid, BufferChannelData> _inputBufferedWindowFrames; // vector of vectors
        /// <summary>
        /// Per input channel Id: the last windowed array, the index from which the next call copies
        /// carried-over samples, and the passes made. Written only when down-sampling is off.
        /// </summary>
        private Dictionary<Guid, BufferChannelData> _outputBufferedWindowFrames; // vector of vectors
        public Dictionary<Guid, BufferChannelData> InputBufferedWindowFrames
        {
            get => _inputBufferedWindowFrames;
            private set => _inputBufferedWindowFrames = value;
        }
        public Dictionary<Guid, BufferChannelData> OutputBufferedWindowFrames
        {
            get => _outputBufferedWindowFrames;
            private set => _outputBufferedWindowFrames = value;
        }

        protected bool IsFirstPass { get => _isFirstPass; set => _isFirstPass = value; }

        public Dictionary<int, MovingWindow> MovingWindows { get => _movingWindows; protected set => _movingWindows = value; }
        public Dictionary<int, WindowSettings> WindowSettings { get => _windowSettings; protected set => _windowSettings = value; }

        /// <summary>
        /// VerifyChanConfiguration checks the frame-size rule only when down-sampling is off, so
        /// set this before verifying.
        /// </summary>
        public void SetDownSampling(bool set)
        {
            _isDownSampled = set;
        }

        /// <summary>
        /// Adds the same moving window and the same settings object under every index from 0 to
        /// _inputChannelsCount-1, so all channels share one CreateWindow flag. Dictionary.Add
        /// throws if an index is already present. After the parameterless constructor the count is
        /// 0, so nothing is added.
        /// </summary>
        public virtual void UpdateMovingWindowFeatures(MovingWindow movingWindow)
        {
            for (int i = 0; i < _inputChannelsCount; i++)
            {
                _windowSettings.Add(i, movingWindow.WindowSettings);
                _movingWindows.Add(i, movingWindow);
            }
        }

        /// <summary>
        /// Replaces both maps; the settings come from Utilities.GetAllWindowSettings on the given
        /// windows, and the keys must match channel positions for ProcessData.
        /// </summary>
        public virtual void UpdateMovingWindowFeatures(Dictionary<int, MovingWindow> movingWindows)
        {
            _windowSettings = Utilities.GetAllWindowSettings(movingWindows);
            _movingWindows = movingWindows;
        }

        /// <summary>
        /// True when the constructor built the windows and weights for each channel. When false, a
        /// derived ConfigureTransform builds them and Reset trims the windows back to the -1
        /// template.
        /// </summary>
        protected bool WindowsInitialized { get; set; }

        /// <summary>
        /// Requires exactly one moving window per input channel and throws ArgumentException
        /// otherwise.
        /// </summary>
        public Windowed(Dictionary<int, MovingWindow> movingWindows, int inputChans, int outputChans, WindowType windowType)
        {
            Initialized = false;
            WindowType = windowType;

            if (movingWindows == null || movingWindows.Count != inputChans)
            {
                throw new ArgumentException("Number of movingwindows must be equal to the number of input channels.", nameof(movingWindows));
            }

            // Settings are re-keyed 0 to n-1 in the enumeration order of the values, while the
            // moving windows keep the caller's keys, which ProcessData then reads by position.
            _windowSettings = movingWindows.Values.Select((element, index) => new { index, element }).ToDictionary(mv => mv.index, mv => mv.element.WindowSettings);
            _movingWindows = movingWindows;
            // Overwrites each setting's weights with a generated window of NumberOfSamples points.
            if (WindowType != WindowType.Rectangular)
            {
                foreach(var windowSetting in _windowSettings)
                {
                    windowSetting.Value.FillWeights(Signals.Windows.WindowGenerators.GetWindow(WindowType, windowSetting.Value.NumberOfSamples));
                }
            }
            WindowsInitialized = true;

            // The buffers start empty; ProcessData adds an entry for each channel Id the first
            // time it sees it.
            _inputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _outputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _isFirstPass = true;
            _inputChannelsCount = inputChans;
            _outputChannelsCount = outputChans;
            SetInputChannelCounts(_inputChannelsCount);
            SetOutputChannelCounts(_outputChannelsCount);
        }

        /// <summary>
        /// With several input channels the single window cannot be assigned yet, so it is parked
        /// under -1 and WindowsInitialized stays false, leaving ConfigureTransform to create
        /// per-channel copies with their weights. With one channel it becomes entry 0 at once.
        /// </summary>
        public Windowed(MovingWindow movingWindow, int inputChans, int outputChans, WindowType windowType)
        {
            Initialized = false;
            _windowSettings = new Dictionary<int, WindowSettings>();
            _movingWindows = new Dictionary<int, MovingWindow>();
            WindowType = windowType;

            if (inputChans > 1)
            {
                _windowSettings.Add(-1, movingWindow.WindowSettings);
                _movingWindows.Add(-1, movingWindow);
                WindowsInitialized = false;
            }
            else
            {
                _windowSettings.Add(0, movingWindow.WindowSettings);
                _movingWindows.Add(0, movingWindow);
                if (WindowType != WindowType.Rectangular)
                {
                    foreach (var windowSetting in _windowSettings)
                    {
                        windowSetting.Value.FillWeights(Signals.Windows.WindowGenerators.GetWindow(WindowType, windowSetting.Value.NumberOfSamples));
                    }
                }
                WindowsInitialized = true;
            }
            _inputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _outputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _isFirstPass = true;
            _inputChannelsCount = inputChans;
            _outputChannelsCount = outputChans;
            SetInputChannelCounts(_inputChannelsCount);
            SetOutputChannelCounts(_outputChannelsCount);
        }

        /// <summary>
        /// Each setting gets its own MovingRaw. Keys must be 0 to inputChans-1, because they are
        /// read by position.
        /// </summary>
        public Windowed(Dictionary<int, WindowSettings> windowSettings, int inputChans, int outputChans, WindowType windowType)
        {
            Initialized = false;
            WindowType = windowType;

            if (windowSettings == null || windowSettings.Count != inputChans)
            {
                throw new ArgumentException("Length of windowsettings must be either 1 or equal to the number of input channels.", nameof(windowSettings));
            }

            _windowSettings = windowSettings;
            _movingWindows = new Dictionary<int, MovingWindow>();
            for (int i = 0; i < inputChans; i++)
            {
                _movingWindows.Add(i, new MovingRaw(_windowSettings[i]));
            }
            if (WindowType != WindowType.Rectangular)
            {
                foreach (var windowSetting in _windowSettings)
                {
                    windowSetting.Value.FillWeights(Signals.Windows.WindowGenerators.GetWindow(WindowType, windowSetting.Value.NumberOfSamples));
                }
            }
            WindowsInitialized = true;

            _inputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _outputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _isFirstPass = true;
            _inputChannelsCount = inputChans;
            _outputChannelsCount = outputChans;
            SetInputChannelCounts(_inputChannelsCount);
            SetOutputChannelCounts(_outputChannelsCount);
        }

        /// <summary>
        /// Follows the same -1 template rule as the single moving window constructor, but wraps the
        /// setting in a new MovingRaw.
        /// </summary>
        public Windowed(WindowSettings windowSetting, int inputChans, int outputChans, WindowType windowType)
        {
            Initialized = false;
            _windowSettings = new Dictionary<int, WindowSettings>();
            _movingWindows = new Dictionary<int, MovingWindow>();
            WindowType = windowType;

            if (inputChans > 1)
            {
                _windowSettings.Add(-1, windowSetting);
                _movingWindows.Add(-1, new MovingRaw(windowSetting));
                WindowsInitialized = false;
            }
            else
            {
                _windowSettings.Add(0, windowSetting);
                _movingWindows.Add(0, new MovingRaw(windowSetting));
                if (WindowType != WindowType.Rectangular)
                {
                    foreach (var _windowSetting in _windowSettings)
                    {
                        _windowSetting.Value.FillWeights(Signals.Windows.WindowGenerators.GetWindow(WindowType, _windowSetting.Value.NumberOfSamples));
                    }
                }
                WindowsInitialized = true;
            }
            _inputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _outputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _isFirstPass = true;
            _inputChannelsCount = inputChans;
            _outputChannelsCount = outputChans;
            SetInputChannelCounts(_inputChannelsCount);
            SetOutputChannelCounts(_outputChannelsCount);
        }

        /// <summary>
        /// Leaves channel counts and windows to ConfigureTransform, with Initialized and
        /// WindowsInitialized both false.
        /// </summary>
        public Windowed()
        {
            Initialized = false;
            WindowsInitialized = false;
            _windowSettings = new Dictionary<int, WindowSettings>();
            _movingWindows = new Dictionary<int, MovingWindow>();
            _inputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _outputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
            _isFirstPass = true;
        }

        /// <summary>
        /// Shifts destinationArray left, writes the source from index sampleIncrement onward into
        /// its tail, and returns the same array. A shorter source shifts by its own length, so two
        /// calls concatenate. Example: buffered [a,b,c,d] and then input [e,f,g] pushed into a zero
        /// array of length 7 give [a..g]. The first call places a..d at 3..6, and the second shifts
        /// them to 0..3. A source at least as long shifts by sampleIncrement, where -1 means 0.
        /// </summary>
        public static double[] PushNextFrame(double[] sourceArray,
                                             double[] destinationArray,
                                             int sampleIncrement = -1)
        {
            if (sampleIncrement == -1)
            {
                sampleIncrement = 0;
            }

            // r is the shift length.
            int r = sourceArray.Length < destinationArray.Length ? sourceArray.Length : sampleIncrement;
         
            double[] temp = new double[destinationArray.Length];
            Array.Copy(destinationArray, temp, destinationArray.Length);

            // Moving temp data in the buffer, removing excess that is different due to the 
            // processing
            if (destinationArray.Length < r)
            {
                // Reachable only when r came from sampleIncrement; it wraps a shift longer than
                // the buffer.
                r %= destinationArray.Length;
            }

            Array.Copy(temp, r, destinationArray, 0, destinationArray.Length - r);
            // The tail offset uses the source length minus sampleIncrement, not r, so the copied
            // part must fit inside the destination.
            Array.Copy(sourceArray, sampleIncrement, destinationArray, destinationArray.Length - (sourceArray.Length - sampleIncrement), sourceArray.Length - sampleIncrement);

            return destinationArray;

        }

        /// <summary>
        /// For each input channel, merges buffered data with the new frame, filters it, records the
        /// filter state, then emits to the outputs. A channel whose settings still have
        /// CreateWindow set is only buffered and produces no output this call.
        /// </summary>
        public override void ProcessData()
        {
            BufferChannelData inn = null;
            for (int i = 0; i < InputChannels.Count; i++)
            {
                double[] inputSignal = InputChannels[i].Samples.ToArray();
                // Down-sampled output is sized by the pass count later. Full-rate output starts at
                // the input length and is replaced by passes times SampleIncrement after
                // filtering.
                int outFrameSize = _isDownSampled ? 0 : inputSignal.Length;
                // Empty frames are skipped except on the first pass.
                if (inputSignal.Length != 0 || _isFirstPass)
                {
                    int startId = 0;
                    int numberOfPasses = 0;
                    bool noPassesOccured = false;
                    Guid inId = InputChannels[i].Id;

                    // inn is the previous call's output record for this channel. It supplies
                    // carried-over samples and the last value held when no pass completes.
                    if (_outputBufferedWindowFrames.ContainsKey(inId))
                    {
                        inn = _outputBufferedWindowFrames[inId];
                    }

                    if (!_inputBufferedWindowFrames.ContainsKey(inId))
                    {
                        _inputBufferedWindowFrames.Add(inId,
                                                       new BufferChannelData
                                                       {
                                                           ChannelId = i,
                                                           ChannelName = InputChannels[i].Name,
                                                           Data = new double[] { },
                                                           LeftoverDataId = 0,
                                                           PastNumberOfPasses = 0
                                                       });
                    }

                    // Needs the input buffer entry added above, because the instance overload
                    // finds the settings through that entry's ChannelId.
                    double[] inputSignalUpdated = GetUpdatedInputSignal(inputSignal, inId);

                    // While CreateWindow is still set, GetUpdatedInputSignal is still gathering a
                    // first full window and nothing is filtered.
                    if (!_movingWindows[i].WindowSettings.CreateWindow)
                    {
                        // Through the refs, the filter reports where it stopped (startId), how
                        // many windows it advanced (numberOfPasses) and whether none completed.
                        List<double[]> windowedSignal = _movingWindows[i].Filter(inputSignalUpdated,
                                                                             ref startId,
                                                                             ref numberOfPasses,
                                                                             ref noPassesOccured,
                                                                             _realTime,
                                                                             _noDelay,
                                                                             _isDownSampled);

                        if (!_isDownSampled)
                        {
                            // Example: 3 passes with an increment of 4 give 12 output samples.
                            outFrameSize = numberOfPasses * WindowSettings[i].SampleIncrement;
                        }

                        // When no pass completed and every channel already has an output record,
                        // the last windowed array is filled with the previous output's last value,
                        // so the output holds its level.
                        if (inn != null && numberOfPasses == 0 && _outputBufferedWindowFrames.Count >= InputChannels.Count)
                        {
                            windowedSignal[windowedSignal.Count - 1] = Enumerable.Repeat(inn.Data.Last(), windowedSignal.Last().Length).ToArray(); // Repeat last number
                        }

                        // Saved for the next GetUpdatedInputSignal, which resumes from
                        // LeftoverDataId and drops the samples already consumed by
                        // PastNumberOfPasses.
                        _inputBufferedWindowFrames[inId] = new BufferChannelData
                        {
                            ChannelId = i,
                            ChannelName = InputChannels[i].Name,
                            Data = inputSignalUpdated,
                            LeftoverDataId = startId,
                            PastNumberOfPasses = numberOfPasses
                        };

                        double[] outBufferWindowFrame = new double[outFrameSize];

                        if (_isDownSampled)
                        {
                            // With no pass the frame stays empty, so nothing is emitted this call.
                            if (numberOfPasses != 0)
                            {
                                outBufferWindowFrame = new double[windowedSignal.Last().Length];
                                Array.Copy(windowedSignal.Last(),
                                           outBufferWindowFrame,
                                           windowedSignal.Last().Length);
                            }
                        }
                        else
                        {
                            int numberOfPreviousSamples = 0;
                            // firstIndex counts the samples carried over from the previous
                            // windowed array, starting at its LeftoverDataId. Example: 2 past
                            // passes, increment 4 and leftover 5 give 8-5=3. These samples fill
                            // the front of the frame and the current array supplies the rest, with
                            // firstIndex capped at the frame size.
                            if (inn != null && _outputBufferedWindowFrames.ContainsKey(inId) && inn.LeftoverDataId != 0)
                            {
                                int firstIndex;
                                if (inn.PastNumberOfPasses > 0)
                                {
                                    firstIndex = inn.PastNumberOfPasses * _windowSettings[i].SampleIncrement - inn.LeftoverDataId;
                                }
                                else
                                {
                                    firstIndex = _windowSettings[i].SampleIncrement - inn.LeftoverDataId;
                                }

                                numberOfPreviousSamples = firstIndex;
                                if (firstIndex > outFrameSize)
                                {
                                    firstIndex = outFrameSize;
                                }

                                var secondIndex = outFrameSize - firstIndex;

                                System.Array.Copy(inn.Data, inn.LeftoverDataId, outBufferWindowFrame, 0, firstIndex);
                                System.Array.Copy(windowedSignal.Last(), 0, outBufferWindowFrame, firstIndex, secondIndex);
                            }
                            else
                            {
                                // Nothing is carried over, so the frame is the first outFrameSize
                                // samples of the current array.
                                System.Array.Copy(windowedSignal.Last(), outBufferWindowFrame, outFrameSize);
                            }

                            int lid;
                            // lid is where the next call starts copying in this call's array.
                            // Example: frame 4, increment 4, 3 carried samples and 1 pass give 4-3
                            // < 4, so lid = 1, and the next call carries 1*4-1 = 3 samples from
                            // index 1. If none of the conditions holds, lid is 0 and the next call
                            // carries nothing.
                            if (outFrameSize - numberOfPreviousSamples < _windowSettings[i].SampleIncrement && numberOfPasses > 0 || numberOfPasses * _windowSettings[i].SampleIncrement > outFrameSize || numberOfPreviousSamples > outFrameSize)
                            {
                                if (numberOfPreviousSamples <= outFrameSize)
                                {
                                    lid = outFrameSize - numberOfPreviousSamples;
                                }
                                else
                                {
                                    lid = numberOfPreviousSamples;
                                }
                            }
                            else
                            {
                                lid = 0;
                            }

                            // The output record's name joins the input channel name and this
                            // transform's Name.
                            if (!_outputBufferedWindowFrames.ContainsKey(inId))
                            {
                                _outputBufferedWindowFrames.Add(inId, new BufferChannelData
                                {
                                    ChannelId = i,
                                    ChannelName = _inputBufferedWindowFrames[inId].ChannelName + this.Name,
                                    Data = windowedSignal.Last(),
                                    LeftoverDataId = lid,
                                    PastNumberOfPasses = numberOfPasses
                                });
                            }
                            else
                            {
                                _outputBufferedWindowFrames[inId] = new BufferChannelData
                                {
                                    ChannelId = i,
                                    ChannelName = _inputBufferedWindowFrames[inId].ChannelName + this.Name,
                                    Data = windowedSignal.Last(),
                                    LeftoverDataId = lid,
                                    PastNumberOfPasses = numberOfPasses
                                };
                            }
                        }

                        // With noPassesOccured, the stitched or down-sampled frame goes to output
                        // i. Otherwise each windowed array except the last goes to output i+j, and
                        // the last array is not emitted on that path.
                        if (noPassesOccured)
                        {
                            foreach (var sample in outBufferWindowFrame)
                            {
                                OutputChannels[i].AddSample(sample);
                            }
                        }
                        else
                        {
                            for (int j = 0; j < windowedSignal.Count() - 1; j++)
                            {
                                foreach (var sample in windowedSignal[j])
                                {
                                    OutputChannels[i + j].AddSample(sample);
                                }
                            }
                        }

                    }
                }
            }

            // The no-delay flag is static, so setting it here affects every Windowed instance.
            if (_isFirstPass)
            {
                _isFirstPass = false;
                _noDelay = true;
            }
        }

        /// <summary>
        /// Finds the settings through the buffer entry's ChannelId, so that entry must already
        /// exist for this channel Id.
        /// </summary>
        public double[] GetUpdatedInputSignal(double[] inputSignal, Guid channelId)
        {
            return GetUpdatedInputSignal(_inputBufferedWindowFrames, inputSignal, channelId, _isFirstPass, _windowSettings[_inputBufferedWindowFrames[channelId].ChannelId]);
        }

        /// <summary>
        /// Returns the signal to filter this call. While CreateWindow is set, it gathers input in
        /// the buffer until a full window exists and returns an empty array meanwhile. After that
        /// it prepends the unconsumed part of the buffered data: through PushNextFrame when the
        /// input is shorter than a window, otherwise by copying from LeftoverDataId. The
        /// CreateWindow flag is changed on the given settings object itself.
        /// </summary>
        public static double[] GetUpdatedInputSignal(Dictionary<Guid, BufferChannelData> inputBufferedWindowFrames, 
                                                     double[] inputSignal, 
                                                     Guid channelId, 
                                                     bool isFirstPass = true, 
                                                     WindowSettings windowSettings = null)
        {
            double[] result; 
            BufferChannelData chanData = null;
            if (inputBufferedWindowFrames.ContainsKey(channelId))
            {
                chanData = inputBufferedWindowFrames[channelId];
            }

            if(windowSettings.CreateWindow)
            {
                // With nothing buffered, input at least one window long starts sliding at once.
                if (windowSettings.NumberOfSamples < inputSignal.Length && (chanData == null || chanData.Data.Length == 0))
                {
                    windowSettings.CreateWindow = false;
                    return inputSignal;
                }

                // An input exactly one window long likewise starts sliding at once.
                if (windowSettings.NumberOfSamples == inputSignal.Length && (chanData == null || chanData.Data.Length == 0))
                {
                    windowSettings.CreateWindow = false;
                    return inputSignal;
                }

                int windowLength = windowSettings.NumberOfSamples;
                // Example: window 10, 4 samples buffered and 3 new give 7 < 10, so the 7 samples
                // are kept and an empty array is returned. A further 5 samples would return all 12
                // and empty the buffer.
                if (chanData.Data.Length + inputSignal.Length < windowLength)
                {
                    List<double> bufferedData = chanData.Data.ToList();
                    List<double> newData = inputSignal.ToList();
                    bufferedData.AddRange(newData);
                    chanData.Data = bufferedData.ToArray();
                    return new double[0];
                }

                List<double> windowData = chanData.Data.ToList();
                List<double> inputData = inputSignal.ToList();
                windowData.AddRange(inputData);
                chanData.Data = new double[0];
                // Clearing the flag sends later calls to the sliding branches.
                windowSettings.CreateWindow = false;
                return windowData.ToArray();
            }

            var previousData = chanData.Data;

            // The input is shorter than a window, so the result drops
            // PastNumberOfPasses*SampleIncrement consumed samples from the buffered data and
            // appends the input. Example: 6 buffered, 1 past pass, increment 2 and 3 new give
            // length 7, holding buffered[2..6] followed by the input.
            if (windowSettings.NumberOfSamples > inputSignal.Length)
            {
                result = new double[chanData.Data.Length + inputSignal.Length - chanData.PastNumberOfPasses * windowSettings.SampleIncrement ];

                int increment = windowSettings.SampleIncrement;

                // With no leftover and no passes nothing was consumed, so increment -1 makes
                // PushNextFrame copy the whole buffer.
                if (chanData.LeftoverDataId == 0 && chanData.PastNumberOfPasses == 0)
                {
                    increment = -1;
                }

                result = PushNextFrame(chanData.Data,
                                       result,
                                       increment);
                result = PushNextFrame(inputSignal,
                                       result);
            }
            else
            {
                // The input is at least a window long. With no leftover, the result is a copy of
                // the input alone and the buffer is dropped.
                if (chanData.LeftoverDataId == 0)
                {
                    result = new double[inputSignal.Length];

                    result = PushNextFrame(inputSignal,
                                           result);
                }
                else
                {
                    // Otherwise the buffered samples from LeftoverDataId onward go first. Example:
                    // 10 buffered, leftover 7 and 12 new give 3 + 12 = 15 samples.
                    result = new double[inputSignal.Length + chanData.Data.Length - chanData.LeftoverDataId];
                    Array.Copy(
                        sourceArray: previousData,
                        sourceIndex: chanData.LeftoverDataId,
                        destinationArray: result,
                        destinationIndex: 0,
                        length: previousData.Length - chanData.LeftoverDataId);

                    Array.Copy(
                        sourceArray: inputSignal,
                        sourceIndex: 0,
                        destinationArray: result,
                        destinationIndex: (previousData.Length - chanData.LeftoverDataId),
                        length: inputSignal.Length);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a signal from the last NumberOfSamples - SampleIncrement samples of the channel's
        /// past frame, followed by the input. The local _windowSettings holds the window length and
        /// numberOfSamples holds the increment. Example: window 8, increment 2 and 2 new samples
        /// give 6 past samples plus 2 = 8. pastInputFrame is indexed by list position channelId.
        /// </summary>
        public static double[] PushNextStaticFrame(List<BufferChannelData> pastInputFrame, double[] inputSignal, int channelId, WindowSettings windowSettings)
        {
            int _windowSettings = windowSettings.NumberOfSamples;
            int numberOfSamples = windowSettings.SampleIncrement;
            double[] updatedSignal = new double[inputSignal.Length + _windowSettings - numberOfSamples];
            var previousData = pastInputFrame[channelId].Data;

            Array.Copy(
                sourceArray: previousData,
                sourceIndex: previousData.Count() - _windowSettings + numberOfSamples,
                destinationArray: updatedSignal,
                destinationIndex: 0,
                length: _windowSettings - numberOfSamples);

            Array.Copy(
                sourceArray: inputSignal,
                sourceIndex: 0,
                destinationArray: updatedSignal,
                destinationIndex: (_windowSettings - numberOfSamples),
                length: inputSignal.Length);
            return updatedSignal;

        }

        /// <summary>
        /// Applies only with down-sampling off: each channel's samples per frame must be a multiple
        /// of its increment, with -1 exempt. Example: 12 with increment 4 passes, while 10 throws.
        /// </summary>
        public override bool VerifyChanConfiguration()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                if (!_isDownSampled && (InputChannels[i].SamplesPerFrame % (WindowSettings[i].SampleIncrement)) != 0 && InputChannels[i].SamplesPerFrame != -1)
                {
                    throw new Exceptions.TransformChainException($"Input channel {i} samples per frame must be divisible by sample increment.");
                }
            }

            return true;
        }

        /// <summary>
        /// Also drops the buffered frames and the windows that ConfigureTransform made (the -1
        /// template stays), so the next ConfigureTransform builds them again.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            Clear();
            if (!WindowsInitialized)
            {
                _movingWindows = _movingWindows.Where(mw => mw.Key == -1).ToDictionary(mw => mw.Key, mw => mw.Value);
                _windowSettings = Utilities.GetAllWindowSettings(_movingWindows);
            }
        }

        /// <summary>
        /// Resets the per-run state but keeps the windows, the settings, the down-sampling flag and
        /// the static flags.
        /// </summary>
        public void Clear()
        {
            _isFirstPass = true;

            _inputBufferedWindowFrames =  new Dictionary<Guid, BufferChannelData>();
            _outputBufferedWindowFrames = new Dictionary<Guid, BufferChannelData>();
        }
    }
}
