/*
 * Sets up and decodes an EMG sensor reached over the Bluetooth link. The constructor fixes the
 * mode and connection interval, then rebuilds the single EMG channel, whose samples per frame come
 * from SampleFrequency. ParseFrames splits each payload into 16-bit readings for that channel.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoLink;
using System;
using System.Collections.Generic;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkAvanti : SensorTrignoLinkBT
    {

        public enum AvantiMode
        {
            SR_1 = 0x0B,
            SR_10 = 0x0C,
            SR_20 = 0x0D,
            SR_30 = 0x0E,
            SR_40 = 0x0F,
            SR_57 = 0x10
        }

        public AvantiMode Mode;

        /// <summary>
        /// Maps Mode to a rate. Values outside the enum give -1, and so does the default 0 that
        /// Mode holds before the constructor body runs.
        /// </summary>
        internal int SampleRate()
        {
            switch(Mode)
            {
                case AvantiMode.SR_1: return 1;
                case AvantiMode.SR_10: return 10;
                case AvantiMode.SR_20: return 20;
                case AvantiMode.SR_30: return 30;
                case AvantiMode.SR_40: return 40;
                case AvantiMode.SR_57: return 57;
                default: return -1;
            }
        }

        // Sample frequency is based on the sample rate
        internal double SampleFrequency()
        {
            // Example: SR_40 with interval 24 gives 1000·40/(1.25·24) ≈ 1333.3.
            return (1000 * SampleRate()) / (1.25 * ((TrignoLinkCompConfig)InternalConfiguration).BT_ConnectionInterval);
        }

        class AvantiBLEChannelLink : ChannelLink
        {
			internal AvantiBLEChannelLink(ChannelTypes type, Units unit, string channelName, int samplesPerFrame) : base(type, unit, channelName, true, -1, 0.0135, ChannelTiming.Fixed)
			{
				SampleRate = samplesPerFrame / FrameInterval;
			}

			public override double SampleRate { get; }
		}

		internal SensorTrignoLinkAvanti(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, MAC_Address, deviceIndex, rssi)
        {
            Mode = AvantiMode.SR_40;
            ((TrignoLinkCompConfig)InternalConfiguration).BT_ConnectionInterval = 24;
            // The base constructor already calls this override before Mode and the interval are
            // set, so it runs again to size the channel from the final values.
            LoadConfiguration();
        }

        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
			// Samples per frame is SampleFrequency times 0.0135, truncated to an int.
			Chans.Add(new AvantiBLEChannelLink(ChannelTypes.EMG, Units.MILLIVOLTS, "EMG", (int)(SampleFrequency() * .0135)));
		}

        internal override void ParseFrames(FwFrame f)
        {
            var buffer = (f as TrignoFrame).GetFrameData();

            if (buffer.Length == 0) return;

            for (int i = 0; i < buffer.Length; i += 2)
            {
			    // Each pair of bytes, high byte first, forms one unsigned reading scaled by a
			    // fixed factor; the loop steps by two.
			    double val = buffer[i] << 8;
			    val += buffer[i + 1];

                val *= 0.0000503540039062;

                Chans[0].AddSample(val);

            }

		}



	}
}
