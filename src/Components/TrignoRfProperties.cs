/*
 * Property sets that announce changes with snapshots. A SetProperty change calls PropertyModified,
 * which builds a fresh object from the current values and passes it to Update.
 * ComponentPropertyChanged subscribers therefore get a separate object, not the live one.
 * SimulatedProperties only bundles one TrignoProperties and one TrignoBtProperties by reference.
 * TrignoProperties carries a sensor's range state, type, firmware, ID, battery, self-test results,
 * power-on and charge counters, and dropped frames.
 */
using SolmeLix.Events;

using System;

namespace SolmeLix.Components
{
    /// <summary>
    /// Bundles two child property objects and holds no values of its own.
    /// </summary>
    public class SimulatedProperties : ComponentProperties
    {
        internal TrignoProperties mTrignoRfProperties;
        internal TrignoBtProperties mTrignoBtProperties;

        public TrignoProperties TrignoRfProperties
        {
            get
            {
                return mTrignoRfProperties;
            }
        }

        public TrignoBtProperties TrignoBtProperties
        {
            get
            {
                return mTrignoBtProperties;
            }
        }

        internal override void PropertyModified()
        {
            // The snapshot points at the same two child objects, so later changes inside them show
            // through it.
            SimulatedProperties n = new SimulatedProperties();

            n.mTrignoRfProperties = this.TrignoRfProperties;
            n.mTrignoBtProperties = this.TrignoBtProperties;

            Update(n);
        }
    }

    /// <summary>
    /// Per-sensor status values, exposed through read-only getters over internal fields that have
    /// no setters here.
    /// </summary>
    public class TrignoProperties : ComponentProperties
    {
        internal bool mOutOfRangeOrOff;
        internal int mType;
        internal string mFw;
        internal int mSid;
        internal float mBatteryPercent;
        internal float mBatteryVoltage;
        internal bool mSelfTestPassed;
        internal int mPowerOnCount;
        internal int mPowerOnTimeSeconds;
        /// <summary>
        /// The snapshot receives this same array reference, not a new array, so both share its
        /// contents.
        /// </summary>
        internal byte[] mImuSelfTest;
        internal int mActivationCount;
        internal int mCumulativeChargeTime;
        internal int mDroppedFrames;

        public bool OutOfRangeOrOff
        {
            get
            {
                return mOutOfRangeOrOff;
            }
        }

        public int Type
        {
            get
            {
                return mType;
            }
        }

        public string Fw
        {
            get
            {
                return mFw;
            }
        }

        public int Sid
        {
            get
            {
                return mSid;
            }
        }

        public float BatteryPercent
        {
            get
            {
                return mBatteryPercent;
            }
        }

        public float BatteryVoltage
        {
            get
            {
                return mBatteryVoltage;
            }
        }

        public bool SelfTestPassed
        {
            get
            {
                return mSelfTestPassed;
            }
        }

        public int PowerOnCount
        {
            get
            {
                return mPowerOnCount;
            }
        }

        public int PowerOnTimeSeconds
        {
            get
            {
                return mPowerOnTimeSeconds;
            }
        }

        public byte[] ImuSelfTest
        {
            get
            {
                return mImuSelfTest;
            }
        }

        public int ActivationCount
        {
            get
            {
                return mActivationCount;
            }
        }

        public int CumulativeChargeTime
        {
            get
            {
                return mCumulativeChargeTime;
            }
        }

        public int DroppedFrames
        {
            get
            {
                return mDroppedFrames;
            }
        }

        internal override void PropertyModified()
        {
            // Built on every change so receivers get values fixed at this moment, apart from the
            // shared ImuSelfTest array.
            TrignoProperties n = new TrignoProperties();

            // All fields are copied into the snapshot.
            n.mOutOfRangeOrOff = this.OutOfRangeOrOff;
            n.mType = this.Type;
            n.mFw = this.Fw;
            n.mSid = this.Sid;
            n.mBatteryPercent = this.BatteryPercent;
            n.mBatteryVoltage = this.BatteryVoltage;
            n.mSelfTestPassed = this.SelfTestPassed;
            n.mPowerOnCount = this.PowerOnCount;
            n.mPowerOnTimeSeconds = this.PowerOnTimeSeconds;
            n.mImuSelfTest = this.ImuSelfTest;
            n.mActivationCount = this.ActivationCount;
            n.mCumulativeChargeTime = this.CumulativeChargeTime;
            n.mDroppedFrames = this.DroppedFrames;

            // Update raises ComponentPropertyChanged with the snapshot as the event argument.
            Update(n);
        }
    }
}
