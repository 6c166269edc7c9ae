/*
 * Runs the device API against modules attached as folders on the shared test bus. It covers
 * listing modules by vendor and product, the change notification, MCU information and the serial
 * number and firmware version read from it, component validation, and the error code of each kind
 * of failing call. Every test picks its own instance names and vendor/product pairs, so modules
 * from other tests on the same bus do not match its lookups.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ralreVan;
using Xunit;

namespace ralreVan.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Hex text of the answer a module gives to the information request; the values asserted in
        /// GetMcuInformationParsesTheAnswer come from these bytes.
        /// </summary>
        private const string DeviceInformationAnswer = "EF 1E 40 02 00 00 6C 18 A0 16 84 01 02 85 01 07 86 03 4D 58 42 87 03 31 2E 30 8A 04 00 01 E2 40";

        /// <summary>
        /// Stores the answer in the module's "info" file and finds the module again; instance names
        /// must differ between calls because Bus.Find uses Single.
        /// </summary>
        private static Device Mcu(string instance, string answer = DeviceInformationAnswer)
        {
            File.WriteAllBytes(Path.Combine(Bus.Attach(instance, 0x1536, 0x0101), "info"), Bus.Hex(answer));
            return Bus.Find(instance, 0x1536, 0x0101);
        }

        [Fact]
        public void GetDevicesKeepsTheModulesOfTheGivenVendorsAndProducts()
        {
            // Only LIST1 matches both ids: LIST2 differs in product and LIST3 in vendor.
            Bus.Attach("LIST1", 0x2001, 0x0101, "Touch Module");
            Bus.Attach("LIST2", 0x2001, 0x0102);
            Bus.Attach("LIST3", 0x2002, 0x0101);

            Device[] devices = Device.GetDevices(0x2001, 0x0101);

            Device device = Assert.Single(devices);
            Assert.Equal(0x2001, device.Vid);
            Assert.Equal(0x0101, device.Pid);
            // Id and Path are both built from vendor, product and instance; Path lowercases the
            // vid/pid prefix but keeps the instance name as given.
            Assert.Equal(@"HID\VID_2001&PID_0101\LIST1", device.Id);
            Assert.Equal("Touch Module", device.Name);
            Assert.Equal(@"\\?\hid#vid_2001&pid_0101#LIST1#{4d1e55b2-f16f-11cf-88cb-001111000030}", device.Path);
            // With no product given, LIST1 and LIST2 both match vendor 0x2001, which gives 2.
            Assert.Equal(2, Device.GetDevices(0x2001).Length);
        }

        [Fact]
        public void DevicesChangedIsRaisedWhenAModuleIsAttached()
        {
            using (ManualResetEvent attached = new ManualResetEvent(false))
            {
                // The event may be raised for changes made by other tests, so the handler only
                // signals once a 0x2003 module can be listed.
                EventHandler handler = (sender, e) =>
                {
                    if (Device.GetDevices(0x2003).Length != 0)
                    {
                        attached.Set();
                    }
                };
                Device.DevicesChanged += handler;
                Bus.Attach("CHANGED", 0x2003, 0x0101);
                // Waits at most 5000 ms, and the handler is removed before the assert, so a failed
                // wait still unsubscribes it.
                bool raised = attached.WaitOne(5000);
                Device.DevicesChanged -= handler;
                Assert.True(raised);
            }
        }

        [Fact]
        public void GetMcuInformationParsesTheAnswer()
        {
            DeviceInformation information;
            ErrorCode errorCode;

            Assert.True(Mcu("MCU1").GetMcuInformation(5000, out information, out errorCode));

            Assert.Equal(ErrorCode.None, errorCode);
            Assert.Equal("0x0001E240", information.SerialNumber);
            Assert.Equal("MXB", information.HardwareIdentifier);
            Assert.Equal("1.0", information.HardwareVersion);
            Assert.Equal(new Version(2, 7), information.FirmwareVersion);

            // A second, longer answer must parse to the same serial number and firmware version.
            Assert.True(Mcu("MCU4", "EF 21 40 02 00 00 6C 1B A0 19 84 02 00 02 85 03 00 00 07 86 03 4D 58 42 87 03 31 2E 30 8A 04 00 01 E2 40").GetMcuInformation(5000, out information, out errorCode));
            Assert.Equal("0x0001E240", information.SerialNumber);
            Assert.Equal(new Version(2, 7), information.FirmwareVersion);
        }

        [Fact]
        public void GetSerialNumberReadsTheMcuInformation()
        {
            string serialNumber;

            Assert.True(Mcu("MCU2").GetSerialNumber(5000, out serialNumber));

            Assert.Equal("0x0001E240", serialNumber);
        }

        [Fact]
        public void GetFirmwareVersionReadsTheMcuInformation()
        {
            Version version;

            Assert.True(Mcu("MCU3").GetFirmwareVersion(5000, out version));

            Assert.Equal(new Version(2, 7), version);
        }

        [Fact]
        public void ValidateComponentsGivesTheStatesOfEachAsic()
        {
            // The module's "openshort" file holds the answer that ValidateComponents reads; the
            // states asserted below come from it.
            File.WriteAllBytes(Path.Combine(Bus.Attach("PINS", 0x2004, 0x0101), "openshort"), Bus.Hex("EF 22 40 02 00 00 6A 1C A0 1A B7 0B 80 01 01 81 02 05 00 84 02 04 80 B7 0B 80 01 00 81 02 05 A0 83 02 04 F0"));
            IAsicComponentStates[] states;
            ErrorCode errorCode;

            Assert.True(Bus.Find("PINS", 0x2004, 0x0101).ValidateComponents(5000, out states, out errorCode));

            Assert.Equal(ErrorCode.None, errorCode);
            // One entry per ASIC, in index order 0 and 1.
            Assert.Equal(new[] { 0, 1 }, Array.ConvertAll(states, asic => asic.Index));
            Assert.Equal(new[] { ComponentState.Open, ComponentState.None, ComponentState.Open }, states[0].Sources.ToArray());
            Assert.Equal(new[] { ComponentState.Open, ComponentState.Open, ComponentState.Open, ComponentState.Open }, states[0].Sensors.ToArray());
            Assert.Equal(new[] { ComponentState.None, ComponentState.None, ComponentState.None }, states[1].Sources.ToArray());
            Assert.Equal(new[] { ComponentState.Short, ComponentState.None, ComponentState.None, ComponentState.None }, states[1].Sensors.ToArray());
        }

        [Fact]
        public void CallsFailWithTheCauseOfTheFailure()
        {
            // SILENT has no "info" file, so its module never answers.
            Bus.Attach("SILENT", 0x2005, 0x0101);
            Device silent = Bus.Find("SILENT", 0x2005, 0x0101);
            File.WriteAllBytes(Path.Combine(Bus.Attach("GARBLED", 0x2005, 0x0102), "info"), Bus.Hex("EF 03 01 02 03"));
            Device garbled = Bus.Find("GARBLED", 0x2005, 0x0102);
            // Built directly with no folder on the bus, so no connection can be made.
            Device detached = new Device(0x2005, 0x0103, @"HID\VID_2005&PID_0103\GONE", "Gone", @"\\?\hid#vid_2005&pid_0103#GONE#{4d1e55b2-f16f-11cf-88cb-001111000030}");
            DeviceInformation information;
            ErrorCode errorCode;

            DateTime start = DateTime.Now;
            // The short 300 timeout must end the wait, and the three-second check makes sure the
            // call returns close to that timeout.
            Assert.False(silent.GetMcuInformation(300, out information, out errorCode));
            Assert.Equal(ErrorCode.Timeout, errorCode);
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(3));

            // An answer too short to hold the expected fields is reported as InvalidData.
            Assert.False(garbled.GetMcuInformation(5000, out information, out errorCode));
            Assert.Equal(ErrorCode.InvalidData, errorCode);

            Assert.False(detached.GetMcuInformation(5000, out information, out errorCode));
            Assert.Equal(ErrorCode.ConnectionFailure, errorCode);
        }
    }
}
