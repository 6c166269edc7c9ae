/*
 * Writes OTP memory from key=value text, given either as a file or as bytes, and checks what the
 * module's "otp" file stores. It then reads the fields back, looking them up by name without
 * regard to case, and checks that reads with the same content compare equal. The last test covers
 * malformed text, a missing file, stored data cut short and a detached module.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ralreVan;
using Xunit;

namespace ralreVan.Tests
{
    public class OtpMemoryTests
    {
        [Fact]
        public void WriteOtpMemoryFromAFileStoresTheFieldsThatReadOtpMemoryReturns()
        {
            string folder = Bus.Attach("OTP1", 0x3001, 0x0101);
            string file = Path.GetTempFileName();
            // "SERIAL" repeats "Serial" apart from case, so only the first is kept; the blank line
            // is skipped and spaces around "=" are trimmed.
            File.WriteAllText(file, "Serial=0042\nSERIAL=0099\n\nModel = MXB\n");
            Device device = Bus.Find("OTP1", 0x3001, 0x0101);
            ErrorCode errorCode;
            IOtpMemory memory;
            IOtpMemoryField field;

            Assert.True(device.WriteOtpMemory(5000, file, out errorCode));
            Assert.Equal(ErrorCode.None, errorCode);
            // After two leading bytes comes the field count, 2, then each key and value with its
            // length in front: 6 "Serial", 4 "0042", 5 "Model", 3 "MXB".
            Assert.Equal(Encoding.ASCII.GetBytes("\u0001\u0000\u0002\u0006Serial\u00040042\u0005Model\u0003MXB"), File.ReadAllBytes(Path.Combine(folder, "otp")));

            Assert.True(device.ReadOtpMemory(5000, out memory, out errorCode));
            Assert.Equal(2, memory.Fields.Count);
            // Lookup ignores case, so "serial" and "MODEL" find the stored fields.
            Assert.True(memory.Fields.TryFind("serial", out field));
            Assert.Equal("0042", field.Value);
            Assert.True(memory.Fields.TryFind("MODEL", out field));
            Assert.Equal("MXB", field.Value);

            IOtpMemory again;
            Assert.True(device.ReadOtpMemory(5000, out again));
            Assert.True(memory.Equals(again.Fields));
            // Two reads of the same content give one HashSet entry, so equality and hash code
            // depend on content.
            Assert.Single(new HashSet<IOtpMemory> { memory, again });
            Assert.True(device.WriteOtpMemory(5000, Encoding.ASCII.GetBytes("SERIAL=0042\n")));
            Assert.True(device.ReadOtpMemory(5000, out again));
            Assert.Single(new HashSet<IOtpMemoryField> { memory.Fields[0], again.Fields[0] });
        }

        [Fact]
        public void WriteOtpMemoryFromBytesStoresThem()
        {
            string folder = Bus.Attach("OTP2", 0x3002, 0x0101);

            Assert.True(Bus.Find("OTP2", 0x3002, 0x0101).WriteOtpMemory(5000, Encoding.ASCII.GetBytes("Lot=7\r\n")));

            // The "\r" before the newline is dropped, so the value is the single byte "7" with its
            // length 1 in front.
            Assert.Equal(Encoding.ASCII.GetBytes("\u0001\u0000\u0001\u0003Lot\u00017"), File.ReadAllBytes(Path.Combine(folder, "otp")));
        }

        [Fact]
        public void OtpCallsFailWithTheCauseOfTheFailure()
        {
            string folder = Bus.Attach("OTP3", 0x3003, 0x0101);
            Device device = Bus.Find("OTP3", 0x3003, 0x0101);
            Device detached = new Device(0x3003, 0x0102, "", "", @"\\?\hid#vid_3003&pid_0102#GONE#{4d1e55b2-f16f-11cf-88cb-001111000030}");
            ErrorCode errorCode;
            IOtpMemory memory;

            Assert.False(device.WriteOtpMemory(5000, Encoding.ASCII.GetBytes("=value\n"), out errorCode));
            Assert.Equal(ErrorCode.InvalidFile, errorCode);
            Assert.False(device.WriteOtpMemory(5000, Encoding.ASCII.GetBytes("Lot=7\nModel MXB\n"), out errorCode));
            Assert.Equal(ErrorCode.InvalidFile, errorCode);
            Assert.False(device.WriteOtpMemory(5000, Path.Combine(Path.GetTempPath(), "missing-otp-file.txt"), out errorCode));
            Assert.Equal(ErrorCode.InvalidFile, errorCode);

            // Reading before any successful write fails with InvalidData.
            Assert.False(device.ReadOtpMemory(5000, out memory, out errorCode));
            Assert.Equal(ErrorCode.InvalidData, errorCode);
            // The first string ends in the middle of the last value, the second right after the
            // last key; both are InvalidData.
            foreach (string truncated in new[] { "\u0001\u0000\u0002\u0003Lot\u00017\u0005Model\u0003MX", "\u0001\u0000\u0002\u0003Lot\u00017\u0005Model" })
            {
                File.WriteAllBytes(Path.Combine(folder, "otp"), Encoding.ASCII.GetBytes(truncated));
                Assert.False(device.ReadOtpMemory(5000, out memory, out errorCode));
                Assert.Equal(ErrorCode.InvalidData, errorCode);
            }
            // No folder exists for this path, so the read fails with ConnectionFailure, not
            // InvalidData.
            Assert.False(detached.ReadOtpMemory(5000, out memory, out errorCode));
            Assert.Equal(ErrorCode.ConnectionFailure, errorCode);
        }
    }
}
