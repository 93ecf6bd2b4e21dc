/*
 * Tracks the running maximum of each input channel. On each call it writes that maximum, and the
 * time of its position within the call, to a pair of output channels. For input j, the peak goes
 * to output 2j and the time to output 2j+1.
 */
using System.Collections.Generic;
using System;
using SolmeLix.Exceptions;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Utils;
using static SolmeLix.Utils.ChannelTypes;


namespace SolmeLix.Transforms
{
    public class TransformPeakValue : Transform
    {
        /// <summary>
        /// Holds one running peak per input. Each starts at float.MinValue and is never reset, so
        /// it keeps the highest value seen across all calls.
        /// </summary>
        private float[] mPeak;

        public TransformPeakValue() : base()
        {
            Name = "Peak_Value";
        }

        public float[] GetPeakValue()
        {
            // Returns the live array, so callers see later updates.
            return mPeak;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            if (!Initialized)
            {
                // Output ids must be either absent or exactly two per input channel; any other
                // count throws.
                if(((transformInputChans.Count * 2) != outputGUIDs.Count) && (outputGUIDs.Count != 0))
                {
                    throw new TransformChainException(String.Format("Error, number of output channel IDs recieved: {0}, expected {1}", outputGUIDs.Count, transformInputChans.Count * 2));
                }

                var doOutputGUIDsExist = ((transformInputChans.Count * 2) == outputGUIDs.Count);

                mPeak = new float[transformInputChans.Count];
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    mPeak[i] = float.MinValue;
                    AddIChan(transformInputChans[i]);

                    var PeakOChan = new ChannelTransform(transformInputChans[i], transformInputChans[i].Name + "_" + Name, transformInputChans[i].Unit)
                    {
                        Id = doOutputGUIDsExist ? outputGUIDs[i * 2] : Guid.NewGuid()
                    };

                    var PeakTimeOChan = new ChannelTransform(transformInputChans[i], transformInputChans[i].Name + "_" + Name + "_Time", Units.Seconds)
                    {
                        Id = doOutputGUIDsExist ? outputGUIDs[(i * 2) + 1] : Guid.NewGuid()
                    };


                    AddOChan(PeakOChan);
                    AddOChan(PeakTimeOChan);

                    ChannelParentMap.Add(PeakOChan.Id, new[] { transformInputChans[i].Id });
                    ChannelParentMap.Add(PeakTimeOChan.Id, new[] { transformInputChans[i].Id });
                }
                SetInputChannelCounts(transformInputChans.Count);
                SetOutputChannelCounts(transformInputChans.Count * 2);
                Initialized = true;
            }
        }

        public override void ProcessData()
        {
            for (int j = 0; j < InputChannels.Count; j++)
            {
                // If no sample in this call beats the held peak, the index stays 0 and the time
                // output is 0, while the peak output repeats the old value.
                var peakIndex = 0;
                for (int i = 0; i < InputChannels[j].Samples.Count; i++)
                {
                    if (InputChannels[j].Samples[i] > mPeak[j])
                    {
                        mPeak[j] = (float)InputChannels[j].Samples[i];
                        peakIndex = i;
                    }
                }
                OutputChannels[j * 2].AddSample(mPeak[j], false, true);
                // Time is the index divided by the sample rate; at 100 samples per second, a peak
                // at index 25 gives 0.25 s.
                OutputChannels[(j * 2) + 1].AddSample(peakIndex * (1.0 / InputChannels[j].SampleRate), false, true);
            }
        }
    }
}
