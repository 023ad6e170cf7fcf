/*
 * Provides the USB transport for the device through the FTDI D2XX library. Devices are found by a
 * description starting with "MMIMYK", opened by serial number at 1,250,000 baud, 8N1 with RTS/CTS
 * flow control, and read or written as raw bytes while holding a lock on the shared FTDI object. A
 * DeviceWatcher rescans the list on each insertion or removal and reports a change in the device
 * count through OnElveRelStatusChanged.
 */
using System;
using FTD2XX_NET;
using System.Runtime.InteropServices;
using ELTELORUtils;

namespace VelneLin
{
    public class ElveRelClass_ftdi: ElveRelClass_base
    {
        /// <summary>
        /// Created lazily by ConnectDriver and used as the lock object for the calls that touch the
        /// device.
        /// </summary>
        protected FTDI myFtdiDevice;

        private DeviceWatcher DevManager;
        /// <summary>
        /// Device count from the last scan, compared with each new scan to tell a connection from a
        /// removal.
        /// </summary>
        private int NumElverelConnected;

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);


        private void ConnectDriver()
        {
            if (myFtdiDevice == null)
                myFtdiDevice = new FTDI();
        }

        /// <summary>
        /// Setting the property, whatever the value, rescans the device list and starts the watcher
        /// if it is not yet running.
        /// </summary>
        public override bool AutoconnectElveRel
        {
            get { return _AutoconnectElveRel; }
            set
            {
                _AutoconnectElveRel = value;
                string[] SerialNumbers;
                string[] Descriptions;
                Initialize(out SerialNumbers, out Descriptions);
                SetupNotifyEvent();
            }
        }

        /// <summary>
        /// Once the FTDI object exists the library is taken as present; otherwise it tries to load
        /// FTD2XX.DLL and unloads it straight away.
        /// </summary>
        public override bool IsDriverInstalled()
        {
            if (myFtdiDevice != null) return true;

            bool Done;
            IntPtr pDll = LoadLibrary("FTD2XX.DLL");
            if (pDll == IntPtr.Zero)
                Done = false;
            else
                Done = true;
            FreeLibrary(pDll);
            return (Done);
        }

        public override int Initialize(out string[] ElveRelSerialNumberArray, out string[] ElveRelDescriptionArray)
        {
            string[] ComPortArray;
            return Initialize(out ElveRelSerialNumberArray, out ElveRelDescriptionArray, out ComPortArray);
        }

        /// <summary>
        /// The watcher is set up here when NotifyElveRelAdded is set, before the list is read.
        /// </summary>
        public int Initialize(out string[] ElveRelSerialNumberArray, out string[] ElveRelDescriptionArray, out string[] ElveRelComPortArray)
        {
            if (NotifyElveRelAdded)
                SetupNotifyEvent();
            return GetElveRelList(out ElveRelSerialNumberArray, out ElveRelDescriptionArray, out ElveRelComPortArray);
        }

        /// <summary>
        /// Returns 0 without the driver, -1 if the device count fails, -2 when no FTDI device is
        /// present, otherwise the number of matching devices; the arrays stay empty on every
        /// non-positive result.
        /// </summary>
        protected int GetElveRelList(out string[] ElveRelSerialNumberArray, out string[] ElveRelDescriptionArray, out string[] ElveRelComPortArray)
        {
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;
            UInt32 ftdiDeviceCount = 0;
            int TotElveRel = 0;
            ElveRelSerialNumberArray = new string[0];
            ElveRelDescriptionArray = new string[0];
            ElveRelComPortArray = new string[0];


            if (!IsDriverInstalled())
                return 0;

            ConnectDriver();
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            lock (myFtdiDevice)
            {
                // Determine the number of FTDI devices connected to the machine
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                // Check status
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return (-1);

                if (ftdiDeviceCount == 0)
                    return (-2);

                TotElveRel = 0;
                // Allocate storage for device info list
                ftdiDeviceList=new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    for (uint i = 0; i < ftdiDeviceCount; i++)
                    {
                        // The length check keeps Substring from throwing on short descriptions;
                        // the prefix test is case-sensitive.
                        if (ftdiDeviceList[i].Description.Length>=6)
                        {
                            if (ftdiDeviceList[i].Description.Substring(0, 6) == "MMIMYK")
                                TotElveRel++;
                        }
                    }
                }
                else
                {
                    // Forcing the count to zero skips the second pass, so all three arrays are
                    // allocated empty.
                    ftdiDeviceCount = 0;
                }

                // allocate storage for the serial num list
                ElveRelSerialNumberArray = new string[TotElveRel];
                ElveRelDescriptionArray = new string[TotElveRel];
                ElveRelComPortArray = new string[TotElveRel];
                // A separate FTDI instance opens each match only to read its COM port name,
                // leaving myFtdiDevice untouched; if it cannot be opened the port stays an empty
                // string.
                FTDI ftdiDevice = new FTDI();
                TotElveRel = 0;

                for (int i = 0; i < (int)ftdiDeviceCount; i++)
                {
                    if (ftdiDeviceList[i].Description.Length >= 6)
                    {
                        if (ftdiDeviceList[i].Description.Substring(0, 6) == "MMIMYK")
                        {
                            ElveRelSerialNumberArray[TotElveRel] = ftdiDeviceList[i].SerialNumber.ToString();
                            ElveRelDescriptionArray[TotElveRel] = ftdiDeviceList[i].Description.ToString();
                            ElveRelComPortArray[TotElveRel] = "";

                            if (ftdiDevice.OpenBySerialNumber(ElveRelSerialNumberArray[TotElveRel]) == FTDI.FT_STATUS.FT_OK)
                            {
                                if (ftdiDevice.GetCOMPort(out ElveRelComPortArray[TotElveRel]) != FTDI.FT_STATUS.FT_OK)
                                    ElveRelComPortArray[TotElveRel] = "";
                                ftdiDevice.Close();
                            }
                            TotElveRel++;
                        }
                    }
                }
            }

            return ElveRelSerialNumberArray.Length;
        }


        /// <summary>
        /// Returns -1 when the driver is missing, the serial is null or opening fails, -2 to -5 for
        /// a failed baud, framing, flow control or timeout setting, otherwise the base result. Any
        /// previous connection is closed first.
        /// </summary>
        public override int OpenConnection(string SerialNumber)
        {
            if (!IsDriverInstalled())
                return -1;

            ConnectDriver();

            UInt32 ElveRelBaudrate = 1250000;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            if (SerialNumber == null)
                return (-1);

            // ensure connection is closed
            CloseConnection();

            // open port
            ftStatus = myFtdiDevice.OpenBySerialNumber(SerialNumber);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return (-1);

            // configure
            ftStatus = myFtdiDevice.SetBaudRate(ElveRelBaudrate);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return (-2);

            ftStatus = myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return (-3);

            ftStatus = myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x11, 0x13);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return (-4);

            // Read and write timeouts of 500 ms each.
            ftStatus = myFtdiDevice.SetTimeouts(500, 500);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return (-5);

            // A preset RxBufferSize is applied as the USB IN transfer size; with none set, 4096 is
            // recorded for the overrun check without changing the device.
            if (RxBufferSize != 0)
                myFtdiDevice.InTransferSize((UInt32)RxBufferSize);
            else
                RxBufferSize = 4096;
            myFtdiDevice.SetLatency(4);

            if (NotifyElveRelAdded) DevManager.Enabled = true;
            // Registers WaitForData to be signalled when received characters arrive.
            myFtdiDevice.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, WaitForData);
            return base.OpenConnection(SerialNumber);
        }


        /// <summary>
        /// Stops the watcher and the base connection before closing the FTDI handle; returns 0 also
        /// when no FTDI object was ever created.
        /// </summary>
        public override int CloseConnection()
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            if (DevManager != null)
                DevManager.Quit();

            base.CloseConnection();
            if (myFtdiDevice == null)
                return 0;

            lock (myFtdiDevice)
            {
                ftStatus = myFtdiDevice.Close();
            }

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return (-1);

            return 0;
        }

        public override bool IsOpen()
        {
            if (myFtdiDevice == null)
                return false;

            lock (myFtdiDevice)
            {
                return myFtdiDevice.IsOpen;
            }
        }



        /// <summary>
        /// Reads only the bytes already queued and does not wait for more; returns 0 when none are
        /// queued or the status query fails, and in that second case also closes the device.
        /// MaxBytesFound keeps the largest backlog seen, and a backlog within BufferSafeMargin of
        /// RxBufferSize counts as an overrun.
        /// </summary>
        protected override int ElveRel_Read(out uint numBytesRead, out byte[] byteArrayRead)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            uint numAvailBytes = 0;
            numBytesRead = 0;
            byteArrayRead = new byte[0];

            if (myFtdiDevice == null)
                return 0;
            lock (myFtdiDevice)
            {
                ftStatus = myFtdiDevice.GetRxBytesAvailable(ref numAvailBytes);
                // Check status
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    numAvailBytes = 0;
                    myFtdiDevice.Close();
                }

                if (numAvailBytes == 0)
                {
                    return 0;
                }

                if (numAvailBytes > MaxBytesFound)
                    MaxBytesFound = numAvailBytes;

                if (numAvailBytes >= RxBufferSize - BufferSafeMargin)
                    RxOverrunCount++;

                byteArrayRead = new byte[numAvailBytes];

                // Read Data
                ftStatus = myFtdiDevice.Read(byteArrayRead, numAvailBytes, ref numBytesRead);

                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    byteArrayRead = new byte[0];
                    numBytesRead = 0;
                }
            }

            return (int)numBytesRead;
        }

        /// <summary>
        /// A short write counts as failure just like a bad status.
        /// </summary>
        protected override bool ElveRel_Write(byte[] byteArrayData)
        {
            if (myFtdiDevice == null)
                return false;

            UInt32 numBytesWritten = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;


            lock (myFtdiDevice)
            {
                ftStatus = myFtdiDevice.Write(byteArrayData, byteArrayData.Length, ref numBytesWritten);
            }

            if (ftStatus != FTDI.FT_STATUS.FT_OK || numBytesWritten != byteArrayData.Length)
                return false;

            return true;
        }


        /// <summary>
        /// Runs once: the first call creates the watcher, subscribes, scans immediately from a
        /// count of zero so an already attached device is reported as connected, then enables it;
        /// later calls do nothing.
        /// </summary>
        private void SetupNotifyEvent()
        {
            if(DevManager==null)
            {
                NumElverelConnected=0;
                DevManager = new DeviceWatcher();
                DevManager.DeviceInsertedOrRemoved+=new DeviceWatcher.DeviceInsertedOrRemovedEvent(DeviceConnectedEvent);
                DeviceConnectedEvent(true, null);
                DevManager.Enabled=true;
            }
        }

        /// <summary>
        /// Added and Device are ignored; each event rescans and compares the number of matching
        /// devices with the last count, with negative results counted as zero. A drop while the
        /// port is open triggers a zero-length write, and a failing write closes the handle.
        /// Example: a count going from 1 to 0 raises OnElveRelStatusChanged(false), from 0 to 1
        /// raises true.
        /// </summary>
        public void DeviceConnectedEvent(bool Added, DeviceWatcher.DeviceInfo Device)
        {
            string[] IDarray;
            string[] Descarray;
            string[] COMarray;

            int NumElverel=Math.Max(0, GetElveRelList(out IDarray, out Descarray, out COMarray));

            if (NumElverel != NumElverelConnected)
            {
                bool Connected = NumElverel > NumElverelConnected;
                NumElverelConnected = NumElverel;

                if (!Connected && IsOpen())
                {
                        lock (myFtdiDevice)
                        {
                            byte[] EmptyData = new byte[0];
                            UInt32 numBytesWritten = 0;
                            FTDI.FT_STATUS ftStatus = myFtdiDevice.Write(EmptyData, EmptyData.Length, ref numBytesWritten);

                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                myFtdiDevice.Close();
                            }
                        }
                }
                OnElveRelStatusChanged(Connected);
            }
        }
    }
}
