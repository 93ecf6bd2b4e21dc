/*
 * Turns each input frame into a set of window outputs, one output channel per window position.
 * Unlike the other windowed transforms, ConfigureTransform refuses to run unless
 * WindowsInitialized is already true. On its first call it adds each input plus one
 * variable-timing, unknown-unit output per window position, each mapped back to that input. The
 * number of positions is the ceiling of SamplesPerFrame over SampleIncrement. The summed output
 * count becomes the transform's output channel count, and VerifyChanConfiguration allows exactly
 * one input channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using SolmeLix.Channels.Transform;
using Signals;
using Signals.Filters;
using Signals.Utilities;
using Signals.Windows;

namespace SolmeLix.Transforms
{
    public class WindowedRaw : Windowed
    {
        /// <summary>
        /// Builds no windows here; ConfigureTransform still requires WindowsInitialized to be true.
        /// </summary>
        public WindowedRaw()
        {
            Name = "Raw_Windows";
        }

        public WindowedRaw(Dictionary<int, MovingRaw> movingWindows, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(movingWindows.ToDictionary(mw => mw.Key, mw => (MovingWindow)mw.Value), inputChans, outputChans, windowType)
        {
            Name = "Windowed_Test";
        }

        /// <summary>
        /// Accepts any MovingWindow, not only MovingRaw, as the single supplied window.
        /// </summary>
        public WindowedRaw(MovingWindow movingWindow, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(movingWindow, inputChans, outputChans, windowType)
        {
            Name = "Windowed_Test";
        }

        /// <summary>
        /// In windowed raw, the output channel IDs are generated here and the given outputChannelIds are not used.  This is being done
        /// because the number of output channels is not known until after the input channels have been compared to the incoming window size.
        /// </summary>
        /// <param name="transformInputChans"></param>
        /// <param name="outputChannelIds"></param>
        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputChannelIds)
        {
            // Checked before Initialized, so the exception fires even if configuration already
            // ran.
            if (!WindowsInitialized)
            {
                throw new TransformChainException("Windows must be initalized.");
            }

            if (!Initialized)
            {
                // Counts outputs across every input; the total becomes the output channel count.
                int outIdx = 0;
                for(int i = 0; i < transformInputChans.Count; i++)
                {
                    if (!WindowsInitialized)
                    {
                        WindowSettings ws = WindowSettings.ContainsKey(-1) ? new WindowSettings(WindowSettings[-1].NumberOfSamples, WindowSettings[-1].SampleIncrement) : new WindowSettings(transformInputChans[i].SamplesPerFrame, 0f);

                        WindowSettings.Add(i, ws);
                        MovingWindows.Add(i, new MovingRaw(WindowSettings.Last().Value, "Raw"));
                        if (WindowType != WindowType.Rectangular)
                        {
                            WindowSettings[i].FillWeights(WindowGenerators.GetWindow(WindowType, WindowSettings[i].NumberOfSamples));
                        }
                    }

                    AddIChan(transformInputChans[i]);

                    // Example: 100 samples per frame with SampleIncrement 30 gives 100/30 = 3.33,
                    // rounded up to 4 window outputs.
                    int numWindows = (int)Math.Ceiling(transformInputChans[i].SamplesPerFrame / (double)WindowSettings[i].SampleIncrement);

                    for (int j = 0; j < numWindows; j++)
                    {
                        // No Id is set here, so each output keeps the Id its ChannelTransform
                        // carries; every output is named plainly Window.
                        var outChan = new ChannelTransform(transformInputChans[i].FrameInterval, -1, Units.UNKNOWN, ChannelTiming.Variable, -1)
                        {
                            Name = "Window",
                            InternalName = "Window"
                        };
                        AddOChan(outChan);
                        ChannelParentMap.Add(outChan.Id, new Guid[] { transformInputChans[i].Id });
                        outIdx++;
                    }
                }

                WindowSettings.Remove(-1);

                SetInputChannelCounts(transformInputChans.Count);
                // With one input split into 4 windows, this records 1 input channel and 4 output
                // channels.
                SetOutputChannelCounts(outIdx);
                Initialized = true;
            }
        }

        public override bool VerifyChanConfiguration()
        {
            // Zero inputs and more than one input both throw; true is the only value this method
            // returns.
            if (base.InputChannels.Count != 1)
            {
                throw new TransformChainException("Only one input channel for now!!!!");
            }

            return true;
        }
    }
}
