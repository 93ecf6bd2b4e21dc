/*
 * Moving-average transform built on Windowed, with one output channel per input channel, each fed
 * by a MovingAverage over that input's window. ConfigureTransform does its work only once. If the
 * constructor did not already build per-channel windows, it derives them from the -1 template or
 * from default settings. It then creates and links the output channels, whose sample rate is the
 * input rate divided by the window increment.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Utils;
using Signals;
using Signals.Filters;
using Signals.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public class WindowedAverage : Windowed
    {
        /// <summary>
        /// Casts each MovingAverage to MovingWindow for the base constructor, which requires one
        /// per input channel.
        /// </summary>
        public WindowedAverage(Dictionary<int, MovingAverage> movingWindow, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(movingWindow.ToDictionary(mw => mw.Key, mw => (MovingWindow)mw.Value), inputChans, outputChans, windowType) 
        {
            Name = "Windowed_Average";
        }

        public WindowedAverage(MovingAverage movingWindow, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(movingWindow, inputChans, outputChans, windowType)
        {
            Name = "Windowed_Average";
        }

        /// <summary>
        /// Leaves the windows to ConfigureTransform, which builds them from default settings.
        /// </summary>
        public WindowedAverage(WindowType windowType) 
        {
            Name = "Windowed_Average";
            WindowType = windowType; 
        }

        public WindowedAverage()
        {
            Name = "Windowed_Average";
            WindowType = WindowType.Rectangular;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputChannelIds)
        {
            // The given output Ids are used only when there is exactly one per input; otherwise
            // fresh Guids are made.
            bool sameIds = outputChannelIds.Count == transformInputChans.Count;
            if (!Initialized)
            {
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    if (!WindowsInitialized)
                    {
                        // Copies the length and increment from the -1 template without its
                        // weights, or falls back to settings built from 0.25, 1 and the channel's
                        // sample rate.
                        WindowSettings windowSetting = WindowSettings.ContainsKey(-1) ?
                            new WindowSettings(WindowSettings[-1].NumberOfSamples,
                                          WindowSettings[-1].SampleIncrement)
                            : new WindowSettings(0.25,
                                            1,
                                            transformInputChans[i].SampleRate);

                        WindowSettings.Add(i, windowSetting);
                        // WindowSettings.Last() relies on the entry just added being enumerated
                        // last.
                        MovingWindows.Add(i, new MovingAverage(WindowSettings.Last().Value));
                        if (WindowType != WindowType.Rectangular)
                        {
                            WindowSettings[i].FillWeights(Signals.Windows.WindowGenerators.GetWindow(WindowType, WindowSettings[i].NumberOfSamples));
                        }
                    }

                    AddIChan(transformInputChans[i]);
                    // Example: a 100 Hz input with increment 4 gives a 25 Hz output. InitialOffset
                    // is the window length over the input rate, so 200 samples at 100 Hz give 2.
                    double sampleRate = transformInputChans[i].SampleRate / WindowSettings[i].SampleIncrement;
                    ChannelTransform chanTemp = new ChannelTransform(transformInputChans[i].FrameInterval,
                                                    -1,
                                                    transformInputChans[i].Unit,
                                                    ChannelTiming.Fixed,
                                                    sampleRate)
                    {
                        Name = transformInputChans[i].Name + "_" + Name,
                        InternalName = transformInputChans[i].Name + "_" + Name,
                        Id = sameIds ? outputChannelIds[i] : Guid.NewGuid(),
                        InitialOffset = WindowSettings[i].NumberOfSamples / transformInputChans[i].SampleRate
                    };
                    AddOChan(chanTemp);
                    ChannelParentMap.Add(chanTemp.Id, new[] { transformInputChans[i].Id });

                }
                // Only the settings template is removed; the -1 moving window stays, so Reset can
                // rebuild from it.
                WindowSettings.Remove(-1);
                SetInputChannelCounts(transformInputChans.Count);
                SetOutputChannelCounts(transformInputChans.Count);
                Initialized = true;
            }
        }
    }
}
