/*
 * Turns the sensor configuration into a channel list and a matching list of frame blocks, then
 * decodes each frame against those blocks. LoadConfiguration must run before ParseFrames, because
 * it rebuilds Chans and mBlocks together in frame order. ParseFrames walks mBlocks, reads
 * bit-packed samples with ReadBits from a shared bit cursor, and moves to the next byte boundary
 * after each block. A dropped frame or one with a bad checksum reads no bits. Instead, every
 * channel gets its usual number of zero samples, added with the flag set. UnloadConfiguration
 * empties both lists.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.BT;
using SolmeLix.Configurations.Component;
using SolmeLix.Contracts;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoBt;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Components.TrignoBT
{
    /// <summary>
    /// A Bluetooth sensor. Its channels come from the sensor configuration (BTCompConfig): one per analog
    /// channel with a sample rate, three each for accelerometer, gyroscope and magnetometer, and four plus an
    /// accuracy channel for orientation. A frame holds one block per analog channel, then one per IMU part in
    /// the same order; each block packs its samples (x, y, z or w, x, y, z per sample) from the least
    /// significant bit up and is rounded up to whole bytes.
    /// </summary>
    public class SensorTrignoBt : Component, ITrignoBtComponent
    {
        /// <summary>
        /// Parsed from the hardware type string and passed to each EMG channel; sensors built with
        /// the public constructor leave it 0.
        /// </summary>
        private readonly int mHardwareType;
        /// <summary>
        /// One entry per frame block: the channels read interleaved sample by sample, an optional
        /// accuracy channel read once after them, and whether samples are two's complement.
        /// </summary>
        private List<(List<ChannelBt> chans, ChannelBtImOrientationAccuracy accuracy, bool signed)> mBlocks = new();

        public string Name { get; }

        public bool IsIdentifying { get; set; }

        /// <summary>
        /// The sample mode loaded when the sensor was identified; below 0 when none could be loaded.
        /// </summary>
        public int DefaultMode { get; }

        public TrignoBTConfig DataSourceConfiguration { get; set; }

        public TrignoBtProperties Properties { get => InternalProperties as TrignoBtProperties; set => InternalProperties = value; }

        public BTCompConfig SensorConfiguration { get => InternalConfiguration as BTCompConfig; }

        public SensorTrignoBt(Guid id, string name) : base(id)
        {
            Name = name;
            FriendlyName = name;
            Properties = new TrignoBtProperties();
            InternalConfiguration = new BTCompConfig();
            State = SelectionState.Available;
        }

        /// <summary>
        /// A sensor of a known hardware type: loads the sample modes of that type and the lowest of them.
        /// </summary>
        protected SensorTrignoBt(Guid id, string name, string hardwareType) : this(id, name)
        {
            // Parsed outside the try, so a non-numeric type throws from the constructor; only a
            // failure of PopulateSampleModes falls back to -1.
            mHardwareType = int.Parse(hardwareType);
            try
            {
                DefaultMode = SensorConfiguration.PopulateSampleModes(hardwareType);
            }
            catch (Exception)
            {
                DefaultMode = -1;
            }
            SensorConfiguration.LoadSampleModeInfo(DefaultMode);
        }

        internal override void LoadConfiguration()
        {
            var config = SensorConfiguration;
            float frame = config.FrameIntervalAsSeconds;
            Chans = new List<Channel>();
            // Reset together with Chans so that every block matches channels of the current
            // configuration.
            mBlocks = new();
            for (int i = 0; i < config.NumChannels; i++)
            {
                int rate = config.GetChanSamplingRate(i), size = config.GetChanSamplingSize(i), mux = config.GetChanMultiplex(i);
                // The operation channels take the operate update rate times the multiplex count;
                // for example, 2 and 3 give 6.
                int update = config.GetChanOperateUpdateRate(i) * mux;
                // A channel with no sampling rate gets no channel and no block, so it takes up no
                // bits in the frame.
                if (rate <= 0)
                {
                    continue;
                }
                switch (config.GetChanOperationTypeEnum(i))
                {
                    case BTCompConfig.OperationType.ArithmeticMean:
                        AddBlock($"Mean {i + 1}", false, new ChannelBtArithmeticMean(update, size, frame, 0));
                        break;
                    case BTCompConfig.OperationType.QuadraticMean:
                        AddBlock($"RMS {i + 1}", false, new ChannelBtRMS(update, size, frame, 0));
                        break;
                    case BTCompConfig.OperationType.MedianFrequency:
                        AddBlock($"Median Frequency {i + 1}", false, new ChannelBtMedianFrequency(update, size, frame, 0, config.GetChanOperateWindowSize(i), rate));
                        break;
                    default:
                        // A plain analog channel takes its sampling rate times the multiplex count
                        // and the hardware type.
                        AddBlock($"EMG {i + 1}", false, new ChannelBtEmg(rate * mux, size, frame, 0, mHardwareType));
                        break;
                }
            }
            if (config.IsAccEnabled)
            {
                // The IMU blocks other than orientation are read as signed values.
                AddBlock("ACC", true, Axes("XYZ", () => new ChannelBtImAcc(config.AccSampleRate, config.AccSampleSize, frame, config.AccRange, config.AccSelfTest)));
            }
            if (config.IsGyroEnabled)
            {
                AddBlock("GYRO", true, Axes("XYZ", () => new ChannelBtImGyro(config.GyroSampleRate, config.GyroSampleSize, frame, config.GyroRange, config.GyroSelfTest)));
            }
            if (config.IsMagEnabled)
            {
                AddBlock("MAG", true, Axes("XYZ", () => new ChannelBtImMag(config.MagSampleRate, config.MagSampleSize, frame, config.MagSelfTest)));
            }
            if (config.IsOrientationEnabled)
            {
                var accuracy = new ChannelBtImOrientationAccuracy(1, frame) { Name = "Orientation Accuracy" };
                AddBlock("Orientation", false, Axes("WXYZ", () => new ChannelBtImOrientation(config.OrientationSampleRate, config.OrientationSampleSize, frame)));
                // The accuracy channel is attached to the orientation block, so ReadBits reads its
                // value after the W, X, Y and Z samples. It goes into Chans directly, after those
                // four channels, and keeps its own name.
                mBlocks[mBlocks.Count - 1] = (mBlocks[mBlocks.Count - 1].chans, accuracy, false);
                Chans.Add(accuracy);
            }
        }

        private static ChannelBt[] Axes(string axes, Func<ChannelBt> create)
        {
            // Makes one channel per letter, named by that letter; "XYZ" gives X, Y and Z, which
            // AddBlock then turns into "ACC X" and so on.
            return axes.Select(axis => { var c = create(); c.Name = axis.ToString(); return c; }).ToArray();
        }

        private void AddBlock(string name, bool signed, params ChannelBt[] chans)
        {
            foreach (var chan in chans)
            {
                // A block with a single channel takes the block name alone, such as "EMG 1".
                chan.Name = chans.Length == 1 ? name : $"{name} {chan.Name}";
                Chans.Add(chan);
            }
            mBlocks.Add((chans.ToList(), null, signed));
        }

        internal override void UnloadConfiguration()
        {
            Chans.Clear();
            mBlocks.Clear();
        }

        internal override void ParseFrames(FwFrame f)
        {
            var frame = f as BtFrame;
            if (frame.DroppedFrame || !frame.ValidChecksum)
            {
                // The accuracy channel is in Chans too, so it also gets its zero samples and keeps
                // pace with the others.
                foreach (var chan in Chans)
                {
                    for (int s = 0; s < chan.SamplesPerFrame; s++)
                    {
                        chan.AddSample(0, true);
                    }
                }
                return;
            }

            int bit = 0;
            foreach (var (chans, accuracy, signed) in mBlocks)
            {
                // The sample count comes from the first channel of the block and is applied to all
                // of them. ACC with 2 samples per frame reads X0 Y0 Z0 X1 Y1 Z1.
                for (int s = 0; s < chans[0].SamplesPerFrame; s++)
                {
                    foreach (var chan in chans)
                    {
                        chan.AddSample(ReadBits(frame.ByteBuff, ref bit, chan.SampleSize, signed));
                    }
                }
                if (accuracy != null)
                {
                    accuracy.AddSample(ReadBits(frame.ByteBuff, ref bit, SensorConfiguration.OrientationAccuracySampleSize, false));
                }
                // Rounds the cursor up to a whole byte, so 37 becomes 40 and 40 stays 40.
                bit = (bit + 7) / 8 * 8;
            }
        }

        /// <summary>Reads size bits; IMU samples are two's complement, the others unsigned.</summary>
        private static double ReadBits(byte[] data, ref int bit, int size, bool signed)
        {
            long value = 0;
            for (int i = 0; i < size; i++, bit++)
            {
                // Bits are taken from the least significant bit of each byte upward. With data[0]
                // = 0x0D, reading 4 bits from bit 0 gives bits 1, 0, 1, 1 and a value of 13.
                value |= (long)((data[bit / 8] >> (bit % 8)) & 1) << i;
            }
            // For a signed read, a value with its top bit set has 2^size taken off, so the 4-bit
            // 13 becomes -3. A size of 0 reads nothing, returns 0, and skips the shift.
            return signed && size > 0 && value >= 1L << (size - 1) ? value - (1L << size) : value;
        }
    }
}
