/*
 * Read-only view of a sensor's manufacturer, model, serial number, type, firmware revision,
 * battery voltage and power-on counters. The backing fields are internal, apart from the two
 * private counters, and the getters only return them.
 */
using SolmeLix.Events;

using System.Runtime.CompilerServices;

namespace SolmeLix.Components
{
    public class TrignoBtProperties : ComponentProperties
    {
        internal string mManufacturerName;
        internal string mModelName;
        internal string mSerialNumber;
        internal string mSensorType;
        internal string mFirmwareRevision;
        internal float mVbatt;
        private int mPowerOnCount;
        private int mPowerOnTimeSeconds;

        /// <summary>
        /// Left empty, so a SetProperty change on this class raises no ComponentPropertyChanged
        /// event, unlike TrignoProperties.
        /// </summary>
        internal override void PropertyModified()
        {         
        }

        public string ManufacturerName
        {
            get
            {
                return mManufacturerName;
            }
        }

        public string ModelName
        {
            get
            {
                return mModelName;
            }
        }

        public string SerialNumber
        {
            get
            {
                return mSerialNumber;
            }
        }

        public string SensorType
        {
            get
            {
                return mSensorType;
            }
        }

        /// <summary>
        /// Only this getter is internal, so code outside the assembly cannot read the firmware
        /// revision.
        /// </summary>
        internal string FirmwareRevision
        {
            get
            {
                return mFirmwareRevision;
            }
        }

        public float Vbatt
        {
            get
            {
                return mVbatt;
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
    }
}
