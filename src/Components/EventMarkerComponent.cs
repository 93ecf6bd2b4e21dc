/*
 * Turns event-marker frames into samples, one channel per configured marker. The constructor names
 * each channel after its marker's source. ParseFrames reads the type, the source and a 16-bit time
 * from the payload. It adds the time to each channel whose source matches and whose type matches
 * or is 0. It sets the triggered flag from the start and stop settings in TimeAlignmentUtility and
 * does not change them.
 */
using SolmeLix.Frames;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Channels;
using System;

using SolmeLix.Utils.Trigno;
using SolmeLix.Channels.Trigno;
using SolmeLix.Utils;
using SolmeLix.DataSources;

namespace SolmeLix.Components
{
    class EventMarkerComponent : SensorTrignoRf
    {
        public EventMarkerComponent(Guid id, EventMarkerSettings settings)
            : base(id, "Event Markers", 237)
        {
            State = SelectionState.Allocated;
            
            foreach (EventMarkerSettings.EventMarker em in settings.EventMarkers)
            {
                Chans.Add(new ChannelEventMarker(String.Format("Channel {0}", em.Source), em.Source, em.Type));
            }
        }

        internal override void ParseFrames(FwFrame f)
        {
            // Expects a TrignoFrame; any other frame type gives null here, and the next line
            // throws.
            TrignoFrame tf = f as TrignoFrame;            
            byte[] payload = tf.GetFrameData();

            for (int i = 0; i < TrignoChannels.Count; i++)
            {
                // A channel with event type 0 accepts any type in payload byte 0.
                if ((int)(TrignoChannels[i] as ChannelEventMarker).EventType == payload[0] ||
                    (int)(TrignoChannels[i] as ChannelEventMarker).EventType == 0)
                {
                    if ((int)(TrignoChannels[i] as ChannelEventMarker).EventSource == payload[1])
                    {
                        bool triggered = false;

                        // Time is bytes 2 and 3 read high byte first, so 0x01, 0x2C gives 300.
                        double time = payload[2] << 8;
                        time += payload[3];

                        if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE &&
                            TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER)
                        {
                            // On the start frame, only markers later than StartTime count; on the
                            // stop frame, only markers earlier than StopTime count.
                            if (tf.FrameNumber == tf.StartFrame && tf.StartTime < time)
                                triggered = true;
                        }
                        if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE &&
                                   TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER)
                        {
                            if (tf.FrameNumber == tf.StopFrame && tf.StopTime > time)
                                triggered = true;
                        }
                        // These checks overwrite the flag for frames strictly after the start
                        // frame or before the stop frame when only one trigger is on, or strictly
                        // between them when both are on.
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

                        // A StopFrame of UInt64.MaxValue lets every frame through; otherwise
                        // markers after the stop frame are not added.
                        if (tf.FrameNumber <= tf.StopFrame || tf.StopFrame == UInt64.MaxValue)
                        {
                            TrignoChannels[i].AddSample(time, false, triggered);
                        }
                    }
                }
            }
        }
    }
}
