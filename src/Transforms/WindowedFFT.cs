/*
 * Computes spectra from Windowed's window settings and produces two outputs per input: magnitudes
 * and their frequencies. It does not use the base ProcessData or moving windows. Instead it keeps
 * its own sliding window per input in InputBufferedWindowFrames and stores in PastNumberOfPasses
 * the number of samples gathered since the last spectrum. Each call shifts new samples in and
 * emits an FFT of the window once at least SampleIncrement samples have arrived. It then shifts in
 * the remaining input, so the buffer ends on the newest samples.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using Signals;
using Signals.Features;
using Signals.Filters;
using Signals.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public class WindowedFFT : Windowed
    {
        public WindowedFFT()
        {
            Name = "FFT";
            WindowType = WindowType.Rectangular;
        }

        public WindowedFFT(WindowType windowType)
        {
            Name = "FFT";
            WindowType = windowType;
        }

        /// <summary>
        /// Takes a single settings object. With more than one input it becomes the -1 template,
        /// which ConfigureTransform copies for each channel.
        /// </summary>
        public WindowedFFT(WindowSettings windowSettings, int inputChans, int outputChans, WindowType windowType = WindowType.Rectangular) : base(windowSettings, inputChans, outputChans, windowType)
        {
            Name = "FFT";
        }

        public override void ConfigureTransform(List<Channel> transformInputChannels, List<Guid> outputChannelIds)
        {
            // The given Ids are used only when there are exactly two per input, in magnitude then
            // frequency order.
            bool sameIds = outputChannelIds.Count == transformInputChannels.Count * 2;

            if (!Initialized)
            {
                SetInputChannelCounts(transformInputChannels.Count);
                SetOutputChannelCounts(transformInputChannels.Count * 2);

                int tempI = 0;
                for (int i = 0; i < transformInputChannels.Count; i++)
                {
                    if (!WindowsInitialized)
                    {
                        // Copies the length and increment from the -1 template, or defaults to
                        // settings built from 2.0, 0.5 and the channel's sample rate. No moving
                        // window is created, because this ProcessData does not use one.
                        WindowSettings windowSetting = WindowSettings.ContainsKey(-1) ?
                            new WindowSettings(WindowSettings[-1].NumberOfSamples,
                                    WindowSettings[-1].SampleIncrement)
                            : new WindowSettings(
                                    2.0,
                                    0.5,
                                    transformInputChannels[i].SampleRate);

                        WindowSettings.Add(tempI, windowSetting);
                        if (WindowType != WindowType.Rectangular)
                        {
                            WindowSettings[tempI].FillWeights(Signals.Windows.WindowGenerators.GetWindow(WindowType, WindowSettings[tempI].NumberOfSamples));
                        }
                    }

                    AddIChan(transformInputChannels[i]);

                    Channel tempChan = new ChannelTransform(transformInputChannels[i],
                                                            transformInputChannels[i].Name + "_Magnitude_FFT",
                                                            Units.Amplitude);
                    tempChan.Type = ChannelTypes.MAG;
                    tempChan.MinValue = 0;
                    // Output 2i is the magnitude channel and 2i+1 the frequency channel;
                    // ProcessData writes to them by those positions.
                    Channel tempChan2 = new ChannelTransform(transformInputChannels[i],
                                                             transformInputChannels[i].Name + "_Frequency_FFT",
                                                             Units.Hz);
                    tempChan2.Type = ChannelTypes.Frequency;

                    if (sameIds)
                    {
                        tempChan.Id = outputChannelIds[(i * 2)];
                        tempChan2.Id = outputChannelIds[(i * 2) + 1];
                    }

                    AddOChan(tempChan);
                    AddOChan(tempChan2);
                    
                    ChannelParentMap.Add(tempChan.Id, new[] { transformInputChannels[i].Id });
                    ChannelParentMap.Add(tempChan2.Id, new[] { transformInputChannels[i].Id });

                    tempI++;

                }

                // Removing the -1 template leaves settings only at positions 0 to n-1.
                WindowSettings.Remove(-1);
                Initialized = true;

            }
        }

        public override bool VerifyChanConfiguration()
        {

            foreach(var inChan in InputChannels)
            {
                // Each input must be the parent of exactly two outputs in ChannelParentMap.
                if (ChannelParentMap.Count(pair => pair.Value.Contains(inChan.Id)) != 2)
                {
                    throw new TransformChainException($"Error: Two output channels required for input channel {inChan.Id}.");
                }
            }

            return true;    
        }

        /// <summary>
        /// Example with window 8, increment 4, 3 samples counted since the last spectrum and 3 new:
        /// 6 &gt; 4, so only 1 new sample is shifted in, leftoverId = 2 and samplesAdded = 6. A
        /// spectrum is emitted and the count becomes 2. The last 2 inputs are shifted in
        /// afterwards, so all 3 new samples end up in the buffer.
        /// </summary>
        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                double[] inputSignal = InputChannels[i].Samples.ToArray();
                int inputSize = inputSignal.Length;

                int samplesAdded = 0;
                int leftoverId = 0;
                Guid inId = InputChannels[i].Id;
                double[] signalToWindow = new double[WindowSettings[i].NumberOfSamples];

                if (IsFirstPass)
                {

                    // The first pass right-aligns the input (at most its last window) in a
                    // zero-filled window.
                    int firstCount = Math.Min(inputSize, signalToWindow.Length);
                    Array.Copy(inputSignal,
                              inputSize - firstCount,
                              signalToWindow,
                        signalToWindow.Length - firstCount,
                        firstCount);

                    // Every first-pass sample counts, so an input of at least one increment emits
                    // a spectrum at once, zero-padded when it is shorter than the window.
                    samplesAdded = inputSize;

                }
                else
                {
                    // Shifts in only as many samples as complete the increment; the rest become
                    // leftoverId.
                    int increment = inputSize;
                    if (InputBufferedWindowFrames[inId].PastNumberOfPasses + inputSize > WindowSettings[i].SampleIncrement)
                    {
                        increment = WindowSettings[i].SampleIncrement - InputBufferedWindowFrames[inId].PastNumberOfPasses;
                    }

                    Array.Copy(InputBufferedWindowFrames[inId].Data,
                        increment,
                        signalToWindow,
                        0,
                        InputBufferedWindowFrames[inId].Data.Length - increment);

                    Array.Copy(inputSignal,
                              0,
                              signalToWindow,
                        signalToWindow.Length - increment,
                        increment);

                    leftoverId = inputSize - increment;
                    samplesAdded = InputBufferedWindowFrames[inId].PastNumberOfPasses + inputSize;

                }

                // Stored before the spectrum so the rebuild below slides from this updated window;
                // on the first pass this creates the entry.
                if (!InputBufferedWindowFrames.ContainsKey(inId))
                {
                    InputBufferedWindowFrames.Add(inId,
                                                   new BufferChannelData
                                                   {
                                                       ChannelId = i,
                                                       ChannelName = InputChannels[i].Name,
                                                       Data = signalToWindow,
                                                       LeftoverDataId = leftoverId,
                                                       PastNumberOfPasses = samplesAdded
                                                   });
                }
                else
                {
                    InputBufferedWindowFrames[inId] = new BufferChannelData
                    {
                        ChannelId = i,
                        ChannelName = InputChannels[i].Name,
                        Data = signalToWindow,
                        LeftoverDataId = leftoverId,
                        PastNumberOfPasses = samplesAdded
                    };
                }

                // Emits once the gathered count reaches one increment.
                if (samplesAdded >= WindowSettings[i].SampleIncrement)
                {
                    // Weights are applied to a copy, so the buffered window stays unweighted.
                    if (WindowSettings[i].UseWeights)
                    {
                        signalToWindow = (double[])signalToWindow.Clone();
                        for (int j = 0; j < signalToWindow.Length; j++)
                        {
                            signalToWindow[j] *= WindowSettings[i].Weights[j];
                        }
                    }
                    (double[] AA, double[] BB) = FrequencyDomain.FFT(signalToWindow,
                                                       1.0 / InputChannels[i].SampleRate);

                    // FFT uses a sample spacing of 1/rate; AA goes to the magnitude output and BB
                    // to the frequency output.
                    OutputChannels[i * 2].Samples.AddRange(AA);
                    OutputChannels[(i * 2) + 1].Samples.AddRange(BB);
                    // A spectrum may be longer than a channel's per-frame cap, so its flags are
                    // added beside it rather than through AddSample.
                    foreach (var output in new[] { OutputChannels[i * 2], OutputChannels[(i * 2) + 1] })
                    {
                        // Each spectrum sample is flagged not lost and triggered, and AA's length
                        // is used for both outputs.
                        output.LostFrameFlag.AddRange(new bool[AA.Length]);
                        output.TriggeredSampleFlags.AddRange(Enumerable.Repeat(true, AA.Length));
                    }

                    // After emitting, only the leftover samples count toward the next spectrum; one
                    // spectrum is emitted a pass, so whole increments beyond it are skipped.
                    samplesAdded = leftoverId % WindowSettings[i].SampleIncrement;
                }

                // Rebuilds the buffer by sliding out leftoverId old samples and appending the last
                // leftoverId input samples, at most a window of them.
                signalToWindow = new double[WindowSettings[i].NumberOfSamples];
                leftoverId = Math.Min(leftoverId, signalToWindow.Length);

                // With leftoverId 0, as after the first pass, both copies leave the stored window
                // unchanged.
                Array.Copy(InputBufferedWindowFrames[inId].Data,
                           leftoverId,
                           signalToWindow,
                           0,
                           InputBufferedWindowFrames[inId].Data.Length - leftoverId);

                Array.Copy(inputSignal,
                           inputSignal.Length - leftoverId,
                           signalToWindow,
                           signalToWindow.Length - leftoverId,
                           leftoverId);

                // The stored record always has LeftoverDataId 0, so only PastNumberOfPasses
                // carries the count into the next call.
                leftoverId = 0;

                if (!InputBufferedWindowFrames.ContainsKey(inId))
                {
                    InputBufferedWindowFrames.Add(inId,
                                                   new BufferChannelData
                                                   {
                                                       ChannelId = i,
                                                       ChannelName = InputChannels[i].Name,
                                                       Data = signalToWindow,
                                                       LeftoverDataId = leftoverId,
                                                       PastNumberOfPasses = samplesAdded
                                                   });
                }
                else
                {
                    InputBufferedWindowFrames[inId] = new BufferChannelData
                    {
                        ChannelId = i,
                        ChannelName = InputChannels[i].Name,
                        Data = signalToWindow,
                        LeftoverDataId = leftoverId,
                        PastNumberOfPasses = samplesAdded
                    };
                }


            }

            if (IsFirstPass)
            {
                IsFirstPass = false;
            }
        }
    }
}
