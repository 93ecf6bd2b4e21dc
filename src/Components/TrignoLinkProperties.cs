/*
 * Holds a link sensor's type, dropped-frame count, battery status and memory-lock flag.
 * PropertyModified is empty, so no change event is raised.
 */
using SolmeLix.Events;


namespace SolmeLix.Components
{
    public class TrignoLinkProperties : ComponentProperties
    {
        internal string mSensorType;

        /// <summary>
        /// Battery levels run from 0 for UNKNOWN to 5 for CRITICAL, and the field defaults to
        /// UNKNOWN.
        /// </summary>
        public enum AntBatteryStatus
        {
            UNKNOWN = 0,
            NEW = 1,
            GOOD = 2,
            OK = 3,
            LOW = 4,
            CRITICAL = 5
        }

        private int mDroppedFrames;

        internal AntBatteryStatus mBatteryStatus;

        /// <summary>
        /// Starts true and is the only value here with a public setter.
        /// </summary>
        internal bool mMemoryLock = true;


        internal override void PropertyModified()
        {
        }

        public string SensorType
        {
            get
            {
                return mSensorType;
            }
        }

        public int DroppedFrames
        {
            get
            {
                return mDroppedFrames;
            }
        }

        public bool MemoryLock
        {
            get
            {
                return mMemoryLock;
            }

            set
            {
                mMemoryLock = value;
            }
        }

        public AntBatteryStatus BatteryStatus
        {
            get
            {
                return mBatteryStatus;
            }
        }
    }
}
