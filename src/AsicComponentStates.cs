/*
 * Holds the pin states of one ASIC as read-only views: the source and sensor arrays are each
 * wrapped in a private indexable, enumerable collection, and an index gives the order in which
 * instances sort.
 */
using System.Collections;
using System.Collections.Generic;

namespace ralreVan
{
    /// <summary>
    /// Contains the pin states of one ASIC: its sources (LEDs) and its sensors (PDs).
    /// </summary>
    internal sealed class AsicComponentStates : IAsicComponentStates
    {
        public AsicComponentStates(int index, ComponentState[] sources, ComponentState[] sensors)
        {
            Index = index;
            // Each ComponentStates keeps the array it is given rather than a copy, so later
            // changes the caller makes to that array show through Sources and Sensors.
            Sources = new ComponentStates(sources);
            Sensors = new ComponentStates(sensors);
        }

        public int Index { get; private set; }

        public IComponentStates Sources { get; private set; }

        public IComponentStates Sensors { get; private set; }

        /// <summary>
        /// Orders by Index alone, so two instances with equal indexes compare as 0 whatever their
        /// states; a null other throws NullReferenceException.
        /// </summary>
        public int CompareTo(IAsicComponentStates other)
        {
            return Index.CompareTo(other.Index);
        }

        private sealed class ComponentStates : IComponentStates
        {
            public ComponentStates(ComponentState[] states)
            {
                this.states = states;
            }

            public int Count
            {
                get { return states.Length; }
            }

            public ComponentState this[int index]
            {
                get { return states[index]; }
            }

            public IEnumerator<ComponentState> GetEnumerator()
            {
                // An array's own GetEnumerator is non-generic, so the cast is needed to get a
                // typed enumerator.
                return ((IEnumerable<ComponentState>)states).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            private readonly ComponentState[] states;
        }
    }
}
