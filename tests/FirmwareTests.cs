/*
 * Runs a firmware update through the bootloader. EnterDfu makes the module leave its application
 * ids and reappear, under the same instance, with the bootloader's vendor and product.
 * DownloadFirmware then writes the image and reports progress, LeaveDfu brings the module back
 * under its application ids, and the module's "flash" file then starts with the image. The second
 * test checks the error code of each failing step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralreVan;
using Xunit;

namespace ralreVan.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void AModuleIsUpdatedThroughItsDfuBootloader()
        {
            string folder = Bus.Attach("DFU1", 0x4001, 0x0101);
            byte[] image = new byte[5000];
            // A fixed seed gives the same image on every run.
            new Random(1).NextBytes(image);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);
            List<string> progress = new List<string>();
            ErrorCode errorCode;

            Assert.True(Bus.Find("DFU1", 0x4001, 0x0101).EnterDfu(5000, out errorCode));
            // Once in bootloader mode, the module is no longer listed under its application
            // vendor.
            Assert.Empty(Device.GetDevices(0x4001));
            Device bootloader = Bus.Find("DFU1", 0x0483, 0xDF11);
            Assert.Equal("STM32 BOOTLOADER", bootloader.Name);
            Assert.True(bootloader.DownloadFirmware(5000, file, (current, maximum) => progress.Add(current + "/" + maximum), out errorCode));
            // The callback gets current and maximum after each step; the 5000-byte image takes
            // three.
            Assert.Equal(new[] { "1/3", "2/3", "3/3" }, progress);
            Assert.True(bootloader.LeaveDfu(5000, out errorCode));

            Bus.Find("DFU1", 0x4001, 0x0101);
            // Only the image's length is compared, since the flash file may be longer than the
            // image.
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(folder, "flash")).Take(image.Length));
        }

        [Fact]
        public void DfuCallsFailWithTheCauseOfTheFailure()
        {
            Bus.Attach("DFU2", 0x4002, 0x0101);
            Device application = Bus.Find("DFU2", 0x4002, 0x0101);
            // An empty "dfu" file makes DFU3 appear under the bootloader ids from the start.
            File.WriteAllText(Path.Combine(Bus.Attach("DFU3", 0x4003, 0x0101), "dfu"), "");
            Device bootloader = Bus.Find("DFU3", 0x0483, 0xDF11);
            ErrorCode errorCode;

            // A module still running its application refuses DFU calls with ConnectionFailure.
            Assert.False(application.DownloadFirmware(5000, new byte[] { 1 }, out errorCode));
            Assert.Equal(ErrorCode.ConnectionFailure, errorCode);
            Assert.False(application.LeaveDfu(5000, out errorCode));
            Assert.Equal(ErrorCode.ConnectionFailure, errorCode);

            // An empty image and a missing file both count as InvalidFile.
            Assert.False(bootloader.DownloadFirmware(5000, new byte[0], out errorCode));
            Assert.Equal(ErrorCode.InvalidFile, errorCode);
            Assert.False(bootloader.DownloadFirmware(5000, Path.Combine(Path.GetTempPath(), "missing-image.bin"), out errorCode));
            Assert.Equal(ErrorCode.InvalidFile, errorCode);
            // An image one byte over 128 KiB fails at erasing, before anything is written.
            Assert.False(bootloader.DownloadFirmware(5000, new byte[128 * 1024 + 1], out errorCode));
            Assert.Equal(ErrorCode.EraseFailure, errorCode);
        }
    }
}
