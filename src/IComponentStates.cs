using System.Collections;
using System.Collections.Generic;

namespace ralreVan
{
    /// <summary>
    /// Represents a collection of pin states.
    /// </summary>
    public interface IComponentStates : IEnumerable<ComponentState>
    {
        int Count { get; }

        ComponentState this[int index] { get; }
    }
}
