using SolmeLix.Channels;
using SolmeLix.Configurations;
using SolmeLix.DataSources;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

using Component = SolmeLix.Components.Component;

namespace SolmeLix.Components
{
    /// <summary>
    /// Superclass/interface for all components (Trigno, TrignoLink, CentroMT and BT type components.)
    /// </summary>
    public abstract class Component
    {
        public Dictionary<string, object> UserDefinedFields;
        protected bool DecompIsAllowed = true;
        public ushort SensorDelay = 0;

        /// <summary>
        /// Sample index where the start trigger falls in the trigger frame; -1 until a start
        /// trigger has been computed.
        /// </summary>
        protected int startSample = -1;
        /// <summary>
        /// Sample index where the stop trigger falls in the trigger frame; -1 until a stop trigger
        /// has been computed.
        /// </summary>
        protected int stopSample = -1;

        /// <summary>
        /// The friendly name of this device.
        /// </summary>
        public string FriendlyName = "";

        /// <summary>
        /// Rebuilds the channel list and settings from the current configuration; runs after a
        /// sample mode is loaded.
        /// </summary>
        internal abstract void LoadConfiguration();

        /// <summary>
        /// Tears down the current configuration; runs before a new sample mode is loaded.
        /// </summary>
        internal abstract void UnloadConfiguration();

        /// <summary>
        /// Internal use only, subject to change.
        /// </summary>
        internal event EventHandler<ComponentPropChangedEventArgs> PropertiesAvailable = 
            (a, b) => { return; };

        /// <summary>
        /// This devices chamber index on the base it is attached to.
        /// </summary>
        public int DeviceIdx { get; set; }

        /// <summary>
        /// The current selection state of the sensor.
        /// </summary>
        public SelectionState State { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// Channel list in frame order; ParseFrames indexes it to find each channel's slice of the
        /// payload.
        /// </summary>
        internal List<Channel> Chans = new List<Channel>();

        /// <summary>
        /// Represents a programatically available list of internal properties that the sensor can provide.
        /// </summary>
        protected ComponentProperties InternalProperties { get; set; }

        /// <summary>
        /// Represents a programatically available list of configuration options.
        /// </summary>
        protected ComponentConfig InternalConfiguration { get; set; }

        /// <summary>
        /// Construct a Component with it's internally needed attributes.
        /// </summary>
        /// <param name="id"></param>
        protected Component(Guid id)
        {
            this.Id = id;
            State = SelectionState.Invalid;
            this.UserDefinedFields = new Dictionary<string, object>();
        }

        /// <summary>
        /// Change the Components sample mode. Allows for loading an alternative configuration based on the selected sample mode.
        /// </summary>
        /// <param name="mode">Selected sample mode as a string.</param>
        public void SelectSampleMode(string mode)
        {
            // Unload runs before the mode changes so teardown sees the old layout, and load runs
            // after so channels are built from the new one.
            UnloadConfiguration();
            // Only TrignoRf configurations know sample modes; for any other configuration this
            // just unloads and reloads the same settings.
            if (InternalConfiguration is SolmeLix.Configurations.Component.TrignoRfCompConfig)
            {                
                (InternalConfiguration as SolmeLix.Configurations.Component.TrignoRfCompConfig).LoadSampleModeInfo(mode);
            }
            LoadConfiguration();
        }

        /// <summary>
        /// Change the Components sample mode. Allows for loading an alternative configuration based on the selected sample mode.
        /// </summary>
        /// <param name="mode">Selected sample mode.</param>
        internal void SelectSampleMode(int mode)
        {
            UnloadConfiguration();
            if (InternalConfiguration is SolmeLix.Configurations.Component.TrignoRfCompConfig)
            {
                (InternalConfiguration as SolmeLix.Configurations.Component.TrignoRfCompConfig).LoadSampleModeInfo(mode);
            }
            LoadConfiguration();
        }

        /// <summary>
        /// Same as the other overloads, but the two digital I/O flags are passed on to the sample
        /// mode lookup as well.
        /// </summary>
        internal void SelectSampleMode(int mode, bool dio_0, bool dio_1)
        {
            UnloadConfiguration();
            if (InternalConfiguration is SolmeLix.Configurations.Component.TrignoRfCompConfig)
            {
                (InternalConfiguration as SolmeLix.Configurations.Component.TrignoRfCompConfig).LoadSampleModeInfo(mode, dio_0, dio_1);
            }
            LoadConfiguration();
        }

        /// <summary>
        /// Replaces the configuration reference only; channels keep their layout until
        /// LoadConfiguration runs again.
        /// </summary>
        internal virtual void UpdateConfiguration(ComponentConfig config)
        {
            InternalConfiguration = null;
            InternalConfiguration = config;
        }

        /// <summary>
        /// Decodes one firmware frame into samples for this component's channels.
        /// </summary>
        internal abstract void ParseFrames(FwFrame f);
    }
}
