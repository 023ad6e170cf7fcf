// Stand-in for FTDI's D2XX .NET wrapper, with only the members that VelneLin calls. The USB bus is
// the folder of the setting FTDI_STUB_DEVICES: each subfolder is one plugged FTDI device, named by
// its serial number and described by the text of its file "description" ("MMIMYK" without one).
// Behind an open device sits the MMIMYK device stand-in, MmimykDevice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FTD2XX_NET
{
    /// <summary>
    /// Every setter here returns only the open status without touching the arguments, while the
    /// D2XX wrapper applies each setting to the chip.
    /// </summary>
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }
        public enum FT_DATA_BITS { FT_BITS_8 }
        public enum FT_STOP_BITS { FT_STOP_BITS_1 }
        public enum FT_PARITY { FT_PARITY_NONE }
        public enum FT_FLOW_CONTROL { FT_FLOW_RTS_CTS }
        public enum FT_EVENTS { FT_EVENT_RXCHAR }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber = "";
            public string Description = "";
        }

        private static HashSet<string> OpenSerials = new HashSet<string>();
        private MmimykDevice Device;
        private string Serial;

        private static string[] PluggedFolders()
        {
            string Bus = Environment.GetEnvironmentVariable("FTDI_STUB_DEVICES");
            if (string.IsNullOrEmpty(Bus) || !Directory.Exists(Bus))
                return new string[0];

            string[] Folders = Directory.GetDirectories(Bus);
            Array.Sort(Folders, StringComparer.Ordinal);
            return Folders;
        }

        public bool IsOpen
        {
            get { return Device != null; }
        }

        private FT_STATUS OpenStatus()
        {
            return Device != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        private FT_STATUS PluggedStatus()
        {
            if (Device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return Device.Plugged ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = (UInt32)PluggedFolders().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] Folders = PluggedFolders();
            for (int i = 0; i < devicelist.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE();
                if (i >= Folders.Length)
                    continue;
                string DescriptionFile = Path.Combine(Folders[i], "description");
                devicelist[i].SerialNumber = Path.GetFileName(Folders[i]);
                devicelist[i].Description = File.Exists(DescriptionFile) ? File.ReadAllText(DescriptionFile).Trim() : "MMIMYK";
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            string Folder = Array.Find(PluggedFolders(), f => Path.GetFileName(f) == serialnumber);
            if (Folder == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;

            lock (OpenSerials)
            {
                if (!OpenSerials.Add(serialnumber))
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            Serial = serialnumber;
            Device = new MmimykDevice(Folder);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (Device != null)
            {
                Device.Dispose();
                Device = null;
                lock (OpenSerials)
                {
                    OpenSerials.Remove(Serial);
                }
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Always gives an empty name, whereas the D2XX wrapper gives the port name of a device
        /// with a virtual COM port.
        /// </summary>
        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = "";
            return OpenStatus();
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return OpenStatus();
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS DataBits, FT_STOP_BITS StopBits, FT_PARITY Parity)
        {
            return OpenStatus();
        }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL FlowControl, byte Xon, byte Xoff)
        {
            return OpenStatus();
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return OpenStatus();
        }

        public FT_STATUS InTransferSize(UInt32 InTransferSize)
        {
            return OpenStatus();
        }

        public FT_STATUS SetLatency(byte Latency)
        {
            return OpenStatus();
        }

        public FT_STATUS SetEventNotification(FT_EVENTS eventmask, EventWaitHandle eventhandle)
        {
            if (Device != null)
                Device.Notify = eventhandle;
            return OpenStatus();
        }

        public FT_STATUS GetRxBytesAvailable(ref UInt32 RxQueue)
        {
            FT_STATUS Status = PluggedStatus();
            if (Status == FT_STATUS.FT_OK)
                RxQueue = (UInt32)Device.Available;
            return Status;
        }

        /// <summary>
        /// Returns at once with only the bytes already queued, while D2XX Read waits for
        /// numBytesToRead bytes or until the read timeout passes.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            FT_STATUS Status = PluggedStatus();
            if (Status == FT_STATUS.FT_OK)
                numBytesRead = (UInt32)Device.Read(dataBuffer, (int)Math.Min(numBytesToRead, dataBuffer.Length));
            return Status;
        }

        /// <summary>
        /// Counts every byte as written at once, whereas D2XX can report fewer when its write
        /// timeout passes.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            FT_STATUS Status = PluggedStatus();
            if (Status == FT_STATUS.FT_OK)
            {
                Device.Write(dataBuffer, numBytesToWrite);
                numBytesWritten = (UInt32)numBytesToWrite;
            }
            return Status;
        }
    }
}
