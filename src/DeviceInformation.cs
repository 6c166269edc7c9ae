/*
 * Holds a device's serial number, hardware identifier, hardware version and firmware version,
 * which can only be set through a constructor. The shorter constructors all chain to the
 * four-argument one, so every instance goes through the same null handling.
 */
using System;

namespace ralreVan
{
    public sealed class DeviceInformation
    {
        public DeviceInformation()
            : this(null, null, null, null)
        {

        }
        public DeviceInformation(string serialNumber)
            : this(serialNumber, null, null, null)
        {

        }
        public DeviceInformation(Version firmwareVersion)
            : this(null, null, null, firmwareVersion)
        {

        }
        public DeviceInformation(string serialNumber, Version firmwareVersion)
            : this(serialNumber, null, null, firmwareVersion)
        {

        }
        /// <summary>
        /// Null or empty strings become "" and a null version becomes new Version(), so none of the
        /// four properties is ever null after construction.
        /// </summary>
        public DeviceInformation(string serialNumber, string hardwareIdentifier, string hardwareVersion, Version firmwareVersion)
        {
            SerialNumber = string.IsNullOrEmpty(serialNumber) ? "" : serialNumber;
            HardwareIdentifier = string.IsNullOrEmpty(hardwareIdentifier) ? "" : hardwareIdentifier;
            HardwareVersion = string.IsNullOrEmpty(hardwareVersion) ? "" : hardwareVersion;
            // A missing firmware version becomes a Version of 0.0.
            FirmwareVersion = firmwareVersion != null ? firmwareVersion : new Version();
        }

        public string SerialNumber { get; private set; }
        public string HardwareVersion { get; private set; }
        public string HardwareIdentifier { get; private set; }
        public Version FirmwareVersion { get; private set; }

        public override string ToString()
        {
            // HardwareIdentifier is left out of this text.
            return string.Format("Serial Number: {0}, Hardware: {1}, Firmware Version: {2}", SerialNumber, HardwareVersion, FirmwareVersion);
        }
    }
}
