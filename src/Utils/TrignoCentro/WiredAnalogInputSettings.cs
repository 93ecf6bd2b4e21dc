/*
 * Holds the wired analog input configuration (channel count with sample rate, plus per-channel
 * input mux, input gain and output gain) and sends it to or reads it from a Centro. The numeric
 * value of the channel setting equals the number of active channels and serves as the loop count
 * in both directions. Each channel takes three bytes after the count byte.
 */
using SolmeLix.Utils.Trigno;

namespace SolmeLix.Utils.TrignoCentro
{
    public class WiredAnalogInputSettings
    {
        /// <summary>
        /// Each nonzero value is the number of active channels, and the rate falls as channels are
        /// added: 1 at 48 kHz, 2 at 24 kHz, 4 at 12 kHz, 6 at 6 kHz.
        /// </summary>
        public enum NumberOfChannelsAndSampleRate : byte
        {
            DISABLED = 0,
            FIRST_CHANNEL_48kHz = 1,
            FIRST_TWO_CHANNELS_24kHz = 2,
            FIRST_FOUR_CHANNELS_12kHz = 4,
            ALL_SIX_CHANNELS_6kHz = 6
        }

        public enum InputMux : byte
        {
            CHANNEL_1 = 0,
            CHANNEL_2,
            SHORT_NONINVERTING_AND_INVERTING_INPUTS_TOGETHER_ON_FEM,
            FEMs_INTERNAL_TEST_MULTIPLIER_AVss_BY_DEFAULT,
            SHORT_ADC_INPUTS_INTERNALLY,
            SHORT_ADC_INPUTS_INTERNALLY_AND_CONNECT_TO_ANIP
        }

        public enum InputGain : byte
        {
            V1_16 = 0,
            V1_8 = 1,
            V1_4 = 2,
            V1_2 = 3,
            V1 = 4,
            V2 = 5,
            V4 = 6,
            V8 = 7,
            V16 = 8,
            V32 = 9,
            V64 = 10,
            V128 = 11,
        }

        public enum OutputGain : byte
        {
            V1 = 0,
            X1 = V1,
            V1_375 = 1,
            V1_25 = 2,
        }


        internal NumberOfChannelsAndSampleRate mChannelSettings;
        internal InputMux[] mInputMux;
        internal InputGain[] mInputGain;
        internal OutputGain[] mOutputGain;


        internal bool Enabled
        {
            get
            {
                return mChannelSettings == NumberOfChannelsAndSampleRate.DISABLED ? false : true;
            }
        }

        /// <summary>
        /// Defaults to disabled with six channels of CHANNEL_1 mux, V1 input gain and V1 output
        /// gain (the value 0).
        /// </summary>
        public WiredAnalogInputSettings()
        {
            mChannelSettings = NumberOfChannelsAndSampleRate.DISABLED;
            mInputMux = new InputMux[6];
            mInputGain = new InputGain[] { InputGain.V1, InputGain.V1, InputGain.V1, InputGain.V1, InputGain.V1, InputGain.V1 };
            mOutputGain = new OutputGain[6];
        }

        /// <summary>
        /// Stores the given arrays by reference; each must hold at least as many entries as the
        /// channel count, or serialization throws.
        /// </summary>
        public WiredAnalogInputSettings(NumberOfChannelsAndSampleRate channelSettings,
                                        InputMux[] inputMux, InputGain[] inputGain, OutputGain[] outputGain)
        {
            mChannelSettings = channelSettings;
            mInputMux = inputMux;
            mInputGain = inputGain;
            mOutputGain = outputGain;
        }


        internal static bool SetWiredAnalogChannelConfiguration(ref BaseComms comm, WiredAnalogInputSettings wiredAnalogInputs)
        {
            /* Init variables */
            {
                PACKET_TYPE packet = PACKET_TYPE.SET_WIRED_ANALOG_CHANNEL_CONFIGURATION;
                int responseSize;

                byte[] command = new byte[TrignoTypes.GetLengthOfType(TRIGNO_TYPE.CENTRO, packet)];

                /* Copy over the wired analog channel configuration settings */
                command[0] = (byte)wiredAnalogInputs.mChannelSettings;
                // Channel i fills bytes 3i+1 to 3i+3, so FIRST_TWO_CHANNELS_24kHz writes channel 0
                // to bytes 1 to 3 and channel 1 to bytes 4 to 6 and leaves the rest zero.
                for (int i = 0; i < command[0]; i++)
                {
                    command[3 * i + 1] = (byte)wiredAnalogInputs.mInputMux[i];
                    command[3 * i + 2] = (byte)wiredAnalogInputs.mInputGain[i];
                    command[3 * i + 3] = (byte)wiredAnalogInputs.mOutputGain[i];
                }

                /* Attempt to write settings */
                if (comm.SendCommandWithReplyCentro(packet, ref command, 1,
                                              out responseSize, false, false, false) != (int)ERROR_CODE.NO_ERROR)
                {
                    ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                    return false;
                }
                else if (command[0] != 0)
                {
                    // command is reused for the reply, so byte 0 here is the acknowledgment, with
                    // 0 meaning success.
                    ApiTrace.Message("Reponse Error: " + ((ACKNOWLEDGMENT_CODE)command[0]).ToString() + " | Source: " + packet.ToString());
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads back 19 bytes (one count byte plus 6 channels of 3) and decodes the same layout
        /// into the caller's existing arrays; byte 0 is taken as the channel setting, with no
        /// acknowledgment check.
        /// </summary>
        internal static bool GetWiredAnalogChannelConfiguration(ref BaseComms comm,
                                                                ref WiredAnalogInputSettings wiredAnalogInputs)
        {
            PACKET_TYPE packet = PACKET_TYPE.GET_WIRED_ANALOG_CHANNEL_CONFIGURATION;
            int responseSize;
            byte[] command = new byte[0];

            if (comm.SendCommandWithReplyCentro(packet, ref command, 19,
                                          out responseSize, false, false, false) != (int)ERROR_CODE.NO_ERROR)
            {
                ApiTrace.Message(TrignoUtils.ErrorMessage[1] + " | Source: " + packet.ToString());
                return false;
            }

            /* Copy over the wired analog channel configuration settings */
            {
                wiredAnalogInputs.mChannelSettings = (WiredAnalogInputSettings.NumberOfChannelsAndSampleRate)command[0];
                // Only the first count entries are overwritten; with a count of 2, entries 2 to 5
                // keep their previous values.
                for (int i = 0; i < command[0]; i++)
                {
                    wiredAnalogInputs.mInputMux[i] = (WiredAnalogInputSettings.InputMux)command[3 * i + 1];
                    wiredAnalogInputs.mInputGain[i] = (WiredAnalogInputSettings.InputGain)command[3 * i + 2];
                    wiredAnalogInputs.mOutputGain[i] = (WiredAnalogInputSettings.OutputGain)command[3 * i + 3];
                }
            }

            return true;
        }

    }
}
