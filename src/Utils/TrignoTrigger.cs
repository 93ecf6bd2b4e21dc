/*
 * Holds trigger settings and per-run trigger state on top of the Triggers base. The start and stop
 * arming flags live in the Status struct, alongside received and flag fields and frame and time
 * bounds. Disarm clears the flags, while PrepForRun rebuilds the whole struct but keeps the two
 * arming flags. Input, output and beacon-sync trigger objects are held by reference and can be
 * replaced by the setters.
 */
using System;
namespace SolmeLix.Utils
{
    public class TrignoTrigger : Triggers
    {
        /// <summary>
        /// startFrame 0 and stopFrame UInt32.MaxValue are the reset values, giving the widest frame
        /// range until other values are written.
        /// </summary>
        internal struct TriggerStatus
        {
            internal bool startTrig;
            internal bool stopTrig;
            internal bool startTrigReceived;
            internal bool stopTrigReceived;
            internal uint startFrame;
            internal int startTime;
            internal uint stopFrame;
            internal int stopTime;
            internal bool startFlag;
            internal bool startFlagAnalog;
            internal bool stopFlag;
            internal bool stopFlagAnalog;
        }

        public bool EventButton1;
        public bool EventButton2;
        public InputTrigger InTrigger;
        public OutputTrigger StartOutTrigger;
        public OutputTrigger StopOutTrigger;
        public BeaconSync BeaconSyncTrigger;

        internal TriggerStatus Status;

        public override bool Armed => Status.startTrig || Status.stopTrig;
        public bool StartTrig => Status.startTrig;
        public bool StopTrig => Status.stopTrig;

        public TrignoTrigger()
        {
            Status.startFrame = 0;
            Status.stopFrame = UInt32.MaxValue;

            InTrigger = new InputTrigger();
            StartOutTrigger = new OutputTrigger();
            StopOutTrigger = new OutputTrigger();
            BeaconSyncTrigger = new BeaconSync();
        }

        /// <summary>
        /// Clears the arming, received and flag fields but leaves the frame and time bounds as they
        /// were.
        /// </summary>
        public override void Disarm()
        {
            Status.startTrig = false;
            Status.stopTrig = false;
            Status.startTrigReceived = false;
            Status.stopTrigReceived = false;
            Status.startFlag = false;
            Status.startFlagAnalog = false;
            Status.stopFlag = false;
            Status.stopFlagAnalog = false;
        }

        public override void SetStart(bool trigger)
        {
            Status.startTrig = trigger;
        }

        public override void SetStop(bool trigger)
        {
            Status.stopTrig = trigger;
        }

        public override void SetInputTrigger(InputTrigger trigger)
        {
            InTrigger = trigger;
        }

        public override void SetOutputTrigger(OutputTrigger starttrigger, OutputTrigger stoptrigger)
        {
            StartOutTrigger = starttrigger;
            StopOutTrigger = stoptrigger;
        }

        public override void SetEventMarkers(bool marker1, bool marker2)
        {
            // When either push-button flag is on, the buttons drive both event markers and the
            // start/stop arming, and the marker arguments are ignored; for example,
            // PushButton1Start true and PushButton2Stop false arms start and disarms stop.
            if (InTrigger.PushButton1Start || InTrigger.PushButton2Stop)
            {
                EventButton1 = InTrigger.PushButton1Start;
                SetStart(InTrigger.PushButton1Start);

                EventButton2 = InTrigger.PushButton2Stop;
                SetStop(InTrigger.PushButton2Stop);
            }
            else
            {
                EventButton1 = marker1;
                EventButton2 = marker2;
            }
        }

        public override void SetBeacons(BeaconSync beaconsync)
        {
            BeaconSyncTrigger = beaconsync;
        }

        /// <summary>
        /// Rebuilds Status for a new run, keeping only the two arming flags and resetting every
        /// other field to its default, with stopFrame set back to UInt32.MaxValue.
        /// </summary>
        internal void PrepForRun()
        {
            bool startTrig = Status.startTrig;
            bool stopTrig = Status.stopTrig;

            Status = new TriggerStatus();
            Status.startTrig = startTrig;
            Status.stopTrig = stopTrig;
            Status.startFrame = 0;
            Status.stopFrame = UInt32.MaxValue;
        }
    }
}
