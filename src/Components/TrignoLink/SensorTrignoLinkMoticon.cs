/*
 * Builds the channel list for a pressure-insole sensor from the selected mode, and decodes its
 * protobuf-encoded frames into those channels. MoticonMode stores the mode in UserDefinedFields
 * and rebuilds Chans through LoadConfiguration. LoadConfiguration also sets five per-group counts.
 * ParseFrames walks each frame field by field and uses those counts as offsets into Chans,
 * updating the pressure, ACC, gyro and COP counts from the lengths it reads. PartitionData splits
 * a raw buffer of two-byte length-prefixed records into frames and returns an incomplete tail for
 * the next read. RipTimestamp walks the same header that ParseFrames skips, to pull out a frame's
 * timestamp.
 */
#pragma warning disable 1591  // removes warning about missing documentation

using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Frames;
using SolmeLix.Channels.Link;
using System.Linq;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkMoticon : SensorTrignoLinkBT
    {
        /// <summary>
        /// Members take consecutive byte values from 0, and LinkMode returns them as that byte, so
        /// inserting or reordering members changes the reported link mode.
        /// </summary>
        public enum MOTICON_MODE : byte
        {
            Zero_left = 0,
            Zero_right,
            Stop_Service,

            // All data x SR
            SR_10_AllData,
            SR_25_AllData,
            SR_50_AllData,
            SR_100_AllData,

            // GRF x SR
            SR_10_GRF,
            SR_25_GRF,
            SR_50_GRF,
            SR_100_GRF,

            // GRF, COP x SR
            SR_10_GRF_COP,
            SR_25_GRF_COP,
            SR_50_GRF_COP,
            SR_100_GRF_COP,

            // GRF, COP and 6 IMU dimensions x SR
            SR_10_GRF_COP_IMU,
            SR_25_GRF_COP_IMU,
            SR_50_GRF_COP_IMU,
            SR_100_GRF_COP_IMU,

            // Heel Strike and Edge x SR
            SR_10_HEEL_EDGE,
            SR_25_HEEL_EDGE,
            SR_50_HEEL_EDGE,
            SR_100_HEEL_EDGE,

            // Heel Strike and Full Insole x SR
            SR_10_HEEL_FULL,
            SR_25_HEEL_FULL,
            SR_50_HEEL_FULL,
            SR_100_HEEL_FULL,

            // Heel Strike, Toe, Edge x SR
            SR_10_HEEL_TOE_EDGE,
            SR_25_HEEL_TOE_EDGE,
            SR_50_HEEL_TOE_EDGE,
            SR_100_HEEL_TOE_EDGE,

            // Heel GRF x SR
            SR_10_HEEL_GRF,
            SR_25_HEEL_GRF,
            SR_50_HEEL_GRF,
            SR_100_HEEL_GRF

        }

        private const MOTICON_MODE DEFAULT_MODE = MOTICON_MODE.SR_100_AllData;

        public MOTICON_MODE MoticonMode
        {
            get
            {
                // A missing key yields SR_100_AllData rather than an exception.
                if (!UserDefinedFields.ContainsKey("Moticon Mode"))
                {
                    return MOTICON_MODE.SR_100_AllData;
                }
                return (MOTICON_MODE)UserDefinedFields["Moticon Mode"];
            }
            set
            {
                UserDefinedFields["Moticon Mode"] = value;
                // Changing the mode rebuilds Chans and the per-group counts at once, so the
                // channel layout always follows the stored mode.
                LoadConfiguration();
            }
        }

        public override byte LinkMode
        {
            get
            {
                return (byte)MoticonMode;
            }
            set
            {
                // Goes through MoticonMode so that setting the link mode also reloads the channel
                // configuration.
                MoticonMode = (MOTICON_MODE)value;
            }
        }

        internal SensorTrignoLinkMoticon(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, MAC_Address, deviceIndex, rssi)
        {
            // Writes the dictionary directly instead of through MoticonMode, so Chans is not built
            // in this constructor.
            UserDefinedFields["Moticon Mode"] = MOTICON_MODE.SR_100_AllData;
            Pressure_Count = 0;
            ACC_Count = 0;
            GYRO_Count = 0;
            COP_Count = 0;
        }

        internal override void LoadConfiguration()
        {

            Chans = new List<Channel>();

            // Channels are always added in the order pressure, ACC, GYRO, GRF, COP, because
            // ParseFrames finds each group's first channel by summing the counts of the groups
            // before it.
            switch (MoticonMode)
            {
                // The default branch covers every mode not listed below: SR_25, SR_50 and SR_100
                // AllData, all HEEL modes, Zero_left, Zero_right and Stop_Service. All of these
                // get the full 25-channel layout.
                default:
                case MOTICON_MODE.SR_10_AllData:
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure A", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure B", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure C", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure D", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure E", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure F", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure G", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure H", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure I", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure J", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure K", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure L", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure M", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure N", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure O", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, "Pressure P", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ACC, Units.G, "ACC X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ACC, Units.G, "ACC Y", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ACC, Units.G, "ACC Z", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.GYRO, Units.DEG_S, "GYRO X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.GYRO, Units.DEG_S, "GYRO Y", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.GYRO, Units.DEG_S, "GYRO Z", true, -1, 1, ChannelTiming.Variable));
                    // Ground reaction force is typed as a pressure channel but carries Newtons,
                    // unlike the per-cell pressure channels above.
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N, "Ground Reaction Force", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.Amplitude, "COP X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.Amplitude, "COP Y", true, -1, 1, ChannelTiming.Variable));
                    // These counts match the channels just added: 16 + 3 + 3 + 1 + 2 = 25.
                    Pressure_Count = 16;
                    ACC_Count = 3;
                    GYRO_Count = 3;
                    GRF_Count = 1;
                    COP_Count = 2;
                    break;

                // Every sample-rate variant of a group shares one layout; the rate does not change
                // the channels.
                case MOTICON_MODE.SR_10_GRF:
                case MOTICON_MODE.SR_25_GRF:
                case MOTICON_MODE.SR_50_GRF:
                case MOTICON_MODE.SR_100_GRF:
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N, "Ground Reaction Force", true, -1, 1, ChannelTiming.Variable));
                    Pressure_Count = 0;
                    ACC_Count = 0;
                    GYRO_Count = 0;
                    GRF_Count = 1;
                    COP_Count = 0;
                    break;

                case MOTICON_MODE.SR_10_GRF_COP:
                case MOTICON_MODE.SR_25_GRF_COP:
                case MOTICON_MODE.SR_50_GRF_COP:
                case MOTICON_MODE.SR_100_GRF_COP:
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N, "Ground Reaction Force", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.Amplitude, "COP X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.Amplitude, "COP Y", true, -1, 1, ChannelTiming.Variable));
                    Pressure_Count = 0;
                    ACC_Count = 0;
                    GYRO_Count = 0;
                    GRF_Count = 1;
                    COP_Count = 2;
                    break;

                case MOTICON_MODE.SR_10_GRF_COP_IMU:
                case MOTICON_MODE.SR_25_GRF_COP_IMU:
                case MOTICON_MODE.SR_50_GRF_COP_IMU:
                case MOTICON_MODE.SR_100_GRF_COP_IMU:
                    Chans.Add(new ChannelLink(ChannelTypes.ACC, Units.G, "ACC X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ACC, Units.G, "ACC Y", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ACC, Units.G, "ACC Z", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.GYRO, Units.DEG_S, "GYRO X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.GYRO, Units.DEG_S, "GYRO Y", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.GYRO, Units.DEG_S, "GYRO Z", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N, "Ground Reaction Force", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.Amplitude, "COP X", true, -1, 1, ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.Amplitude, "COP Y", true, -1, 1, ChannelTiming.Variable));
                    Pressure_Count = 0;
                    ACC_Count = 3;
                    GYRO_Count = 3;
                    GRF_Count = 1;
                    COP_Count = 2;
                    break;
            }
        }

        // The Moticon streaming protocol is incredibly dynamic and we haven't figured out
        // any way to instruct the sensor to turn on/off particular streaming channels in one
        // shot, mimicking the behavior of Legacy or BT3. Instead, we must use this bit of code
        // to decipher the current state and response accordingly.
        private int Pressure_Count;
        private int ACC_Count;
        private int GYRO_Count;
        /// <summary>
        /// Unlike the other counts, GRF_Count is only set by LoadConfiguration and is never updated
        /// from frame contents.
        /// </summary>
        private int GRF_Count;
        private int COP_Count;

        internal override void ParseFrames(FwFrame f)
        {
            // Parses pb message
            var frameData = (f as TrignoFrame).GetFrameData();

            // Empty frames are ignored.
            if (frameData.Length == 0)
            {
                return;
            }

            int p = 0;
            
            // Only frames whose first byte is the protobuf tag 0x62 (field 12, length-delimited)
            // are decoded; any other frame is dropped.
            if (frameData[p] == 0x62)
            {
                // Jumps to index 5 so that frameData[p - 1] is the byte at index 4, which is then
                // treated as the next field tag.
                p += 5;

                // p equal to the length is allowed, since only p - 1 is read.
                if (p > frameData.Length)
                    return;

                // An optional field-3 varint is skipped. The p++ then steps past the following tag
                // byte, so that frameData[p - 1] names that tag for the check below.
                if (frameData[p - 1] == 0x18)
                {
                    if (!TryReadVarint(frameData, ref p, out _))
                        return;
                    p++;
                    if (p > frameData.Length)
                        return;
                }

                // Field 2 is the varint that RipTimestamp returns; here it is read and discarded.
                if (frameData[p - 1] == 0x10)
                {
                    if (!TryReadVarint(frameData, ref p, out _))
                        return;
                }

                // pressure
                if (p < frameData.Length && frameData[p] == 0x22)
                {
                    // Skips the tag and a single length byte, so the pressure block's byte length
                    // is taken from one byte.
                    p += 2;
                    if (p > frameData.Length)
                        return;
                    // Pressure_Count starts as the byte length of the packed varints and shrinks
                    // as multi-byte values are read. For example, 20 bytes holding 16 values, four
                    // of them two bytes long, ends at 20 − 4 = 16.
                    Pressure_Count = frameData[p - 1];

                    // The loop bound is re-read after each value, so the loop stops once i reaches
                    // the number of values rather than the byte length.
                    for (int i = 0; i < Pressure_Count; i++)
                    {
                        int start = p;
                        if (!TryReadVarint(frameData, ref p, out int temp))
                            return;
                        // A varint of n bytes lowers the count by n − 1; a one-byte value leaves
                        // it unchanged.
                        Pressure_Count -= p - start - 1;

                        // Returns once the values outnumber the configured channels, so later
                        // fields in this frame are not read.
                        if (i >= Chans.Count)
                            return;
                        // Pressure values fill Chans from index 0.
                        Chans[i].AddSample(temp, false, true);
                    }
                }

                if (p < frameData.Length && frameData[p] == 0x2A)
                {
                    // Field 5 (tag 0x2A) is packed 4-byte floats; the length byte divided by 4
                    // gives the axis count, e.g. 12 bytes gives 3 axes.
                    p += 2;
                    if (p > frameData.Length)
                        return;
                    ACC_Count = frameData[p - 1] / 4

                        ;
                    // The whole block must fit in the frame, and its channels must exist after the
                    // pressure group. Otherwise parsing stops, with any earlier samples from this
                    // frame already added.
                    if (p + ACC_Count * 4 > frameData.Length || Pressure_Count < 0 || Pressure_Count + ACC_Count > Chans.Count)
                        return;
                    for (int i = 0; i < ACC_Count; i++)
                    {
                        byte[] floatBytes = new byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            floatBytes[j] = frameData[p + j + (i * 4)];
                        }
                        // BitConverter reads the four bytes in the machine's byte order. ACC
                        // channels start right after the pressure channels.
                        Chans[i + Pressure_Count].AddSample(BitConverter.ToSingle(floatBytes, 0), false, true);
                    }
                    p += ACC_Count * 4;
                }

                // gyro
                if (p < frameData.Length && frameData[p] == 0x32)
                {
                    // Gyro floats are laid out like ACC, and are written after the pressure and
                    // ACC channels.
                    p += 2;
                    if (p > frameData.Length)
                        return;
                    GYRO_Count = frameData[p - 1] / 4;
                    if (p + GYRO_Count * 4 > frameData.Length || Pressure_Count + ACC_Count < 0 || Pressure_Count + ACC_Count + GYRO_Count > Chans.Count)
                        return;
                    for (int i = 0; i < GYRO_Count; i++)
                    {
                        byte[] floatBytes = new byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            floatBytes[j] = frameData[p + j + (i * 4)];
                        }
                        // If this frame carried no ACC field, ACC_Count is the value from an
                        // earlier frame or from LoadConfiguration, so the gyro offset still
                        // assumes that many ACC channels.
                        Chans[i + Pressure_Count + ACC_Count].AddSample(BitConverter.ToSingle(floatBytes, 0), false, true);
                    }
                    p += GYRO_Count * 4;
                }

                // Ground Reaction Force
                if (p < frameData.Length && frameData[p] == 0x40)
                {
                    // Field 8 (tag 0x40) is a single varint; one byte for the tag is skipped, and
                    // the varint is read as is.
                    p += 1;
                    if (!TryReadVarint(frameData, ref p, out int temp))
                        return;

                    // With the full layout this is 16 + 3 + 3 = 22, the Ground Reaction Force
                    // channel.
                    int grfIndex = Pressure_Count + ACC_Count + GYRO_Count;
                    if (grfIndex < 0 || grfIndex >= Chans.Count)
                        return;
                    Chans[grfIndex].AddSample(temp, false, true);
                }

                // Center of pressure
                if (p < frameData.Length && frameData[p] == 0x4A)
                {
                    p += 2;
                    if (p > frameData.Length)
                        return;
                    // COP floats follow the same length-divided-by-4 rule as ACC and gyro.
                    COP_Count = frameData[p - 1] / 4;

                    // GRF_Count is included even when this frame had no GRF field, so COP keeps
                    // its fixed position after the GRF channel.
                    int copIndex = Pressure_Count + ACC_Count + GYRO_Count + GRF_Count;
                    if (p + COP_Count * 4 > frameData.Length || copIndex < 0 || copIndex + COP_Count > Chans.Count)
                        return;

                    for (int i = 0; i < COP_Count; i++)
                    {
                        byte[] floatBytes = new byte[4];
                        for (int j = 0; j < 4; j++)
                        {
                            floatBytes[j] = frameData[p + j + (i * 4)];
                        }
                        Chans[Pressure_Count + ACC_Count + GYRO_Count + GRF_Count + i].AddSample(BitConverter.ToSingle(floatBytes, 0), false, true);
                    }
                    p += COP_Count * 4;
                }
            }
        }

        /// <summary>
        /// Decodes a base-128 varint: seven low bits per byte, least significant group first,
        /// continuing while the high bit is set. For example, 0xAC 0x02 gives 0x2C + (2 &lt;&lt; 7)
        /// = 300.
        /// </summary>
        private static bool TryReadVarint(byte[] data, ref int p, out int value)
        {
            value = 0;
            int ix = 0;
            do
            {
                // Running past the end returns false with p equal to data.Length and value holding
                // only the bytes read so far.
                if (p >= data.Length)
                    return false;
                value = value + ((data[p] & 0x7F) << (ix * 7));
                ix++;
                p++;
            } while (data[p - 1] >= 128);
            return true;
        }

        /// <summary>
        /// This message will return byte[][] which is the collection of frames, byte[] which is leftover bytes from the end of the file which need to be prepended for next iteration, int is the offset into the buffer for the start of those overhanging bytes
        /// </summary>
        internal static (byte[][], byte[], int) PartitionData(byte[] buffer, int count)
        {
            List<byte[]> result = new List<byte[]>();
            byte[] overhang = new byte[0];
            int overhangOffset = 0;
            // pn always points at the next two-byte big-endian length prefix within the first
            // count bytes.
            int pn = 0;

            while (pn < count)
            {
                // A length prefix that ends the buffer is returned as overhang as it is, with no
                // missing count, to go in front of the next buffer.
                if (pn + 2 >= count)
                {
                    overhang = new byte[count - pn];
                    Array.Copy(buffer, pn, overhang, 0, overhang.Length);
                    break;
                }
                // Big-endian prefix: bytes 0x01 0x04 give a 260-byte record.
                int protolen = (buffer[pn] << 8) | buffer[pn + 1];
                // pn moves past the prefix and the payload to where the next prefix should be.
                pn = pn + protolen + 2;

                // The record runs past count. For example, count = 100, a prefix at 90 and
                // protolen = 20 give pn = 112 and remainder = 20 − 112 + 100 = 8, the payload
                // bytes 92 to 99 present in this buffer.
                if (pn > count)
                {
                    // we are at the end of the buffer
                    var remainder = protolen - pn + count;
                    if (remainder < 0)
                    {
                        // there are no overhanging bytes and we have our complete set of partitions in this buffer
                        return (result.ToArray(), overhang, overhangOffset);
                    }
                    else
                    {
                        // there are overhanging bytes at the end of the buffer that we need to keep track of to prepend on the next buffer read
                        overhang = new byte[remainder];
                        // This overhang holds only payload bytes, without the prefix, unlike the
                        // short-prefix case above. The loop then exits, since pn > count.
                        Array.Copy(buffer, pn - protolen, overhang, 0, remainder);
                        // overhangOffset is the number of payload bytes still missing, 12 in the
                        // example above.
                        overhangOffset = pn - count;
                    }
                }
                else
                {
                    // we still have more partitions in this buffer to get
                    byte[] partition = new byte[protolen];
                    // A complete record is copied without its prefix; a zero-length record adds an
                    // empty array.
                    Array.Copy(buffer, pn - protolen, partition, 0, protolen);
                    result.Add(partition);
                }
            }

            return (result.ToArray(), overhang, overhangOffset);
        }

        /// <summary>
        /// Reads the timestamp from a frame, or returns -1 if it has none
        /// </summary>
        internal static int RipTimestamp(byte[] buffer)
        {
            // Follows the same header walk as ParseFrames, but returns the field-2 varint instead
            // of skipping it.
            int p = 0;
            
            if (buffer.Length == 0)
                return -1;

            if (buffer[p] == 0x62)
            {
                p += 5;

                if (p > buffer.Length)
                    return -1;

                // Skips the optional field-3 varint, then steps past the next tag so that buffer[p
                // - 1] can be checked for field 2.
                if (buffer[p - 1] == 0x18)
                {
                    if (!TryReadVarint(buffer, ref p, out _))
                        return -1;
                    p++;
                    if (p > buffer.Length)
                        return -1;
                }

                if (buffer[p - 1] == 0x10)
                {
                    if (!TryReadVarint(buffer, ref p, out int temp1))
                        return -1;

                    // The timestamp is the first value found in field 2; the rest of the frame is
                    // not read.
                    return temp1;
                }


            }

            // Frames that do not start with 0x62, or have no field 2 where expected, give -1.
            return -1;
        }

    }
}
