/*
 * Builds a wired analog input component and parses its frames into 24-bit samples. The constructor
 * maps the channel and rate setting to a value passed to each ChannelCentroAnalog, together with
 * per-channel gains. ParseFrames walks every sample slot of every channel and works out a
 * triggered flag from TimeAlignmentUtility's start and stop state. It also updates
 * TrignoRfDataSource's shared triggered-sensor table and adds either the sample or a dropped
 * placeholder.
 */
using SolmeLix.Channels.Trigno;
using SolmeLix.Frames;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using SolmeLix.Utils.TrignoCentro;
using System.Linq;
using SolmeLix.DataSources;
using SolmeLix.Channels;

namespace SolmeLix.Components
{
    public class WiredAnalogInputComponent : SensorTrignoRf
    {
        public WiredAnalogInputComponent(Guid id, WiredAnalogInputSettings settings)
            : base(id, "Wired Analog Input", 238)
        {
            State = SelectionState.Allocated;

            // Replaces the list so that only the channels built below remain.
            Chans = new List<Channel>();

            int sr = 0;
            // Each setting maps to the first ChannelCentroAnalog argument; DISABLED and unknown
            // values give -1.
            switch (settings.mChannelSettings)
            {
                case WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.FIRST_CHANNEL_48kHz:
                    sr = 648;
                    break;
                case WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.FIRST_TWO_CHANNELS_24kHz:
                    sr = 324;
                    break;
                case WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.FIRST_FOUR_CHANNELS_12kHz:
                    sr = 162;
                    break;
                case WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.ALL_SIX_CHANNELS_6kHz:
                    sr = 81;
                    break;
                case WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.DISABLED:                
                default:
                    sr = -1;
                    break;
            }
            
            // The loop count is the enum's numeric value cast to byte, and both gain arrays are
            // indexed up to it, so each must be at least that long.
            for (int i = 0; i < (byte)settings.mChannelSettings; i++)
            {
                Chans.Add(new ChannelCentroAnalog(sr, 23, settings.mInputGain[i], settings.mOutputGain[i], true)
                {
                    Name = String.Format("Analog Channel {0}", i),
                    InternalName = String.Format("Analog Channel {0}", i),
                    Type = ChannelTypes.ANALOG
                });
            }

            // Sets the firmware string of the inherited properties to "0".
            Properties.mFw = "0";
        }
        
        internal override void ParseFrames(FwFrame f)
        {
            TrignoFrame tf = f as TrignoFrame;
            byte[] payload = tf.GetFrameData();

            for (int i = 0; i < TrignoChannels.Count; i++)
            {                
                // Each channel's slots are contiguous in the payload at 3 bytes each, with all of
                // channel 0's slots first, then channel 1's.
                int samps_per_frame = TrignoChannels[i].SamplesPerFrame;
                double frameInterval = TrignoChannels[i].FrameInterval;

                for (int j = 0; j < samps_per_frame; j++)
                {
                    bool triggered = false;
                    if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE &&
                        TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER &&
                        tf.FrameNumber == tf.StartFrame)
                    {
                        // StartTime is scaled by 1e-6 and by samples per interval. For example,
                        // StartTime 500 with 4 samples over an interval of 0.001 gives
                        // 1e-6*500*4000 = 2, so slots 2 and 3 are triggered.
                        startSample = (int)(1e-6 * tf.StartTime * (samps_per_frame / frameInterval));
                        // Uses the sample index within this frame, j, to decide whether the start
                        // point has been reached.
                        triggered = j >= startSample;
                    }
                    else if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE &&
                             TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER)
                    {
                        // On any other frame while the start is still awaited, this sensor is
                        // marked in the shared table. Once every sensor reports triggered, the
                        // start wait ends, and the stop wait begins if a stop trigger is enabled.
                        triggered = true;
                        TrignoRfDataSource.TRIGGERED_SENSORS[TrignoRfDataSource.SENSOR_INDEX_BY_GUID[Id]] = true;
                        if (TrignoRfDataSource.ALL_SENSORS_TRIGGERED(true))
                        {
                            TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = false;
                            if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE)
                                TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = true;
                        }
                    }

                    if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE &&
                        TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER &&
                        tf.FrameNumber == tf.StopFrame)
                    {
                        // Same scaling as the start sample; on the stop frame, only slots before
                        // it stay triggered.
                        stopSample = (int)(1e-6 * tf.StopTime * (samps_per_frame / frameInterval));
                        triggered = j < stopSample;
                    }
                    else if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE &&
                             TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER &&
                             tf.FrameNumber > tf.StopFrame)
                    {
                        // Past the stop frame, this sensor is cleared in the shared table. When
                        // ALL_SENSORS_TRIGGERED(false) returns true, the stop wait ends, and the
                        // start wait is rearmed only under soft triggering.
                        triggered = false;
                        TrignoRfDataSource.TRIGGERED_SENSORS[TrignoRfDataSource.SENSOR_INDEX_BY_GUID[Id]] = false;
                        if (TrignoRfDataSource.ALL_SENSORS_TRIGGERED(false))
                        {
                            TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = false;
                            if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.SOFT_TRIGGERING_ACTIVE)
                                TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = true;
                        }
                    }

                    // These checks override the flags above. Frames strictly after the start frame
                    // or before the stop frame when only one trigger is on, or strictly between
                    // them when both are on, are triggered.
                    if ((TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && tf.FrameNumber > tf.StartFrame) ||
                        (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && tf.FrameNumber < tf.StopFrame))
                    {
                        triggered = true;
                    }
                    else if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && tf.FrameNumber > tf.StartFrame &&
                             TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && tf.FrameNumber < tf.StopFrame)
                    {
                        triggered = true;
                    }

                    if (tf.FrameNumber <= tf.StopFrame || tf.StopFrame == UInt64.MaxValue)
                    {
                        // A dropped frame adds a 0 sample with the second argument true instead of
                        // reading the payload.
                        if (f.DroppedFrame)
                            TrignoChannels[i].AddSample(0, true, triggered);
                        else
                        {
                            // Three bytes are read high byte first, with no sign extension. For
                            // i=1, samps_per_frame=2 and j=0, the bytes sit at 6, 7 and 8, and 01
                            // 02 03 gives 66051.
                            int tmp = (payload[((j) + i * samps_per_frame) * 3] << 16) + (payload[1 + ((j) + i * samps_per_frame) * 3] << 8) + payload[2 + ((j) + i * samps_per_frame) * 3];
                            TrignoChannels[i].AddSample(tmp, false, triggered);                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both methods do nothing here, so the Unload and Load calls in SelectSampleMode do not
        /// touch this component's channels themselves.
        /// </summary>
        internal override void LoadConfiguration()
        {
            return;
        }

        internal override void UnloadConfiguration()
        {
            return;
        }
    }
}
