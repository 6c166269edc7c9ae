using System;

namespace ralreVan
{
    /// <summary>
    /// Contains the pin states of a specific module.
    /// </summary>
    public interface IAsicComponentStates : IComparable<IAsicComponentStates>
    {
        int Index { get; }

        IComponentStates Sources { get; }

        IComponentStates Sensors { get; }
    }
}
