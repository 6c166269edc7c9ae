using System;
using ralreVan;

namespace Example
{
    /// <summary>
    /// Lists the modules of the vendor id given in hex on the command line, with each one's MCU information or error code.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (Device device in Device.GetDevices(Convert.ToInt32(args[0], 16)))
            {
                DeviceInformation information;
                ErrorCode errorCode;
                Console.WriteLine(device);
                Console.WriteLine(device.GetMcuInformation(5000, out information, out errorCode) ? "  " + information : "  " + errorCode);
            }
        }
    }
}
