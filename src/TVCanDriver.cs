/*
 * Drives a CAN link through a native library. Open initialises it and starts a background thread
 * that polls for incoming frames and raises a receive event for each one, while CanWrite sends a
 * frame and raises a sent event on success. Both threads share the m_AcqIsRunning flag: Open sets
 * it before starting the poller, and Close clears it, waits for the thread to end and only then
 * shuts the library down.
 */
using System;
using System.Runtime.InteropServices;

namespace VelneLin
{
    public class TVCanDriver : TCommDriver
    {
        #region dll import
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Init(int callbackForUpdateAppStatus, int iSessionID, byte bCommOnly);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetLog(int callbackForLogWrite, string LogFile, short iDetailsLevel);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Reset();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void Done();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ReadFromVCAN(out UInt32 iCobID, out byte Ext, out byte Len, [Out] byte[] buff);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int WriteToVCAN(UInt32 iCobID, byte Ext, byte Len, byte[] buff);
        #endregion

        private bool m_AcqIsRunning = false;

        public void Open()
        {
            // Repeated calls while the poller is running are ignored.
            if (m_AcqIsRunning) return;
            try
            {
                Init(0, 0, 1);
            }
            catch
            {
                // If initialisation throws, Open returns with the flag still false, so
                // IsCommunicationOpen reports false and no thread starts.
                return;
            }
            SetLog(0, "", 80);  // Logging on
            Reset();            // Reset connection

            t = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadProc));
            t.Name = "TVCanDriver_ThreadProc";
            t.IsBackground = true;
            // Set before Start so the loop condition already holds on the thread's first check.
            m_AcqIsRunning = true;
            t.Start();
        }
        public void Close()
        {
            // Without a prior successful Open there is no thread, so Close and the finalizer do
            // nothing, and a second Close never calls Done again.
            if (t == null) return;
            m_AcqIsRunning = false;
            while (t.IsAlive) t.Join(1000);
            t = null;
            Done();           // Close connection
        }

        System.Threading.Thread t;

        ~TVCanDriver()
        {
            Close();
        }
        public override bool IsCommunicationOpen()
        {
            return m_AcqIsRunning;
        }

        /// <summary>
        /// worker thread of READING part
        /// </summary>
        private void ThreadProc()
        {
            while (m_AcqIsRunning)
            {
                bool NoDataFound = true;
                // first receive the data
                try
                {
                    UInt32 iCobID;
                    byte Ext, Len;
                    // Eight bytes holds the largest classic CAN payload; Len tells how many of
                    // them are valid.
                    byte[] buff = new byte[8];
                    int res = ReadFromVCAN(out iCobID, out Ext, out Len, buff);
                    if (res > 0)
                    {
                        Raise_OnReceivedCANframeEvent(iCobID, Ext != 0, Len, buff, 0);
                        NoDataFound = false;
                    }
                }
                catch (Exception)
                {
                }
                // The thread sleeps 1 ms only when nothing was read, so a burst of frames is
                // drained without delay.
                if (NoDataFound)
                    System.Threading.Thread.Sleep(1);
            }
        }

        public override bool CanWrite(UInt32 CobID, bool Extended, int Len, byte[] Data)
        {
            int ret = WriteToVCAN(CobID, (byte)(Extended ? 1 : 0), (byte)Len, Data);
            // On a negative result the frame counts as unsent and no sent event is raised.
            if (ret < 0) return false;
            Raise_OnSentCANframeEvent(CobID, Extended, (byte)Len, Data);
            return true;
        }
    }
}
