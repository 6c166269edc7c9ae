/*
 * Wraps the STDFU.dll functions used to talk to a device in DFU mode. Each Connection owns one
 * native handle and a 2048-byte native buffer. Every library call is wrapped in Lock() on one
 * static mutex shared by all Connection instances. WaitUntilIdle polls the DFU status until the
 * device reports STATE_DFU_IDLE. Send and Detach build frames from a command byte and a
 * little-endian address and download them between two such waits. The structs mirror the
 * descriptors and status block the library fills in.
 */
using System;
using System.Runtime.InteropServices;
using Threads;

namespace ralreVan
{
    sealed class STDFU
    {
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_Open([MarshalAs(UnmanagedType.LPStr)]String path, out IntPtr hDevice);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_Close(IntPtr handle);

        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_Abort(IntPtr handle);

        [DllImport("STDFU.dll", EntryPoint = "STDFU_Getstatus", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_GetStatus(ref IntPtr handle, ref STDFU.Status status);

        [DllImport("STDFU.dll", EntryPoint = "STDFU_Clrstatus", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_ClrStatus(ref IntPtr handle);

        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_Dnload(ref IntPtr handle, IntPtr buffer, uint bufferSize, ushort blocks);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_Upload(ref IntPtr handle, IntPtr buffer, uint bufferSize, ushort blocks);

        [DllImport("STDFU.dll", CharSet = CharSet.Auto)]
        private static extern uint STDFU_GetDeviceDescriptor(ref IntPtr handle, ref STDFU.DeviceDescriptor descriptor);
        [DllImport("STDFU.dll", CharSet = CharSet.Auto)]
        private static extern uint STDFU_GetDFUDescriptor(ref IntPtr handle, ref uint interfaceIndex, ref uint numberOfAlternates, ref STDFU.FunctionalDescriptor descriptor);
        [DllImport("STDFU.dll", CharSet = CharSet.Auto)]
        private static extern uint STDFU_GetInterfaceDescriptor(ref IntPtr handle, uint configurationIndex, uint interfaceIndex, uint alternateIndex, ref STDFU.InterfaceDescriptor descriptor);
        [DllImport("STDFU.dll", CharSet = CharSet.Auto)]
        private static extern uint STDFU_GetStringDescriptor(ref IntPtr handle, uint index, IntPtr buffer, uint bufferSize);

        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        private static extern uint STDFU_SelectCurrentConfiguration(ref IntPtr handle, uint configurationIndex, uint interfaceIndex, uint alternateIndex);

        /// <summary>
        /// Both constants have the same value; every wrapper treats exactly STDFU_NOERROR as
        /// success and any other return as failure.
        /// </summary>
        public const uint STDFU_ERROR_OFFSET = 0x12340000;
        public const uint STDFU_NOERROR = 0x12340000;

        /// <summary>
        /// Values 0 to 10 follow the USB DFU state numbering and are compared against Status.state;
        /// WaitUntilIdle waits for STATE_DFU_IDLE.
        /// </summary>
        public const byte STATE_IDLE = 0;
        public const byte STATE_DETACH = 1;
        public const byte STATE_DFU_IDLE = 2;
        public const byte STATE_DFU_DOWNLOAD_SYNC = 3;
        public const byte STATE_DFU_DOWNLOAD_BUSY = 4;
        public const byte STATE_DFU_DOWNLOAD_IDLE = 5;
        public const byte STATE_DFU_MANIFEST_SYNC = 6;
        public const byte STATE_DFU_MANIFEST = 7;
        public const byte STATE_DFU_MANIFEST_WAIT_RESET = 8;
        public const byte STATE_DFU_UPLOAD_IDLE = 9;
        public const byte STATE_DFU_ERROR = 10;
        public const byte STATE_DFU_UPLOAD_SYNC = 145;
        public const byte STATE_DFU_UPLOAD_BUSY = 146;

        public const byte EraseCommand = 0x41;
        public const byte SetAddressCommand = 0x21;

        public sealed class Connection : IUSBConnection
        {
            public Connection()
            {
                handle = IntPtr.Zero;
                buffer = new NativeBuffer(2048);
            }

            /// <summary>
            /// Any handle already held is closed first. On failure the handle is set back to zero,
            /// so Close and ToString treat the connection as closed whatever the library wrote to
            /// it.
            /// </summary>
            public bool TryOpen(string path)
            {
                Close();
                using (Lock())
                {
                    if (STDFU_Open(path, out handle) == STDFU_NOERROR)
                    {
                        return true;
                    }
                    handle = IntPtr.Zero;
                    return false;
                }
            }
            public void Close()
            {
                if (handle != IntPtr.Zero)
                {
                    using (Lock())
                    {
                        STDFU_Close(handle);
                        handle = IntPtr.Zero;
                    }
                }
            }
            /// <summary>
            /// Aborts the current DFU operation; the handle stays open.
            /// </summary>
            public void Reset()
            {
                using (Lock())
                {
                    STDFU_Abort(handle);
                }
            }

            public bool GetStatus(ref STDFU.Status status)
            {
                using (Lock())
                {
                    return STDFU_GetStatus(ref handle, ref status) == STDFU_NOERROR;
                }    
            }
            public void ClrStatus()
            {
                using (Lock())
                {
                    STDFU_ClrStatus(ref handle);
                }
            }

            public bool Dnload(byte[] values)
            {
                return Dnload(values, values.Length);
            }
            public bool Dnload(byte[] values, int length)
            {
                return Dnload(values, length, 0);
            }
            /// <summary>
            /// Copies all of values to the start of the native buffer but has the library send only
            /// length bytes. blocks is passed through as the block number; the shorter overloads
            /// use 0, and Send and Detach go through those.
            /// </summary>
            public bool Dnload(byte[] values, int length, int blocks)
            {
                using (Lock())
                {
                    buffer.WriteBytes(0, values);
                    return STDFU_Dnload(ref handle, buffer.Handle, (uint)length, (ushort)blocks) == STDFU_NOERROR;
                }
            }
            public bool Upload(byte[] values)
            {
                return Upload(values, values.Length);
            }
            public bool Upload(byte[] values, int length)
            {
                // The shorter Upload overloads use block number 2, unlike Dnload's 0.
                return Upload(values, length, 2);
            }
            /// <summary>
            /// values is written to the buffer before the call and then overwritten with the first
            /// length bytes returned, so it must hold at least length bytes.
            /// </summary>
            public bool Upload(byte[] values, int length, int blocks)
            {
                using (Lock())
                {
                    buffer.WriteBytes(0, values);
                    if (STDFU_Upload(ref handle, buffer.Handle, (uint)length, (ushort)blocks) != STDFU_NOERROR)
                    {
                        return false;
                    }
                    buffer.ToBytes(0, length).CopyTo(values, 0);
                    return true;
                }
            }

            public bool GetDeviceDescriptor(ref STDFU.DeviceDescriptor descriptor)
            {
                using (Lock())
                {
                    return STDFU_GetDeviceDescriptor(ref handle, ref descriptor) == STDFU_NOERROR;
                }
            }
            public bool GetDfuDescriptor(ref uint interfaceIndex, ref uint numberOfAlternates, ref STDFU.FunctionalDescriptor descriptor)
            {
                using (Lock())
                {
                    return STDFU_GetDFUDescriptor(ref handle, ref interfaceIndex, ref numberOfAlternates, ref descriptor) == STDFU_NOERROR;
                }
            }
            public bool GetInterfaceDescriptor(uint configurationIndex, uint interfaceIndex, uint alternateIndex, ref STDFU.InterfaceDescriptor descriptor)
            {
                using (Lock())
                {
                    return STDFU_GetInterfaceDescriptor(ref handle, configurationIndex, interfaceIndex, alternateIndex, ref descriptor) == STDFU_NOERROR;
                }
            }

            /// <summary>
            /// The library writes into the native buffer, with its whole capacity passed as the
            /// size, and the text is read back as an ANSI string.
            /// </summary>
            public bool GetStringDescriptor(uint index, out string text)
            {
                using (Lock())
                {
                    if (STDFU_GetStringDescriptor(ref handle, index, buffer.Handle, (uint)buffer.Capacity) == STDFU_NOERROR)
                    {
                        text = buffer.ToAnsiString();
                        return true;
                    }
                    text = "";
                    return false;
                }
            }

            public bool SelectCurrentConfiguration(uint configurationIndex, uint interfaceIndex, uint alternateIndex)
            {
                using (Lock())
                {
                    return STDFU_SelectCurrentConfiguration(ref handle, configurationIndex, interfaceIndex, alternateIndex) == STDFU_NOERROR;
                }
            }

            /// <summary>
            /// Loops until the status reports STATE_DFU_IDLE. Each round sleeps pollTimeout[0]
            /// milliseconds (the low byte of the three-byte poll timeout), clears the status, which
            /// takes a DFU device out of its error state, and reads it again. Returns false only
            /// when a read inside the loop fails. The first read's result is not checked, and the
            /// number of rounds has no limit.
            /// </summary>
            public bool WaitUntilIdle()
            {
                STDFU.Status status = new Status();
                GetStatus(ref status);
                while (status.state != STDFU.STATE_DFU_IDLE)
                {
                    System.Threading.Thread.Sleep(status.pollTimeout[0]);
                    ClrStatus();
                    if (!GetStatus(ref status))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Splits the address least significant byte first: 0x12345678 becomes 78 56 34 12, so
            /// Send(SetAddressCommand, 0x12345678) downloads the frame 21 78 56 34 12.
            /// </summary>
            public bool Send(byte command, uint address)
            {
                byte[] addressBytes = new byte[4];
                addressBytes[0] = (byte)((address >> 0) & 0xFF);
                addressBytes[1] = (byte)((address >> 8) & 0xFF);
                addressBytes[2] = (byte)((address >> 16) & 0xFF);
                addressBytes[3] = (byte)((address >> 24) & 0xFF);
                return Send(command, addressBytes);
            }
            /// <summary>
            /// The frame is the command byte followed by the address bytes exactly as given, with
            /// no check on their count.
            /// </summary>
            public bool Send(byte command, byte[] address)
            {
                byte[] bytes = new byte[address.Length + 1];
                bytes[0] = command;
                Array.Copy(address, 0, bytes, 1, address.Length);
                return Send(bytes);
            }
            /// <summary>
            /// The &amp;&amp; chain stops at the first step that fails, so a failed download skips
            /// the second wait.
            /// </summary>
            public bool Send(byte[] bytes)
            {
                return WaitUntilIdle() && Dnload(bytes) && WaitUntilIdle();
            }

            /// <summary>
            /// Sets the address, then sends an empty download. The final wait's result is ignored,
            /// so true only means both downloads were accepted.
            /// </summary>
            public bool Detach(uint address)
            {
                if (!Send(SetAddressCommand, address)) { return false; }
                if (!Dnload(new byte[0])) { return false; }
                WaitUntilIdle();
                return true;
            }

            public void Dispose()
            {
                Close();
            }

            public override string ToString()
            {
                return handle != IntPtr.Zero ? "STDFU - Open" : "STDFU - Closed";
            }

            private IntPtr handle;
            private NativeBuffer buffer;

            /// <summary>
            /// Static, so one mutex covers native calls from every Connection, not one per handle.
            /// </summary>
            private static Mutex mutex = new Mutex();
            private static IDisposable Lock()
            {
                return mutex.Lock();
            }
        }

        /// <summary>
        /// Mirrors the 18-byte standard USB device descriptor. manufacturer, product and
        /// serialNumber are string descriptor indexes that can be passed to GetStringDescriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DeviceDescriptor
        {
            public byte length;
            public byte descriptorType;
            public ushort bcdUSB;
            public byte deviceClass;
            public byte deviceSubClass;
            public byte deviceProtocol;
            public byte maxPacketSize0;
            public ushort vid;
            public ushort pid;
            public ushort bcdDevice;
            public byte manufacturer;
            public byte product;
            public byte serialNumber;
            public byte configurations;
        }

        /// <summary>
        /// Filled by GetDfuDescriptor with the DFU functional descriptor's attributes, detach
        /// timeout, transfer size and DFU version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct FunctionalDescriptor
        {
            public byte length;
            public byte descriptorType;
            public byte attributes;
            public ushort detachTimeOut;
            public ushort transfertSize;
            public ushort bcdDFUVersion;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct InterfaceDescriptor
        {
            public byte length;
            public byte descriptorType;
            public byte interfaceNumber;
            public byte alternateSetting;
            public byte numberOfEndpoints;
            public byte interfaceClass;
            public byte interfaceSubClass;
            public byte interfaceProtocol;
            public byte interfaceId;
        }

        /// <summary>
        /// Mirrors the six-byte DFU status reply: a status code, a three-byte poll timeout, the
        /// state code checked against the STATE_ constants, and a string index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct Status
        {
            public byte status;
            /// <summary>
            /// The marshaller fixes this at three bytes; WaitUntilIdle reads only element 0.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] pollTimeout;
            public byte state;
            public byte iString;
        }
    }
}
