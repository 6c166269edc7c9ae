using System;
using System.IO;
using System.Linq;
using ralreVan;

namespace ralreVan.Tests
{
    /// <summary>
    /// The bus folder of the stand-in (STANDIN_USB), shared by all tests; each test attaches modules of its own.
    /// </summary>
    internal static class Bus
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "ralreVan-bus-" + Guid.NewGuid().ToString("N"));

        static Bus()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("STANDIN_USB", Folder);
        }

        /// <summary>
        /// Attaches a module and returns its folder.
        /// </summary>
        public static string Attach(string instance, int vid, int pid, string product = "Touch Module")
        {
            string folder = Path.Combine(Folder, instance);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "device"), string.Format("{0:x4} {1:x4} {2}\n", vid, pid, product));
            return folder;
        }

        /// <summary>
        /// Finds an attached module through <see cref="Device.GetDevices(int, int)"/>.
        /// </summary>
        public static Device Find(string instance, int vid, int pid)
        {
            return Device.GetDevices(vid, pid).Single(device => device.Id.EndsWith("\\" + instance));
        }

        public static byte[] Hex(string text)
        {
            return text.Split(' ').Select(value => Convert.ToByte(value, 16)).ToArray();
        }
    }
}
