/*
 * Defines trigger configuration: an abstract Triggers contract for arming, start/stop, event
 * markers and beacons, plus the plain data classes its setters take. InputTrigger chooses an input
 * mode and carries two channel settings and pulse counts, or push-button start/stop flags instead.
 * OutputTrigger holds an edge type, a channel and a pulse duration. BeaconSync holds enable,
 * division, period and phase values. TriggerChannelSettings packs a voltage choice and a channel
 * number into one byte through GetTriggerChannelSettings.
 */
using System;

namespace SolmeLix.Utils 
{
    public abstract class Triggers 
    {
        public abstract bool Armed { get; }
        public abstract void SetStart(bool trigger);
        public abstract void SetStop(bool trigger);
        public abstract void SetInputTrigger(InputTrigger inputTrigger);
        public abstract void SetOutputTrigger(OutputTrigger startTrigger, OutputTrigger stopTrigger);
        public abstract void SetEventMarkers(bool marker1, bool marker2);
        public abstract void SetBeacons(BeaconSync beaconsync);
        public abstract void Disarm();
    }

    public class InputTrigger 
    {
        public enum InputTriggerType : byte
        {
            DISABLED = 0x00,
            A_START_FALLING_B_STOP_FALLING = 0x01, //irlA = 1, ilrB = 1
            A_START_FALLING_B_STOP_RISING = 0x02, //irlA = 1, ilrB = 3
            A_START_RISING_B_STOP_FALLING = 0x03, //irlA = 3, ilrB = 1
            A_START_RISING_B_STOP_RISING = 0x04, //irlA = 3, ilrB = 3
            A_B_EVENT_MARKING = 0x05, // Use the trignoRF IO_PUSH_BUTTON_IDLE_MARK1, IO_PUSH_BUTTON_IDLE_MARK2 instead!
            A_START_STOP_FALLING = 0x33,
            A_START_STOP_RISING = 0x34,
            WINDOW_POSITIVE_LOGIC = 0x35,
            WINDOW_NEGATIVE_LOGIC = 0x36,
            A_EVENT_MARKING = 0x37
        }

        public InputTriggerType Type;
        public TriggerChannelSettings ChannelA;
        public TriggerChannelSettings ChannelB;
        public byte PulseBeforeStart;
        public byte PulseBetweenStartStop;
        public byte PulseAfterStop;

        /// <summary>
        /// Readonly, so only a constructor can set these; the parameterless and channel-based
        /// constructors leave both false.
        /// </summary>
        public readonly bool PushButton1Start;
        public readonly bool PushButton2Stop;


        public InputTrigger()
        {
            Type = InputTriggerType.DISABLED;
            PushButton1Start = false;
            PushButton2Stop = false;
        }

        public InputTrigger(InputTriggerType type, TriggerChannelSettings chanA, TriggerChannelSettings chanB, byte pulseBeforeStart = 0,
                            byte pulseBetweenStartStop = 0, byte pulseAfterStop = 0)
        {
            Type = type;
            ChannelA = chanA;
            ChannelB = chanB;
            PulseBeforeStart = pulseBeforeStart;
            PulseBetweenStartStop = pulseBetweenStartStop;
            PulseAfterStop = pulseAfterStop;
            PushButton1Start = false;
            PushButton2Stop = false;
        }

        /// <summary>
        /// Push-button form: Type stays DISABLED and ChannelA and ChannelB stay null, so a consumer
        /// of these settings must handle missing channel settings.
        /// </summary>
        public InputTrigger(bool pushStart, bool pushStop) 
        {
            Type = InputTriggerType.DISABLED;
            PushButton1Start = pushStart;
            PushButton2Stop = pushStop;
        }

    }

    public class OutputTrigger 
    {
        public enum OutputTriggerType : byte
        {
            DISABLED = 0x00,
            FALLING_EDGE = 0x01,
            RISING_EDGE = 0x02
        }

        public TriggerChannelSettings Channel;
        public OutputTriggerType Type;
        /// <summary>
        /// -1 is kept when the pulse argument is omitted or the parameterless constructor is used.
        /// </summary>
        public int PulseDuration = -1;
        public OutputTrigger() {
            Type = OutputTriggerType.DISABLED;
        }
        public OutputTrigger(OutputTriggerType type, TriggerChannelSettings channel, int pulse = -1)
        {
            Type = type;
            Channel = channel;
            PulseDuration = pulse;
        }
    }

    public class BeaconSync
    {
        public bool IsEnabled;
        public bool Division;
        /// <summary>
        /// The parameterless constructor leaves IsEnabled and Division false, PhaseShift 0 and
        /// Channel null, with PeriodModifier at 1.
        /// </summary>
        public int PeriodModifier = 1;
        public int PhaseShift;
        public TriggerChannelSettings Channel;

        public BeaconSync()
        {
            IsEnabled = false;
        }

        public BeaconSync(bool division, int periodModifier, TriggerChannelSettings channel, int phaseShift = 0)
        {
            Division = division;
            PeriodModifier = periodModifier;
            PhaseShift = phaseShift;
            Channel = channel;
            IsEnabled = true;

        }
    }

    public class TriggerChannelSettings {
        //Voltage byte = 0 is 5v HIGH FALLING!, byte = 1 is 3v3 LOW RISING!

        public byte Voltage;
        public byte ChannelNumber;

        public TriggerChannelSettings(bool is5Volts, byte channelNum) 
        {
            Voltage = (byte)(is5Volts ? 0 : 1);
            // A channelNum above 4 is not stored, and ChannelNumber keeps its default of 0.
            if(channelNum>=0 && channelNum<=4)
            { 
                ChannelNumber = channelNum; 
            }
        }

        internal byte GetTriggerChannelSettings() 
        {
            // The voltage flag goes in the top bit and the channel number in the low bits; for
            // example, 3.3 V on channel 3 gives (1 << 7) | 3 = 131, and 5 V on channel 3 gives 3.
            return (byte)((Voltage << 7) | ChannelNumber);
        }

    }
}
