/*
 * Base for sensor property sets: SetProperty writes a field only when the new value differs, then
 * calls the subclass's PropertyModified, which may pass a snapshot to Update to raise
 * ComponentPropertyChanged.
 */
using SolmeLix.Events;

using System;
using System.Collections.Generic;

namespace SolmeLix.Components
{
    public abstract class ComponentProperties
    {
        /// <summary>
        /// Starts with an empty handler, so raising it with no subscribers does nothing.
        /// </summary>
        public event EventHandler<ComponentPropChangedEventArgs> ComponentPropertyChanged = 
            (a, b) => { return; };

        internal abstract void PropertyModified();

        internal void Update(ComponentProperties list)
        {
            ComponentPropertyChanged?.Invoke(this, new ComponentPropChangedEventArgs(list));
        }

        protected internal bool SetProperty<T>(ref T field, T newValue)
        {
            if (!EqualityComparer<T>.Default.Equals(field, newValue))
            {
                field = newValue;
                this.PropertyModified();
                return true;
            }
            return false;
        }

        protected internal bool SetProperty<T>(ref T[] field, T[] newValue)
        {
            // Two null arrays count as equal and leave the field alone, while null against a
            // non-null array counts as a change. For [1,2] replacing [1,3], the lengths match and
            // index 1 differs, so the field is replaced.
            bool equal = field?.Length == newValue?.Length;
            if (equal)
            {
                for (int i = 0; i < field?.Length; i++)
                {
                    if (!EqualityComparer<T>.Default.Equals(field[i], newValue[i]))
                    {
                        equal = false;
                        break;
                    }
                }
            }

            if (!equal)
            {
                field = newValue;
                this.PropertyModified();
                return true;
            }
            return false;
        }
    }
}
