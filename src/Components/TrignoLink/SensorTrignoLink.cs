using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Contracts;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoLink;

using System;
using System.Collections.Generic;
using System.Linq;

using INT16_TYPE = System.Int16;
using UINT16_TYPE = System.UInt16;
using UINT8_TYPE = System.Byte;

namespace SolmeLix.Components.TrignoLink
{
    /// <summary>
    /// Represents a Evrelix Trigno Link sensor.
    /// </summary>
    public class SensorTrignoLink : Component, ITrignoLinkComponent
    {
        /// <summary>
        /// Per-sensor data kept for internal use, separate from UserDefinedFields.
        /// </summary>
        internal Dictionary<string, object> InternalFields;

        /// <summary>
        /// The list of <see cref="ChannelLink"/> types available for this sensor.
        /// </summary>
        public List<ChannelLink> LinkChannels { get => Chans.Cast<ChannelLink>().ToList(); }

        /// <summary>
        /// The Sensor ID of this device.
        /// </summary>
        public int Sid {
            get
            {
                // Sensor ID is the first four GUID bytes read little-endian, as CreateSensorGUID
                // stores it. For example, bytes 02 01 00 00 give 258.
                var g = Id.ToByteArray();
                return (g[3] << 24) + (g[2] << 16) + (g[1] << 8) + g[0];
            }
        }

        /// <summary>
        /// Type of this component. 
        /// </summary>
        public int Type
        {
            // The type is read from GUID byte 8; the constructor's type argument is not stored.
            get => Id.ToByteArray()[8];
        }

        /// <summary>
        /// Represents the current streaming mode of the Sensor.
        /// </summary>
        public virtual byte LinkMode { get => 0x00; set { } }

        /// <summary>
        /// Construct a valid sensor component from an ID.
        /// </summary>
        /// <param name="id"></param>
        public SensorTrignoLink(Guid id, UINT8_TYPE type, int deviceIndex) : base(id)
        {
            InternalFields = new Dictionary<string, object>();
            Properties = new TrignoLinkProperties();
            InternalConfiguration = new TrignoLinkCompConfig();
            State = SelectionState.Available;
            DeviceIdx = deviceIndex;
        }

        internal override void LoadConfiguration()
        {
            // Clears all channels; no Link channels are created here.
            Chans = new List<Channel>();
        }

        internal override void ParseFrames(FwFrame f)
        {
            TrignoFrame tf = f as TrignoFrame;
            // Reads the frame data and throws it away, so Link sensors add no samples.
            tf.GetFrameData();
        }

        internal override void UnloadConfiguration()
        {
        }
        
        /// <summary>
        /// Get or set the <see cref="SolmeLix.Utils.TrignoLink.TrignoLinkCompConfig"/> for the sensor.
        /// </summary>
        public TrignoLinkCompConfig Configuration { get => InternalConfiguration as TrignoLinkCompConfig; set => InternalConfiguration = value; }

        /// <summary>
        /// Get info about the device with <see cref="TrignoLinkProperties"/>.
        /// </summary>
        public TrignoLinkProperties Properties { get => InternalProperties as TrignoLinkProperties; set => InternalProperties = value; }
    }    
}
