using System;

namespace ralreVan
{
    /// <summary>
    /// Represents a USB connection.
    /// </summary>
    internal interface IUSBConnection : IDisposable
    {
        /// <summary>
        /// Attempts to open a connection.
        /// </summary>
        /// <param name="path">The connection path.</param>
        /// <returns>True if a connection was successfully opened, otherwise false.</returns>
        bool TryOpen(string path);

        /// <summary>
        /// Closes the connection.
        /// </summary>
        void Close();
    }
}
