/*
 * Contract shared by the Bt, Link, Rf and simulated managers. It raises events as components are
 * added, removed, lost, debugged, scanned, unresponsive or change properties. It selects and
 * deselects components asynchronously, and holds one flag for firmware requirements.
 */
using System;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Events;
using SolmeLix.Utils;

namespace SolmeLix.Contracts
{
    public interface IManager
    {
        event EventHandler<ComponentAddedEventArgs> ComponentAdded;
        event EventHandler<ComponentRemovedEventArgs> ComponentRemoved;
        event EventHandler<ComponentLostEventArgs> ComponentLost;
        event EventHandler<ComponentDebuggingStuff> ComponentDebugging;
        event EventHandler<ComponentScanCompletedEventArgs> ComponentScanComplete;
        event EventHandler<ComponentNotRespondingArgs> ComponentNotResponding;
        event EventHandler<ComponentPropChangedEventArgs> ComponentPropChanged;

        /// <summary>
        /// Both calls return Task&lt;bool&gt;, so callers await a success flag for the given
        /// component.
        /// </summary>
        Task<bool> SelectComponentAsync(Component component);
        Task<bool> DeselectComponentAsync(Component component);

        //within maanger allow ignore firmware requirements during update
        bool IgnoreFirmwareRequirements { get; set; }
    }
}
