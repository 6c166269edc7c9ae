/*
 * Talks to a HID device on Windows through feature reports. TryOpen opens the path, reads the
 * device's feature report length and sizes a native buffer to match; WriteReport and ReadReport
 * then move byte arrays through HidD_SetFeature and HidD_GetFeature. Each report in that one
 * buffer is framed the same way: a report id byte, a payload length byte, then the payload padded
 * with zeros. Long writes are split across several reports, and reads keep fetching reports until
 * the driver call fails. A connection must be opened before any report call, and Dispose releases
 * both the handle and the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ralreVan
{
    sealed class HID
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(String name, FileAccess desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Int32 CloseHandle(IntPtr handle);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern Boolean HidD_SetFeature(IntPtr handle, IntPtr buffer, UInt32 bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern Boolean HidD_GetFeature(IntPtr handle, IntPtr buffer, UInt32 bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern Boolean HidD_FreePreparsedData(IntPtr preparsedData);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern Boolean HidD_GetPreparsedData(IntPtr handle, out IntPtr preparsedData);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern Int32 HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS Capabilities);
        [DllImport("hid.dll", SetLastError = true)]
        private static extern Boolean HidD_GetProductString(IntPtr handle, IntPtr buffer, UInt32 bufferLength);
        /// <summary>
        /// Managed mirror of the capability block filled by HidP_GetCaps. Keep the field order and
        /// the 17 reserved values as they are so the marshalled layout lines up, even though only
        /// featureReportByteLength is read.
        /// </summary>
        internal struct HIDP_CAPS
        {
            public Int16 usage;
            public Int16 usagePage;
            public Int16 inputReportByteLength;
            public Int16 outputReportByteLength;
            public Int16 featureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public Int16[] reserved;
            public Int16 numberLinkCollectionNodes;
            public Int16 numberInputButtonCaps;
            public Int16 numberInputValueCaps;
            public Int16 numberInputDataIndices;
            public Int16 numberOutputButtonCaps;
            public Int16 numberOutputValueCaps;
            public Int16 numberOutputDataIndices;
            public Int16 numberFeatureButtonCaps;
            public Int16 numberFeatureValueCaps;
            public Int16 numberFeatureDataIndices;
        }

        /// <summary>
        /// HidP_GetCaps returns this status on success; any other value makes
        /// TryGetReportByteLength fail.
        /// </summary>
        const int HIDP_STATUS_SUCCESS = 0x00110000;

        public sealed class Connection : IUSBConnection
        {
            public Connection()
            {
                handle = IntPtr.Zero;
                buffer = new NativeBuffer(2048);
            }

            public bool TryOpen(string path)
            {
                // Closing first lets one instance be reopened on another path without leaking the
                // earlier handle.
                Close();
                // Paths that do not contain "hid", compared case-insensitively, are rejected
                // without touching the device.
                if (path.ToLower().Contains("hid"))
                {
                    handle = CreateFile(path, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
                    // CreateFile reports failure as INVALID_HANDLE_VALUE (-1), so both zero and -1
                    // count as not opened.
                    if (handle != IntPtr.Zero && handle.ToInt32() != InvalidHandle)
                    {
                        // This length fixes how many bytes every later feature transfer uses. If
                        // it cannot be read, the handle is closed and the open fails.
                        if (TryGetReportByteLength(handle, out reportByteLength))
                        {
                            // ReadReport clears reportByteLength bytes starting at offset 1, which
                            // ends one byte past the report, inside these 32 spare bytes.
                            buffer.TryResize(reportByteLength + 32);
                            return true;
                        }
                        Close();
                    }
                }
                reportByteLength = 0;
                handle = IntPtr.Zero;
                return false;
            }
            public void Close()
            {
                if (handle != IntPtr.Zero)
                {
                    CloseHandle(handle);
                    handle = IntPtr.Zero;
                }
            }

            public bool WriteReport(byte reportId)
            {
                return WriteReport(reportId, new byte[] { });
            }
            public bool WriteReport(byte[] data)
            {
                return WriteReport(DefaultSendReportId, data);
            }
            /// <summary>
            /// Sends data in reports of reportByteLength bytes, each carrying at most
            /// reportByteLength - 2 payload bytes. With a 64-byte report and 100 data bytes, the
            /// first report carries 62 bytes; the second carries the other 38 plus 24 zero bytes.
            /// The do-while still sends one report, with length byte 0, when data is empty, and
            /// WriteReport(reportId) relies on that.
            /// </summary>
            public bool WriteReport(byte reportId, byte[] data)
            {
                int reportSize = reportByteLength - OffsetReportData;
                int sentBytes = 0;
                do
                {
                    int sendBytes = Math.Min(reportSize, data.Length - sentBytes);
                    buffer.WriteByte(OffsetReportId, reportId);
                    buffer.WriteByte(OffsetReportSize, (byte)sendBytes);
                    buffer.WriteBytes(OffsetReportData, data, sentBytes, sendBytes);
                    // Zero-fills the unused tail so bytes left over from a previous, longer chunk
                    // are not sent again.
                    buffer.WriteBytes(OffsetReportData + sendBytes, 0x00, reportSize - sendBytes);
                    // Stops at the first failed transfer. Earlier chunks are not undone, so false
                    // can mean the device already received part of the data.
                    if (!HidD_SetFeature(handle, buffer.Handle, (uint)reportByteLength)) { return false; }
                    sentBytes += sendBytes;
                } while (sentBytes < data.Length);
                return true;
            }

            public bool ReadReport(out byte[] result)
            {
                return ReadReport(DefaultReadReportId, out result);
            }
            /// <summary>
            /// Concatenates payloads from repeated feature reads until HidD_GetFeature returns
            /// false, keeping as many bytes as each report's length byte says. Returns true only if
            /// at least one payload byte arrived.
            /// </summary>
            public bool ReadReport(byte reportId, out byte[] result)
            {
                List<byte> bytes = new List<byte>();
                buffer.WriteByte(OffsetReportId, reportId);
                buffer.WriteBytes(OffsetReportSize, 0x00, reportByteLength);
                while (HidD_GetFeature(handle, buffer.Handle, (uint)reportByteLength))
                {
                    int byteCount = buffer.ReadByte(OffsetReportSize);
                    bytes.AddRange(buffer.ToBytes(OffsetReportData, byteCount));
                }
                result = bytes.ToArray();
                return result.Length != 0;
            }
            public void ClearReport()
            {
                ClearReport(DefaultReadReportId);
            }
            /// <summary>
            /// Reads and discards any pending data for the id, so a later read does not pick up an
            /// older reply.
            /// </summary>
            public void ClearReport(byte reportId)
            {
                byte[] dummy;
                ReadReport(reportId, out dummy);
            }

            public void WaitForReport(out byte[] result)
            {
                WaitForReport(DefaultReadReportId, out result);
            }
            /// <summary>
            /// Polls ReadReport with no timeout until it returns data. Thread.Sleep(0) only yields
            /// the time slice, so the caller spins until the device answers.
            /// </summary>
            public void WaitForReport(byte reportId, out byte[] result)
            {
                while (!ReadReport(reportId, out result))
                {
                    Thread.Sleep(0);
                }
            }

            /// <summary>
            /// The null check on buffer makes a second Dispose a no-op.
            /// </summary>
            public void Dispose()
            {
                if (buffer != null)
                {
                    Close();
                    buffer.Dispose();
                    buffer = null;
                }
            }

            public bool GetProductString(out string text)
            {
                // The whole buffer capacity is passed as the size, and the result is read back as
                // a null-terminated UTF-16 string.
                if (HidD_GetProductString(handle, buffer.Handle, (uint)buffer.Capacity))
                {
                    text = Marshal.PtrToStringUni(buffer.Handle);
                    return true;
                }
                text = "";
                return false;
            }

            public override string ToString()
            {
                return handle != IntPtr.Zero ? "HID - Open" : "HID - Closed";
            }

            /// <summary>
            /// Checks whether a path opens as a HID connection with a readable feature report
            /// length, then closes it before returning.
            /// </summary>
            public static bool Validate(string path)
            {
                using (Connection connection = new Connection())
                {
                    return connection.TryOpen(path);
                }
            }

            private IntPtr handle;
            private int reportByteLength;
            private NativeBuffer buffer;

            /// <summary>
            /// The preparsed data is freed in the finally block whether or not HidP_GetCaps
            /// succeeds.
            /// </summary>
            private static bool TryGetReportByteLength(IntPtr handle, out int reportByteLength)
            {
                IntPtr preparsedData;
                if (HidD_GetPreparsedData(handle, out preparsedData))
                {
                    try
                    {
                        HIDP_CAPS capabilities = new HIDP_CAPS();
                        if (HidP_GetCaps(preparsedData, ref capabilities) == HIDP_STATUS_SUCCESS)
                        {
                            reportByteLength = capabilities.featureReportByteLength;
                            return true;
                        }
                    }
                    finally
                    {
                        HidD_FreePreparsedData(preparsedData);
                    }
                }
                reportByteLength = 0;
                return false;
            }

            /// <summary>
            /// Frame layout shared by WriteReport and ReadReport: byte 0 is the report id, byte 1
            /// the payload length, and the payload starts at byte 2.
            /// </summary>
            private const int OffsetReportId = 0;
            private const int OffsetReportSize = 1;
            private const int OffsetReportData = 2;

            private const int InvalidHandle = -1;
            /// <summary>
            /// Writes default to report id 1 and reads to report id 2, so requests and replies use
            /// different feature reports.
            /// </summary>
            private const byte DefaultSendReportId = 0x01;
            private const byte DefaultReadReportId = 0x02;
        }
    }
}
