// Stand-in for the maker's ELTELORUtils.DeviceWatcher: instead of the system's device
// notifications it polls the folder of the setting FTDI_STUB_DEVICES, which stands for the USB
// bus, while enabled, and tells when a subfolder (a plugged device) appears or goes.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ELTELORUtils
{
    public class DeviceWatcher
    {
        public class DeviceInfo
        {
        }

        public delegate void DeviceInsertedOrRemovedEvent(bool Added, DeviceInfo Device);
        public event DeviceInsertedOrRemovedEvent DeviceInsertedOrRemoved;

        private volatile Thread Watcher;

        public bool Enabled
        {
            get { return Watcher != null; }
            set
            {
                if (!value)
                    Quit();
                else
                    lock (this)
                    {
                        if (Watcher == null)
                        {
                            string[] known = Plugged();
                            Watcher = new Thread(() => Watch(known));
                            Watcher.Name = "DeviceWatcher";
                            Watcher.IsBackground = true;
                            Watcher.Start();
                        }
                    }
            }
        }

        /// <summary>
        /// Stops the watching; from the watcher's own event it returns at once, and the event
        /// is the last one that thread raises.
        /// </summary>
        public void Quit()
        {
            Thread watcher;
            lock (this)
            {
                watcher = Watcher;
                Watcher = null;
            }
            if (watcher != null && watcher != Thread.CurrentThread)
                watcher.Join();
        }

        private static string[] Plugged()
        {
            string bus = Environment.GetEnvironmentVariable("FTDI_STUB_DEVICES");
            return string.IsNullOrEmpty(bus) || !Directory.Exists(bus) ? new string[0] : Directory.GetDirectories(bus);
        }

        private void Watch(string[] known)
        {
            while (Watcher == Thread.CurrentThread)
            {
                Thread.Sleep(100);
                string[] now = Plugged();
                foreach (string added in now.Except(known))
                    Raise(true);
                foreach (string removed in known.Except(now))
                    Raise(false);
                known = now;
            }
        }

        private void Raise(bool added)
        {
            DeviceInsertedOrRemovedEvent handler = DeviceInsertedOrRemoved;
            if (handler != null && Watcher == Thread.CurrentThread)
                handler(added, new DeviceInfo());
        }
    }
}
