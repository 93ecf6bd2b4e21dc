/*
 * Models one Trigno RF sensor and turns its packed radio frames into per-channel samples.
 * LoadConfiguration reads the configuration attributes and builds two lists in step: Chans,
 * holding up to four analog groups followed by accelerometer, gyroscope, magnetometer and
 * orientation channels, and mBoundary, giving the bit position of every sample of one frame in the
 * payload. ParseFrames then walks the channels in that same order and uses the boundaries one
 * after another to cut out, align and rescale each sample before handing it to its channel. Start
 * and stop trigger flags on TimeAlignmentUtility and a per-sensor array on TrignoRfDataSource are
 * shared with the other sensors, and they decide which samples are marked for logging.
 * LoadConfiguration must run before ParseFrames, and the two lists must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Trigno;
using SolmeLix.Components.Trigno;
using SolmeLix.Configurations;
using SolmeLix.Configurations.Component;
using SolmeLix.Contracts;
using SolmeLix.Exceptions;
using SolmeLix.Frames;
using SolmeLix.Utils;


namespace SolmeLix.Components.TrignoRf
{
    /// <summary>
    /// Sensor component whose channels and bit layout come entirely from its TrignoRfCompConfig
    /// attributes, so any change to the configuration needs another LoadConfiguration.
    /// </summary>
    public class SensorTrignoRf : Component, ITrignoRfComponent
    {
        /// <summary>
        /// Slot numbers given at construction; the constructor without slots stores the single
        /// value -1 instead.
        /// </summary>
        public int[] Slots;
        /// <summary>
        /// One entry per sample of a frame, in the order the samples sit in the payload;
        /// ParseFrames reads them with a single running index, so the count and order must match
        /// what the channels consume.
        /// </summary>
        internal List<ByteBoundary> mBoundary;
        public int PairNumber = -1;
        internal List<int> LegacyAnalogTypes = new List<int> { 4, 6, 7, 10, 13 };

        #region Component Properties


   
        /// <summary>
        /// Unlike the other constructor, this one leaves Properties.mType at its default and only
        /// passes the type to the configuration.
        /// </summary>
        internal SensorTrignoRf(Guid id, string friendlyName, int type, int[] slots) : base(id)
        {
            Properties = new TrignoProperties();
            InternalConfiguration = new TrignoRfCompConfig(type);
            Slots = slots;
            FriendlyName = friendlyName;

            ApiTrace.Message("Added " + friendlyName);

        }

        /// <summary>
        /// Stores the type in both the properties and the configuration, and marks the sensor as
        /// having no slot with the array {-1}.
        /// </summary>
        internal SensorTrignoRf(Guid id, string friendlyName, int type) : base(id)
        {
            Properties = new TrignoProperties();
            Properties.mType = type;
            InternalConfiguration = new TrignoRfCompConfig(type);
            Slots = new int[]{-1};
            FriendlyName = friendlyName;
            // An empty friendly name skips the trace message, so blank sensors can be built
            // without log output.
            if (friendlyName != "")
                ApiTrace.Message("Added " + friendlyName);
        }

        /// <summary>
        /// Uses "as", so the getter returns null when InternalConfiguration holds a configuration
        /// of another type.
        /// </summary>
        public TrignoRfCompConfig Configuration
        {
            get { return InternalConfiguration as TrignoRfCompConfig; }
            set { InternalConfiguration = value; }
        }

        /// <summary>
        /// Also a cast with "as": a null result means InternalProperties is not a TrignoProperties.
        /// </summary>
        public TrignoProperties Properties
        {
            get { return InternalProperties as TrignoProperties; }
            set { InternalProperties = value; }
        }

        /// <summary>
        /// List of TrignoChannels contained in this Trigno Sensor
        /// </summary>
        public List<ChannelTrigno> TrignoChannels => Chans.Cast<ChannelTrigno>().ToList();

        /// <summary>
        /// Placeholder text returned unless a subclass overrides it.
        /// </summary>
        public virtual string DefaultMode => "No default mode set";


        internal override void UpdateConfiguration(ComponentConfig config)
        {
            // Rejects any configuration not tagged TrignoRf before the base class applies it, so a
            // Trigno configuration cannot be swapped for another kind.
            if (config.Type != ConfigType.TrignoRf)
                throw new ComponentException("Error, incorrect configuration applied to trigno sensor ");

            base.UpdateConfiguration(config);
        }
        #endregion

        #region Component Commands
        /// <summary>
        /// Rebuilds channels in a fixed order (analog groups 0 to 3, ACC, GYRO, MAG, ORIENTATION,
        /// accuracy), then runs a second pass that lays their samples end to end as bit ranges;
        /// ParseFrames depends on both orders matching.
        /// </summary>
        internal override void LoadConfiguration()
        {
            // New lists rather than appending, so reloading after a configuration change does not
            // leave stale channels or boundaries behind.
            Chans = new List<Channel>();
            mBoundary = new List<ByteBoundary>();

            bool bEmg = false;
            bool bEkg = false;
            bool bRms = false;
            bool bImpedance = false;
            // True only when SampleMode is 7 or lower and the firmware string is anything other
            // than "28-18"; the flag is passed to every ACC, GYRO and MAG channel.
            bool missingAccGyroData = (Configuration.SampleMode <= 7) && (Properties.Fw != "28-18");
            // Orientation uses all four names starting at "W"; the three-axis sensors index from
            // 1, so they get X, Y and Z.
            string[] kAxis = {"W", "X", "Y", "Z"};
            // The EMG, EKG and RMS checks are case-sensitive substring tests; "skin" is matched in
            // any case, and SampleMode 173 through 189 inclusive also turns impedance on.
            if (Configuration.ModeString.Contains("EMG")) bEmg = true;
            if (Configuration.ModeString.Contains("EKG")) bEkg = true;
            if (Configuration.ModeString.Contains("RMS")) bRms = true;
            if (Configuration.ModeString.ToLower().Contains("skin") ||
                     ((Configuration.SampleMode >= 173) && (Configuration.SampleMode <= 189)))
                bImpedance = true;

            // Both counters run across all analog groups, so numbering continues between groups:
            // two EMG channels in group 0 and one in group 1 give EMG 1, EMG 2, EMG 3, while
            // impedance channels count separately as IMP 1, IMP 2 and so on.
            int factoryChanNum = 1;
            int impChanNum = 1;

            int digitalInputMode;
            // Packs the two digital output flags into a two-bit value: DigitalOutput0 is bit 0 and
            // DigitalOutput1 is bit 1, so only DigitalOutput1 set gives 2 and both set give 3.
            if (Configuration.DigitalOutput0 == false && Configuration.DigitalOutput1 == false) digitalInputMode = 0;
            else if (Configuration.DigitalOutput0 == true && Configuration.DigitalOutput1 == false)
                digitalInputMode = 1;
            else if (Configuration.DigitalOutput0 == false && Configuration.DigitalOutput1 == true)
                digitalInputMode = 2;
            else digitalInputMode = 3;

            // Group 0 is built only when its sample rate is positive; its channel count is
            // Num_Mux_Signals, and RMS wins over EMG, which wins over EKG, with Analog when none
            // is set.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals]; i++)
                {
                    var ch = new ChannelTrignoAnalog(Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate], ChannelTrignoAnalog.OpType.None, digitalInputMode,
                        Properties.Type, bRms, true);

                    if (bRms)
                    {
                        ch.Name = $"EMG RMS {factoryChanNum}";
                        ch.InternalName = $"EMG RMS {factoryChanNum}";
                        ch.Type = ChannelTypes.RMS;
                        factoryChanNum++;
                    }
                    else if (bEmg)
                    {
                        ch.Name = $"EMG {factoryChanNum}";
                        ch.InternalName = $"EMG {factoryChanNum}";
                        ch.Type = ChannelTypes.EMG;
                        factoryChanNum++;
                    }
                    else if (bEkg)
                    {
                        ch.Name = $"EKG {factoryChanNum}";
                        ch.InternalName = $"EKG {factoryChanNum}";
                        ch.Type = ChannelTypes.EKG;
                        factoryChanNum++;
                    }
                    else
                    {
                        ch.Name = $"Analog {factoryChanNum}";
                        ch.InternalName = $"Analog {factoryChanNum}";
                        ch.Type = ChannelTypes.ANALOG;
                        factoryChanNum++;
                    }

                    // The range is ±5.5 when the R submode attribute is 0 and ±11.0 for any other
                    // value; every channel type below takes the same range from that attribute.
                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            // Group 1 follows the same layout but also splits channels into impedance and signal,
            // and passes false as the last constructor argument when SensorType is 0x17.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_1] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals_1]; i++)
                {
                    var ch = new ChannelTrignoAnalog(
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_1],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_1],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate_1], ChannelTrignoAnalog.OpType.None, digitalInputMode,
                        Properties.Type, bRms, !((InternalConfiguration as TrignoRfCompConfig).SensorType == 0x17));

                    if (bRms) // RMS data mode, contains only RMS, no raw data
                    {
                        if (bImpedance) // rms mode and impedance mode is on, then set type to SKIN_CHECK
                        {
                            ch.Type = ChannelTypes.SkinCheck;
                            ch.Name = $"IMP RMS {impChanNum}";
                            ch.InternalName = $"IMP RMS {impChanNum}";
                            impChanNum++;
                        }
                        else
                        {
                            ch.Type = ChannelTypes.RMS;
                            ch.Name = $"EMG RMS {factoryChanNum}";
                            ch.InternalName = $"EMG RMS {factoryChanNum}";
                            factoryChanNum++;
                        }
                    }
                    else if (bEmg) // emg or skin mode not modifiers
                    {
                        // In EMG mode a channel becomes an impedance channel either when impedance
                        // is on or when its rate is below 80, so a 74 Hz channel in this group is
                        // named IMP even without "skin" in the mode string.
                        if (bImpedance || (ch.SampleRate < 80))
                        {
                            ch.Type = ChannelTypes.SkinCheck;
                            ch.Name = $"IMP {impChanNum}";
                            ch.InternalName = $"IMP {impChanNum}";
                            impChanNum++;
                        }
                        else
                        {
                            ch.Type = ChannelTypes.EMG;
                            ch.Name = $"EMG {factoryChanNum}";
                            ch.InternalName = $"EMG {factoryChanNum}";
                            factoryChanNum++;
                        }
                    }
                    else if (bEkg) // ekg or skin mode not modifiers
                    {
                        if (bImpedance || (ch.SampleRate < 80))
                        {
                            ch.Type = ChannelTypes.SkinCheck;
                            ch.Name = $"IMP {impChanNum}";
                            ch.InternalName = $"IMP {impChanNum}";
                            impChanNum++;
                        }
                        else
                        {
                            ch.Type = ChannelTypes.EKG;
                            ch.Name = $"EKG {factoryChanNum}";
                            ch.InternalName = $"EKG {factoryChanNum}";
                            factoryChanNum++;
                        }
                    }
                    else
                    {
                        ch.Name = $"Analog {factoryChanNum}";
                        ch.InternalName = $"Analog {factoryChanNum}";
                        ch.Type = ChannelTypes.ANALOG;
                        // For SensorType 0x17 the channel is named two above the current counter,
                        // typed SkinCheck, and the counter is not advanced, so the next channel
                        // numbered from factoryChanNum does not skip a value.
                        if ((InternalConfiguration as TrignoRfCompConfig).SensorType != 0x17)
                        {
                            ch.Name = $"Analog {factoryChanNum}";
                            ch.InternalName = $"Analog {factoryChanNum}";
                            ch.Type = ChannelTypes.ANALOG;
                            factoryChanNum++;
                        }
                        else
                        {
                            ch.Name = $"Analog {factoryChanNum + 2}";
                            ch.InternalName = $"Analog {factoryChanNum + 2}";
                            ch.Type = ChannelTypes.SkinCheck;
                        }
                    }

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            // Group 2 has no impedance split and no EKG branch, so in EKG mode its channels fall
            // through to the Analog naming.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_2] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals_2]; i++)
                {
                    var ch = new ChannelTrignoAnalog(
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_2],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_2],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate_2], ChannelTrignoAnalog.OpType.None, digitalInputMode,
                        Properties.Type, bRms, !((InternalConfiguration as TrignoRfCompConfig).SensorType == 0x17));

                    if (bRms)
                    {
                        ch.Name = $"EMG RMS {factoryChanNum}";
                        ch.InternalName = $"EMG RMS {factoryChanNum}";
                        ch.Type = ChannelTypes.RMS;
                        factoryChanNum++;
                    }
                    else if (bEmg)
                    {
                        ch.Name = $"EMG {factoryChanNum}";
                        ch.InternalName = $"EMG {factoryChanNum}";
                        ch.Type = ChannelTypes.EMG;
                        factoryChanNum++;
                    }
                    else
                    {
                        ch.Name = $"Analog {factoryChanNum}";
                        ch.InternalName = $"Analog {factoryChanNum}";
                        ch.Type = ChannelTypes.ANALOG;
                        if ((InternalConfiguration as TrignoRfCompConfig).SensorType != 0x17)
                        {
                            ch.Name = $"Analog {factoryChanNum}";
                            ch.InternalName = $"Analog {factoryChanNum}";
                            ch.Type = ChannelTypes.ANALOG;
                            factoryChanNum++;
                        }
                        else
                        {
                            // Same rule as in group 1 for SensorType 0x17, but offset by three
                            // instead of two.
                            ch.Name = $"Analog {factoryChanNum + 3}";
                            ch.InternalName = $"Analog {factoryChanNum + 3}";
                            ch.Type = ChannelTypes.SkinCheck;
                        }
                    }

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            // Group 3 always passes true as the last constructor argument, splits impedance like
            // group 1, and has no EKG branch.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_3] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals_3]; i++)
                {
                    var ch = new ChannelTrignoAnalog(
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_3],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_3],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate_3], ChannelTrignoAnalog.OpType.None, digitalInputMode,
                        Properties.Type, bRms, true);
                    if (bRms)
                    {
                        if (bImpedance)
                        {
                            ch.Type = ChannelTypes.SkinCheck;
                            ch.Name = $"IMP RMS {impChanNum}";
                            ch.InternalName = $"IMP RMS {impChanNum}";
                            impChanNum++;
                        }
                        else
                        {
                            ch.Type = ChannelTypes.RMS;
                            ch.Name = $"EMG RMS {factoryChanNum}";
                            ch.InternalName = $"EMG RMS {factoryChanNum}";
                            factoryChanNum++;
                        }
                    }
                    else if (bEmg)
                    {
                        if (bImpedance || (ch.SampleRate < 80))
                        {
                            ch.Type = ChannelTypes.SkinCheck;
                            ch.Name = $"IMP {impChanNum}";
                            ch.InternalName = $"IMP {impChanNum}";
                            impChanNum++;
                        }
                        else
                        {
                            ch.Type = ChannelTypes.EMG;
                            ch.Name = $"EMG {factoryChanNum}";
                            ch.InternalName = $"EMG {factoryChanNum}";
                            factoryChanNum++;
                        }
                    }
                    else
                    {
                        ch.Name = $"Analog {factoryChanNum}";
                        ch.InternalName = $"Analog {factoryChanNum}";
                        ch.Type = ChannelTypes.ANALOG;
                        factoryChanNum++;
                    }

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_4] > 0)
            {
                // The accelerometer always makes exactly three channels, named X, Y and Z, with
                // rate, per-axis size and range taken from the group 4 attributes.
                for (int i = 0; i < 3; i++)
                {
                    var ch = new ChannelTrignoImAcc(Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_4],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_Per_Axis_4],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Range_4],
                        missingAccGyroData);
                    ch.Name = "ACC " + kAxis[i + 1];
                    ch.InternalName = "ACC " + kAxis[i + 1];
                    ch.Type = ChannelTypes.ACC;
                    ch.Unit = Units.G;

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_5] > 0)
            {
                // Gyroscope: three channels from the group 5 attributes, built the same way as the
                // accelerometer.
                for (int i = 0; i < 3; i++)
                {
                    var ch = new ChannelTrignoImGyro(Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_5],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_Per_Axis_5],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Range_5],
                        missingAccGyroData);
                    ch.Name = "GYRO " + kAxis[i + 1];
                    ch.InternalName = "GYRO " + kAxis[i + 1];
                    ch.Type = ChannelTypes.GYRO;
                    ch.Unit = Units.DEG_S;

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_6] > 0)
            {
                // Magnetometer: three channels from the group 6 attributes; unlike ACC and GYRO
                // its constructor takes no range.
                for (int i = 0; i < 3; i++)
                {
                    var ch = new ChannelTrignoImMagnetometer(Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_6],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_Per_Axis_6],
                        missingAccGyroData);
                    ch.Name = "MAG " + kAxis[i + 1];
                    ch.InternalName = "MAG " + kAxis[i + 1];
                    ch.Type = ChannelTypes.MAG;
                    ch.Unit = Units.MICROTESLA;

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }
            }

            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_7] > 0) // Orientation
            {
                // Orientation always makes four channels, W, X, Y and Z, followed by one accuracy
                // channel, and the layout pass below relies on the accuracy channel sitting right
                // after them.
                for (int i = 0; i < 4; i++)
                {
                    var ch = new ChannelTrignoImOf(Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_7],
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Element_Size_7], Units.Orientation);
                    ch.Name = "ORIENTATION " + kAxis[i];
                    ch.InternalName = "ORIENTATION " + kAxis[i];
                    ch.Type = ChannelTypes.ORIENTATION;
                    ch.Unit = Units.Orientation;

                    ch.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    ch.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                    Chans.Add(ch);
                }

                // Orientation Accuracy
                var chAccuracy = new ChannelTrignoImOfAccuracy(
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_7],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Element_Size_7] / 2,
                    Units.OrientationAccuracy);
                chAccuracy.Name = "ORIENTATION ACCURACY";
                chAccuracy.InternalName = "ORIENTATION ACCURACY";
                chAccuracy.Type = ChannelTypes.ACCURACY;
                chAccuracy.Unit = Units.OrientationAccuracy;

                chAccuracy.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                chAccuracy.MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11.0);
                Chans.Add(chAccuracy);
            }

            // Second pass: totalSampleIndex is a running bit cursor across the whole payload, with
            // bit 0 the most significant bit of byte 0; the start indices stay -1 until the first
            // channel of that kind is reached.
            int totalSampleIndex = 0;
            int chanIndex = 0;
            int accIndex = 0;
            int gyroIndex = 0;
            int oStartIndex = -1;
            int aStartIndex = -1;
            int gStartIndex = -1;

            // chanIndex is each channel's position in Chans, which is the index ParseFrames uses
            // to route a sample unless a branch below remaps it.
            foreach (var chan in TrignoChannels)
            {
                if (chan is ChannelTrignoAnalog)
                {
                    // Each channel's samples for one frame are laid out one after another before
                    // the next channel starts, so analog data is grouped by channel.
                    for (int j = 0; j < chan.SamplesPerFrame; j++)
                    {
                        // Worked case: with the cursor at bit 20 and a 16-bit sample, the sample
                        // begins in byte 2 at offset 4, the cursor moves to 36, and it ends at bit
                        // 35, in byte 4 at offset 3.
                        int beginIndex = totalSampleIndex / 8;
                        int beginOffset = totalSampleIndex % 8;

                        totalSampleIndex += chan.SampleSize;

                        int endIndex = (totalSampleIndex - 1) / 8;
                        int endOffset = (totalSampleIndex - 1) % 8;

                        if (bRms)
                            mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                                chan.SampleSize, 32, 0, chanIndex));
                        else
                            mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                                chan.SampleSize, 16, 32768, chanIndex));
                    }
                }

                if (chan is ChannelTrignoImAcc)
                {
                    // Remembers the Chans index of the first ACC channel so the three axes can be
                    // addressed by offset from it.
                    if (aStartIndex == -1)
                        aStartIndex = chanIndex;

                    // The target is chosen by a counter that runs over all ACC samples, not by the
                    // channel being walked, so the payload is read as interleaved X, Y, Z: with
                    // two samples per frame, X's slots route to X then Y, Y's to Z then X, and Z's
                    // to Y then Z.
                    for (int j = 0; j < chan.SamplesPerFrame; j++)
                    {
                        int beginIndex = totalSampleIndex / 8;
                        int beginOffset = totalSampleIndex % 8;

                        totalSampleIndex += chan.SampleSize;

                        int endIndex = (totalSampleIndex - 1) / 8;
                        int endOffset = (totalSampleIndex - 1) % 8;

                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                            chan.SampleSize, 16, 0, (accIndex % 3) + aStartIndex));
                        accIndex++;
                    }
                }

                if (chan is ChannelTrignoImGyro)
                {
                    // The gyroscope uses the same interleaved routing as the accelerometer, based
                    // on its own start index and counter.
                    if (gStartIndex == -1)
                        gStartIndex = chanIndex;

                    for (int j = 0; j < chan.SamplesPerFrame; j++)
                    {
                        int beginIndex = totalSampleIndex / 8;
                        int beginOffset = totalSampleIndex % 8;

                        totalSampleIndex += chan.SampleSize;

                        int endIndex = (totalSampleIndex - 1) / 8;
                        int endOffset = (totalSampleIndex - 1) % 8;

                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                            chan.SampleSize, 16, 0, (gyroIndex % 3) + gStartIndex));
                        gyroIndex++;
                    }
                }

                if (chan is ChannelTrignoImMagnetometer)
                {
                    // The magnetometer routes by chanIndex, so each of its axes takes a contiguous
                    // run of samples, unlike ACC and GYRO.
                    for (int j = 0; j < chan.SamplesPerFrame; j++)
                    {
                        int beginIndex = totalSampleIndex / 8;
                        int beginOffset = totalSampleIndex % 8;

                        totalSampleIndex += chan.SampleSize;

                        int endIndex = (totalSampleIndex - 1) / 8;
                        int endOffset = (totalSampleIndex - 1) % 8;
                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                            chan.SampleSize, 16, 0, chanIndex));
                    }
                }

                // Only the first orientation channel builds boundaries, and it builds them for all
                // four components and the accuracy value at once; the other three orientation
                // channels and the accuracy channel only advance chanIndex.
                if ((chan is ChannelTrignoImOf) && (oStartIndex == -1))
                {
                    oStartIndex = chanIndex;

                    for (int j = 0; j < chan.SamplesPerFrame; j++)
                    {
                        int beginIndex;
                        int beginOffset;
                        int endIndex;
                        int endOffset;
                        int index = 0;

                        // For each sample the four components are packed back to back, W, X, Y, Z,
                        // each SampleSize bits wide, routed to oStartIndex plus 0 to 3.
                        for (int i = 0; i < 4; i++)
                        {
                            beginIndex = totalSampleIndex / 8;
                            beginOffset = totalSampleIndex % 8;

                            totalSampleIndex += chan.SampleSize;

                            endIndex = (totalSampleIndex - 1) / 8;
                            endOffset = (totalSampleIndex - 1) % 8;

                            mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                                chan.SampleSize, 32, 0, index + oStartIndex));
                            index++;
                        }

                        beginIndex = totalSampleIndex / 8;
                        beginOffset = totalSampleIndex % 8;

                        // A fixed 16 bits follow the four components, and with index now 4 they
                        // are routed to the accuracy channel added right after the four
                        // orientation channels.
                        totalSampleIndex += 16;

                        endIndex = (totalSampleIndex - 1) / 8;
                        endOffset = (totalSampleIndex - 1) % 8;

                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset,
                            chan.SampleSize, 32, 0, index + oStartIndex));
                    }
                }

                // Advanced for every channel, including those that add no boundaries, so it always
                // equals the channel's position in Chans.
                chanIndex++;
            }
        }

        /// <summary>
        /// Only the channel list is cleared; mBoundary stays until the next LoadConfiguration
        /// replaces it.
        /// </summary>
        internal override void UnloadConfiguration() => Chans.Clear();

        /// <summary>
        /// Decodes one frame: for each channel in order, it takes that channel's SamplesPerFrame
        /// boundaries from mBoundary, decides from the trigger state whether each sample is logged,
        /// then extracts the bits and adds the value to the channel named in the boundary; f must
        /// be a TrignoFrame.
        /// </summary>
        internal override void ParseFrames(FwFrame f)
        {
            TrignoFrame tFrame = f as TrignoFrame;
            byte[] data = tFrame.GetFrameData();

            // A single cursor shared by all channels; it works only while the channels consume
            // boundaries in the order LoadConfiguration built them.
            int boundaryOffset = 0;

            for (int i = 0; i < TrignoChannels.Count; i++)
            {
                int sampleIndex = 0;
                int samplesPerFrame = TrignoChannels[i].SamplesPerFrame;
                double interval = TrignoChannels[i].FrameInterval;

                // Reset for each channel so the whole frame counts unless a start or stop frame
                // narrows the range.
                startSample = 0;
                stopSample = samplesPerFrame;

                for (int j = 0; j < samplesPerFrame; j++)
                {
                    ByteBoundary currentBoundary = mBoundary[boundaryOffset];

                    bool sendToFile = false;

                    // If start trigger enabled and this is the start frame
                    if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER && (tFrame.FrameNumber == tFrame.StartFrame))
                    {
                        // Converts a time within the frame to a sample index: with 27 samples per
                        // 0.0135 interval (2000 per unit) and StartTime 5000, 5000 × 1E-6 × 2000
                        // gives 10, so samples 0 to 9 of the start frame are not logged.
                        startSample = (int)((1E-6) * tFrame.StartTime * (samplesPerFrame / interval));

                        // Send to log file
                        sendToFile = j >= startSample;
                    }
                    // Else start trigger is enabled
                    else if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER)
                    {
                        // While waiting for the start, each sensor marks its own slot in the
                        // shared array, found by its Guid; the last sensor to report clears the
                        // wait for all sensors and arms the stop wait when a stop trigger is
                        // enabled.
                        sendToFile = true;
                        DataSources.TrignoRfDataSource.TRIGGERED_SENSORS[DataSources.TrignoRfDataSource.SENSOR_INDEX_BY_GUID[Id]] = true;

                        // If all sensors are ready for a frame
                        if (DataSources.TrignoRfDataSource.ALL_SENSORS_TRIGGERED(true))
                        {
                            TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = false;

                            if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE)
                                TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = true;
                        }
                    }

                    // If stop trigger enabled and this is the stop frame
                    if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER && (tFrame.FrameNumber == tFrame.StopFrame))
                    {
                        // Same conversion as startSample, but samples at and after the index are
                        // excluded; for example, a stop index of 10 logs samples 0 to 9 only.
                        stopSample = (int)((1E-6) * tFrame.StopTime * (samplesPerFrame / interval));

                        // Send to log file
                        sendToFile = j < stopSample;
                    }
                    // Else stop trigger is enabled
                    else if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER && (tFrame.FrameNumber > tFrame.StopFrame))
                    {
                        sendToFile = false;
                        // After the stop frame each sensor clears its slot; once all slots report
                        // false the stop wait ends, and the start wait is re-armed only while soft
                        // triggering is active.
                        DataSources.TrignoRfDataSource.TRIGGERED_SENSORS[DataSources.TrignoRfDataSource.SENSOR_INDEX_BY_GUID[Id]] = false;

                        // If all sensors are ready for a frame
                        if (DataSources.TrignoRfDataSource.ALL_SENSORS_TRIGGERED(false))
                        {
                            TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = false;
                            if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.SOFT_TRIGGERING_ACTIVE)
                            TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = true;
                        }
                    }

                    // Start trigger, but not a stop trigger
                    if ((TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && tFrame.FrameNumber > tFrame.StartFrame) ||
                        (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && tFrame.FrameNumber < tFrame.StopFrame))
                        sendToFile = true;
                    // Both a start and stop trigger
                    else if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && tFrame.FrameNumber > tFrame.StartFrame &&
                        TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && tFrame.FrameNumber < tFrame.StopFrame)
                        sendToFile = true;

                    // If this sample was dropped by the host, inject a zero for conversion below
                    if ((tFrame.FrameNumber <= tFrame.StopFrame || tFrame.StopFrame == ulong.MaxValue))
                    {
                        if (tFrame.FrameNumber >= tFrame.StartFrame)
                        {
                            // A dropped frame still adds one sample per boundary and advances the
                            // cursor, so the channels keep their sample count and stay in step
                            // with later frames.
                            if (tFrame.DroppedFrame)
                            {
                                TrignoChannels[currentBoundary.ChannelIndex].AddSample(0, true, sendToFile);
                                boundaryOffset++;
                                sampleIndex++;
                            }
                            else
                            {
                                // Collects every byte the sample touches into sData, most
                                // significant first, then trims the bits outside it.
                                long sData = 0;

                                int index;
                                // Adds every byte except the last, shifting left 8 after each;
                                // only the first byte is masked, with 0xFF >> BeginOffset, to drop
                                // bits that belong to the previous sample.
                                for (index = currentBoundary.BeginIndex; index != currentBoundary.EndIndex; index++)
                                {
                                    if (index == currentBoundary.BeginIndex)
                                    {
                                        sData += (long)(data[index] & (0xFF >> (currentBoundary.BeginOffset)));
                                        sData <<= 8;
                                    }
                                    else
                                    {
                                        sData += (long)data[index];
                                        sData <<= 8;
                                    }
                                }

                                // The last byte is masked only when the sample starts and ends in
                                // the same byte, since otherwise its leading bits belong to this
                                // sample.
                                if (index == currentBoundary.BeginIndex)
                                    sData += (long)(data[index] & (0xFF >> (currentBoundary.BeginOffset)));
                                else
                                    sData += (long)(data[index]);

                                // Drops the bits after EndOffset, which belong to the next sample.
                                // Worked case: 12 bits starting at byte 0 offset 4 end at byte 1
                                // offset 7, giving (data[0] & 0x0F) << 8 plus data[1], shifted
                                // right by 0.
                                sData >>= 7 - currentBoundary.EndOffset;

                                // Rescales to NativeSize: a 12-bit sample with NativeSize 16 is
                                // shifted left 4, and a 24-bit sample with NativeSize 16 is
                                // shifted right 8, losing its low 8 bits.
                                if (currentBoundary.NativeSize >= currentBoundary.SampleSize)
                                    sData <<= (currentBoundary.NativeSize - currentBoundary.SampleSize);
                                else
                                    sData >>= (currentBoundary.SampleSize - currentBoundary.NativeSize);


                                // Routed by the boundary's ChannelIndex, not by i, which is how
                                // the interleaved ACC and GYRO samples and the orientation
                                // accuracy value reach the right channel.
                                TrignoChannels[currentBoundary.ChannelIndex].AddSample(sData, false, sendToFile);
                                boundaryOffset++;
                                sampleIndex++;
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
