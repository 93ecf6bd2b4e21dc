/*
 * Builds a sliding integral for each input channel. ConfigureTransform does its work once. Unless
 * WindowsInitialized is already true, it gives each channel index i its own WindowSettings and
 * MovingIntegral. It then creates one fixed-timing output channel per input, named after that
 * input and mapped to it in ChannelParentMap. A WindowSettings entry keyed -1, if present, acts as
 * a template for every channel and is removed afterwards. Input and output counts both end up
 * equal to the number of inputs.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using System.Collections.Generic;
using System.Linq;
using Signals;
using Signals.Filters;
using Signals.Utilities;
using System;
using Signals.Windows;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Sliding-window transform that maps each input channel to one output channel fed by a
    /// MovingIntegral window.
    /// </summary>
    public class WindowedIntegral : Windowed
    {
        /// <summary>
        /// Each MovingIntegral is cast to its MovingWindow base so the dictionary fits the base
        /// constructor; keys stay as given.
        /// </summary>
        public WindowedIntegral(Dictionary<int, MovingIntegral> movingWindows, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(movingWindows.ToDictionary(mw => mw.Key, mw => (MovingWindow)mw.Value), inputChans, outputChans, windowType)
        {
            Name = "Windowed_Integral";
        }

        public WindowedIntegral(MovingIntegral movingWindow, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(movingWindow, inputChans, outputChans, windowType)
        {
            Name = "Windowed_Integral";
        }

        public WindowedIntegral(WindowType windowType)
        {
            Name = "Windowed_Integral";
            WindowType = windowType;
        }

        public WindowedIntegral()
        {
            Name = "Windowed_Integral";
            WindowType = WindowType.Rectangular;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputChannelIds)
        {
            // Given IDs are used only when there is exactly one per input; any other count, an
            // empty list included, gives every output a new GUID.
            bool useSetOutputIds = outputChannelIds.Count == transformInputChans.Count;

            if (!Initialized)
            {
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    if (!WindowsInitialized)
                    {
                        WindowSettings ws = WindowSettings.ContainsKey(-1) ? new WindowSettings(WindowSettings[-1].NumberOfSamples, WindowSettings[-1].SampleIncrement) : new WindowSettings(.25f, 1, transformInputChans[i].SampleRate);

                        WindowSettings.Add(i, ws);
                        MovingWindows.Add(i, new MovingIntegral(WindowSettings.Last().Value, "Integral"));
                        // Non-rectangular types fill the settings' weights with a generated window
                        // of NumberOfSamples points; rectangular keeps the weights as built.
                        if (WindowType != WindowType.Rectangular)
                        {
                            WindowSettings[i].FillWeights(WindowGenerators.GetWindow(WindowType, WindowSettings[i].NumberOfSamples));
                        }
                    }

                    AddIChan(transformInputChans[i]);

                    // Output rate is input rate over the step: 1000 Hz with SampleIncrement 1
                    // stays 1000 Hz, and with SampleIncrement 2 it becomes 500 Hz.
                    double outFs = transformInputChans[i].SampleRate / WindowSettings[i].SampleIncrement;

                    var outChan = new ChannelTransform(transformInputChans[i].FrameInterval, -1, transformInputChans[i].Unit, ChannelTiming.Fixed, outFs)
                    {
                        Name = transformInputChans[i].Name + "_" + Name,
                        InternalName = transformInputChans[i].Name + "_" + Name,
                        Id = useSetOutputIds ? outputChannelIds[i] : Guid.NewGuid(),
                        InitialOffset = WindowSettings[i].NumberOfSamples / transformInputChans[i].SampleRate
                    };

                    AddOChan(outChan);
                    ChannelParentMap.Add(outChan.Id, new Guid[] { transformInputChans[i].Id });
                }

                // Dropping the template leaves only the per-channel keys 0 to n-1; removing an
                // absent key is harmless.
                WindowSettings.Remove(-1);

                SetInputChannelCounts(transformInputChans.Count);
                SetOutputChannelCounts(transformInputChans.Count);
                // Set only at the end, so any later call skips all setup and ignores its
                // arguments.
                Initialized = true;
            }
        }
    }
}
