/*
 * Runs a background acquisition thread that pulls raw bytes through ElveRel_Read, cuts them into
 * whole records and routes them. CAN records go to DecodeRecordCan on that thread; command
 * responses are appended to ReceiveBuffer. A command goes out through ElveRel_WriteCommand.
 * WaitResponse then blocks on ReceiveLock until a matching response sits at the buffer head, and
 * the caller reads it and drops it with RemoveFromBuffer. OpenConnection starts the thread before
 * it awaits any command, and CloseConnection stops it. Derived classes supply the transport
 * through ElveRel_Read, ElveRel_Write, Initialize and IsOpen.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VelneLin
{
    /// <summary>
    /// Speaks the device records: 12-byte header, then data, numbers big-endian. Type 1 records
    /// carry commands and their responses, type 2 records carry CAN frames.
    /// </summary>
    public abstract class ElveRelClass_base : TCommDriver
    {
        public event DllEventHandlerElveRelStatusChanged ElveRelStatusChanged;

        protected bool _AutoconnectElveRel;
        private bool _NotifyElveRelAdded;

        public int RxBufferSize;
        public int BufferSafeMargin = 256;
        public uint MaxBytesFound;
        /// <summary>
        /// RxErrorCount counts bytes dropped by SplitRecords while it searches for the next record
        /// start. ElveRelVersion holds the major number in its high byte, so response bytes 1, 0
        /// give 256 and the string "1.00".
        /// </summary>
        public int RxOverrunCount;
        public int RxErrorCount;
        public int ElveRelVersion;
        public string ElveRelVersionStr = "";

        /// <summary>
        /// The acquisition loop waits on this auto-reset event for at most 100 ms per pass. StopAcq
        /// sets it so the loop notices the stop at once.
        /// </summary>
        protected EventWaitHandle WaitForData = new AutoResetEvent(false);

        // Whole command responses only, replaced and never changed in place, so a caller can read
        // the response at its head while the reading thread appends.
        protected byte[] ReceiveBuffer = new byte[0];
        /// <summary>
        /// Guards ReceiveBuffer and is also the monitor that WaitResponse sleeps on and
        /// SplitRecords pulses after each appended response.
        /// </summary>
        private object ReceiveLock = new object();
        /// <summary>
        /// Holds bytes of a record not yet complete. Only the acquisition thread touches it, apart
        /// from the clear in OpenConnection before that thread starts.
        /// </summary>
        private List<byte> RxBytes = new List<byte>();
        private Thread AcqThread;
        private volatile bool AcqIsRunning;

        public virtual bool AutoconnectElveRel
        {
            get { return (_AutoconnectElveRel); }
            set { _AutoconnectElveRel = value; }
        }

        /// <summary>
        /// Autoconnecting needs the notifications, so it holds while AutoconnectElveRel is set.
        /// </summary>
        public bool NotifyElveRelAdded
        {
            get { return (_NotifyElveRelAdded || _AutoconnectElveRel); }
            set { _NotifyElveRelAdded = value; }
        }

        public virtual bool IsDriverInstalled()
        {
            return (false);
        }

        public abstract int Initialize(out string[] ElveRelSerialNumberArray, out string[] ElveRelDescriptionArray);

        public abstract bool IsOpen();

        public override bool IsCommunicationOpen()
        {
            return (IsOpen());
        }

        /// <summary>
        /// Counters and both buffers are reset before the thread starts, so no bytes from an
        /// earlier connection survive. The thread must be running before ReadElveRelVersion: the
        /// response only reaches ReceiveBuffer through AcqLoop, and without the thread WaitResponse
        /// would time out. The base ignores SerialNumber and returns 0.
        /// </summary>
        public virtual int OpenConnection(string SerialNumber)
        {
            RxOverrunCount = 0;
            RxErrorCount = 0;
            ElveRelVersion = 0;
            MaxBytesFound = 0;
            RxBytes.Clear();
            lock (ReceiveLock)
            {
                ReceiveBuffer = new byte[0];
            }

            AcqThread = new Thread(AcqLoop);
            AcqThread.Name = "ElveRelClass_AcqLoop";
            AcqThread.IsBackground = true;
            AcqIsRunning = true;
            AcqThread.Start();

            ReadElveRelVersion();
            return (0);
        }

        public virtual int CloseConnection()
        {
            StopAcq();
            ElveRelVersion = 0;
            ElveRelVersionStr = "";
            return (0);
        }

        protected void StopAcq()
        {
            AcqIsRunning = false;
            WaitForData.Set();
            // Joining is skipped on the acquisition thread itself, such as from a CAN listener
            // calling CloseConnection, because a thread waiting for itself would never return.
            if (AcqThread != null && AcqThread != Thread.CurrentThread)
                AcqThread.Join();
            AcqThread = null;
        }

        /// <summary>
        /// When the write fails or no response comes within the wait, the version fields keep their
        /// values. The data length comes from the Len field at bytes 8 and 9, and the whole record
        /// is then dropped.
        /// </summary>
        public void ReadElveRelVersion()
        {
            if (!ElveRel_WriteCommand(1) || !WaitResponse(1))
                return;

            int Len = (ReceiveBuffer[8] << 8) | ReceiveBuffer[9];
            if (Len >= 2)
            {
                ElveRelVersion = (ReceiveBuffer[12] << 8) | ReceiveBuffer[13];
                ElveRelVersionStr = ReceiveBuffer[12] + "." + ReceiveBuffer[13].ToString("00");
            }
            RemoveFromBuffer(12 + Len);
        }

        /// <summary>
        /// The base has no transport: a 0 result ends AcqLoop's inner read loop at once, and
        /// ElveRel_Write's false makes every command fail.
        /// </summary>
        protected virtual int ElveRel_Read(out uint numBytesRead, out byte[] byteArrayRead)
        {
            numBytesRead = 0;
            byteArrayRead = new byte[0];
            return (0);
        }

        protected virtual bool ElveRel_Write(byte[] byteArrayData)
        {
            return (false);
        }

        /// <summary>
        /// Header layout: byte 0 is the 0xA5 start mark, 1 the type, 2 to 5 Head, 6 Flag, 7 left
        /// zero, 8 and 9 Len, 10 and 11 Count. Count bytes of Data follow. Len and Count keep only
        /// their low 16 bits. Command 1 without data gives A5 01 00 01 00 00 00 00 00 00 00 00.
        /// </summary>
        private static byte[] NewRecord(byte Type, uint Head, byte Flag, int Len, byte[] Data, int Count)
        {
            byte[] Record = new byte[12 + Count];
            Record[0] = 0xA5;
            Record[1] = Type;
            Record[2] = (byte)(Head >> 24);
            Record[3] = (byte)(Head >> 16);
            Record[4] = (byte)(Head >> 8);
            Record[5] = (byte)Head;
            Record[6] = Flag;
            Record[8] = (byte)(Len >> 8);
            Record[9] = (byte)Len;
            Record[10] = (byte)(Count >> 8);
            Record[11] = (byte)Count;
            if (Count > 0)
                Array.Copy(Data, 0, Record, 12, Count);
            return (Record);
        }

        protected bool ElveRel_WriteCommand(int Cmd, int Param = 0, int Len = 0, byte[] Data = null)
        {
            int Count = (Data == null) ? 0 : Data.Length;
            // Head packs Cmd into the upper half and Param's low 16 bits into the lower half. Cmd
            // 0x102 with Param 3 gives 0x01020003, sent as 01 02 00 03.
            return (ElveRel_Write(NewRecord(1, (uint)((Cmd << 16) | (Param & 0xFFFF)), 0, Len, Data, Count)));
        }

        /// <summary>
        /// Waits up to 1000 ms for a response to Cmd at the head of ReceiveBuffer, dropping older
        /// responses to other commands.
        /// </summary>
        protected bool WaitResponse(int Cmd)
        {
            DateTime Limit = DateTime.Now.AddMilliseconds(1000);
            lock (ReceiveLock)
            {
                while (true)
                {
                    while (ReceiveBuffer.Length > 0 && ((ReceiveBuffer[2] << 8) | ReceiveBuffer[3]) != Cmd)
                        RemoveFromBuffer(12 + ((ReceiveBuffer[10] << 8) | ReceiveBuffer[11]));

                    int Left = (int)(Limit - DateTime.Now).TotalMilliseconds;
                    if (ReceiveBuffer.Length > 0 || Left <= 0)
                        return (ReceiveBuffer.Length > 0);
                    Monitor.Wait(ReceiveLock, Left);
                }
            }
        }

        /// <summary>
        /// Copies the tail after the first Count bytes into a new array, so a reader holding the
        /// old one is unaffected. With a length of 20 and a Count of 14, the 6 bytes from offset 14
        /// remain; a Count at or past the length leaves an empty buffer.
        /// </summary>
        protected void RemoveFromBuffer(int Count)
        {
            lock (ReceiveLock)
            {
                byte[] Buffer = new byte[Math.Max(0, ReceiveBuffer.Length - Count)];
                Array.Copy(ReceiveBuffer, ReceiveBuffer.Length - Buffer.Length, Buffer, 0, Buffer.Length);
                ReceiveBuffer = Buffer;
            }
        }

        /// <summary>
        /// Len is both the Len field and the number of data bytes sent, so Data needs at least Len
        /// bytes. The sent-frame event is raised only after the write succeeds.
        /// </summary>
        public override bool CanWrite(uint CobID, bool Extended, int Len, byte[] Data)
        {
            if (!ElveRel_Write(NewRecord(2, CobID, (byte)(Extended ? 1 : 0), Len, Data, Len)))
                return (false);

            Raise_OnSentCANframeEvent(CobID, Extended, (byte)Len, Data);
            return (true);
        }

        /// <summary>
        /// Runs on the acquisition thread, so an override or listener that blocks here stalls all
        /// reception, command responses included.
        /// </summary>
        protected virtual void DecodeRecordCan(uint valCOBID, bool Extended, byte Len, byte[] data, byte Error)
        {
            Raise_OnReceivedCANframeEvent(valCOBID, Extended, Len, data, Error);
        }

        private void AcqLoop()
        {
            while (AcqIsRunning)
            {
                // Wakes when WaitForData is set or after 100 ms, then drains ElveRel_Read until it
                // returns 0 or less.
                WaitForData.WaitOne(100);
                try
                {
                    uint Count;
                    byte[] Data;
                    // If a listener throws, the rest of that batch stays in RxBytes and is only
                    // split when the next data arrives.
                    while (ElveRel_Read(out Count, out Data) > 0)
                        SplitRecords(Data, (int)Count);
                }
                catch (Exception)
                {
                    // A listener that throws must not end the reading.
                }
            }
        }

        private void SplitRecords(byte[] Data, int Count)
        {
            for (int i = 0; i < Count; i++)
                RxBytes.Add(Data[i]);

            while (RxBytes.Count > 0)
            {
                // Resynchronises by dropping bytes until 0xA5 is followed by type 1 or 2. A lone
                // 0xA5 at the end is kept to await its type byte.
                if (RxBytes[0] != 0xA5 || (RxBytes.Count > 1 && RxBytes[1] != 1 && RxBytes[1] != 2))
                {
                    RxBytes.RemoveAt(0);
                    RxErrorCount++;
                    continue;
                }

                if (RxBytes.Count < 12)
                    break;
                // The record size comes from the Count field: a Count of 2 gives a 14-byte record,
                // and a partial record waits in RxBytes for more bytes.
                int Size = 12 + ((RxBytes[10] << 8) | RxBytes[11]);
                if (RxBytes.Count < Size)
                    break;

                byte[] Record = RxBytes.GetRange(0, Size).ToArray();
                RxBytes.RemoveRange(0, Size);

                if (Record[1] == 2)
                {
                    // CAN data is padded or cut to 8 bytes. The frame length is taken from byte 9,
                    // the low byte of Len, and the error from byte 7.
                    byte[] CanData = new byte[8];
                    Array.Copy(Record, 12, CanData, 0, Math.Min(8, Size - 12));
                    uint CobID = (uint)((Record[2] << 24) | (Record[3] << 16) | (Record[4] << 8) | Record[5]);
                    DecodeRecordCan(CobID, Record[6] != 0, Record[9], CanData, Record[7]);
                }
                else
                {
                    lock (ReceiveLock)
                    {
                        byte[] Buffer = new byte[ReceiveBuffer.Length + Size];
                        ReceiveBuffer.CopyTo(Buffer, 0);
                        Record.CopyTo(Buffer, ReceiveBuffer.Length);
                        ReceiveBuffer = Buffer;
                        Monitor.PulseAll(ReceiveLock);
                    }
                }
            }
        }

        /// <summary>
        /// Raises ElveRelStatusChanged; with AutoconnectElveRel set, a device that arrives while
        /// none is open is opened first: the first that Initialize lists.
        /// </summary>
        protected void OnElveRelStatusChanged(bool Added)
        {
            // Initialize is called again to get the current list. The event is raised either way,
            // even when the open fails.
            if (Added && _AutoconnectElveRel && !IsOpen())
            {
                string[] SerialNumbers;
                string[] Descriptions;
                if (Initialize(out SerialNumbers, out Descriptions) > 0)
                    OpenConnection(SerialNumbers[0]);
            }
            CallDelegateThreadSafeAsync(ElveRelStatusChanged, Added);
        }

        protected static void CallDelegateThreadSafeAsync(Delegate method, params object[] args)
        {
            TCANopenMng.CallDelegateThreadSafeAsync(method, args);
        }
    }
}
