/*
 * Exposes a two-channel oxygenation sensor whose only setting is an update type kept in
 * UserDefinedFields. LoadConfiguration always creates SmO2 followed by Thb. ParseFrames writes one
 * sample to each per frame from fixed byte positions, so it depends on that channel order.
 */
#pragma warning disable 1591  // removes warning about missing documentation

using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Utils;
using Stateless;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkMoxyBT : SensorTrignoLinkBT
    {
        public enum UPDATE_TYPE : byte
        {
            NO_SMOOTH_2_SEC = 0x02,
            SMOOTH_2_SEC = 0x03,
            NO_SMOOTH_0_5_SEC = 0x04,
            SMOOTH_1_SEC = 0x05
        }

        internal int mStickerNumber;

        public int StickerNumber { get => mStickerNumber; }

        public UPDATE_TYPE UpdateType
        {
            get { return (UPDATE_TYPE)UserDefinedFields["Update Type"]; }
            set { UserDefinedFields["Update Type"] = value; }
        }

        public override byte LinkMode 
        { 
            // Only the low three bits are reported; every UPDATE_TYPE value is 7 or less, so the
            // mask leaves them unchanged.
            get { return (byte)((byte)UserDefinedFields["Update Type"] & 0x07); }
            set { UserDefinedFields["Update Type"] = value; }
        }

        internal SensorTrignoLinkMoxyBT(Guid id, int stickerNumber, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, MAC_Address, deviceIndex, rssi)
        {
            mStickerNumber = stickerNumber;
            // New sensors start with SMOOTH_2_SEC.
            UserDefinedFields.Add("Update Type", UPDATE_TYPE.SMOOTH_2_SEC);
        }

        /// <summary>
        /// Method that parses the received data
        /// </summary>
        /// <param name="f">data received from the Evrelix Trigno base</param>
        internal override void ParseFrames(FwFrame f)
        {
            // Parses pb message
            byte[] frameData = (f as TrignoFrame).GetFrameData();

            // Frames shorter than 8 bytes are dropped, since bytes up to index 7 are read.
            if (frameData.Length < 8)
            {
                return;
            }

            // Each value is a little-endian 16-bit word: SmO2 from bytes 2–3 and Thb from bytes
            // 6–7. For example, 0xC2 0x01 gives 450.
            int shb_raw = frameData[3] << 8;
            shb_raw = shb_raw + frameData[2];

            int thb_raw = frameData[7] << 8;
            thb_raw = thb_raw + frameData[6];

            // The raw SmO2 is scaled by 0.1 (450 becomes 45.0 percent), and the raw Thb by 0.01
            // g/dl.
            Chans[0].AddSample(shb_raw * 0.1, false, true);
            Chans[1].AddSample(thb_raw * 0.01, false, true);
        }

        /// <summary>
        ///  This sensor cannot change its link. Will always have these two channels.
        /// </summary>
        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
            Chans.Add(new ChannelLink(ChannelTypes.SaturatedHemoglobinPercentage, Units.Percentage, "SmO2", true, -1, 1, ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.TotalHemoglobinConcentration, Units.g_dl, "Thb", true, -1, 1, ChannelTiming.Variable));

        }
    }
}
