namespace ralreVan
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents a native memory buffer allocated with "AllocHGlobal", that is pinned in memory
    /// for the duration of a call. This type is intentionally "dumb and fragile", and does no memory
    /// or bounds checking.
    /// </summary>
    internal sealed class NativeBuffer : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeBuffer" /> class.
        /// </summary>
        public NativeBuffer()
        {
            this.Handle = IntPtr.Zero;
            this.Capacity = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeBuffer" /> class.
        /// </summary>
        /// <param name="capacity">
        /// Bytes to allocate.
        /// </param>
        public NativeBuffer(int capacity)
            : this()
        {
            this.TryResize(capacity);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeBuffer" /> class.
        /// </summary>
        /// <param name="values">
        /// Initial contents to copy into the buffer.
        /// </param>
        public NativeBuffer(byte[] values)
            : this()
        {
            this.TryResize(values.Length);
            this.WriteBytes(0, values);
        }

        /// <summary>
        /// Debug view bytes
        /// </summary>
        public string DebugBytes
        {
            get
            {
                var text = new System.Text.StringBuilder();

                for (var index = 0; index < this.Capacity; index++)
                {
                    if (text.Length != 0)
                    {
                        text.Append(", ");
                    }

                    text.Append("0x");
                    text.Append(this[index].ToString("X2"));
                }

                return string.Format("Count: {0} = {{ {1} }}", this.Capacity, text);
            }
        }

        /// <summary>
        /// Gets allocation size
        /// </summary>
        public int Capacity { get; private set; }

        /// <summary>
        /// Gets native buffer pointer
        /// </summary>
        public IntPtr Handle { get; private set; }

        /// <summary>
        /// [] indexer
        /// </summary>
        /// <param name="index">
        /// Offset index:
        /// </param>
        public byte this[int index] => Marshal.ReadByte(this.Handle, index);

        /// <summary>
        /// Gets a value indicating whether no native memory is allocated.
        /// </summary>
        public bool IsEmpty => this.Capacity == 0;

        /// <summary>
        /// Dispose of resources.
        /// </summary>
        public void Clear()
        {
            if (this.Capacity != 0)
            {
                Marshal.FreeHGlobal(this.Handle);
                this.Handle = IntPtr.Zero;
                this.Capacity = 0;
            }
        }

        /// <summary>
        /// Ensures that <see cref="Capacity" /> is at least <paramref name="capacity" />.
        /// </summary>
        /// <param name="capacity">
        /// Minimum capacity required.
        /// </param>
        /// <returns>
        /// If contents will fit, either immediaely or after reallocating the buffer.
        /// </returns>
        public bool TryResize(int capacity)
        {
            if (capacity <= this.Capacity)
            {
                return true;
            }

            var handle = Marshal.AllocHGlobal(capacity);
            if (handle != IntPtr.Zero)
            {
                this.Clear();
                this.Handle = handle;
                this.Capacity = capacity;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dispose of resources and ignore future finalization.
        /// </summary>
        public void Dispose()
        {
            if (!this.IsEmpty)
            {
                this.Clear();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Read single native byte.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <returns>
        /// Byte value.
        /// </returns>
        public byte ReadByte(int offset)
        {
            return Marshal.ReadByte(this.Handle, offset);
        }

        /// <summary>
        /// Copy bytes to buffer.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="values">Value(s) to copy</param>
        public void WriteBytes(int offset, byte[] values)
        {
            foreach (var value in values)
            {
                this.WriteByte(offset++, value);
            }
        }

        /// <summary>
        /// Copy bytes to buffer.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="values">Value(s) to copy</param>
        /// <param name="valueIndex">Index from values to start</param>
        /// <param name="valueLength">Length of bytes from start to copy</param>
        public void WriteBytes(int offset, byte[] values, int valueIndex, int valueLength)
        {
            for (int index = 0; index < valueLength; index++)
            {
                this.WriteByte(offset++, values[valueIndex + index]);
            }
        }

        /// <summary>
        /// Write single byte.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="value">Value to write.</param>
        public void WriteByte(int offset, byte value)
        {
            Marshal.WriteByte(this.Handle + offset, value);
        }

        /// <summary>
        /// Write value to buffer.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="value">Value to copy.</param>
        /// <param name="count">Number of values to copy.</param>
        public void WriteBytes(int offset, byte value, int count)
        {
            while (count-- > 0)
            {
                this.WriteByte(offset++, value);
            }
        }

        /// <summary>
        /// Write native value.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="value">Value to write.</param>
        public void WriteInt16(int offset, int value)
        {
            Marshal.WriteInt16(this.Handle + offset, (short)value);
        }

        /// <summary>
        /// Write native value.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="value">Value to write.</param>
        public void WriteInt32(int offset, int value)
        {
            Marshal.WriteInt32(this.Handle + offset, value);
        }

        /// <summary>
        /// Convert native string data to C# string using UTF-x.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <returns>
        /// New string.
        /// </returns>
        public string ToString(int offset)
        {
            return this.IsEmpty
                ? ""
                : Marshal.PtrToStringAuto(this.Handle + offset);
        }

        /// <summary>
        /// Convert native string data to C# string using UTF-x.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <param name="length">Number of characters to convert.</param>
        /// <returns>
        /// New string.
        /// </returns>
        public string ToString(int offset, int length)
        {
            return this.IsEmpty
                ? ""
                : Marshal.PtrToStringAuto(this.Handle + offset, length);
        }

        /// <summary>
        /// Convert native string data to C# string using UTF-x.
        /// </summary>
        /// <returns>
        /// New string.
        /// </returns>
        public override string ToString()
        {
            return this.ToString(0);
        }

        /// <summary>
        /// Convert native string data to C# string using ANSI.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <returns>
        /// New string.
        /// </returns>
        public string ToAnsiString(int offset)
        {
            return this.IsEmpty
                ? ""
                : Marshal.PtrToStringAnsi(this.Handle + offset);
        }

        /// <summary>
        /// Convert native string data to C# string using ANSI.
        /// </summary>
        /// <param name="offset">Buffer offset.</param>
        /// <returns>
        /// New string.
        /// </returns>
        public string ToAnsiString(int offset, int length)
        {
            return this.IsEmpty
                ? ""
                : Marshal.PtrToStringAnsi(this.Handle + offset, length);
        }

        /// <summary>
        /// Convert native string data to C# string using ANSI.
        /// </summary>
        /// <returns>
        /// New string.
        /// </returns>
        public string ToAnsiString()
        {
            return this.ToAnsiString(0);
        }

        /// <summary>
        /// Create copy of all data in allocation.
        /// </summary>
        /// <returns>
        /// New array.
        /// </returns>
        public byte[] ToBytes()
        {
            return this.ToBytes(0);
        }

        /// <summary>
        /// Create copy of data in allocation.
        /// </summary>
        /// <param name="offset">Byte index to start.</param>
        /// <returns>
        /// New array.
        /// </returns>
        public byte[] ToBytes(int offset)
        {
            return this.ToBytes(offset, this.Capacity - offset);
        }

        /// <summary>
        /// Create copy of data in allocation.
        /// </summary>
        /// <param name="offset">Byte index to start.</param>
        /// <param name="count">Number of bytes to copy.</param>
        /// <returns>
        /// New array.
        /// </returns>
        public byte[] ToBytes(int offset, int count)
        {
            count = Math.Min(count, this.Capacity - offset);
            if (count <= 0)
            {
                return new byte[0];
            }

            var bytes = new byte[count];
            for (int index = 0; index < count; index++)
            {
                bytes[index] = Marshal.ReadByte(this.Handle, offset + index);
            }

            return bytes;
        }
    }
}
