/*
 * Parses BER-style tag-length-value bytes into a tree and reads device information and open/short
 * component states from it. TlvIdentifier reads and writes the identifier octets, and Tlv builds
 * the tree recursively and can write it back, filling in each length after the content. Both
 * public Try methods go through ExtractPayload, which takes the second child of the top-level
 * element as the payload and its tag as the PayloadType, then walk that payload by tag number.
 * Exceptions raised while walking are swallowed, so callers only see the bool return and the out
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ralreVan
{
    internal sealed class Asn1
    {
        /// <summary>
        /// Identifier octets of one element: class, constructed flag and tag number. Equality
        /// covers all three, so identifiers compare by value.
        /// </summary>
        private class TlvIdentifier
        {
            /// <summary>
            /// Low (31) is both the mask for the five tag bits of the first octet and the marker
            /// that a longer tag follows in base-128 octets.
            /// </summary>
            private enum TagRange
            {
                Low = 31,
                Extra0 = 159,
                Extra1 = 16415,
            }

            public TlvIdentifier(Class @class, int tag, bool isConstructed = true)
            {
                this.Class = @class;
                this.Tag = tag;
                this.IsConstructed = isConstructed;
            }

            public Class Class { get; }
            public int Tag { get; }
            public bool IsConstructed { get; }

            /// <summary>
            /// Reads one identifier at position and advances past it. Returns null when the buffer
            /// ends before the identifier is complete, leaving position wherever reading stopped.
            /// </summary>
            public static TlvIdentifier Deserialize(byte[] buffer, ref int position, int bufferLength)
            {
                if (position >= bufferLength) { return null; }

                byte firstOctet = buffer[position++];
                // The top two bits give the class (0 to 3), and bit 5 (value 32) gives the
                // constructed flag.
                Class @class = (Class)(firstOctet >> 6);
                bool isPrimitive = (firstOctet & 32) == 0;
                int tag = firstOctet & (int)TagRange.Low;

                // High-tag form: each following octet carries seven tag bits, most significant
                // first, and a set top bit means another octet follows. Example: 0x81 0x48 gives
                // (1 << 7) + 72 = 200.
                if (tag == (int)TagRange.Low)
                {
                    tag = 0;

                    byte octet;

                    do
                    {
                        if (position >= bufferLength) { return null; }

                        tag <<= 7;
                        octet = buffer[position++];
                        tag += octet & 127;

                    }
                    while ((octet & 128) != 0);
                }

                return new TlvIdentifier(@class, tag, !isPrimitive);
            }

            /// <summary>
            /// Writes the identifier at position and advances it; the caller must size the buffer.
            /// Tags below 31 fit in the first octet, and larger ones use the high-tag form that
            /// Deserialize reads.
            /// </summary>
            public void Serialize(byte[] buffer, ref int position)
            {
                byte firstOctet = (byte)(((byte)(this.Class) << 6) | (this.IsConstructed ? 1 : 0) << 5);

                if (this.Tag < (int)TagRange.Low)
                {
                    firstOctet |= (byte)this.Tag;
                    buffer[position++] = firstOctet;
                    return;
                }

                int tag = this.Tag;
                firstOctet |= (byte)TagRange.Low;
                buffer[position++] = firstOctet;
                List<byte> extra = new List<byte>();

                do
                {
                    // Octets are built from the least significant seven bits upward and inserted
                    // at the front, so only the first one built (the last one written) lacks the
                    // continuation bit. Example for tag 200: 72 goes in as 0x48, then 1 is
                    // inserted before it as 0x81.
                    extra.Insert(0, (byte)((tag & 127) | (extra.Count == 0 ? 0 : 128)));
                    tag >>= 7;
                }
                while (tag != 0);

                Array.Copy(extra.ToArray(), 0, buffer, position, extra.Count);
                position += extra.Count;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || obj.GetType() != this.GetType()) { return false; }

                TlvIdentifier other = (TlvIdentifier)obj;
                return other.Class == this.Class && other.Tag == this.Tag && other.IsConstructed == this.IsConstructed;
            }

            public override int GetHashCode()
            {
                return this.Class.GetHashCode() ^ this.Tag.GetHashCode() ^ this.IsConstructed.GetHashCode();
            }

            public override string ToString()
            {
                return $"Class: {this.Class}, Tag: {this.Tag}, Constructed: {this.IsConstructed}";
            }
        }

        /// <summary>
        /// One decoded element. A primitive element holds its raw content in PrimitiveData, and a
        /// constructed one holds child elements and no data.
        /// </summary>
        private class Tlv
        {
            readonly List<Tlv> children = new List<Tlv>();

            public Tlv(TlvIdentifier identifier, IEnumerable<Tlv> children)
            {
                this.Identifier = identifier;
                this.children.AddRange(children);
            }

            public Tlv(TlvIdentifier identifier, byte[] data)
            {
                this.Identifier = identifier;
                this.PrimitiveData = data;
            }

            /// <summary>
            /// Encodes value as the shortest big-endian two's-complement byte string. The loop
            /// stops once the rest is all zero or all one bits, because the arithmetic shift keeps
            /// the sign.
            /// </summary>
            public static byte[] SerializeInt(int value)
            {
                int remaining = value;
                List<byte> bytes = new List<byte>();

                while (remaining != 0 && remaining != -1)
                {
                    bytes.Insert(0, (byte)(remaining & 255));
                    remaining >>= 8;
                }

                // Zero produces no bytes in the loop, so it is written as a single 0x00.
                if (value == 0)
                {
                    bytes.Insert(0, 0);
                }

                // A positive value whose top byte has its high bit set would read back as
                // negative, so 0x00 is prepended: 200 becomes 0x00 0xC8.
                if (value > 0 && bytes.Count < 4 && (bytes[0] & 128) == 128)
                {
                    bytes.Insert(0, 0);
                }

                // A negative value needs a leading 1 bit. For example, -1 leaves the loop with no
                // bytes and becomes 0xFF, and -200 leaves 0x38 and becomes 0xFF 0x38.
                if (value < 0 && (bytes.Count == 0 || (bytes[0] & 128) == 0))
                {
                    bytes.Insert(0, 255);
                }

                return bytes.ToArray();
            }

            /// <summary>
            /// Reads big-endian two's complement: the first byte is sign-extended through sbyte,
            /// and each later byte is shifted in. Example: 0xFF 0x38 gives -1, then (-1 &lt;&lt; 8)
            /// | 0x38 = -200. Empty data throws, and beyond four bytes only the low 32 bits remain.
            /// </summary>
            public static int DeserializeInt(byte[] data)
            {
                int value = (sbyte)data[0];

                for (int i = 1; i < data.Length; i++)
                {
                    value = ((value << 8) | data[i]);
                }

                return value;
            }

            public static byte[] SerializeBool(bool value)
            {
                return new byte[] { value ? (byte)255 : (byte)0 };
            }

            public static bool DeserializeBool(byte[] data)
            {
                // Only 0xFF reads as true; any other byte, including other nonzero values, reads
                // as false.
                return data[0] == 255;
            }

            public static string DeserializeString(byte[] data)
            {
                return new ASCIIEncoding().GetString(data);
            }

            public static Tlv Deserialize(byte[] buffer)
            {
                int position = 0;
                return Tlv.Deserialize(buffer, ref position, buffer.Length);
            }

            /// <summary>
            /// Recursively reads one element at position and advances position past it. Returns
            /// null if the identifier or length cannot be read or if the content runs past
            /// bufferLength; position is then left where reading stopped.
            /// </summary>
            public static Tlv Deserialize(byte[] buffer, ref int position, int bufferLength)
            {
                TlvIdentifier id = TlvIdentifier.Deserialize(buffer, ref position, bufferLength);

                if (id == null)
                {
                    return null;
                }

                int? length = ReadLength(buffer, ref position, bufferLength);

                if (!length.HasValue)
                {
                    return null;
                }

                int len = length.Value;

                // The declared content must fit inside the buffer before anything is copied or any
                // child is read.
                if (len + position > bufferLength)
                {
                    return null;
                }

                if (!id.IsConstructed)
                {
                    byte[] data = new byte[len];
                    Array.Copy(buffer, position, data, 0, len);
                    position += len;
                    return new Tlv(id, data);
                }

                List<Tlv> children = new List<Tlv>();
                int valueBegin = position;

                // Children are read until position reaches the end of this element's content. A
                // child that fails to parse is dropped, and reading goes on from wherever it
                // stopped. Each attempt consumes at least one identifier octet, so the loop always
                // ends.
                while (position < valueBegin + len)
                {
                    Tlv child = Tlv.Deserialize(buffer, ref position, bufferLength);

                    if (child != null)
                    {
                        children.Add(child);
                    }
                }

                return new Tlv(id, children);
            }

            public TlvIdentifier Identifier { get; }
            public IEnumerable<Tlv> Children { get { return this.children; } }
            public bool IsConstructed { get { return this.Identifier.IsConstructed; } }
            public byte[] PrimitiveData { get; }

            /// <summary>
            /// Writes this element and its subtree at position. One byte is reserved for the length
            /// before the content is written. WriteLength then fills it in and, for long content,
            /// moves the content right to make room. The buffer must have space for the final
            /// encoding, including that move.
            /// </summary>
            public void Serialize(byte[] buffer, ref int position)
            {
                this.Identifier.Serialize(buffer, ref position);
                int lengthBegin = position++;

                if (!this.IsConstructed)
                {
                    Array.Copy(this.PrimitiveData, 0, buffer, position, this.PrimitiveData.Length);
                    position += this.PrimitiveData.Length;
                }
                else
                {
                    foreach (Tlv child in this.Children)
                    {
                        child.Serialize(buffer, ref position);
                    }
                }

                WriteLength(buffer, lengthBegin, ref position);
            }

            public override string ToString()
            {
                return $"Id: {this.Identifier}, Num children: {this.Children.Count()}";
            }

            /// <summary>
            /// Content length is the distance from the reserved byte to position. Up to 127 it fits
            /// in the reserved byte (short form). Otherwise a 0x80|count byte is followed by the
            /// length in big-endian bytes.
            /// </summary>
            private static void WriteLength(byte[] buffer, int lengthBegin, ref int position)
            {
                int len = position - lengthBegin - 1;

                if (len <= 127)
                {
                    buffer[lengthBegin] = (byte)len;
                    return;
                }

                List<byte> lenBytes = new List<byte>() { 128 };

                do
                {
                    // Inserting at index 1 keeps the count byte first and the length bytes
                    // big-endian, and each pass bumps the count. Example for 300: [0x81,0x2C],
                    // then [0x82,0x01,0x2C].
                    lenBytes.Insert(1, (byte)(len));
                    len >>= 8;
                    lenBytes[0]++;
                }
                while (len != 0);

                // The content is shifted right by the number of extra length bytes, the length is
                // written into the gap, and position moves by the same amount. Children are
                // finished before their parent, so an inner shift already lies inside the span the
                // outer length measures.
                Buffer.BlockCopy(buffer, lengthBegin + 1, buffer, lengthBegin + lenBytes.Count, position - lengthBegin - 1);
                Array.Copy(lenBytes.ToArray(), 0, buffer, lengthBegin, lenBytes.Count);
                position += lenBytes.Count - 1;
            }

            /// <summary>
            /// Reads a short-form or long-form length and advances position past it; returns null
            /// if the buffer ends inside it. Example: 0x82 0x01 0x2C gives 300. A first byte of
            /// 0x80 has no following bytes and so reads as 0.
            /// </summary>
            private static int? ReadLength(byte[] buffer, ref int position, int bufferLength)
            {
                if (position >= bufferLength) { return null; }

                int len = buffer[position++];

                if ((len & 128) == 0)
                {
                    return len;
                }

                byte extraBytesCount = (byte)(len & 127);
                len = 0;

                for (int i = 0; i < extraBytesCount; i++)
                {
                    if (position >= bufferLength) { return null; }

                    len <<= 8;
                    len += buffer[position++];
                }

                return len;
            }
        }

        enum MessageType
        {
            Request = 14,
            Response = 15,
            Notification = 16,
            IoRequest = 17,
            IoResponse = 18
        }

        /// <summary>
        /// Values of the top two bits of an identifier's first octet.
        /// </summary>
        enum Class : byte
        {
            Universal = 0,
            Application = 1,
            Context = 2,
            Private = 3
        }

        /// <summary>
        /// ExtractPayload casts the payload element's tag straight to this enum, so a tag without a
        /// member still yields a value.
        /// </summary>
        enum PayloadType
        {
            Unknown = 0,
            TouchDescriptor = 1,
            TouchNotification = 2,
            Enable = 5,
            TouchFormat = 6,
            OperationMode = 7,
            Frequency = 8,
            Resolution = 9,
            OpenShort = 10,
            LedLevels = 11,
            DeviceInformation = 12,
            Status = 13,
            CoreSignals = 14,
            DeviceCount = 15,
            Timestamp = 24,
            StorageOperation = 25,
        }

        /// <summary>
        /// Walks a DeviceInformation payload. Under each child tagged 0, items tagged 4 and 5 give
        /// the firmware major and minor numbers, 6 and 7 give strings read with BytesToString, and
        /// 10 gives the serial as a hex string. Other tags are ignored, and a later item with the
        /// same tag overwrites an earlier one.
        /// </summary>
        public static bool TryParseDeviceInformation(byte[] bytes, out DeviceInformation result)
        {
            string hardwareVersion = null;
            string serial = null;
            string hardwareIdentifier = null;
            Version firmwareVersion = null;

            // Any exception stops the walk but keeps the values already read. Examples include a
            // short or malformed buffer, or a constructed item where data is expected.
            try
            {
                Tlv payload;
                PayloadType payloadType;

                ExtractPayload(bytes, out payload, out payloadType);

                if (payloadType == PayloadType.DeviceInformation)
                {
                    foreach (Tlv child in payload.Children)
                    {
                        if (child.Identifier.Tag == 0)
                        {
                            foreach (Tlv item in child.Children)
                            {
                                if (item.Identifier.Tag == 4)
                                {
                                    int value = Asn1.BytesToInteger(item.PrimitiveData);
                                    // Major and minor may arrive in either order. Each replaces
                                    // its own part and keeps the other, and a missing part is 0.
                                    firmwareVersion = firmwareVersion == null ? new Version(value, 0) : new Version(value, firmwareVersion.Minor);
                                    continue;
                                }

                                if (item.Identifier.Tag == 5)
                                {
                                    int value = Asn1.BytesToInteger(item.PrimitiveData);
                                    firmwareVersion = firmwareVersion == null ? new Version(0, value) : new Version(firmwareVersion.Major, value);
                                    continue;
                                }

                                if (item.Identifier.Tag == 6)
                                {
                                    hardwareIdentifier = Asn1.BytesToString(item.PrimitiveData);
                                    continue;
                                }

                                if (item.Identifier.Tag == 7)
                                {
                                    hardwareVersion = Asn1.BytesToString(item.PrimitiveData);
                                    continue;
                                }

                                if (item.Identifier.Tag == 10)
                                {
                                    serial = Asn1.BytesToOctetString(item.PrimitiveData);
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Success needs a serial or a firmware version; the hardware identifier and version
            // may still be null.
            if (serial != null || firmwareVersion != null)
            {
                result = new DeviceInformation(serial, hardwareIdentifier, hardwareVersion, firmwareVersion);
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Reads an OpenShort payload. Under each child tagged 0, every item tagged 23 describes
        /// one unit. In each unit, tag 0 is the ordinal (first data byte only), tags 1 and 2 are
        /// the open and short bit strings for sources, and tags 3 and 4 are the same for sensors. A
        /// unit is kept only when both its source and sensor arrays were set.
        /// </summary>
        public static bool TryParseComponentStates(byte[] bytes, out IAsicComponentStates[] result)
        {
            try
            {
                List<IAsicComponentStates> statesList = new List<IAsicComponentStates>();

                Tlv payload;
                PayloadType payloadType;

                ExtractPayload(bytes, out payload, out payloadType);

                if (payloadType == PayloadType.OpenShort)
                {
                    foreach (Tlv child in payload.Children)
                    {
                        if (child.Identifier.Tag == 0)
                        {
                            foreach (Tlv item in child.Children)
                            {
                                if (item.Identifier.Tag == 23)
                                {
                                    int ordinal = 0;
                                    ComponentState[] sources = null;
                                    ComponentState[] sensors = null;

                                    foreach (Tlv state in item.Children)
                                    {
                                        if (state.Identifier.Tag == 0)
                                        {
                                            ordinal = state.PrimitiveData[0];
                                        }
                                        else if (state.Identifier.Tag == 1)
                                        {
                                            // ToStateArray ORs open and short bits for the same
                                            // list together, whatever the order of the tags. A
                                            // component flagged in both therefore carries both
                                            // states.
                                            sources = Asn1.ToStateArray(state.PrimitiveData, ComponentState.Open, sources);
                                        }
                                        else if (state.Identifier.Tag == 2)
                                        {
                                            sources = Asn1.ToStateArray(state.PrimitiveData, ComponentState.Short, sources);
                                        }
                                        else if (state.Identifier.Tag == 3)
                                        {
                                            sensors = Asn1.ToStateArray(state.PrimitiveData, ComponentState.Open, sensors);
                                        }
                                        else if (state.Identifier.Tag == 4)
                                        {
                                            sensors = Asn1.ToStateArray(state.PrimitiveData, ComponentState.Short, sensors);
                                        }
                                    }

                                    if (sources != null && sensors != null)
                                    {
                                        statesList.Add(new AsicComponentStates(ordinal, sources, sensors));
                                    }
                                }
                            }
                        }
                    }
                }

                // The list is sorted with the default comparer of its elements. Any exception,
                // including one raised by the sort, discards everything and returns false with an
                // empty, non-null array.
                if (statesList.Count != 0)
                {
                    statesList.Sort();
                    result = statesList.ToArray();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            result = new IAsicComponentStates[0];
            return false;
        }

        /// <summary>
        /// Takes the second child of the top-level element as the payload. Fewer than two children
        /// or a failed parse throws, and a payload outside the Application class throws
        /// ArgumentException. The payload's tag becomes payloadType.
        /// </summary>
        private static void ExtractPayload(byte[] bytes, out Tlv payload, out PayloadType payloadType)
        {
            List<Tlv> list = Asn1.Tlv.Deserialize(bytes).Children.ToList();
            payload = list[1];

            if (payload.Identifier.Class != Class.Application)
            {
                throw new ArgumentException("Reuqest type expects Application class");
            }

            payloadType = (PayloadType)payload.Identifier.Tag;
        }

        /// <summary>
        /// Maps each bit to state or None. When previousStates is given, each result entry is the
        /// previous entry ORed with the new one. Length follows the new bit string, so
        /// previousStates must be at least as long or indexing throws.
        /// </summary>
        private static ComponentState[] ToStateArray(byte[] bytes, ComponentState state, ComponentState[] previousStates)
        {
            bool[] bits = Asn1.ToBitArray(bytes);

            if (previousStates == null || previousStates.Length == 0)
            {
                var states = new ComponentState[bits.Length];

                for (var i = 0; i < states.Length; i++)
                {
                    states[i] = bits[i] ? state : ComponentState.None;
                }

                return states;
            }
            else
            {
                var states = new ComponentState[bits.Length];

                for (var i = 0; i < states.Length; i++)
                {
                    states[i] = previousStates[i] | (bits[i] ? state : ComponentState.None);
                }

                return states;
            }
        }

        /// <summary>
        /// Decodes bit-string content. The first byte counts the unused bits at the end, and the
        /// remaining bytes are expanded most significant bit first. Example: 0x03 0xA0 gives
        /// 1,0,1,0,0,0,0,0, and dropping the last three leaves 1,0,1,0,0. An unused count larger
        /// than the bits present makes RemoveRange throw.
        /// </summary>
        private static bool[] ToBitArray(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return new bool[0];
            }

            var list = new List<bool>();
            var unusedBits = bytes[0];

            for (var i = 1; i < bytes.Length; i++)
            {
                var value = bytes[i];

                for (var j = 7; j >= 0; j--)
                {
                    list.Add((value & (1 << j)) != 0);
                }
            }

            list.RemoveRange(list.Count - unusedBits, unusedBits);
            return list.ToArray();
        }

        /// <summary>
        /// A single byte reads as unsigned 0 to 255, so 0xC8 is 200. Longer data goes through
        /// DeserializeInt as signed, and empty data throws.
        /// </summary>
        private static int BytesToInteger(byte[] bytes)
        {
            switch (bytes.Length)
            {
                case 1: return bytes[0];
                default: return Tlv.DeserializeInt(bytes);
            }
        }

        /// <summary>
        /// Each byte becomes the char with the same code, with no encoding applied.
        /// </summary>
        private static string BytesToString(byte[] bytes)
        {
            var sb = new StringBuilder();

            foreach (var b in bytes)
            {
                sb.Append((char)b);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes uppercase hex, two digits per byte, after "0x". Example: 0x01 0xAB gives
        /// "0x01AB", and empty data gives "0x".
        /// </summary>
        private static string BytesToOctetString(byte[] bytes)
        {
            var sb = new StringBuilder("0x");

            foreach (var b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
