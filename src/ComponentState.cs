using System;

namespace ralreVan
{
    /// <summary>
    /// Describes the state of a pin.
    /// </summary>
    [Flags]
    public enum ComponentState
    {
        /// <summary>
        /// Nothing detected.
        /// </summary>
        None = 0,

        /// <summary>
        /// Open was detected.
        /// </summary>
        Open = 1,

        /// <summary>
        /// Short was detected.
        /// </summary>
        Short = 2
    }
}
