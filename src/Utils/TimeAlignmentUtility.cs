using System;
using SolmeLix.DataSources;
using System.Collections.Generic;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;

namespace SolmeLix.Utils {
    /// <summary>
    /// Singleton holding per-source rollover counts, last raw frames, skews and the start and stop
    /// trigger registries. The AlignFrame overloads map a raw frame number and offset onto a
    /// timeline relative to the start reference. State persists across calls until Reset.
    /// </summary>
    public sealed class TimeAlignmentUtility {
        #region Variables
        internal bool START_TRIGGER_ENABLE = false;
        internal bool STOP_TRIGGER_ENABLE = false;
        internal bool AWAIT_START_TRIGGER = false;
        internal bool AWAIT_STOP_TRIGGER = false;
        internal bool SOFT_TRIGGERING_ACTIVE = false;
        // Frames as in "Frame number and offset". Timestamps are something else.
        internal TriggerInfo StartTrigger = new TriggerInfo();
        internal TriggerInfo StopTrigger = new TriggerInfo();
        private int NumberOfSimulatedFrames = -1;   // used only in logicless tests!

        internal Dictionary<SourceType, uint> Rollovers;                //Digital
        internal Dictionary<SourceType, uint> AnalogRollovers;          //Analog
        private Dictionary<SourceType, ushort> ArbitrarySkew;

        private Dictionary<Guid, Int32> FirstMoticonTimestamp;
        private Dictionary<Guid, uint> LastSensorFrame_avantiSpecific;

        internal Dictionary<SourceType, uint> LastSensorFrame;          //Digital
        internal Dictionary<SourceType, uint> AnalogLastSensorFrame;    //Analog
        #endregion

        #region Singleton
        /// <summary>
        /// Field initializers run before the static constructor body, so Reset can already read
        /// Instance there.
        /// </summary>
        private static readonly Lazy<TimeAlignmentUtility> lazy = new Lazy<TimeAlignmentUtility>(() => new TimeAlignmentUtility());

        public static TimeAlignmentUtility Instance { get { return lazy.Value; } }

        /// <summary>
        /// The instance fields start as null dictionaries; Reset must run before any AlignFrame
        /// call can use them.
        /// </summary>
        static TimeAlignmentUtility() {
            // reset() resets variables
            Reset();
        }

        #endregion

        #region Utils
        /// <summary>
        /// Replaces every dictionary and both trigger registries, discarding rollover counts, first
        /// frames and skews from earlier streams.
        /// </summary>
        public static void Reset() {
            Instance.START_TRIGGER_ENABLE = false;
            Instance.STOP_TRIGGER_ENABLE = false;
            Instance.AWAIT_START_TRIGGER = false;
            Instance.AWAIT_STOP_TRIGGER = false;
            Instance.SOFT_TRIGGERING_ACTIVE = false;
            Instance.StartTrigger = new TriggerInfo();
            Instance.StopTrigger = new TriggerInfo();
            Instance.NumberOfSimulatedFrames = -1;
            Instance.ArbitrarySkew = new Dictionary<SourceType, ushort>();
            Instance.Rollovers = new Dictionary<SourceType, uint>();
            Instance.AnalogRollovers = new Dictionary<SourceType, uint>();
            Instance.LastSensorFrame = new Dictionary<SourceType, uint>();
            Instance.AnalogLastSensorFrame = new Dictionary<SourceType, uint>();
            Instance.FirstMoticonTimestamp = new Dictionary<Guid, Int32>();
            Instance.LastSensorFrame_avantiSpecific = new Dictionary<Guid, uint>();
        }

        /// <summary>
        /// Rollover count, raw counter value and sub-frame offset. The offset is stored as int
        /// although the constructor takes a ushort.
        /// </summary>
        internal class EvrelixTimestamp {
            public uint Rollover;
            public uint FrameNumber;
            public int FrameOffset;

            public EvrelixTimestamp(uint ro, uint fn, ushort fo) {
                Rollover = ro;
                FrameNumber = fn;
                FrameOffset = fo;
            }
        }

        internal class TriggerInfo {
            public bool TriggerInitialized;
            private EvrelixTimestamp TrignoSynchronizationTimestamp;
            public Dictionary<SourceType, EvrelixTimestamp> FirstFrames;

            /// <summary>
            /// Rollover count times 65536 plus frame number, in uint arithmetic. For example,
            /// rollover 2 and frame 100 give 131172.
            /// </summary>
            public uint TriggerFrame { get { return ((TrignoSynchronizationTimestamp.Rollover * 65536) + TrignoSynchronizationTimestamp.FrameNumber); } }
            public ushort TriggerOffset { get { return (ushort)TrignoSynchronizationTimestamp.FrameOffset; } }

            internal bool RegistryContains(SourceType sourceType) {
                return FirstFrames.ContainsKey(sourceType);
            }
            internal uint Rollover(SourceType sourceType) {
                return FirstFrames[sourceType].Rollover;
            }
            /// <summary>
            /// TRIGNO_LINK returns either the distance from the RF first frame to the trigger, the
            /// RF first frame itself, or 0. Other sources return the trigger frame once it is set,
            /// and otherwise their own first frame. A missing FirstFrames entry throws
            /// KeyNotFoundException.
            /// </summary>
            internal uint Frame(SourceType sourceType) {
                if (sourceType == SourceType.TRIGNO_LINK) {
                    if (Instance.START_TRIGGER_ENABLE) {
                        // For example, trigger 131172 and RF first frame at rollover 2, frame 0
                        // give 100.
                        return (TriggerFrame - ((FirstFrames[SourceType.TRIGNO_RF].Rollover * 65536) + FirstFrames[SourceType.TRIGNO_RF].FrameNumber));
                    } else if (PipelineController.Instance.PipelineIds[0].GetActiveDataSources().Contains(SourceType.TRIGNO_RF) && (PipelineController.Instance.PipelineIds[0].mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).LiteCount > 0) {
                        return (FirstFrames[SourceType.TRIGNO_RF].Rollover * 65536) + FirstFrames[SourceType.TRIGNO_RF].FrameNumber;
                    } else {
                        return 0;
                    }
                } else {
                    if (TriggerInitialized) {
                        return TriggerFrame;
                    } else {
                        return ((FirstFrames[sourceType].Rollover * 65536) + FirstFrames[sourceType].FrameNumber);
                    }
                }
            }
            /// <summary>
            /// Mirrors Frame, giving the offset that belongs with the frame returned there.
            /// </summary>
            internal int Offset(SourceType sourceType) {
                if (sourceType == SourceType.TRIGNO_LINK) {
                    if (Instance.START_TRIGGER_ENABLE) {
                        return (TriggerOffset - FirstFrames[SourceType.TRIGNO_RF].FrameOffset);
                    } else if (PipelineController.Instance.PipelineIds[0].GetActiveDataSources().Contains(SourceType.TRIGNO_RF) && (PipelineController.Instance.PipelineIds[0].mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).LiteCount > 0) {
                        return FirstFrames[SourceType.TRIGNO_RF].FrameOffset;
                    } else {
                        return 0;
                    }
                } else {
                    if (TriggerInitialized) {
                        return TrignoSynchronizationTimestamp.FrameOffset;
                    } else {
                        return (FirstFrames[sourceType].FrameOffset);
                    }
                }
            }
            internal TriggerInfo() {
                FirstFrames = new Dictionary<SourceType, EvrelixTimestamp>();
                // Until AddSyncTimestamp runs, TriggerFrame and TriggerOffset are 0.
                TrignoSynchronizationTimestamp = new EvrelixTimestamp(0, 0, 0);
            }
            internal void AddFirstFrame(SourceType sourceType, EvrelixTimestamp timestamp) {
                // Dictionary.Add throws on a duplicate key, so callers check RegistryContains
                // first.
                FirstFrames.Add(sourceType, timestamp);
            }
            internal void AddSyncTimestamp(uint fn, ushort fo) {
                // Uses the RF rollover count at the moment of registration, so the trigger frame
                // is on the same extended counter as RF frames. It is 0 if RF has not been seen
                // yet.
                if (TimeAlignmentUtility.Instance.Rollovers.ContainsKey(SourceType.TRIGNO_RF)) {
                    TrignoSynchronizationTimestamp = new EvrelixTimestamp(TimeAlignmentUtility.Instance.Rollovers[SourceType.TRIGNO_RF], fn, fo);
                } else {
                    TrignoSynchronizationTimestamp = new EvrelixTimestamp(0, fn, fo);
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// A positive simulated count wins. Without a stop trigger the result is uint.MaxValue.
        /// Otherwise it is stop minus start, for example 131172 - 131072 = 100.
        /// </summary>
        public uint LengthTriggeredTimeInFrames {
            get {
                if (Instance.NumberOfSimulatedFrames > 0) {
                    return (uint)Instance.NumberOfSimulatedFrames;
                }

                if (!Instance.StopTrigger.TriggerInitialized) {
                    return uint.MaxValue;
                } else {
                    if (Instance.StartTrigger.TriggerInitialized) {
                        return Instance.StopTrigger.TriggerFrame - Instance.StartTrigger.TriggerFrame;
                    } else if (Instance.StartTrigger.RegistryContains(SourceType.TRIGNO_RF)) {
                        return Instance.StopTrigger.TriggerFrame - Instance.StartTrigger.Frame(SourceType.TRIGNO_RF);
                    } else {
                        return Instance.StopTrigger.TriggerFrame;
                    }
                }
            }
        }
        #endregion

        #region AlignFrame()
        /// <summary>
        /// Returns false when the frame is to be dropped: a diagnostic frame before its source is
        /// registered, a frame while awaiting the start trigger, or an RF frame before the trigger
        /// frame. Only a true return writes the outputs.
        /// </summary>
        public static bool AlignFrame(SourceType sourceType, Guid id, int FrameNumber, ushort FrameOffset, ref uint AdjustedFrameNumber, ref ushort AdjustedFrameOffset, ushort sensorSkew, bool isAnalog = false) {
            // seems ok to always re-initialize these
            uint adjustFrameNumber = (uint)FrameNumber;
            Int32 adjustFrameOffset = FrameOffset;

            adjustFrameOffset += sensorSkew;

            // Digital and analog keep separate last-frame and rollover counters per source, so one
            // stream never bumps the other's count.
            if (!isAnalog) {
                //For determining whether there has been a rollover, and needs to be corrected for 
                if (Instance.LastSensorFrame.ContainsKey(sourceType)) {
                    // if the frame number for this sensor has gone backwards, that must mean that
                    // we've had a rollover.  We're gonna account for that.
                    if (Instance.LastSensorFrame[sourceType] > FrameNumber) {
                        // The entry exists because it is added on the same first call that creates
                        // LastSensorFrame. Any backward step counts as exactly one rollover.
                        Instance.Rollovers[sourceType]++;
                    }
                    Instance.LastSensorFrame[sourceType] = (uint)FrameNumber;
                } else {
                    Instance.LastSensorFrame.Add(sourceType, (uint)FrameNumber);
                }
            } else {
                if (Instance.AnalogLastSensorFrame.ContainsKey(sourceType)) {
                    // if the frame number for this sensor has gone backwards, that must mean that
                    // we've had a rollover.  We're gonna account for that.
                    if (Instance.AnalogLastSensorFrame[sourceType] > FrameNumber) {
                        Instance.AnalogRollovers[sourceType]++;
                    }
                    Instance.AnalogLastSensorFrame[sourceType] = (uint)FrameNumber;
                } else {
                    Instance.AnalogLastSensorFrame.Add(sourceType, (uint)FrameNumber);
                }
            }

            // if this is the first frame from this sensor, it will need a rollover and trigger update first as starting points.
            if (!Instance.ArbitrarySkew.ContainsKey(sourceType)) {
                Instance.ArbitrarySkew.Add(sourceType, 0);
            }
            if (!isAnalog) {
                if (!Instance.Rollovers.ContainsKey(sourceType)) {
                    Instance.Rollovers.Add(sourceType, 0);
                }
            } else {
                if (!Instance.AnalogRollovers.ContainsKey(sourceType)) {
                    Instance.AnalogRollovers.Add(sourceType, 0);
                }
            }
            // if the first Trigno node (RF) hasn't been added to the trigger registry, add it with its current info
            if (!Instance.StartTrigger.RegistryContains(sourceType)) {
                // filter out diagnostic frames, because they have insane frame numbers (older firmware).
                if (id == TrignoRfDataSource.RfDiagnosticGuid) {
                    // This filter applies only before the source has a first frame. Once the
                    // source is registered, frames with this id pass.
                    return false;
                }
                // The first frame records the current rollover count and the raw offset, without
                // sensor skew.
                var firstframe = new TimeAlignmentUtility.EvrelixTimestamp((isAnalog ? Instance.AnalogRollovers : Instance.Rollovers)[sourceType], (uint)FrameNumber, FrameOffset);
                Instance.StartTrigger.AddFirstFrame(sourceType, firstframe);
            }

            // Only within this 'start trigger enabled' bracket.
            if (Instance.START_TRIGGER_ENABLE) {
                // Rollover counts and first frames above are still updated while frames are
                // dropped here, so this check must stay after them.
                if (!Instance.StartTrigger.TriggerInitialized) {
                    return false;
                }
            }

            // Must run before the rollover spans are added, because it may raise the TRIGNO_LINK
            // count used below.
            LinkRolloverCheck(adjustFrameNumber, sourceType);

            // if we have had any rollovers, our frame number needs to reflect,
            // so we'll add one counter span for every rollover we've had
            switch (sourceType) {
                // The RF counter spans 65536 and the LINK counter 4096; other sources get no
                // correction. For example, LINK frame 10 after 2 rollovers becomes 8202.
                case SourceType.TRIGNO_RF:
                    adjustFrameNumber += isAnalog ? 65536 * Instance.AnalogRollovers[sourceType] : 65536 * Instance.Rollovers[sourceType];
                    break;
                case SourceType.TRIGNO_LINK:
                    adjustFrameNumber += isAnalog ? 4096 * Instance.AnalogRollovers[sourceType] : 4096 * Instance.Rollovers[sourceType];
                    break;
                default:
                    break;
            }

            if (sourceType == SourceType.TRIGNO_RF && Instance.StartTrigger.TriggerInitialized) {
                if (Instance.StartTrigger.Frame(sourceType) > adjustFrameNumber) {
                    return false;
                }
            }

            // If we've had a recognized Start Trigger, we're going to subtract the current Trigno node's frame number from the start trigger... 
            // ... and subtract the sensors' offset from the trignos' offset
            if (Instance.StartTrigger.RegistryContains(SourceType.TRIGNO_RF)) {
                // Frames stay absolute until the RF stream has a first frame. RF keeps its own
                // offset.
                adjustFrameNumber -= Instance.StartTrigger.Frame(sourceType);
                if (sourceType != SourceType.TRIGNO_RF) {
                    adjustFrameOffset -= Instance.StartTrigger.Offset(sourceType);
                }
            }
            // Add the arbitrary skew.
            adjustFrameOffset += Instance.ArbitrarySkew[sourceType];

            // Carries the offset into the frame number. For example, 27000 becomes +2 frames with
            // offset 2, and -100 becomes -1 frame with offset 13399.
            while (adjustFrameOffset > 13499) {
                adjustFrameNumber = adjustFrameNumber + 1;
                adjustFrameOffset = adjustFrameOffset - 13499;
            }

            while (adjustFrameOffset < 0) {
                adjustFrameNumber = adjustFrameNumber - 1;
                adjustFrameOffset = adjustFrameOffset + 13499;
            }
            AdjustedFrameNumber = adjustFrameNumber;
            // After both loops the offset lies in 0..13499, so it fits a ushort.
            AdjustedFrameOffset = (ushort)adjustFrameOffset;

            return true;
        }

        /// <summary>
        /// Acts only for TRIGNO_LINK when RF is registered and pipeline 0's RF source has LiteCount
        /// &gt; 0. The uint minus int is evaluated as long, so the loop can see negatives. For
        /// example, frame 100 against reference 5000 raises the count to 2.
        /// </summary>
        private static void LinkRolloverCheck(uint frameNumber_forPossibleRolloverCorrection, SourceType sourceType) {
            if (sourceType == SourceType.TRIGNO_LINK && Instance.StartTrigger.RegistryContains(SourceType.TRIGNO_RF) && (PipelineController.Instance.PipelineIds[0].mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).LiteCount > 0) {
                while (((frameNumber_forPossibleRolloverCorrection + (Instance.Rollovers[sourceType] * 4096)) - (Int32)(Instance.StartTrigger.Frame(sourceType))) < 0) {
                    Instance.Rollovers[sourceType]++;
                }
            }
        }

        /// <summary>
        /// The frame comes from the Moticon timestamp's distance to the first timestamp seen for
        /// this id. The Trigno frame number only drives LINK rollover counting and first-frame
        /// registration.
        /// </summary>
        public static bool AlignFrame(Guid id, Int32 MoticonTimestamp, Int32 TrignoFrameNumber, ushort TrignoFrameOffset, ref uint AdjustedFrameNumber, ref ushort AdjustedFrameOffset, ushort sensorSkew) {
            //For determining whether there has been a rollover, and needs to be corrected for 
            if (Instance.LastSensorFrame.ContainsKey(SourceType.TRIGNO_LINK)) {
                // if the frame number for this sensor has gone backwards, that must mean that
                // we've had a rollover.  We're gonna account for that.
                if (Instance.LastSensorFrame[SourceType.TRIGNO_LINK] > TrignoFrameNumber) {
                    Instance.Rollovers[SourceType.TRIGNO_LINK]++;
                }
                Instance.LastSensorFrame[SourceType.TRIGNO_LINK] = (uint)TrignoFrameNumber;
            } else {
                Instance.LastSensorFrame.Add(SourceType.TRIGNO_LINK, (uint)TrignoFrameNumber);
            }

            // if this is the first frame from this sensor, it will need a rollover and trigger update first as starting points.
            if (!Instance.ArbitrarySkew.ContainsKey(SourceType.TRIGNO_LINK)) {
                Instance.ArbitrarySkew.Add(SourceType.TRIGNO_LINK, 0);
            }
            if (!Instance.Rollovers.ContainsKey(SourceType.TRIGNO_LINK)) {
                Instance.Rollovers.Add(SourceType.TRIGNO_LINK, 0);
            }
            if (!Instance.StartTrigger.RegistryContains(SourceType.TRIGNO_LINK)) {
                Instance.StartTrigger.AddFirstFrame(SourceType.TRIGNO_LINK,
                    new TimeAlignmentUtility.EvrelixTimestamp(Instance.Rollovers[SourceType.TRIGNO_LINK], (uint)TrignoFrameNumber, TrignoFrameOffset));
            }

            if (!Instance.FirstMoticonTimestamp.ContainsKey(id)) {
                Instance.FirstMoticonTimestamp.Add(id, MoticonTimestamp);
                if (!Instance.ArbitrarySkew.ContainsKey(SourceType.TRIGNO_LINK)) {
                    Instance.ArbitrarySkew.Add(SourceType.TRIGNO_LINK, 0);
                }
            }

            if (Instance.START_TRIGGER_ENABLE) {
                if (!Instance.StartTrigger.TriggerInitialized) {
                    return false;
                }
            }

            // The first timestamp per id is the zero point. For example, diff 30 gives 30000 /
            // 13500 = 2 frames and remainder 3000.
            int diff = MoticonTimestamp - Instance.FirstMoticonTimestamp[id];
            uint adjFrameNumber = (uint)((diff * 1000) / 13500);
            Int32 adjFrameOffset = (ushort)((diff * 1000) % 13500);
            adjFrameOffset += sensorSkew;

            // If we've had a recognized Start Trigger, we're going to subtract the current Trigno node's frame number from the start trigger... 
            // ... and subtract the sensors' offset from the trignos' offset
            if (Instance.StartTrigger.RegistryContains(SourceType.TRIGNO_RF)) {
                // With RF registered, the LINK reference applies. Otherwise the LINK stream's own
                // first raw frame and offset are subtracted, without its rollover count.
                adjFrameNumber -= Instance.StartTrigger.Frame(SourceType.TRIGNO_LINK);
                adjFrameOffset -= Instance.StartTrigger.Offset(SourceType.TRIGNO_LINK);
            }
            else {
                adjFrameNumber -= Instance.StartTrigger.FirstFrames[SourceType.TRIGNO_LINK].FrameNumber;
                adjFrameOffset -= Instance.StartTrigger.FirstFrames[SourceType.TRIGNO_LINK].FrameOffset;
            }
            // Add the arbitrary skew.
            adjFrameOffset += Instance.ArbitrarySkew[SourceType.TRIGNO_LINK];

            while (adjFrameOffset > 13499) {
                adjFrameNumber = adjFrameNumber + 1;
                adjFrameOffset = adjFrameOffset - 13499;
            }

            while (adjFrameOffset < 0) {
                adjFrameNumber = adjFrameNumber - 1;
                adjFrameOffset = adjFrameOffset + 13499;
            }
            AdjustedFrameNumber = adjFrameNumber;
            AdjustedFrameOffset = (ushort)adjFrameOffset;

            return true;
        }

        /// <summary>
        /// Counts under SourceType.UNDEFINED with a 4096 span. LinkRolloverCheck does nothing for
        /// it, and no arbitrary skew or diagnostic filter applies.
        /// </summary>
        public static bool AlignFrame(Guid id, int FrameNumber, ushort FrameOffset, ref uint AdjustedFrameNumber, ref ushort AdjustedFrameOffset, ushort sensorSkew) {
            SourceType sourceType = SourceType.UNDEFINED;
            uint adjustFrameNumber = (uint)FrameNumber;
            Int32 adjustFrameOffset = FrameOffset;

            adjustFrameOffset += sensorSkew;

            //For determining whether there has been a rollover, and needs to be corrected for 
            if (Instance.LastSensorFrame.ContainsKey(sourceType)) {
                // if the frame number for this sensor has gone backwards, that must mean that
                // we've had a rollover.  We're gonna account for that.
                if (Instance.LastSensorFrame[sourceType] > FrameNumber) {
                    Instance.Rollovers[sourceType]++;
                }
                Instance.LastSensorFrame[sourceType] = (uint)FrameNumber;
            } else {
                Instance.LastSensorFrame.Add(sourceType, (uint)FrameNumber);
            }

            // if this is the first frame from this sensor, it will need a rollover and trigger update first as starting points.
            if (!Instance.Rollovers.ContainsKey(sourceType)) {
                Instance.Rollovers.Add(sourceType, 0);
            }
            if (!Instance.StartTrigger.RegistryContains(sourceType)) {
                Instance.StartTrigger.AddFirstFrame(sourceType,
                    new TimeAlignmentUtility.EvrelixTimestamp(Instance.Rollovers[sourceType], (uint)FrameNumber, FrameOffset));
            }

            // Only within this 'start trigger enabled' bracket.
            if (Instance.START_TRIGGER_ENABLE) {
                if (!Instance.StartTrigger.TriggerInitialized) {
                    return false;
                }
            }

            LinkRolloverCheck(adjustFrameNumber, sourceType);
            // if we have had any rollovers, our frame number needs to reflect,
            // so we'll add 4096 for every rollover we've had
            adjustFrameNumber += 4096 * Instance.Rollovers[sourceType];

            if (Instance.StartTrigger.RegistryContains(SourceType.TRIGNO_RF)) {
                adjustFrameNumber -= Instance.StartTrigger.Frame(sourceType);
            }

            while (adjustFrameOffset > 13499) {
                adjustFrameNumber = adjustFrameNumber + 1;
                adjustFrameOffset = adjustFrameOffset - 13499;
            }

            while (adjustFrameOffset < 0) {
                adjustFrameNumber = adjustFrameNumber - 1;
                adjustFrameOffset = adjustFrameOffset + 13499;
            }
            AdjustedFrameNumber = adjustFrameNumber;
            AdjustedFrameOffset = (ushort)adjustFrameOffset;
            return true;
        }
        #endregion
        #region Triggers
        /// <summary>
        /// Cancels any simulated length and stores the sync point with the current RF rollover
        /// count.
        /// </summary>
        internal void RegisterStartTrigger(ushort fn, ushort startTime) {
            Instance.NumberOfSimulatedFrames = -1;

            Instance.StartTrigger.AddSyncTimestamp(fn, startTime);
            Instance.StartTrigger.TriggerInitialized = true;
        }

        /// <summary>
        /// Same as RegisterStartTrigger, for the stop registry that bounds
        /// LengthTriggeredTimeInFrames.
        /// </summary>
        internal void RegisterStopTrigger(ushort fn, ushort stopTime) {
            Instance.NumberOfSimulatedFrames = -1;

            Instance.StopTrigger.AddSyncTimestamp(fn, stopTime);
            Instance.StopTrigger.TriggerInitialized = true;
        }
        /// <summary>
        /// Execution falls through after the block, storing the non-positive count, which the
        /// length property ignores. A non-zero offset registers a sync point at frame 0.
        /// </summary>
        public static void RegisterSimulatedTimestamps(int numFrames, ushort startOffset = 0, ushort stopOffset = 0) {
            if (numFrames < 1) {
                // This is a way to cancel out and reset this... Won't crash if you pass an empty string or 0-frame Matlab manifest, though the signals will be empty.
                Instance.NumberOfSimulatedFrames = -1;
                // Flags belonging to an enabled hardware trigger are kept.
                if (!Instance.START_TRIGGER_ENABLE) {
                    Instance.StartTrigger.TriggerInitialized = false;
                }
                if (!Instance.STOP_TRIGGER_ENABLE) {
                    Instance.StopTrigger.TriggerInitialized = false;
                }
            }

            Instance.NumberOfSimulatedFrames = numFrames;
            // Offset settings will only kick in during logicless testing, but might be useful for debugging...
            if (startOffset != 0) {
                Instance.StartTrigger.AddSyncTimestamp(0, startOffset);
                Instance.StartTrigger.TriggerInitialized = true;
            }
            if (stopOffset != 0) {
                Instance.StopTrigger.AddSyncTimestamp(0, stopOffset);
                Instance.StopTrigger.TriggerInitialized = true;
            }
        }
        #endregion
        #region Skew

        /// <summary>
        /// Use this to force specific sensors to have their timestamps skewed within their data stream, regardless of trignoframe
        /// </summary>
        public static void ChangeSkew(SourceType sourceType, ushort skew) {
            // Sets or replaces the skew. It is applied after the start subtraction and before the
            // offset carry, and as a ushort it only shifts forward.
            if (Instance.ArbitrarySkew.ContainsKey(sourceType)) {
                Instance.ArbitrarySkew[sourceType] = skew;
            }
            else {
                Instance.ArbitrarySkew.Add(sourceType, skew);
            }
        }
        #endregion
    }
}
