/*
 * Event-argument types that carry a component, a scan result, a debug message or changed
 * properties to event handlers. Most expose public fields that the raiser fills after
 * construction. The property-change args are the exception: they take the properties in their
 * constructor and hand them back only through a typed accessor.
 */
using System;
using System.Collections.Concurrent;
using SolmeLix.Components;
using SolmeLix.Exceptions;

namespace SolmeLix.Events
{
    public class ComponentAddedEventArgs : EventArgs
    {
        public Component Component;
    }

    public class ComponentRemovedEventArgs : EventArgs
    {
        public Component Component;
    }

    public class ComponentLostEventArgs : EventArgs
    {
        public Component Component;
    }

    public class ComponentNotRespondingArgs : EventArgs
    {
        public Component Component;
    }

    public class ComponentScanCompletedEventArgs : EventArgs
    {
        public ConcurrentDictionary<Guid, Component> ComponentDictionary;

        public bool IsRecovering;

        public bool RepairSensors;

        /// <summary>
        /// Starts as an empty dictionary, so handlers can enumerate it without a null check even
        /// when nothing was added.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, (String, String)> OutOfDateSensors
            = new System.Collections.Generic.Dictionary<string, (string, string)>();
    }

    public class ComponentDebuggingStuff : EventArgs
    {
        public string Message;
    }

    public class ComponentPropChangedEventArgs : EventArgs
    {
        public Component Component;

        public ComponentPropChangedEventArgs(ComponentProperties prop)
        {
            mProperties = prop;
        }

        private readonly ComponentProperties mProperties;

        /// <summary>
        /// Casts the stored properties with `as`; if they are not TrignoProperties (null included),
        /// it throws ComponentException rather than returning null.
        /// </summary>
        public TrignoProperties GetTrignoRf()
        {
            var o = mProperties as TrignoProperties;
            if (o == null)
            {
                throw new ComponentException("Error: attempting to get rf properties from non-rf component");
            }
            return o;
        }
    }
}
