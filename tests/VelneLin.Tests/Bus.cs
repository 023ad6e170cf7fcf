/*
 * Builds a throwaway bus folder, points the process-wide FTDI_STUB_DEVICES variable at it and
 * creates device folder SN1. Tests then open that device through Open and reach its disk 0 files
 * through Disk0. Dispose closes the connection before deleting the whole folder tree.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace VelneLin.Tests
{
    /// <summary>
    /// A USB bus of the FTDI stand-in in a temporary folder, with one MMIMYK device SN1 plugged.
    /// </summary>
    public class Bus : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "velnelin-" + Guid.NewGuid().ToString("N"));
        public readonly string Device;
        public ElveRelClass ElveRel = new ElveRelClass();

        public Bus()
        {
            Device = Path.Combine(Folder, "SN1");
            Directory.CreateDirectory(Device);
            Environment.SetEnvironmentVariable("FTDI_STUB_DEVICES", Folder);
        }

        public ElveRelClass Open()
        {
            Assert.Equal(0, ElveRel.OpenConnection("SN1"));
            return ElveRel;
        }

        public string Disk0(string name)
        {
            return Path.Combine(Device, "0", name);
        }

        /// <summary>
        /// Polls done every 10 ms and returns true as soon as it holds, or false once more than ms
        /// have passed. The check runs before the deadline test, so it runs at least once even when
        /// ms is 0.
        /// </summary>
        public static bool Until(Func<bool> done, int ms = 5000)
        {
            for (DateTime limit = DateTime.Now.AddMilliseconds(ms); !done(); Thread.Sleep(10))
            {
                if (DateTime.Now > limit)
                    return false;
            }
            return true;
        }

        public void Dispose()
        {
            ElveRel.CloseConnection();
            Directory.Delete(Folder, true);
        }
    }
}
