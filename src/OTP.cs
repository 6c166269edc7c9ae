/*
 * Holds one-time-programmable memory content as a list of unique id/value text fields and converts
 * between two forms: a text file of id=value lines, read by FileParser, and a compact binary
 * image, read by ByteParser and produced by ByteWriter. Both TryParse paths pull fields one by one
 * from an IFieldParser into UniqueFields, which drops empty fields and repeated ids, and succeed
 * only when the parser stays valid and at least one field is kept. The private Memory constructor
 * then freezes the fields into a read-only Fields collection and re-serializes them. Equality is
 * byte-wise against another Memory, a byte array or a byte sequence, and field-wise, ignoring
 * order, against other IOtpMemory or IOtpMemoryFields objects.
 */
namespace ralreVan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;

    /// <summary>
    /// Serves only as a container for Memory; its parameterless constructor does nothing.
    /// </summary>
    internal class OTP
    {
        public OTP()
        {
        }

        /// <summary>
        /// Unchanging once built: bytes and Fields are set only by the private constructor, and
        /// ToBytes hands out a clone, so callers cannot alter the stored image.
        /// </summary>
        public sealed class Memory : IOtpMemory, IEnumerable<byte>
        {
            private byte[] bytes;

            /// <summary>
            /// Format version that ByteWriter puts in the first two bytes; ByteParser marks any
            /// other value invalid.
            /// </summary>
            private const int CurrentVersion = 1;

            public int Size => this.bytes.Length;

            public IOtpMemoryFields Fields { get; private set; }

            public byte[] ToBytes()
            {
                return (byte[])this.bytes.Clone();
            }

            public IEnumerator<byte> GetEnumerator()
            {
                return ((IEnumerable<byte>)this.bytes).GetEnumerator();
            }

            public bool Equals(IEnumerable<byte> bytes)
            {
                if (bytes == null)
                {
                    return false;
                }

                // Walks the sequence alongside the stored bytes and fails at the first mismatch or
                // at any element past the end; the final check rejects a shorter sequence. With
                // stored bytes 1,0,1 the sequence 1,0 ends with index 2 and fails, and 1,0,1,5
                // fails on its fourth element.
                int index = 0;
                foreach (var value in bytes)
                {
                    if ((index < this.bytes.Length) && (this.bytes[index] == value))
                    {
                        index++;
                    }
                    else
                    {
                        return false;
                    }
                }

                return (index == this.bytes.Length);
            }

            public bool Equals(byte[] bytes)
            {
                if (bytes == null)
                {
                    return false;
                }

                // Arrays of different length are unequal without comparing content.
                if (this.bytes.Length != bytes.Length)
                {
                    return false;
                }

                for (int index = 0; index < this.bytes.Length; index++)
                {
                    if (this.bytes[index] != bytes[index])
                    {
                        return false;
                    }
                }

                return true;
            }

            public bool Equals(Memory other)
            {
                if (other == null)
                {
                    return false;
                }

                // Two Memory objects compare by their serialized bytes, which follow field
                // insertion order, so the same fields in a different order are not equal here,
                // unlike in Equals(IOtpMemory).
                return this.Equals(other.bytes);
            }

            public bool Equals(IOtpMemory other)
            {
                if (other == null)
                {
                    return false;
                }

                // Compares field sets through Fields.Equals, which ignores field order and matches
                // ids and values without regard to case.
                return this.Fields.Equals(other.Fields);
            }

            public bool Equals(IOtpMemoryFields fields)
            {
                if (fields == null)
                {
                    return false;
                }

                return this.Fields.Equals(fields);
            }

            public override bool Equals(object obj)
            {
                // Checks run from most to least specific; Memory is tested before IOtpMemory so
                // another Memory compares by bytes, and anything left that is not an
                // IEnumerable<byte> becomes null and yields false.
                if (obj is Memory)
                {
                    return this.Equals((Memory)obj);
                }

                if (obj is IOtpMemory)
                {
                    return this.Equals((IOtpMemory)obj);
                }

                if (obj is IOtpMemoryFields)
                {
                    return this.Equals((IOtpMemoryFields)obj);
                }

                if (obj is byte[])
                {
                    return this.Equals((byte[])obj);
                }

                return this.Equals(obj as IEnumerable<byte>);
            }

            public override int GetHashCode()
            {
                int hash = 0;
                foreach (var value in this.bytes)
                {
                    // Folds the bytes with multiplier 31: bytes 1,2 give (0*31+1)*31+2 = 33; long
                    // images wrap around the int range in an unchecked context. Equal byte content
                    // gives equal hashes, matching the byte comparison of Equals(Memory).
                    hash = (hash * 31) + value;
                }

                return hash;
            }

            public override string ToString()
            {
                // For one field A=1 this gives Size: 7 bytes, Fields: { Count: 1 = "A: 1" }; the
                // n0 format adds the current culture's group separators.
                return string.Format("Size: {0:n0} bytes, Fields: {{ {1} }}", this.bytes.Length, this.Fields);
            }

            /// <summary>
            /// Parses the text form of id=value lines; the parser is disposed on return, after
            /// TryParse has built a Memory that does not depend on it.
            /// </summary>
            public static bool TryParseFile(byte[] bytes, out Memory memory)
            {
                using (var parser = new FileParser(bytes))
                {
                    return TryParse(parser, out memory);
                }
            }

            /// <summary>
            /// Parses the binary layout that ByteWriter produces.
            /// </summary>
            public static bool TryParse(byte[] bytes, out Memory memory)
            {
                using (var parser = new ByteParser(bytes))
                {
                    return TryParse(parser, out memory);
                }
            }

            /// <summary>
            /// One id/value pair, trimmed on construction; a missing or blank id makes the field
            /// empty, with both parts set to "" whatever value was given.
            /// </summary>
            private sealed class Field : IOtpMemoryField
            {
                public Field()
                    : this(null, null)
                {
                }

                public Field(IOtpMemoryField other)
                    : this(other.Id, other.Value)
                {
                }

                public Field(string id, string value)
                {
                    if (id == null)
                    {
                        this.IsEmpty = true;
                        this.Id = "";
                        this.Value = "";
                    }
                    else
                    {
                        id = id.Trim();
                        if (string.IsNullOrEmpty(id))
                        {
                            this.IsEmpty = true;
                            this.Id = "";
                            this.Value = "";
                        }
                        else
                        {
                            this.IsEmpty = false;
                            this.Id = id;
                            // For example, (" Serial ", " 42 ") becomes Id Serial and Value 42; a
                            // null value becomes "" but leaves the field non-empty.
                            this.Value = value != null
                                ? value.Trim()
                                : "";
                        }
                    }
                }

                public bool IsEmpty { get; private set; }

                public string Id { get; private set; }

                public string Value { get; private set; }

                /// <summary>
                /// Matches the id only, ignoring case under the current culture; UniqueFields
                /// relies on this to detect repeated ids.
                /// </summary>
                public bool Equals(string id)
                {
                    return EqualStrings(this.Id, id);
                }

                public bool Equals(string id, string value)
                {
                    return EqualStrings(this.Id, id) && EqualStrings(this.Value, value);
                }

                public bool Equals(Field other)
                {
                    if (other == null)
                    {
                        return false;
                    }

                    return this.Equals(other.Id, other.Value);
                }

                public bool Equals(IOtpMemoryField other)
                {
                    if (other == null)
                    {
                        return false;
                    }

                    return this.Equals(other.Id, other.Value);
                }

                public override bool Equals(object obj)
                {
                    if (obj is Field)
                    {
                        return this.Equals((Field)obj);
                    }

                    if (obj is IOtpMemoryField)
                    {
                        return this.Equals((IOtpMemoryField)obj);
                    }

                    // A string is compared with the id alone; objects of any other type are passed
                    // on as null.
                    return this.Equals(obj as string);
                }

                public override int GetHashCode()
                {
                    // Hashes the "Id: Value" text with the same current-culture, case-insensitive
                    // comparison that EqualStrings uses.
                    return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.ToString());
                }

                public override string ToString()
                {
                    return string.Format("{0}: {1}", this.Id, this.Value);
                }
            }

            /// <summary>
            /// Collects fields in insertion order while keeping ids unique; parsers fill it, and
            /// Memory then freezes it into Fields and serializes it.
            /// </summary>
            private sealed class UniqueFields : IEnumerable<Field>
            {
                private List<Field> fields;

                public UniqueFields(IOtpMemoryFields fields)
                    : this()
                {
                    this.AddRange(fields);
                }

                public UniqueFields()
                {
                    this.fields = new List<Field>();
                }

                public bool IsEmpty => this.fields.Count == 0;

                public int Count => this.fields.Count;

                public void Clear()
                {
                    this.fields.Clear();
                }

                public bool Add(Field field)
                {
                    // Rejects empty fields and any id already present, comparing ids
                    // case-insensitively, so the first occurrence wins: Serial=1 followed by
                    // SERIAL=2 keeps only Serial=1. The result tells whether the field was kept;
                    // TryParse ignores it.
                    if (field.IsEmpty)
                    {
                        return false;
                    }

                    Field findMatch;
                    if (TryFind(this.fields, field.Id, out findMatch))
                    {
                        return false;
                    }
                    else
                    {
                        this.fields.Add(field);
                        return true;
                    }
                }

                public bool Add(IOtpMemoryField field)
                {
                    if (field is Field)
                    {
                        return this.Add((Field)field);
                    }

                    // Other IOtpMemoryField implementations are copied into a Field, which trims
                    // them and may turn them empty.
                    return this.Add(new Field(field));
                }

                public void AddRange(IOtpMemoryFields fields)
                {
                    // Repeated ids in the source are dropped just as in Add.
                    foreach (var field in fields)
                    {
                        this.Add(field);
                    }
                }

                public IOtpMemoryFields ToFields()
                {
                    return new Fields(this);
                }

                public IEnumerator<Field> GetEnumerator()
                {
                    return this.fields.GetEnumerator();
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return this.GetEnumerator();
                }

                private static bool TryFind(IEnumerable fields, string id, out Field result)
                {
                    // Linear search in order; the foreach casts each element to Field, and both
                    // callers pass collections holding only Field objects built by this class.
                    foreach (Field field in fields)
                    {
                        if (field.Equals(id))
                        {
                            result = field;
                            return true;
                        }
                    }

                    result = null;
                    return false;
                }

                private static string ToString(IEnumerable fields)
                {
                    var text = new StringBuilder();
                    var count = 0;
                    foreach (Field field in fields)
                    {
                        // count++ is tested before it increments, so the separator goes before
                        // every field but the first.
                        if (count++ != 0)
                        {
                            text.Append(", ");
                        }

                        text.Append(field.ToString());
                    }

                    if (count == 0)
                    {
                        text.Append("<Empty>");
                    }

                    // Two fields give Count: 2 = "A: 1, B: 2"; none give Count: 0 = "<Empty>".
                    return string.Format("Count: {0} = \"{1}\"", count, text);
                }

                /// <summary>
                /// Read-only snapshot of a UniqueFields, copied into an array at construction, so
                /// later changes to the source list do not reach it.
                /// </summary>
                private sealed class Fields : IOtpMemoryFields, IEnumerable<IOtpMemoryField>
                {
                    private IOtpMemoryField[] fields;

                    public Fields(UniqueFields fields)
                    {
                        this.fields = new IOtpMemoryField[fields.Count];

                        var index = 0;
                        foreach (var field in fields)
                            this.fields[index++] = field;
                    }

                    public int Count => this.fields.Length;

                    public IOtpMemoryField this[int index] => this.fields[index];

                    public bool TryFind(string id, out IOtpMemoryField result)
                    {
                        Field match;
                        if (UniqueFields.TryFind(this.fields, id, out match))
                        {
                            result = match;
                            return true;
                        }

                        result = null;
                        return false;
                    }

                    public IEnumerator<IOtpMemoryField> GetEnumerator()
                    {
                        return ((IEnumerable<IOtpMemoryField>)this.fields).GetEnumerator();
                    }

                    public override bool Equals(object obj)
                    {
                        var other = obj as IOtpMemoryFields;
                        // Set comparison: counts must match and each field here must find a field
                        // with the same id in other whose value matches too; order is ignored.
                        if (other == null || other.Count != this.Count)
                        {
                            return false;
                        }

                        foreach (var field in this.fields)
                        {
                            IOtpMemoryField match;
                            if (!other.TryFind(field.Id, out match) || !field.Equals(match))
                            {
                                return false;
                            }
                        }

                        return true;
                    }

                    public override int GetHashCode()
                    {
                        // Count alone serves as the hash, because equal field sets always have
                        // equal counts, whatever their order.
                        return this.Count;
                    }

                    public override string ToString()
                    {
                        return UniqueFields.ToString(this.fields);
                    }

                    IEnumerator IEnumerable.GetEnumerator()
                    {
                        return this.GetEnumerator();
                    }
                }
            }

            /// <summary>
            /// Treats null and "" as the same and otherwise compares ignoring case under the
            /// current culture: null equals "", while "a" does not equal "".
            /// </summary>
            private static bool EqualStrings(string text1, string text2)
            {
                if (string.IsNullOrEmpty(text1))
                {
                    return string.IsNullOrEmpty(text2);
                }
                else
                {
                    if (string.IsNullOrEmpty(text2))
                    {
                        return false;
                    }
                    else
                    {
                        return text1.Equals(text2, StringComparison.CurrentCultureIgnoreCase);
                    }
                }
            }

            private static bool TryParse(IFieldParser parser, out Memory memory)
            {
                var fields = new UniqueFields();
                Field field;
                // TryRead returns false at end of input and on the first error alike; the parser's
                // Valid flag tells the two apart afterwards.
                while (parser.TryRead(out field))
                {
                    fields.Add(field);
                }

                // An input that yields no kept field fails even when it parsed cleanly.
                if (!fields.IsEmpty && parser.Valid)
                {
                    memory = new Memory(fields);
                    return true;
                }
                else
                {
                    memory = null;
                    return false;
                }
            }

            private Memory(UniqueFields fields)
            {
                this.Fields = fields.ToFields();

                // The bytes are rebuilt from the kept fields rather than copied from the input, so
                // trimming and dropped repeats show in ToBytes; ToBytes throws
                // InvalidOperationException if the writer ended invalid.
                using (var builder = new ByteWriter(fields))
                {
                    this.bytes = builder.ToBytes();
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            /// <summary>
            /// TryRead yields one field per call and false once input ends or turns out malformed;
            /// malformed input also clears Valid.
            /// </summary>
            private interface IFieldParser
            {
                bool Valid { get; }

                bool TryRead(out Field field);
            }

            /// <summary>
            /// Owns a MemoryStream and a reader or writer of type T on top of it, created by
            /// Initialize; Valid starts true and derived classes clear it on bad input.
            /// </summary>
            private abstract class ByteStream<T> : IDisposable where T : IDisposable
            {
                private string name;
                private System.IO.MemoryStream stream;
                protected abstract T Initialize(System.IO.Stream stream);

                public bool Valid { get; protected set; }

                public byte[] ToBytes()
                {
                    if (this.Valid)
                    {
                        // GetBuffer returns the whole internal buffer, whose capacity can exceed
                        // the written data (writers start at 512 bytes), so only bytes up to
                        // Position are copied.
                        var buffer = this.stream.GetBuffer();
                        var result = new byte[this.stream.Position];

                        Array.Copy(buffer, result, result.Length);

                        return result;
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }

                public void Dispose()
                {
                    // Disposes the handler, then the stream, and clears both, so a second call
                    // does nothing and ToString reports Disposed afterwards.
                    if (this.stream != null)
                    {
                        this.Handler?.Dispose();
                        this.Handler = default(T);
                        this.stream.Dispose();
                        this.stream = null;

                        GC.SuppressFinalize(this);
                    }
                }

                public override string ToString()
                {
                    if (this.stream == null)
                    {
                        return string.Format("{0} - Disposed", this.name);
                    }
                    else
                    {
                        return string.Format("{0} - {1:n0} bytes", this.name, this.stream.Length);
                    }
                }

                protected ByteStream(string name)
                    : this(name, new MemoryStream(512))
                {
                }

                /// <summary>
                /// A null array becomes an empty stream, so a parser built on null reads no fields.
                /// </summary>
                protected ByteStream(string name, byte[] bytes)
                    : this(name, new MemoryStream(bytes ?? new byte[0]))
                {
                }

                private ByteStream(string name, MemoryStream stream)
                {
                    this.Valid = true;
                    this.name = name;
                    this.stream = stream;
                    // Initialize runs inside the base constructor, before the derived constructor
                    // body, so overrides may use only the stream they are given, not fields of the
                    // derived class.
                    this.Handler = this.Initialize(this.stream);
                }

                protected T Handler { get; private set; }
            }

            /// <summary>
            /// Layout: the version as two bytes, low first, then a count byte, then the id and the
            /// value of each field as length-prefixed ASCII. One field A=1 gives 01 00, 01, then 01
            /// 41 and 01 31: seven bytes.
            /// </summary>
            private sealed class ByteWriter : ByteStream<BinaryWriter>
            {
                public ByteWriter(UniqueFields fields)
                    : base("ByteWriter")
                {
                    // An empty set leaves the writer invalid, so ToBytes would throw; Memory
                    // builds a writer only from non-empty sets.
                    if (fields.IsEmpty)
                    {
                        this.Valid = false;
                        return;
                    }

                    try
                    {
                        this.WriteShort(CurrentVersion);
                        // The count is cast to a byte, so only its low eight bits are written;
                        // ByteParser compares it with the number of fields it reads.
                        this.WriteByte((byte)fields.Count);

                        foreach (var field in fields)
                        {
                            this.WriteString(field.Id);
                            this.WriteString(field.Value);
                        }
                    }
                    catch (Exception)
                    {
                        this.Valid = false;
                    }
                }

                protected override BinaryWriter Initialize(Stream stream)
                {
                    return new BinaryWriter(stream);
                }

                private void WriteString(string text)
                {
                    // ASCII encoding turns characters outside ASCII into '?'; the one-byte length
                    // prefix is cast from the encoded length.
                    var bytes = Encoding.ASCII.GetBytes(text);

                    this.Handler.Write((byte)bytes.Length);
                    this.Handler.Write(bytes);
                }

                private void WriteByte(byte value)
                {
                    this.Handler.Write(value);
                }

                private void WriteShort(short value)
                {
                    // Little-endian: 1 is written as 01 then 00.
                    var low = (byte)(value & 0xFF);
                    var high = (byte)((value >> 8) & 0xFF);

                    this.Handler.Write(low);
                    this.Handler.Write(high);
                }
            }

            /// <summary>
            /// Reads the header in the constructor, then one field per TryRead; a valid result
            /// needs the version to equal CurrentVersion and the header count to equal the number
            /// of fields found before the stream ends.
            /// </summary>
            private sealed class ByteParser : ByteStream<BinaryReader>, IFieldParser
            {
                private int version;
                private int count;
                private int index;

                public ByteParser(byte[] bytes)
                    : base("ByteParser", bytes)
                {
                    try
                    {
                        this.version = this.ReadShort();
                        this.count = this.ReadByte();

                        // A wrong version clears Valid, but TryRead may still run; TryParse then
                        // rejects the result through Valid.
                        this.Valid = (this.version == CurrentVersion);
                    }
                    catch (Exception)
                    {
                        // A stream shorter than the three header bytes ends up here.
                        this.version = 0;
                        this.count = 0;
                        this.Valid = false;
                    }

                    this.index = 0;
                }

                public bool TryRead(out Field field)
                {
                    // Reading goes on while bytes remain, whatever the header count, so extra
                    // fields push index past count and the end-of-stream check then fails.
                    if (this.Handler.BaseStream.Position < this.Handler.BaseStream.Length)
                    {
                        try
                        {
                            var id = this.ReadString();
                            var value = this.ReadString();

                            field = new Field(id, value);
                            if (field.IsEmpty)
                            {
                                // A field whose id trims to empty is malformed in this layout and
                                // stops parsing.
                                this.Valid = false;
                            }
                            else
                            {
                                this.index++;
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                            this.Valid = false;
                        }

                    }
                    else if (this.index != this.count)
                    {
                        // Reaching the end with index different from count means header and data
                        // disagree, e.g. count 2 with only one field present.
                        this.Valid = false;
                    }

                    field = null;
                    return false;
                }

                protected override BinaryReader Initialize(Stream stream)
                {
                    return new BinaryReader(stream);
                }

                private int ReadByte()
                {
                    return this.Handler.ReadByte();
                }

                private int ReadShort()
                {
                    var low = this.Handler.ReadByte();
                    var high = this.Handler.ReadByte();

                    // Bytes 01 00 give (0 << 8) | 1 = 1.
                    return (high << 8) | low;
                }

                private string ReadString()
                {
                    var length = this.Handler.ReadByte();
                    var bytes = this.Handler.ReadBytes(length);
                    // ReadBytes returns fewer bytes when the stream ends early, so a short read
                    // becomes an exception that TryRead catches.
                    if (bytes.Length != length)
                    {
                        throw new EndOfStreamException();
                    }

                    return Encoding.ASCII.GetString(bytes);
                }
            }

            /// <summary>
            /// Reads id=value lines: blank lines are skipped, the first '=' splits id from value so
            /// a value may contain '=', and a non-blank line without '=' or with a blank id makes
            /// the input invalid; "Serial = 42" yields id Serial and value 42.
            /// </summary>
            private sealed class FileParser : ByteStream<StreamReader>, IFieldParser
            {
                public FileParser(byte[] bytes)
                    : base("FileParser", bytes)
                {
                }

                public bool TryRead(out Field field)
                {
                    while (!this.Handler.EndOfStream)
                    {
                        var line = this.ReadLine();

                        var index = line.IndexOf('=');
                        if (index >= 0)
                        {
                            var id = line.Substring(0, index);
                            // ++index steps past the '='; a line ending in '=' gives an empty
                            // value, so "A=" yields A with value "".
                            var value = ((++index < line.Length)
                                ? line.Substring(index)
                                : "");

                            field = new Field(id, value);
                            if (field.IsEmpty)
                            {
                                this.Valid = false;
                                return false;
                            }

                            return true;
                        }
                        else if (line.Trim().Length != 0)
                        {
                            this.Valid = false;
                            field = null;
                            return false;
                        }
                    }

                    field = null;
                    return false;
                }

                protected override StreamReader Initialize(Stream stream)
                {
                    // Uses the StreamReader's default encoding, which also detects a byte order
                    // mark.
                    return new StreamReader(stream);
                }

                private string ReadLine()
                {
                    return this.Handler.ReadLine();
                }
            }
        }
    }
}
