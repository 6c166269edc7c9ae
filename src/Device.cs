using System;
using System.Collections.Generic;
using System.Threading;

namespace ralreVan
{
    /// <summary>
    /// Provides an interface for interacting with ralreVan HID low-level devices.
    /// </summary>
    public sealed class Device
    {
        public static event EventHandler DevicesChanged;

        /// <summary>
        /// Create an empty instance of <see cref="Device"/>.
        /// </summary>
        public Device()
        {
            Vid = Pid = 0;
            Path = Name = Id = "";
        }
        /// <summary>
        /// Create an instance of <see cref="Device"/> uniquely identified by <paramref name="vid"/>, <paramref name="pid"/>, <paramref name="id"/> and/or <paramref name="path"/>.
        /// Provide a <paramref name="name"/> to describe the device.
        /// </summary>
        public Device(int vid, int pid, string id, string name, string path)
        {
            Vid = vid;
            Pid = pid;
            Id = string.IsNullOrEmpty(id) ? "" : id;
            Path = string.IsNullOrEmpty(path) ? "" : path;
            Name = string.IsNullOrEmpty(name) ? "" : name;
        }

        /// <summary>
        /// Gets a value indicating the plug-and-play identifier of the device.
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Gets a value indicating the name of the device.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Gets a value indicating the path of the device.
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// Gets a value indicating the vendor identifier of the device.
        /// </summary>
        public int Vid { get; private set; }
        /// <summary>
        /// Gets a value indicating the product identifier of the device.
        /// </summary>
        public int Pid { get; private set; }

        /// <summary>
        /// Gets the serial number of a device.
        /// </summary>
        public bool GetSerialNumber(out string result)
        {
            return GetSerialNumber(Timeout.Infinite, out result);
        }
        /// <summary>
        /// Gets the serial number of a device.
        /// </summary>
        public bool GetSerialNumber(out string result, out ErrorCode errorCode)
        {
            return GetSerialNumber(Timeout.Infinite, out result, out errorCode);
        }
        /// <summary>
        /// Gets the serial number of a device.
        /// </summary>
        public bool GetSerialNumber(int millisecondsTimeout, out string result)
        {
            ErrorCode errorCode;
            return GetSerialNumber(millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Gets the serial number of a device.
        /// </summary>
        public bool GetSerialNumber(int millisecondsTimeout, out string result, out ErrorCode errorCode)
        {
            return Usb.GetSerialNumber(this, millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Gets the firmware version of a device.
        /// </summary>
        public bool GetFirmwareVersion(out Version result)
        {
            return GetFirmwareVersion(Timeout.Infinite, out result);
        }
        /// <summary>
        /// Gets the firmware version of a device.
        /// </summary>
        public bool GetFirmwareVersion(out Version result, out ErrorCode errorCode)
        {
            return GetFirmwareVersion(Timeout.Infinite, out result, out errorCode);
        }
        /// <summary>
        /// Gets the firmware version of a device.
        /// </summary>
        public bool GetFirmwareVersion(int millisecondsTimeout, out Version result)
        {
            ErrorCode errorCode;
            return GetFirmwareVersion(millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Gets the firmware version of a device.
        /// </summary>
        public bool GetFirmwareVersion(int millisecondsTimeout, out Version result, out ErrorCode errorCode)
        {
            return Usb.GetFirmwareVersion(this, millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Gets the device information of an MCU device.
        /// </summary>
        public bool GetMcuInformation(out DeviceInformation result)
        {
            return GetMcuInformation(Timeout.Infinite, out result);
        }
        /// <summary>
        /// Gets the device information of an MCU device.
        /// </summary>
        public bool GetMcuInformation(out DeviceInformation result, out ErrorCode errorCode)
        {
            return GetMcuInformation(Timeout.Infinite, out result, out errorCode);
        }
        /// <summary>
        /// Gets the device information of an MCU device.
        /// </summary>
        public bool GetMcuInformation(int millisecondsTimeout, out DeviceInformation result)
        {
            ErrorCode errorCode;
            return GetMcuInformation(millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Gets the device information of an MCU device.
        /// </summary>
        public bool GetMcuInformation(int millisecondsTimeout, out DeviceInformation result, out ErrorCode errorCode)
        {
            return Usb.GetMcuInformation(this, millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Read the entire OTP memory of an ASIC device.
        /// </summary>
        public bool ReadOtpMemory(out IOtpMemory memory)
        {
            ErrorCode errorCode;
            return ReadOtpMemory(out memory, out errorCode);
        }
        /// <summary>
        /// Read the entire OTP memory of an ASIC device.
        /// </summary>
        public bool ReadOtpMemory(out IOtpMemory memory, out ErrorCode errorCode)
        {
            return ReadOtpMemory(Timeout.Infinite, out memory, out errorCode);
        }
        /// <summary>
        /// Read the entire OTP memory of an ASIC device.
        /// </summary>
        public bool ReadOtpMemory(int millisecondsTimeout, out IOtpMemory memory)
        {
            ErrorCode errorCode;
            return ReadOtpMemory(millisecondsTimeout, out memory, out errorCode);
        }
        /// <summary>
        /// Read the entire OTP memory of an ASIC device.
        /// </summary>
        public bool ReadOtpMemory(int millisecondsTimeout, out IOtpMemory memory, out ErrorCode errorCode)
        {
            return Usb.ReadOtpMemory(this, millisecondsTimeout, out memory, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(string filePath)
        {
            ErrorCode errorCode;
            return WriteOtpMemory(filePath, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(string filePath, out ErrorCode errorCode)
        {
            return WriteOtpMemory(Timeout.Infinite, filePath, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(int millisecondsTimeout, string filePath)
        {
            ErrorCode errorCode;
            return WriteOtpMemory(millisecondsTimeout, filePath, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(int millisecondsTimeout, string filePath, out ErrorCode errorCode)
        {
            return Usb.WriteOtpMemory(this, millisecondsTimeout, filePath, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(byte[] fileBytes)
        {
            ErrorCode errorCode;
            return WriteOtpMemory(fileBytes, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(byte[] fileBytes, out ErrorCode errorCode)
        {
            return WriteOtpMemory(Timeout.Infinite, fileBytes, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(int millisecondsTimeout, byte[] fileBytes)
        {
            ErrorCode errorCode;
            return WriteOtpMemory(millisecondsTimeout, fileBytes, out errorCode);
        }
        /// <summary>
        /// Write binary data in Intel Hex Format to the OTP memory of an ASIC device.
        /// </summary>
        public bool WriteOtpMemory(int millisecondsTimeout, byte[] fileBytes, out ErrorCode errorCode)
        {
            return Usb.WriteOtpMemory(this, millisecondsTimeout, fileBytes, out errorCode);
        }
        /// <summary>
        /// Validate all components of the ralreVan module.
        /// </summary>
        public bool ValidateComponents(out IAsicComponentStates[] result)
        {
            return ValidateComponents(Timeout.Infinite, out result);
        }
        /// <summary>
        /// Validate all components of the ralreVan module.
        /// </summary>
        public bool ValidateComponents(out IAsicComponentStates[] result, out ErrorCode errorCode)
        {
            return ValidateComponents(Timeout.Infinite, out result, out errorCode);
        }
        /// <summary>
        /// Validate all components of the ralreVan module.
        /// </summary>
        public bool ValidateComponents(int millisecondsTimeout, out IAsicComponentStates[] result)
        {
            ErrorCode errorCode;
            return ValidateComponents(millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Validate all components of the ralreVan module.
        /// </summary>
        public bool ValidateComponents(int millisecondsTimeout, out IAsicComponentStates[] result, out ErrorCode errorCode)
        {
            return Usb.ValidateComponents(this, millisecondsTimeout, out result, out errorCode);
        }
        /// <summary>
        /// Commands a device into Device Firmware Upgrade (DFU) mode.
        /// </summary>
        public bool EnterDfu()
        {
            return EnterDfu(Timeout.Infinite);
        }
        /// <summary>
        /// Commands a device into Device Firmware Upgrade (DFU) mode.
        /// </summary>
        public bool EnterDfu(out ErrorCode errorCode)
        {
            return EnterDfu(Timeout.Infinite, out errorCode);
        }
        /// <summary>
        /// Commands a device into Device Firmware Upgrade (DFU) mode.
        /// </summary>
        public bool EnterDfu(int millisecondsTimeout)
        {
            ErrorCode errorCode;
            return EnterDfu(millisecondsTimeout, out errorCode);
        }
        /// <summary>
        /// Commands a device into Device Firmware Upgrade (DFU) mode.
        /// </summary>
        public bool EnterDfu(int millisecondsTimeout, out ErrorCode errorCode)
        {
            return Usb.EnterDfu(this, millisecondsTimeout, out errorCode);
        }

        /// <summary>
        /// Reboots the device back into normal mode.
        /// </summary>
        public bool LeaveDfu()
        {
            return LeaveDfu(Timeout.Infinite);
        }
        /// <summary>
        /// Reboots the device back into normal mode.
        /// </summary>
        public bool LeaveDfu(out ErrorCode errorCode)
        {
            return LeaveDfu(Timeout.Infinite, out errorCode);
        }
        /// <summary>
        /// Reboots the device back into normal mode.
        /// </summary>
        public bool LeaveDfu(int millisecondsTimeout)
        {
            ErrorCode errorCode;
            return LeaveDfu(millisecondsTimeout, out errorCode);
        }
        /// <summary>
        /// Reboots the device back into normal mode.
        /// </summary>
        public bool LeaveDfu(int millisecondsTimeout, out ErrorCode errorCode)
        {
            return Usb.LeaveDfu(this, millisecondsTimeout, out errorCode);
        }

        public bool DownloadFirmware(string filePath)
        {
            return DownloadFirmware(Timeout.Infinite, filePath);
        }
        public bool DownloadFirmware(string filePath, out ErrorCode errorCode)
        {
            return DownloadFirmware(Timeout.Infinite, filePath, out errorCode);
        }
        public bool DownloadFirmware(string filePath, ProgressEventHandler eventHandler)
        {
            return DownloadFirmware(Timeout.Infinite, filePath, eventHandler);
        }
        public bool DownloadFirmware(string filePath, ProgressEventHandler eventHandler, out ErrorCode errorCode)
        {
            return DownloadFirmware(Timeout.Infinite, filePath, eventHandler, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, string filePath)
        {
            ErrorCode errorCode;
            return DownloadFirmware(millisecondsTimeout, filePath, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, string filePath, out ErrorCode errorCode)
        {
            return DownloadFirmware(millisecondsTimeout, filePath, null, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, string filePath, ProgressEventHandler eventHandler)
        {
            ErrorCode errorCode;
            return DownloadFirmware(millisecondsTimeout, filePath, eventHandler, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, string filePath, ProgressEventHandler eventHandler, out ErrorCode errorCode)
        {
            return Usb.DownloadFirmware(this, millisecondsTimeout, filePath, eventHandler, out errorCode);
        }

        public bool DownloadFirmware(byte[] fileBytes)
        {
            return DownloadFirmware(Timeout.Infinite, fileBytes);
        }
        public bool DownloadFirmware(byte[] fileBytes, out ErrorCode errorCode)
        {
            return DownloadFirmware(Timeout.Infinite, fileBytes, out errorCode);
        }
        public bool DownloadFirmware(byte[] fileBytes, ProgressEventHandler eventHandler)
        {
            return DownloadFirmware(Timeout.Infinite, fileBytes, eventHandler);
        }
        public bool DownloadFirmware(byte[] fileBytes, ProgressEventHandler eventHandler, out ErrorCode errorCode)
        {
            return DownloadFirmware(Timeout.Infinite, fileBytes, eventHandler, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, byte[] fileBytes)
        {
            ErrorCode errorCode;
            return DownloadFirmware(millisecondsTimeout, fileBytes, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, byte[] fileBytes, out ErrorCode errorCode)
        {
            return DownloadFirmware(millisecondsTimeout, fileBytes, null, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, byte[] fileBytes, ProgressEventHandler eventHandler)
        {
            ErrorCode errorCode;
            return DownloadFirmware(millisecondsTimeout, fileBytes, eventHandler, out errorCode);
        }
        public bool DownloadFirmware(int millisecondsTimeout, byte[] fileBytes, ProgressEventHandler eventHandler, out ErrorCode errorCode)
        {
            return Usb.DownloadFirmware(this, millisecondsTimeout, fileBytes, eventHandler, out errorCode);
        }

        /// <summary>
        /// Determines whether another ralreVan HID device has the same identifier.
        /// </summary>
        public bool Equals(Device other)
        {
            return other != null && Equals(other.Id);
        }
        /// <summary>
        /// Determines whether the device has the given identifier.
        /// </summary>
        public bool Equals(string id)
        {
            return Id.Equals(id);
        }
        /// <summary>
        /// Determines whether an identifier or another ralreVan HID device matches this device.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is string) { return Equals((string)obj); }
            return Equals(obj as Device);
        }
        /// <summary>
        /// Provides a hash code unique to a ralreVan HID device.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        /// <summary>
        /// Displays a ralreVan HID device.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Id)) { return "Empty"; }
            return string.Format("{0} ({1}) = {{ {2} }}", Name, Id, Path);
        }

        /// <summary>
        /// Gets all ralreVan HID devices of a specific vendor.
        /// </summary>
        public static Device[] GetDevices(int vid)
        {
            return GetDevices(new int[] { vid });
        }
        /// <summary>
        /// Gets all ralreVan HID devices of a specific vendor and product.
        /// </summary>
        public static Device[] GetDevices(int vid, int pid)
        {
            return GetDevices(new int[] { vid }, new int[] { pid });
        }
        /// <summary>
        /// Gets all ralreVan HID devices of a specific vendor.
        /// </summary>
        public static Device[] GetDevices(IEnumerable<int> vids)
        {
            return GetDevices(vids, new int[] { });
        }
        /// <summary>
        /// Gets all ralreVan HID devices of a specific vendor and product.
        /// </summary>
        public static Device[] GetDevices(IEnumerable<int> vids, IEnumerable<int> pids)
        {
            return Usb.GetDevices(vids, pids);
        }


        static Device()
        { 
            Usb.DevicesChanged += OnDevicesChanged;
        }

        private static void OnDevicesChanged(object sender, EventArgs e)
        {
            if (DevicesChanged != null)
            {
                DevicesChanged(sender, e);
            }
        }
    }
}
