/*
 * Enumerates device interface paths of two interface classes through cfgmgr32, filters them by the
 * vendor and product ids found in the path text, and runs each device call on a Worker thread with
 * a timeout. Commands that read or write module data go as HID reports through Exchange, which
 * opens a new connection for each call; firmware work goes through STDFU connections. The static
 * constructor takes a first snapshot of paths and starts a timer that polls every 500 ms and
 * raises DevicesChanged when the set of paths differs from the last snapshot. Results come back
 * through out parameters and an ErrorCode, where None means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ralreVan
{
    /// <summary>
    /// Finds ralreVan modules on the USB bus and runs each call of <see cref="Device"/> on a timed worker thread.
    /// </summary>
    internal static class Usb
    {
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_List_Size(out int length, ref Guid interfaceClassGuid, string deviceId, int flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_List(ref Guid interfaceClassGuid, string deviceId, [Out] char[] buffer, int length, int flags);

        public static event EventHandler DevicesChanged;

        /// <summary>
        /// Runs on first use of Usb, so polling starts then; the snapshot taken here means the
        /// first poll fires only on a real change.
        /// </summary>
        static Usb()
        {
            paths = GetPaths();
            timer = new System.Threading.Timer(OnPoll, null, PollPeriod, PollPeriod);
        }

        /// <summary>
        /// Gets the attached HID and DFU devices of the given vendors and products (no products: any) that open.
        /// </summary>
        public static Device[] GetDevices(IEnumerable<int> vids, IEnumerable<int> pids)
        {
            List<Device> devices = new List<Device>();
            foreach (string path in GetPaths())
            {
                // ParseHex gives -1 when the key is missing, which matches no vendor unless vids
                // contains -1.
                int vid = ParseHex(path, "vid_");
                int pid = ParseHex(path, "pid_");
                string name;
                // TryGetName opens the device, so a path that cannot be opened is left out.
                if (vids.Contains(vid) && (!pids.Any() || pids.Contains(pid)) && TryGetName(path, out name))
                {
                    // The instance id is the path between its four-character prefix and the last
                    // "#{", with '#' turned into '\' and upper-cased:
                    // \\?\hid#vid_1234&pid_5678#7&abc#{...} gives HID\VID_1234&PID_5678\7&ABC.
                    devices.Add(new Device(vid, pid, path.Substring(4, path.LastIndexOf("#{") - 4).Replace('#', '\\').ToUpperInvariant(), name, path));
                }
            }
            return devices.ToArray();
        }

        public static bool GetMcuInformation(Device device, int millisecondsTimeout, out DeviceInformation result, out ErrorCode errorCode)
        {
            DeviceInformation information = null;
            // The parse delegate stores its result in the captured local, which is read only once
            // Run reports success.
            bool success = Run(millisecondsTimeout, () => Exchange(device, RequestReportId, DeviceInformationRequest, answer => Asn1.TryParseDeviceInformation(answer, out information)), out errorCode);
            result = success ? information : null;
            return success;
        }

        public static bool GetSerialNumber(Device device, int millisecondsTimeout, out string result, out ErrorCode errorCode)
        {
            DeviceInformation information;
            bool success = GetMcuInformation(device, millisecondsTimeout, out information, out errorCode);
            // Each of these wrappers runs its own full exchange, so reading serial number and
            // firmware version separately takes two round trips.
            result = success ? information.SerialNumber : "";
            return success;
        }

        public static bool GetFirmwareVersion(Device device, int millisecondsTimeout, out Version result, out ErrorCode errorCode)
        {
            DeviceInformation information;
            bool success = GetMcuInformation(device, millisecondsTimeout, out information, out errorCode);
            // On failure the result is new Version(), that is 0.0.
            result = success ? information.FirmwareVersion : new Version();
            return success;
        }

        public static bool ValidateComponents(Device device, int millisecondsTimeout, out IAsicComponentStates[] result, out ErrorCode errorCode)
        {
            IAsicComponentStates[] states = null;
            bool success = Run(millisecondsTimeout, () => Exchange(device, RequestReportId, OpenShortRequest, answer => Asn1.TryParseComponentStates(answer, out states)), out errorCode);
            result = success ? states : new IAsicComponentStates[0];
            return success;
        }

        public static bool ReadOtpMemory(Device device, int millisecondsTimeout, out IOtpMemory result, out ErrorCode errorCode)
        {
            OTP.Memory memory = null;
            // The read request carries no payload; the answer is parsed as the binary OTP layout.
            bool success = Run(millisecondsTimeout, () => Exchange(device, ReadOtpReportId, new byte[0], answer => OTP.Memory.TryParse(answer, out memory)), out errorCode);
            result = success ? memory : null;
            return success;
        }

        public static bool WriteOtpMemory(Device device, int millisecondsTimeout, string filePath, out ErrorCode errorCode)
        {
            // The file is read inside the worker, so reading it counts against the timeout; an
            // unreadable file gives null, which TryParseFile treats as empty input and which leads
            // to InvalidFile.
            return Run(millisecondsTimeout, () => WriteOtpMemory(device, ReadFile(filePath)), out errorCode);
        }

        public static bool WriteOtpMemory(Device device, int millisecondsTimeout, byte[] fileBytes, out ErrorCode errorCode)
        {
            return Run(millisecondsTimeout, () => WriteOtpMemory(device, fileBytes), out errorCode);
        }

        public static bool EnterDfu(Device device, int millisecondsTimeout, out ErrorCode errorCode)
        {
            // Passes no parser, so success only means the report was written; no answer is
            // awaited.
            return Run(millisecondsTimeout, () => Exchange(device, EnterDfuReportId, new byte[0], null), out errorCode);
        }

        public static bool DownloadFirmware(Device device, int millisecondsTimeout, string filePath, ProgressEventHandler eventHandler, out ErrorCode errorCode)
        {
            return Run(millisecondsTimeout, () => DownloadFirmware(device, ReadFile(filePath), eventHandler), out errorCode);
        }

        public static bool DownloadFirmware(Device device, int millisecondsTimeout, byte[] fileBytes, ProgressEventHandler eventHandler, out ErrorCode errorCode)
        {
            return Run(millisecondsTimeout, () => DownloadFirmware(device, fileBytes, eventHandler), out errorCode);
        }

        public static bool LeaveDfu(Device device, int millisecondsTimeout, out ErrorCode errorCode)
        {
            return Run(millisecondsTimeout, () =>
            {
                using (STDFU.Connection connection = new STDFU.Connection())
                {
                    if (!connection.TryOpen(device.Path))
                    {
                        return ErrorCode.ConnectionFailure;
                    }
                    // Detach is given FlashAddress; a failed detach maps to SendFailure.
                    return connection.Detach(FlashAddress) ? ErrorCode.None : ErrorCode.SendFailure;
                }
            }, out errorCode);
        }

        private static ErrorCode WriteOtpMemory(Device device, byte[] fileBytes)
        {
            OTP.Memory memory;
            if (!OTP.Memory.TryParseFile(fileBytes, out memory))
            {
                return ErrorCode.InvalidFile;
            }
            // Success needs the device's answer to match the sent image byte for byte through
            // Memory.Equals(byte[]).
            return Exchange(device, WriteOtpReportId, memory.ToBytes(), answer => memory.Equals(answer));
        }

        /// <summary>
        /// Erases the flash pages that a raw image covers, then downloads it from the start of the flash in numbered blocks.
        /// </summary>
        private static ErrorCode DownloadFirmware(Device device, byte[] fileBytes, ProgressEventHandler eventHandler)
        {
            if (fileBytes == null || fileBytes.Length == 0)
            {
                return ErrorCode.InvalidFile;
            }
            using (STDFU.Connection connection = new STDFU.Connection())
            {
                if (!connection.TryOpen(device.Path))
                {
                    return ErrorCode.ConnectionFailure;
                }
                // Rounds up: a 5000-byte image needs (5000 + 2047) / 2048 = 3 blocks, the last one
                // 904 bytes long.
                int blocks = (fileBytes.Length + BlockSize - 1) / BlockSize;
                for (int page = 0; page < blocks; page++)
                {
                    // Erases one page per block, taking BlockSize as the page size: 0x08000000,
                    // 0x08000800 and 0x08001000 for three blocks.
                    if (!connection.Send(STDFU.EraseCommand, (uint)(FlashAddress + page * BlockSize)))
                    {
                        return ErrorCode.EraseFailure;
                    }
                }
                // Sets the download start address after all erasing and before any data block.
                if (!connection.Send(STDFU.SetAddressCommand, FlashAddress))
                {
                    return ErrorCode.SendFailure;
                }
                for (int block = 0; block < blocks; block++)
                {
                    int length = Math.Min(BlockSize, fileBytes.Length - block * BlockSize);
                    byte[] data = new byte[length];
                    Array.Copy(fileBytes, block * BlockSize, data, 0, length);
                    // Block numbers start at 2, so image block 0 goes out as 2; each block waits
                    // for the device to go idle before the next one.
                    if (!connection.Dnload(data, length, block + 2) || !connection.WaitUntilIdle())
                    {
                        return ErrorCode.SendFailure;
                    }
                    if (eventHandler != null)
                    {
                        // Reports blocks done against the total, from 1 of 3 up to 3 of 3.
                        eventHandler(block + 1, blocks);
                    }
                }
                return ErrorCode.None;
            }
        }

        /// <summary>
        /// Reads a file; null when it cannot be read, which the callers answer with <see cref="ErrorCode.InvalidFile"/>.
        /// </summary>
        private static byte[] ReadFile(string filePath)
        {
            try
            {
                return File.ReadAllBytes(filePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs <paramref name="work"/> on a worker thread; it is aborted with <see cref="ErrorCode.Timeout"/> when <paramref name="millisecondsTimeout"/> runs out (<see cref="System.Threading.Timeout.Infinite"/>: no limit).
        /// </summary>
        private static bool Run(int millisecondsTimeout, Func<ErrorCode> work, out ErrorCode errorCode)
        {
            using (Worker worker = new Worker(work))
            {
                worker.Start();
                // The timeout covers the whole call, including connecting and any file reading
                // that work does.
                if (worker.Wait(millisecondsTimeout))
                {
                    errorCode = worker.ErrorCode;
                }
                else
                {
                    // The still-running thread is aborted and Timeout is reported, whatever work
                    // had done so far.
                    worker.Abort();
                    errorCode = ErrorCode.Timeout;
                }
            }
            return errorCode == ErrorCode.None;
        }

        /// <summary>
        /// Writes <paramref name="data"/> on a HID report and, unless <paramref name="parse"/> is null, waits for the answer and parses it.
        /// </summary>
        private static ErrorCode Exchange(Device device, byte reportId, byte[] data, Func<byte[], bool> parse)
        {
            using (HID.Connection connection = new HID.Connection())
            {
                if (!connection.TryOpen(device.Path))
                {
                    return ErrorCode.ConnectionFailure;
                }
                connection.ClearReport();
                if (!connection.WriteReport(reportId, data))
                {
                    return ErrorCode.SendFailure;
                }
                if (parse == null)
                {
                    return ErrorCode.None;
                }
                byte[] answer;
                // The parser receives whatever answer WaitForReport gives and alone decides
                // between None and InvalidData.
                connection.WaitForReport(out answer);
                return parse(answer) ? ErrorCode.None : ErrorCode.InvalidData;
            }
        }

        private static string[] GetPaths()
        {
            return GetPaths(HidInterface).Concat(GetPaths(DfuInterface)).ToArray();
        }

        private static string[] GetPaths(Guid interfaceClass)
        {
            int length;
            char[] buffer;
            int result;
            do
            {
                // Repeats while the list grows between the size query and the fetch, which the
                // fetch reports as CR_BUFFER_SMALL.
                CM_Get_Device_Interface_List_Size(out length, ref interfaceClass, null, 0);
                buffer = new char[length];
                result = CM_Get_Device_Interface_List(ref interfaceClass, null, buffer, length, 0);
            }
            while (result == CR_BUFFER_SMALL);
            // Any other failure yields no paths for this class rather than an error.
            if (result != CR_SUCCESS)
            {
                return new string[0];
            }
            // The buffer holds null-terminated strings one after another; splitting on '\0' and
            // dropping empties gives one path each.
            return new string(buffer).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool TryGetName(string path, out string name)
        {
            name = "";
            // Paths that contain hid, in any case, are opened as HID and named by their product
            // string; all others are treated as DFU devices.
            if (path.ToLowerInvariant().Contains("hid"))
            {
                using (HID.Connection connection = new HID.Connection())
                {
                    if (!connection.TryOpen(path))
                    {
                        return false;
                    }
                    connection.GetProductString(out name);
                    return true;
                }
            }
            using (STDFU.Connection connection = new STDFU.Connection())
            {
                STDFU.DeviceDescriptor descriptor = new STDFU.DeviceDescriptor();
                if (!connection.TryOpen(path))
                {
                    return false;
                }
                // A failed descriptor read still counts as success with an empty name, since the
                // device did open.
                if (connection.GetDeviceDescriptor(ref descriptor))
                {
                    connection.GetStringDescriptor(descriptor.product, out name);
                }
                return true;
            }
        }

        private static int ParseHex(string path, string key)
        {
            int index = path.ToLowerInvariant().IndexOf(key);
            // Reads exactly four hex digits after the key, which is matched case-insensitively:
            // "vid_1a2b" gives 0x1A2B = 6699.
            return index < 0 ? -1 : Convert.ToInt32(path.Substring(index + key.Length, 4), 16);
        }

        private static void OnPoll(object state)
        {
            string[] current = GetPaths();
            // Compares as sets, so the same devices listed in another order raise no event.
            if (!new HashSet<string>(current).SetEquals(paths))
            {
                paths = current;
                if (DevicesChanged != null)
                {
                    // Raised on the timer's thread-pool thread with a null sender.
                    DevicesChanged(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The worker thread of one call on a device.
        /// </summary>
        private sealed class Worker : Threads.Thread
        {
            public Worker(Func<ErrorCode> work)
            {
                this.work = work;
                // Starts as UnknownFailure, which Run reports if the thread finishes without work
                // having returned.
                ErrorCode = ErrorCode.UnknownFailure;
            }

            public ErrorCode ErrorCode { get; private set; }

            protected override bool OnRunning()
            {
                ErrorCode = work();
                return ErrorCode == ErrorCode.None;
            }

            private readonly Func<ErrorCode> work;
        }

        private static string[] paths;
        /// <summary>
        /// Held in a static field so that the polling timer stays referenced for as long as the
        /// type lives.
        /// </summary>
        private static readonly System.Threading.Timer timer;

        private static readonly Guid HidInterface = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        private static readonly Guid DfuInterface = new Guid("3FE809AB-FB91-4CB5-A643-69670D52366E");
        /// <summary>
        /// Request payloads sent on RequestReportId by GetMcuInformation and ValidateComponents.
        /// </summary>
        private static readonly byte[] DeviceInformationRequest = { 0xEE, 0x06, 0x40, 0x02, 0x00, 0x00, 0x6C, 0x00 };
        private static readonly byte[] OpenShortRequest = { 0xEE, 0x06, 0x40, 0x02, 0x00, 0x00, 0x6A, 0x00 };

        /// <summary>
        /// Milliseconds, used both as the timer's first delay and as its period.
        /// </summary>
        private const int PollPeriod = 500;
        private const int CR_SUCCESS = 0;
        private const int CR_BUFFER_SMALL = 0x1A;
        private const byte RequestReportId = 0x01;
        private const byte ReadOtpReportId = 0x03;
        private const byte WriteOtpReportId = 0x04;
        private const byte EnterDfuReportId = 0x05;
        private const uint FlashAddress = 0x08000000;
        /// <summary>
        /// Bytes per downloaded block and per erased page in DownloadFirmware.
        /// </summary>
        private const int BlockSize = 2048;
    }
}
