/*
 * Adapts a CAN bus native library to the ElveRelClass_base connection interface. It declares
 * stdcall imports from pixsys_canbus.dll for ports, baud rate and packet transfer, and overrides
 * the base connection methods. OpenConnection zeroes the receive counters and the version before
 * reading the version again. CloseConnection stops acquisition before clearing the version fields.
 */
using System;
using System.Runtime.InteropServices;

namespace VelneLin
{
    public class TCANdriverdll : ElveRelClass_base
    {
        #region DllImports
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void Init();
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void Done();
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetDLLVersion();
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetAvailablePorts();
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetBaud(int Baud);
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetBaud();
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int OpenPort(int Port, CallbackDelegateOnEvents cbEventCallback);
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ClosePort(int Port);
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int WriteCanPacket(int Port, UInt32 CobID, byte Ext, byte Len, byte[] Data);
        [DllImport("pixsys_canbus.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadFromVCAN(int Port, out UInt32 CobID, out byte Ext, ref byte Len, out byte[] Data);
        /// <summary>
        /// Stdcall lets the native library invoke the delegate handed to OpenPort with the same
        /// convention as the imports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CallbackDelegateOnEvents(uint EventID, Int32 Port, UInt32 CobID, byte Ext, byte Len, byte[] Data);
        #endregion

        public override int Initialize(out string[] ElveRelSerialNumberArray, out string[] ElveRelDescriptionArray)
        {
            // Reports no devices: both arrays are empty, so the returned count is 0.
            ElveRelSerialNumberArray = new string[0];
            ElveRelDescriptionArray = new string[0];
            return ElveRelSerialNumberArray.Length;
        }
        public override int OpenConnection(string SerialNumber)
        {
            // Values from a previous connection are zeroed before the version read; the method
            // always returns 0.
            RxOverrunCount = 0;
            RxErrorCount = 0;
            ElveRelVersion = 0;
            MaxBytesFound = 0;
            ReadElveRelVersion();
            return 0;
        }
        public override int CloseConnection()
        {
            // Acquisition stops before the version fields are cleared.
            StopAcq();
            ElveRelVersion = 0;
            ElveRelVersionStr = "";
            return 0;
        }
        public override bool IsOpen()
        {
            // Always reports closed, whatever OpenConnection did.
            return false;
        }

        #region ElveRelPixsysEventHandlers 
        public delegate void TCBEventHandler(uint EventID, int Port, uint CobID, byte Ext, byte[] Data);
        public event TCBEventHandler CBEventHandler;
        #endregion
    }
}
