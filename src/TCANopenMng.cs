/*
 * Runs a CANopen SDO client over a TCommDriver. It also receives domains that other nodes push to
 * this node, and it tracks which of the 128 node numbers are alive. Callers queue TCANrequest
 * objects in a shared list, and a background thread walks that list one request at a time, sending
 * the first frame of each transfer and timing out stalled ones. ReceivedCANframe, subscribed to
 * the driver, feeds replies into the matching requests and drives segmented transfers forward. A
 * request's Status is its life cycle: 0 waits to be sent, 1 to 100 is in progress, and above 100
 * it has finished with ReturnCode holding 0 or an abort code, which blocking calls such as ReadVar
 * and WriteVar poll. Node liveness is double-buffered: received frames set working flags that the
 * thread copies into a snapshot every HeartbeatTimeout milliseconds, raising DeviceStatusChanged
 * when the snapshot changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace VelneLin
{
    /// <summary>
    /// Frames it sends use the extended COB-ID prefix | DestNode &lt;&lt; 7 | NodeID, and replies
    /// are expected on 0x8000 | NodeID &lt;&lt; 7 | sender. With NodeID 3 and DestNode 5, a request
    /// goes out on 0x4283 and its answer comes back on 0x8185.
    /// </summary>
    public class TCANopenMng
    {

        public delegate void ReadLocalVarEventHandler(int VarAddress, int VarValue);
        public delegate void WriteLocalVarEventHandler(int VarAddress, int VarValue);
        public delegate void DeviceStatusChangedEventHandler();
        /// <summary>
        /// Signature of OnRequestCompleted; the argument is the finished request, whose Status is
        /// above 100.
        /// </summary>
        public delegate void EventHandlerRequestCompleted(TCANopenMng.TCANrequest req);

        // ----------------------------------------------------
        // Type definitions
        // ----------------------------------------------------

        #region Type Declarations
        public class TCANrequest
        {
            /// <summary>
            /// Peer node number, expected in 0..127 because it is shifted into bits 7 to 13 of
            /// COB-IDs and compared with the low 7 bits of received ones.
            /// </summary>
            public int DestNode;
            /// <summary>
            /// Object address packed as index &lt;&lt; 8 | subindex. Frames carry bits 8-15 in byte
            /// 1, bits 16-23 in byte 2 and bits 0-7 in byte 3, so 0x201003 travels as 10 20 03,
            /// which is index 0x2010, subindex 3.
            /// </summary>
            public int VarAddress;
            /// <summary>
            /// Payload buffer: 4 little-endian bytes for expedited transfers, the whole domain for
            /// Mode 10, and null for Mode 9 until the server announces the size. The reply handler
            /// uses this null to tell a domain upload from an expedited one.
            /// </summary>
            public byte[] Data = null;
            /// <summary>
            /// Byte offset of the next segment, growing by 7 per segment. Its parity (0, 7, 14, 21
            /// give 0, 1, 0, 1) supplies the SDO toggle bit, and RequestCompleted resets it to 0.
            /// </summary>
            public int NextDataPointer = 0;

            // when the transaction completes successfully ReturnCode is 0.
            // it contains an abort code in other cases
            public int ReturnCode = 0;  

            /// <summary>
            /// Values set in this class: 1 expedited read, 5 repeating read (1 | 4), 2 expedited
            /// write, 9 domain read, 10 domain write, 24 domain pushed to this node. Bit 4 keeps a
            /// finished request from being auto-removed; bit 2 marks writes, so a 0x60 confirmation
            /// starts sending data.
            /// </summary>
            public int Mode = 0;							// operating mode:
            /// <summary>
            /// 0 means queued and not sent; 1 to 100 means in progress, which for segmented
            /// transfers is one plus the percentage done. Values above 100 mean finished: 124
            /// aborted or cleared, 125 timed out, 126 refused for size, 127 completed.
            /// </summary>
            public int Status = 0;							// run time status (used only by multicast readers):
            /// <summary>
            /// Time the last frame for this request went out; the worker compares it with
            /// ResponseTimeout.
            /// </summary>
            public DateTime LastReqTime = new DateTime();	// last resend time

            /// <summary>
            /// Builds a Mode 10 segmented download. The array is stored, not copied, so changing
            /// its contents before the transfer ends changes what is sent; its length goes into the
            /// initiate frame.
            /// </summary>
            static public TCANrequest NewWriteDomainRequest(int DestNode, int Address, byte[] data)
            {
                TCANrequest retVal = new TCANrequest();
                retVal.DestNode = DestNode;
                retVal.VarAddress = Address;
                retVal.Data = data;
                retVal.Mode = 10;
                return retVal;
            }

            /// <summary>
            /// Builds a Mode 9 segmented upload. Data stays null so that the server's 0x41 size
            /// reply allocates the buffer.
            /// </summary>
            static public TCANrequest NewReadDomainRequest(int DestNode, int Address)
            {
                TCANrequest retVal = new TCANrequest();
                retVal.DestNode = DestNode;
                retVal.VarAddress = Address;
                retVal.Data = null;
                retVal.Mode = 9;
                return retVal;
            }

            /// <summary>
            /// Stores the low 32 bits of Value little-endian: 0x12345678 becomes 78 56 34 12, and
            /// higher bits are dropped.
            /// </summary>
            static public TCANrequest NewWriteExpeditRequest(int DestNode, int Address, long Value)
            {
                TCANrequest retVal = new TCANrequest();
                retVal.DestNode = DestNode;
                retVal.VarAddress = Address;
                retVal.Data = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    retVal.Data[i] = (byte)Value;
                    Value >>= 8;
                }
                retVal.Mode = 2;
                return retVal;
            }

            /// <summary>
            /// Builds an expedited read with a zeroed 4-byte buffer; Repeat sets bit 4, giving Mode
            /// 5.
            /// </summary>
            static public TCANrequest NewReadExpeditRequest(int DestNode, int Address, bool Repeat = false)
            {
                TCANrequest retVal = new TCANrequest();
                retVal.DestNode = DestNode;
                retVal.VarAddress = Address;
                retVal.Data = new byte[4];
                retVal.Mode = 1 | (Repeat ? 4 : 0);
                return retVal;
            }

            // conversion functions

            public Int32 GetValueAsInt32()
            {
                // Only a 4-byte buffer is decoded, through BitConverter in machine byte order.
                // Buffers of other sizes yield 0, and a null Data (a Mode 9 request before its
                // size reply) throws.
                if (Data.Length == 4)
                    return BitConverter.ToInt32(Data, 0);
                
                return 0;
            }

            /// <summary>
            /// Same 4-byte rule as GetValueAsInt32, read as unsigned.
            /// </summary>
            public UInt32 GetValueAsUInt32()
            {
                if (Data.Length == 4)
                    return BitConverter.ToUInt32(Data, 0);

                return 0;
            }

            /// <summary>
            /// Same 4-byte rule, reinterpreting the bytes as an IEEE single.
            /// </summary>
            public Single GetValueAsFloat32()
            {
                if (Data.Length == 4)
                    return BitConverter.ToSingle(Data, 0);
                
                return 0;
            }
        }
        #endregion

        // ----------------------------------------------------
        // Fields
        // ----------------------------------------------------

        #region Fields

        public int DelayBetweenMultipleReq;
        /// <summary>
        /// Backing field for DeviceStatusChanged; the worker hands it to
        /// CallDelegateThreadSafeAsync after a liveness snapshot changes.
        /// </summary>
        event DeviceStatusChangedEventHandler OnDeviceStatusChanged;

        // Public 

        public bool SmartAlive = true;
        /// <summary>
        /// A domain size at or above this many bytes is refused with abort 0x5040000 plus 5
        /// (0x5040005), whether it is announced by a server reply or by a pushed domain; nothing is
        /// allocated.
        /// </summary>
        public int MaxReceiveDomainLen = 104857600;          // 100Mb
        /// <summary>
        /// This node's own number. It fills the low 7 bits of each sent COB-ID and bits 7 to 13 of
        /// the COB-IDs accepted as replies, so it has to be set before traffic starts.
        /// </summary>
        public int NodeID { get; set; }
        public int HeartbeatRate = 2047;     // default value
        /// <summary>
        /// Liveness period in milliseconds. A node that falls silent is still reported alive for up
        /// to about two periods, because its last flag is first copied into the snapshot and only
        /// cleared one period later.
        /// </summary>
        public int HeartbeatTimeout = 2303;  // default value

        // Delegate called when devices goes online or offline

        public event DeviceStatusChangedEventHandler DeviceStatusChanged
        {
            // Lock-free subscribe: combine with the current list and publish it with
            // CompareExchange, retrying if another thread replaced the field in between, so
            // concurrent add and remove do not lose handlers.
            add
            {
                DeviceStatusChangedEventHandler newEventHandler;
                DeviceStatusChangedEventHandler oldEventHandler = OnDeviceStatusChanged;
                do
                {
                    newEventHandler = oldEventHandler;
                    DeviceStatusChangedEventHandler tmp = (DeviceStatusChangedEventHandler)System.Delegate.Combine(newEventHandler, value);
                    oldEventHandler = System.Threading.Interlocked.CompareExchange(ref OnDeviceStatusChanged, tmp, newEventHandler);
                } while (oldEventHandler != newEventHandler);
            }
            // Same retry loop, built on Delegate.Remove.
            remove
            {
                DeviceStatusChangedEventHandler newEventHandler;
                DeviceStatusChangedEventHandler oldEventHandler = OnDeviceStatusChanged;
                do
                {
                    newEventHandler = oldEventHandler;
                    DeviceStatusChangedEventHandler tmp = (DeviceStatusChangedEventHandler)System.Delegate.Remove(newEventHandler, value);
                    oldEventHandler = System.Threading.Interlocked.CompareExchange(ref OnDeviceStatusChanged, tmp, newEventHandler);
                } while (oldEventHandler != newEventHandler);
            }
        }

        // Private

        private int ResponseTimeout = 1000; // ms

        /// <summary>
        /// Held by the worker for each scheduling step and by SetDriver, so the driver cannot be
        /// swapped in the middle of a step.
        /// </summary>
        private object DriverLock = new object();
        /// <summary>
        /// Not null after construction, since SetDriver substitutes a new TCommDriver for null.
        /// </summary>
        private TCommDriver Driver;

        /// <summary>
        /// Runs RequestLoop; as a background thread it does not keep the process alive.
        /// </summary>
        private Thread TReader;
        /// <summary>
        /// Cleared by Quit or the finalizer and checked at each worker pass, so stopping can take a
        /// full pass, including a 1 s sleep.
        /// </summary>
        private bool ReaderLoop = true;

        /// <summary>
        /// Client-side queue served by the worker in order; code here locks the list object itself
        /// when reading or changing it.
        /// </summary>
        private List<TCANrequest> CANRequest = new List<TCANrequest>();
        /// <summary>
        /// Domains being pushed to this node, each created when the sender's 0x21 initiate frame
        /// arrives.
        /// </summary>
        private List<TCANrequest> ReceiveDomain = new List<TCANrequest>();
        /// <summary>
        /// When true, finished requests without the repeat bit, and finished pushed domains, are
        /// removed on each worker pass. Blocking callers keep their own reference, so their result
        /// survives removal.
        /// </summary>
        public bool AutoremoveExpiredRequests = true;

        /// <summary>
        /// Set by any frame heard from a node during the current period and cleared at each
        /// rollover.
        /// </summary>
        protected bool[] m_isAliveDeviceWork = new bool[128];
        /// <summary>
        /// Snapshot of the last full period, read by IsAlive. It is also the lock object guarding
        /// both arrays.
        /// </summary>
        protected bool[] m_isAliveDeviceImage = new bool[128];

        private DateTime m_CurrentTimeAlive;
        /// <summary>
        /// Start of the current liveness period, compared with the time of each worker pass.
        /// </summary>
        private DateTime m_StartTimeAlive;

        /// <summary>
        /// Raised through RequestCompleted when a request finishes by reply, abort or timeout,
        /// including domains pushed by other nodes (Mode 24). ClearRequestList ends requests
        /// without raising it.
        /// </summary>
        public event EventHandlerRequestCompleted OnRequestCompleted;

        #endregion

        // ----------------------------------------------------
        // Constructor and Destructor
        // ----------------------------------------------------

        public TCANopenMng(TCommDriver drv)
        {
            // The driver is attached before the thread starts, so the worker never finds Driver
            // null.
            SetDriver(drv);

            TReader = new Thread(RequestLoop);
            TReader.Name = "TCANopenMng_Thread";
            TReader.IsBackground = true;
            TReader.Start();
        }

        ~TCANopenMng()
        {
            // The finalizer only clears the flag; it does not wait for the thread.
            ReaderLoop = false;
        }

        public void Quit()
        {
            ReaderLoop = false;
            // Waits at most 1.5 s, since the worker may be inside a 1 s idle sleep. On exit its
            // finally block ends all queued requests with Status 124.
            TReader.Join(1500);
        }


        // ----------------------------------------------------
        // Request thread
        // ----------------------------------------------------

        public void SetDriver(TCommDriver drv)
        {
            // if no TCommDriver is provided, use the unconnected
            // driver, useful to avoid null pointer exceptions
            if (drv == null)
                drv = new TCommDriver();

            // Held so the worker cannot be mid-step while the handler moves and the heartbeat is
            // reset.
            lock (DriverLock)
            {
                // remove handler from previous TCommDriver
                // to avoid handling old CAN messages
                if (Driver != null)
                    Driver.OnReceivedCANframe -= ReceivedCANframe;

                // set new TCommDriver
                Driver = drv;
                // Removing before adding keeps a single subscription when the same driver is
                // passed in again.
                Driver.OnReceivedCANframe -= ReceivedCANframe;
                Driver.OnReceivedCANframe += ReceivedCANframe;

                // Liveness seen on the old bus says nothing about the new one, so both arrays
                // start over.
                ResetHeartbeat();
            }
        }

        /// <summary>
        /// Each pass rolls the liveness snapshot when due and lets HandlePendingRequests act on one
        /// queued request. It then raises DeviceStatusChanged outside the driver lock and prunes
        /// finished requests.
        /// </summary>
        private void RequestLoop()
        {
            bool notIdle;

            Debug.WriteLine("CANOpenMng::Workerthread: started");
            // A throw releases the waiting requests below, and the loop then starts again.
            while (ReaderLoop)
            {
                try
                {

                    while (ReaderLoop)
                    {
                        bool aliveDeviceChanged = false;
                        // notIdle starts true and is cleared when the pass did work (a rollover or
                        // a sent frame), so the 1 ms yield below happens only on passes that sent
                        // nothing.
                        notIdle = true;

                        lock (DriverLock)
                        {
                            m_CurrentTimeAlive = DateTime.Now;
                            // Milliseconds since the period began. With HeartbeatTimeout 2303, a
                            // pass at 2310 ms rolls over and restarts the period.
                            double TimeSpanCheckAlive = m_CurrentTimeAlive.Subtract(m_StartTimeAlive).TotalMilliseconds;

                            if (TimeSpanCheckAlive >= HeartbeatTimeout)
                            {
                                // Copy the work flags into the snapshot and clear them, noting
                                // whether any node changed state. ReceivedCANframe sets flags
                                // under the same lock, so a flag cannot land between the copy and
                                // the clear and be lost.
                                lock (m_isAliveDeviceImage)
                                {
                                    for (int x = 0; x < 128; x++)
                                    {
                                        if (m_isAliveDeviceImage[x] != m_isAliveDeviceWork[x]) 
                                            aliveDeviceChanged = true;
                                        m_isAliveDeviceImage[x] = m_isAliveDeviceWork[x];
                                        m_isAliveDeviceWork[x] = false;
                                    }
                                }

                                m_StartTimeAlive = DateTime.Now;
                                notIdle = false; // do not preempt thread
                            }

                            // True only when a frame was sent in this step.
                            if (HandlePendingRequests())
                                notIdle = false;

                            if (notIdle)
                                Thread.Sleep(1);

                            // Reused for the end-of-pass decision: while communication is closed,
                            // the worker sleeps 1 s per pass instead of spinning.
                            notIdle = !Driver.IsCommunicationOpen();
                        }

                        if (aliveDeviceChanged)
                        {
                            // no handled event call in lock !!
                            CallDelegateThreadSafeAsync(OnDeviceStatusChanged);
                        }

                        // These scans run outside the driver lock. The i-- compensates for the
                        // shift after RemoveRequest, which also moves the round-robin cursor back
                        // when needed.
                        if (AutoremoveExpiredRequests)
                        {
                            // rimuove eventuali elementi di CanReq che sono scaduti
                            lock (CANRequest)
                            {
                                for (int i = 0; i < CANRequest.Count; i++)
                                {
                                    // Bit 4 (Mode 5) keeps repeating readers, which
                                    // HandlePendingRequests re-arms itself.
                                    if (CANRequest[i].Status > 100 && (CANRequest[i].Mode & 4) == 0)
                                    {
                                        RemoveRequest(CANRequest[i]);
                                        i--;
                                    }
                                }
                            }

                            // rimuove eventuali elementi di ReceiveDomain che sono scaduti
                            lock (ReceiveDomain)
                            {
                                for (int i = 0; i < ReceiveDomain.Count; i++)
                                {
                                    // Pushed domains are pruned once finished, whatever their
                                    // mode.
                                    if (ReceiveDomain[i].Status > 100)
                                    {
                                        RemoveRequest(ReceiveDomain[i]);
                                        i--;
                                    }
                                }
                            }
                        }

                        if (notIdle)
                            Thread.Sleep(1000); // intervallo tra una lettura e l'altra
                    }
                }
                catch (ThreadAbortException)
                {
                    // ignore -> quit thread
                }
                catch (Exception ex)
                {
                    // Debug.WriteLine is compiled only in DEBUG builds. Otherwise the only sign of
                    // the failure is the 0x8000000 ReturnCode on the waiting requests that get
                    // released.
                    Debug.WriteLine(ex.ToString());
                }
                finally
                {
                    // Make sure all threads are released
                    ClearRequestList();
                }
            }

            Debug.WriteLine("CANOpenMng::Workerthread: ended.");
        }

        /// <summary>
        /// When the delegate's Target is a Form needing a thread switch, BeginInvoke queues the
        /// call on the UI thread and returns at once. Otherwise DynamicInvoke runs it
        /// synchronously, and a handler's exception, wrapped in TargetInvocationException, reaches
        /// the caller; on the worker that is RequestLoop's catch, which ends all queued requests.
        /// For a multicast delegate, Target belongs to the last handler added, so that handler
        /// alone decides the route.
        /// </summary>
        public static void CallDelegateThreadSafeAsync(Delegate method, params object[] args)
        {
            // An event with no subscribers is null, so nothing is raised.
            if (method == null)
                return;

            // Anonymous methods. This is still a main thread that we're using here, not a thread pool.
            if (method.Target is System.Windows.Forms.Form)
            {
                System.Windows.Forms.Form form = (System.Windows.Forms.Form)method.Target;

                if (form.InvokeRequired)
                    form.BeginInvoke(method, args);
                else
                    method.DynamicInvoke(args);
            }
            else
            {
                method.DynamicInvoke(args);
            }				
        }

        // ----------------------------------------------------
        // Heartbeat
        // ----------------------------------------------------

        private void ResetHeartbeat()
        {
            // Marks every node offline and restarts the period, so after a driver change a node
            // reappears only after the first rollover in which it was heard.
            for (int i = 0; i < 128; i++)
            {
                m_isAliveDeviceImage[i] = false;
                m_isAliveDeviceWork[i] = false;
            }

            m_StartTimeAlive = DateTime.Now;
        }

        /// <summary>
        /// Answers from the snapshot of the last finished period, not from frames seen so far in
        /// the current one. A closed bus or a number outside 0..127 gives false.
        /// </summary>
        public bool IsAlive(int nodeID)
        {
            if (!Driver.IsCommunicationOpen())
                return false;

            if (nodeID < 0 || nodeID >= m_isAliveDeviceImage.Length)
                return false;

            bool alive;
            lock (m_isAliveDeviceImage)
            {
                alive = m_isAliveDeviceImage[nodeID];
            }

            return alive;
        }

        // ----------------------------------------------------
        // Public data methods
        // ----------------------------------------------------

        public void ReceivedCANframe(uint valCOBID, bool Extended, byte Len, byte[] data, byte Error)
        {
#warning CANFrame Extended flag ignored
            // Driver callback for each received frame. The lists and liveness arrays it touches
            // are taken under their locks, since it may run on a thread other than the worker.
            int DestDevice, N;

            // Frames flagged with an error are dropped before any liveness or transfer handling.
            if (Error != 0)
                return;

            int cmd = data[0];

            // With SmartAlive, SDO traffic in either direction (prefix 0x8000 or 0x4000, any
            // receiver) and MPDO frames on 0x10000 | sender also count as signs of life, with the
            // sender in the low 7 bits. For example, 0x8185 masks to 0x8000 and marks node 5.
            if (SmartAlive)
            {
                if ((valCOBID & 0xFFFFC000) == 0x8000 ||
                    (valCOBID & 0xFFFFC000) == 0x4000 ||
                    (valCOBID & 0xFFFFFF80) == 0x10000)
                {
                    DestDevice = (int)valCOBID & 0x7f;

                    lock (m_isAliveDeviceImage)
                    {
                        m_isAliveDeviceWork[DestDevice] = true;
                    }
                }
            }

            // Passes the frame to the transfer logic, which filters by COB-ID itself.
            HandlePendingRequests(valCOBID, Len, data);


            // Handle Heartbeat

            if ((valCOBID & 0xFFFFFF80) == 0x700)
            {
                // Standard heartbeat COB-ID 0x700 + node, so 0x705 marks node 5.
                N = (int)valCOBID & 0x7f;
                lock (m_isAliveDeviceImage)
                {
                    m_isAliveDeviceWork[N] = true;
                }
            }
        }

        // ----------------------------------------------------
        // Write a variable 
        // ----------------------------------------------------

        public int WriteVarMPDO(int DestNode, int VarAddress, long Value)
        {
            // Multiplexed PDO sent on 0x10000 | NodeID. Byte 0 is 0x80 plus the 7-bit target node,
            // bytes 1-3 the address as in SDO frames, and bytes 4-7 the low 32 bits of Value. No
            // reply is awaited: the result is 0 if the driver accepted the frame, 0x8000000
            // otherwise.
            byte[] data = new byte[8];

            data[0] = (byte)(0x80 | (DestNode & 0x7f));
            data[1] = (byte)(VarAddress >> 8);
            data[2] = (byte)(VarAddress >> 16);
            data[3] = (byte)VarAddress;

            for (int i = 0; i < 4; i++)
            {
                data[4 + i] = (byte)Value;
                Value >>= 8;
            }

            if (Driver.CanWrite((uint)(0x10000 | NodeID), true, data.Length, data))
                return 0;
            else
                return 0x8000000;
        }

        public int WriteMBVarMPDO(int DestNode, int VarAddress, long Value)
        {
            // The MB variants add 0x550000 to the address, which raises the index by 0x5500:
            // VarAddress 0x0102 goes out as 0x550102.
            return WriteVarMPDO(DestNode, 0x550000 + VarAddress, Value);
        }

        public int WriteVar(int DestNode, int VarAddress, long Value)
        {
            // Normal Transfer

            TCANrequest Req = WriteVarSDOReq(DestNode, VarAddress, Value);

            // Busy-waits in 1 ms steps with no limit of its own. The request ends through a reply,
            // the worker's 1000 ms response timeout, or ClearRequestList.
            while (Req.Status <= 100) { Thread.Sleep(1); }

            // If auto-removal already took the request, this call finds nothing and does nothing.
            RemoveRequest(Req);

            return Req.ReturnCode;
        }

        public int WriteMBVar(int DestNode, int VarAddress, long Value)
        {
            return WriteVar(DestNode, 0x550000 + VarAddress, Value);
        }

        // ----------------------------------------------------
        // Read a variable 
        // ----------------------------------------------------

        public int ReadVar(int DestNode, int VarAddress, ref int Value)
        {
            // Normal Transfer

            TCANrequest Req = ReadVarSDOReq(DestNode, VarAddress);

            // Same wait as WriteVar. On success the 4-byte buffer is decoded in machine byte
            // order; on failure Value is left untouched.
            while (Req.Status <= 100) { Thread.Sleep(1); }
            if (Req.ReturnCode == 0)
                Value = BitConverter.ToInt32(Req.Data, 0);

            RemoveRequest(Req);

            return Req.ReturnCode;
        }

        public int ReadMBVar(int DestNode, int VarAddress, ref int Value)
        {
            return this.ReadVar(DestNode, 0x550000 + VarAddress, ref Value);
        }

        public void SendReadVarSDOReq(int DestNode, int VarAddress)
        {
            // Sends a bare upload request without queuing a TCANrequest, and the send result is
            // discarded. Its reply is processed only if a queued request for that node and address
            // is in progress.
            ReadVarSDO_msg(DestNode, VarAddress);
        }

        // ----------------------------------------------------
        // Request management
        // ----------------------------------------------------

        private TCANrequest FindRequest(int DestNode, int Address, int Mode)
        {
            // Returns the first request with the same node, address and mode, or null.
            TCANrequest CanReq = null;
            lock (CANRequest)
            {
                CanReq = CANRequest.Find(r => r.DestNode == DestNode && r.VarAddress == Address && r.Mode == Mode);
            }
            return CanReq;
        }

        public List<TCANrequest> GetRequestList()
        {
            // Returns the live list, not a copy. This class locks on that list object, so callers
            // iterating it should do the same.
            return CANRequest;
        }

        /// <summary>
        /// Round-robin cursor into CANRequest for HandlePendingRequests. It stays on a request
        /// while that request is in progress, so queued transfers run one after another.
        /// </summary>
        private int CANRequestNextItem = 0;

        public void RemoveRequest(TCANrequest Req)
        {
            int itemIndex;

            lock (CANRequest)
            {
                itemIndex = CANRequest.IndexOf(Req);
                if (itemIndex >= 0)
                {
                    // Keeps the cursor on the same next item. With the cursor at 3, removing index
                    // 1 shifts later items left, and the cursor becomes 2.
                    if (CANRequestNextItem > itemIndex)
                        CANRequestNextItem--;

                    CANRequest.Remove(Req);
                }
            }

            lock (ReceiveDomain)
            {
                // Pushed domains live in ReceiveDomain and all others in CANRequest; List.Remove
                // simply returns false where the item is absent.
                ReceiveDomain.Remove(Req);
            }
        }

        public void ClearRequestList()
        {
            // Ends every request without raising OnRequestCompleted. Status 124 wakes anyone
            // polling, and both lists are emptied.
            lock (CANRequest)
            {
                foreach (TCANrequest Req in CANRequest)
                {
                    // A request still waiting ends with the general error, not as a success.
                    if (Req.Status <= 100)
                        Req.ReturnCode = 0x8000000;
                    Req.Status = 124;
                }

                CANRequest.Clear();
            }

            lock (ReceiveDomain)
            {
                // Pushed domains are marked 124 with their ReturnCode unchanged.
                foreach (TCANrequest Req in ReceiveDomain)
                    Req.Status = 124;

                ReceiveDomain.Clear();
            }
        }

        private TCANrequest AddRequest(TCANrequest Req)
        {
            // A finished request with the same node, address and mode is re-armed (new data,
            // Status 0) and returned in place of Req. Otherwise Req is appended, so a matching
            // request still in progress does not prevent a duplicate. FindRequest re-locks the
            // same list, which Monitor allows on the same thread.
            lock (CANRequest)
            {
                TCANrequest CanReq = FindRequest(Req.DestNode, Req.VarAddress, Req.Mode);
                if (CanReq != null && (CanReq.Status > 100))
                {
                    CanReq.Mode = Req.Mode;
                    CanReq.Data = Req.Data;
                    CanReq.Status = 0;

                    Req = CanReq;
                }
                else
                {
                    CANRequest.Add(Req);
                }
            }

            return Req;
        }

        public TCANrequest AddMultipleReadMBVar(int DestNode, int VarAddress)
        {
            // Same 0x550000 address offset as WriteMBVar.
            return AddMultipleReadVar(DestNode, 0x550000 + VarAddress);
        }

        public TCANrequest AddMultipleReadVar(int DestNode, int VarAddress)
        {
            // Registers a repeating read (Mode 5) once per node and address, returning an existing
            // one instead of adding a second. The worker re-sends it on each pass over the queue,
            // and Data holds the latest value. It stays until RemoveRequest or ClearRequestList.
            TCANrequest CanReq = null;
            lock (CANRequest)
            {
                CanReq = CANRequest.Find(r => r.DestNode == DestNode && r.VarAddress == VarAddress && r.Mode == 5);
                if (CanReq == null)
                {
                    CanReq = TCANrequest.NewReadExpeditRequest(DestNode, VarAddress, false);
                    CanReq.Mode = 5;

                    CANRequest.Add(CanReq);
                }
            }

            return CanReq;
        }

        public TCANrequest WriteVarSDOReq(int DestNode, int VarAddress, long Value)
        {
            // Queues an expedited write without waiting. The caller watches Status or
            // OnRequestCompleted, and must remove the request unless auto-removal does.
            TCANrequest CanReq = TCANrequest.NewWriteExpeditRequest(DestNode, VarAddress, Value);
            lock (CANRequest) { CANRequest.Add(CanReq); }

            return CanReq;
        }

        public TCANrequest ReadVarSDOReq(int DestNode, int VarAddress)
        {
            // Queues an expedited read without waiting; the value is in Data once Status reaches
            // 127.
            TCANrequest CanReq = TCANrequest.NewReadExpeditRequest(DestNode, VarAddress, false);
            lock (CANRequest) { CANRequest.Add(CanReq); }

            return CanReq;
        }

        private bool WriteVarSDO_msg(int DestNode, int VarAddress, long Value)
        {
            // Builds a 0x23 expedited download with 4 data bytes and sends it at once, bypassing
            // the queue and reply tracking.
            byte[] data = new byte[8];

            data[0] = 0x23;
            data[1] = (byte)(VarAddress >> 8);
            data[2] = (byte)(VarAddress >> 16);
            data[3] = (byte)VarAddress;

            for (int i = 0; i < 4; i++)
            {
                data[4 + i] = (byte)Value;
                Value >>= 8;
            }

            return Driver.CanWrite(0x4000 | (uint)DestNode << 7 | (uint)NodeID, true, data.Length, data);
        }

        private bool ReadVarSDO_msg(int DestNode, int VarAddress)
        {
            // Sends a 0x40 upload initiate at once; the result is whether the driver accepted the
            // frame.
            byte[] data = new byte[8];

            data[0] = 0x40;
            data[1] = (byte)(VarAddress >> 8);
            data[2] = (byte)(VarAddress >> 16);
            data[3] = (byte)VarAddress;

            return Driver.CanWrite(0x4000 | (uint)DestNode << 7 | (uint)NodeID, true, data.Length, data);
        }

        // ----------------------------------------------------
        // Write and read a variable in tabular form
        // ----------------------------------------------------

        public TCANrequest WriteDomainAsync(int DestNode, int VarAddress, byte[] data)
        {
            // Queues a segmented download; completion shows in Status and OnRequestCompleted.
            TCANrequest Req = TCANrequest.NewWriteDomainRequest(DestNode, VarAddress, data);
            lock (CANRequest) { CANRequest.Add(Req); }

            return Req;
        }

        public TCANrequest ReadDomainAsync(int DestNode, int VarAddress)
        {
            // Queues a segmented upload; Data is later sized to the length the server announces.
            TCANrequest Req = TCANrequest.NewReadDomainRequest(DestNode, VarAddress);
            lock (CANRequest) { CANRequest.Add(Req); }

            return Req;
        }

        // ------------------------------------------------------------------
        // Handle pending requests
        // ------------------------------------------------------------------

        private bool HandlePendingRequests()
        {
            // check the time out of all handled receive requests
            lock (ReceiveDomain)
            {
                // Timeouts of pushed domains are checked on every call, independent of the cursor.
                // A stalled one is aborted toward its sender on the 0x8000 prefix.
                foreach (TCANrequest Req in ReceiveDomain)
                {
                    if (Req.Status > 0 && Req.Status <= 100)
                    {
                        TimeSpan span = DateTime.Now - Req.LastReqTime;
                        if (span.TotalMilliseconds > ResponseTimeout)
                        {
                            Req.ReturnCode = 0x5040000;
                            SendAbortMessage(0x8000, Req.DestNode, Req.VarAddress, Req.ReturnCode);
                            Req.Status = 125; // 125 = time out
                            RequestCompleted(Req);
                        }
                    }
                }
            }

            // A cursor past the end means one pass is complete: reset it and pause
            // DelayBetweenMultipleReq ms before the next pass. With an empty queue this happens on
            // every call.
            bool isResetRequestNextItem = false;
            lock (CANRequest)
            {
                if (CANRequestNextItem >= CANRequest.Count)
                {
                    CANRequestNextItem = 0;
                    isResetRequestNextItem = true;
                }
            }

            if (isResetRequestNextItem)
            {
                Thread.Sleep(DelayBetweenMultipleReq); //wait a little time between multiple requests series
                return false;
            }

            lock (CANRequest)
            {
                // Re-checks under a new lock, because the list may have shrunk since the first
                // check.
                if (CANRequest.Count == 0)
                    return false;

                if (CANRequestNextItem >= CANRequest.Count)
                    CANRequestNextItem = 0;

                // Only one request is examined per call. The cursor moves only past finished
                // requests, so an in-progress request is revisited until it ends.
                TCANrequest Req = CANRequest[CANRequestNextItem];
                // Domain download start: a 0x21 initiate (segmented, size given) with Data.Length
                // little-endian in bytes 4-7. Segments follow from HandleSingleRequest once the
                // server confirms with 0x60.
                if (Req.Status == 0 && Req.Mode == 10)
                {
                    byte[] data = new byte[8];
                    data[0] = 0x21;
                    data[1] = (byte)(Req.VarAddress >> 8);
                    data[2] = (byte)(Req.VarAddress >> 16);
                    data[3] = (byte)Req.VarAddress;
                    int Lenght = Req.Data.Length;
                    for (int i = 0; i < 4; i++)
                    {
                        data[4 + i] = (byte)Lenght;
                        Lenght >>= 8;
                    }
                    Req.Status = 1;
                    Req.LastReqTime = DateTime.Now;

                    Driver.CanWrite(0x4000 | (uint)Req.DestNode << 7 | (uint)NodeID, true, data.Length, data);

                    return true;
                }
                else if (Req.Status == 0 && Req.Mode == 9)
                {
                    // Domain upload start: 0x40 with Data still null, so the server's 0x41 size
                    // reply allocates the buffer.
                    byte[] data = new byte[8];

                    data[0] = 0x40;
                    data[1] = (byte)(Req.VarAddress >> 8);
                    data[2] = (byte)(Req.VarAddress >> 16);
                    data[3] = (byte)Req.VarAddress;
                    Req.Status = 1;
                    Req.LastReqTime = DateTime.Now;

                    Driver.CanWrite(0x4000 | (uint)Req.DestNode << 7 | (uint)NodeID, true, data.Length, data);

                    return true;
                }
                else if (Req.Status > 100 && Req.Mode == 5)
                {
                    // A finished repeating read is re-armed and skipped for this pass. It is sent
                    // again when the cursor next reaches it, and meanwhile Data keeps the last
                    // value.
                    CANRequestNextItem++;
                    Req.Status = 0;
                }
                else if ((Req.Status == 0 && Req.Mode == 1) ||
                         (Req.Status == 0 && Req.Mode == 5))
                {
                    // Expedited read: a 0x40 upload initiate, answered by a 0x4x expedited reply
                    // that is copied into the 4-byte Data.
                    byte[] data = new byte[8];

                    data[0] = 0x40;
                    data[1] = (byte)(Req.VarAddress >> 8);
                    data[2] = (byte)(Req.VarAddress >> 16);
                    data[3] = (byte)Req.VarAddress;
                    Req.Status = 1;
                    Req.LastReqTime = DateTime.Now;

                    Driver.CanWrite(0x4000 | (uint)Req.DestNode << 7 | (uint)NodeID, true, data.Length, data);

                    return true;
                }
                else if (Req.Status == 0 && Req.Mode == 2)
                {
                    // Expedited write 0x23 with the 4 stored bytes. NextDataPointer 5 lies past
                    // the 4-byte buffer, so when the server confirms with 0x60,
                    // HandleSingleRequest's retry step finds 4 - 5 < 0 and completes the request
                    // instead of sending a segment.
                    byte[] data = new byte[8];

                    data[0] = 0x23;
                    data[1] = (byte)(Req.VarAddress >> 8);
                    data[2] = (byte)(Req.VarAddress >> 16);
                    data[3] = (byte)Req.VarAddress;
                    for (int i = 0; i < 4; i++)
                    {
                        data[4 + i] = Req.Data[i];
                    }
                    Req.NextDataPointer = 5;
                    Req.Status = 1;
                    Req.LastReqTime = DateTime.Now;

                    Driver.CanWrite(0x4000 | (uint)Req.DestNode << 7 | (uint)NodeID, true, data.Length, data);

                    return true;
                }
                else if (Req.Status > 0 && Req.Status <= 100)
                {
                    // More than ResponseTimeout ms since the last frame aborts the transfer toward
                    // the server with 0x5040000 and ends it with Status 125.
                    TimeSpan span = DateTime.Now - Req.LastReqTime;
                    if (span.TotalMilliseconds > ResponseTimeout)
                    {
                        Req.ReturnCode = 0x5040000;
                        SendAbortMessage(0x4000, Req.DestNode, Req.VarAddress, Req.ReturnCode);
                        Req.Status = 125; //125 = time out
                        RequestCompleted(Req);
                    }
                }
                else
                {
                    // A finished request that does not repeat: move on. It stays in the list until
                    // removed.
                    CANRequestNextItem++;
                }

                return false;
            }
        }

        private void HandlePendingRequests(uint valCOBID, byte Len, byte[] data)
        {
#warning CANFrame Extended flag ignored
            // Frames to this node on the 0x8000 prefix are server answers to its own requests.
            // Frames on 0x4000 are another node downloading a domain to this node, which answers
            // as the server on the 0x8000 prefix.
            int DestDevice, AbsoluteOffset;

            if ((valCOBID & 0xFFFFFF80) == (0x8000 | (uint)NodeID << 7))
            {
                DestDevice = (int)valCOBID & 0x7f;

                lock (CANRequest)
                {
                    // Each in-progress request for the sending node sees the frame, and
                    // HandleSingleRequest matches by address where the frame carries one. Replies
                    // go back with prefix 0x4000.
                    foreach (TCANrequest Req in CANRequest)
                    {
                        if (Req.Status > 0 && Req.Status <= 100 && Req.DestNode == DestDevice)
                        {
                            HandleSingleRequest(0x4000, Req, Len, data);
                        }
                    }
                }
            }

            if ((valCOBID & 0xFFFFFF80) == (0x4000 | (uint)NodeID << 7))
            {
                DestDevice = (int)valCOBID & 0x7f;


                lock (ReceiveDomain)
                {
                    foreach (TCANrequest Req in ReceiveDomain)
                    {
                        // Only full 8-byte frames are handled. Once an entry consumes the frame,
                        // Len becomes 0, so later entries and the initiate check below skip it.
                        if (Req.Status > 0 && Req.Status <= 100 && Len == 8 && Req.DestNode == DestDevice)
                        {
                            // Expected toggle from the offset parity: 0 for the first segment,
                            // 0x10 for the second, and so on.
                            byte T = (byte)((Req.NextDataPointer & 1) << 4);

                            if (data[0] == 0x80)
                            {
                                // The sender aborted. A code of 0 is stored as 0x8000000 so that
                                // ReturnCode 0 keeps meaning success.
                                Req.ReturnCode = BitConverter.ToInt32(data, 4);
                                if (Req.ReturnCode == 0) Req.ReturnCode = 0x8000000;
                                Req.Status = 124; //124 = termination
                                RequestCompleted(Req);
                                Len = 0;
                            }
                            else if ((data[0] & 0xF0) == T)
                            {
                                // Copies at most the bytes still missing, so padding in a short
                                // last segment is ignored. Completion follows the announced
                                // length, not the segment's last-segment bit.
                                Len = (byte)Math.Min(7, Req.Data.Length - Req.NextDataPointer);
                                Array.Copy(data, 1, Req.Data, Req.NextDataPointer, Len);

                                // Progress is taken before the offset moves: a 1000-byte domain at
                                // offset 700 gives 1 + 70 = 71, capped at 100.
                                Req.Status = 1 + Req.NextDataPointer * 100 / Math.Max(1, Req.Data.Length);
                                if (Req.Status > 100) Req.Status = 100;

                                data = new byte[8];
                                // Segment acknowledgement 0x20 carrying the same toggle as the
                                // received segment.
                                data[0] = (byte)((Req.NextDataPointer & 1) << 4);
                                data[0] |= 0x20;

                                Req.LastReqTime = DateTime.Now;

                                Driver.CanWrite(0x8000 | (uint)Req.DestNode << 7 | (uint)NodeID, true, data.Length, data);

                                Req.NextDataPointer += 7;
                                // For a 10-byte domain, the offset is 7 with 3 bytes left after
                                // the first segment, then 14 after the second, which completes the
                                // transfer with 127.
                                if ((Req.Data.Length - Req.NextDataPointer) <= 0)
                                {
                                    Req.ReturnCode = 0;
                                    Req.Status = 127; //127 = request completed
                                    RequestCompleted(Req);
                                }
                                Len = 0;
                            }
                            else
                            {
                                // Wrong toggle: the transfer is aborted with 0x5030000.
                                Req.ReturnCode = 0x5030000;
                                SendAbortMessage(0x8000, Req.DestNode, Req.VarAddress, Req.ReturnCode);
                                Req.Status = 124; //124 = termination
                                RequestCompleted(Req);
                                Len = 0;
                            }
                        }
                    }

                    // An unconsumed 0x21 starts a new domain download with its size given. The
                    // entry is added before the size check, so a refused one also sits in
                    // ReceiveDomain with Status 126 until pruned.
                    if (Len == 8 && data[0] == 0x21)
                    {
                        // Unpacks the address bytes back into index << 8 | subindex, mirroring how
                        // frames are built here.
                        AbsoluteOffset = (data[1] << 8 | data[2] << 16 | data[3]);

                        TCANrequest Req = new TCANrequest();
                        Req.Mode = 24; // 24 = ricezione dominio
                        Req.VarAddress = AbsoluteOffset;
                        Req.DestNode = DestDevice; // slave sender
                        Req.LastReqTime = DateTime.Now;
                        ReceiveDomain.Add(Req);

                        UInt32 L = BitConverter.ToUInt32(data, 4);
                        if (L < MaxReceiveDomainLen)
                        {
                            // Accepted: allocate the buffer and answer 0x60 with the address so
                            // that the sender begins its segments.
                            Req.Data = new byte[L];
                            Req.NextDataPointer = 0;
                            Req.Status = 1;

                            data = new byte[8];
                            data[0] = 0x60;
                            data[1] = (byte)(Req.VarAddress >> 8);
                            data[2] = (byte)(Req.VarAddress >> 16);
                            data[3] = (byte)Req.VarAddress;

                            Driver.CanWrite(0x8000 | (uint)Req.DestNode << 7 | (uint)NodeID, true, data.Length, data);
                        }
                        else
                        {
                            // Size too large: abort with the out-of-memory code and end the entry
                            // with 126.
                            Req.ReturnCode = 0x5040005;
                            SendAbortMessage(0x8000, Req.DestNode, Req.VarAddress, Req.ReturnCode);
                            Req.Status = 126; //126 = error
                            RequestCompleted(Req);
                        }
                    }
                }
            }
        }

        private void HandleSingleRequest(int COBidPrefix, TCANrequest req, int Len, byte[] data)
        {
            // Toggle expected in this reply, from the parity of the current offset.
            byte T = (byte)((req.NextDataPointer & 1) << 4);
            bool retry = false;
            bool ReqNext = false;

            // The server aborted this address.
            if (Len == 8 && data[0] == 0x80 && req.VarAddress == (data[1] << 8 | data[2] << 16 | data[3]))
            {
                req.ReturnCode = BitConverter.ToInt32(data, 4);
                if (req.ReturnCode == 0) req.ReturnCode = 0x8000000;
                req.Status = 124; //124 = termination
                RequestCompleted(req);
            }
            else if (Len >= 4 && data[0] == 0x60 && (req.Mode & 2) != 0 && req.VarAddress == (data[1] << 8 | data[2] << 16 | data[3]) && req.Data != null)
            {
                // Download initiate confirmed, for writes only (bit 2 of Mode). The retry step
                // then either sends the first segment or, for Mode 2, completes the request.
                retry = true;
            }
            else if (Len >= 8 && data[0] == 0x41 && req.VarAddress == (data[1] << 8 | data[2] << 16 | data[3]) && req.Data == null)
            {
                // Upload initiate with size, for a request whose Data is null (Mode 9): allocate
                // the announced length.
                UInt32 L = BitConverter.ToUInt32(data, 4);

                if (L < MaxReceiveDomainLen)
                {
                    req.Data = new byte[L];
                    req.NextDataPointer = 0;
                    req.Status = 1; //1+100*NextPointer/Lenght

                    // Then ask for the first segment, with toggle 0.
                    ReqNext = true;
                }
                else
                {
                    req.ReturnCode = 0x5040005;
                    SendAbortMessage(COBidPrefix, req.DestNode, req.VarAddress, req.ReturnCode);
                    req.Status = 126; //126 = error
                    RequestCompleted(req);
                }
            }
            else if (Len >= 5 && (data[0] & 0xF2) == 0x42 && req.VarAddress == (data[1] << 8 | data[2] << 16 | data[3]) && req.Data != null)
            {
                int Lenght;
                // Expedited upload reply. With the size bit set, bits 2-3 give the unused bytes,
                // so 0x43 carries 4 bytes, 0x47 3, 0x4B 2 and 0x4F 1. Without it, every byte after
                // the address counts. The copy is clamped to Data, and bytes beyond it keep their
                // previous contents.
                if ((data[0] & 1) != 0) Lenght = 4 - ((data[0] & 0xf) >> 2);
                else Lenght = Len - 4;

                Lenght = Math.Min(Lenght, Math.Min(req.Data.Length, data.Length - 4));
                if (Lenght < 0) Lenght = 0;

                Array.Copy(data, 4, req.Data, 0, Lenght);
                req.ReturnCode = 0;
                req.Status = 127; //127 = request completed
                RequestCompleted(req);
            }
            else if (Len >= 1 && (data[0] & 0xe0) == 0x20) // 0x20..0x3F
            {
                // From a server, 0x20..0x3F acknowledges a download segment. A null Data or a
                // toggle mismatch aborts with 0x5030000; otherwise the offset moves by 7 and retry
                // sends the next segment.
                if (req.Data == null || (data[0] & 0x10) != T)
                {
                    req.ReturnCode = 0x5030000;
                    SendAbortMessage(COBidPrefix, req.DestNode, req.VarAddress, req.ReturnCode);
                    req.Status = 124; //124 = termination
                    RequestCompleted(req); 
                }
                else
                {
                    retry = true;
                    req.NextDataPointer += 7;
                }
            }
            else if (Len >= 1 && (data[0] & 0xe0) == 0x00) // 0x00..0x1F
            {
                // Upload segment from the server, subject to the same null-Data and toggle checks.
                if (req.Data == null || (data[0] & 0x10) != T)
                {
                    req.ReturnCode = 0x5030000;
                    SendAbortMessage(COBidPrefix, req.DestNode, req.VarAddress, req.ReturnCode);
                    req.Status = 124; //124 = termination
                    RequestCompleted(req); 
                }
                else
                {
                    int BytesToCopy = Len - 1;

                    // Up to 7 bytes, limited to what still fits in Data.
                    BytesToCopy = Math.Min(Math.Min(Len, data.Length) - 1, req.Data.Length - req.NextDataPointer);
                    if (BytesToCopy < 0) BytesToCopy = 0;

                    // Progress uses the offset before this segment, so offset 70 of a 100-byte
                    // domain gives 71.
                    req.Status = 1 + req.NextDataPointer * 100 / Math.Max(1, req.Data.Length);
                    if (req.Status > 100) req.Status = 100;

                    Array.Copy(data, 1, req.Data, req.NextDataPointer, BytesToCopy);
                    req.NextDataPointer += 7;

                    // Bit 0 clear means the server has more segments. If more are announced but
                    // this segment was short or the buffer is already full, the sizes disagree and
                    // the transfer aborts with 0x8000000; otherwise ReqNext asks for the next
                    // segment. Bit 0 set completes the transfer.
                    bool inlcompleto = ((data[0] & 1) == 0);
                    if (inlcompleto && (BytesToCopy != 7 || req.NextDataPointer >= req.Data.Length))
                    {
                        req.ReturnCode = 0x8000000;
                        SendAbortMessage(COBidPrefix, req.DestNode, req.VarAddress, req.ReturnCode);
                        req.Status = 124; //124 = termination
                        RequestCompleted(req);
                    }
                    else if (inlcompleto)
                    {
                        ReqNext = true;
                    }
                    else
                    {
                        req.ReturnCode = 0;
                        req.Status = 127; //127 = request completed
                        RequestCompleted(req);
                    }
                }
            }

            if (retry)
            {
                Len = (byte)Math.Min(7, req.Data.Length - req.NextDataPointer);
                // Completion needs the offset strictly past the end. When the offset lands exactly
                // on the end, an empty last segment 0x0F is sent: a 14-byte domain reaches offset
                // 14 after two full segments.
                if ((req.Data.Length - req.NextDataPointer) < 0)
                {
                    req.ReturnCode = 0;
                    req.Status = 127; //127 = request completed
                    RequestCompleted(req);
                }
                else
                {
                    req.Status = 1 + req.NextDataPointer * 100 / Math.Max(1, req.Data.Length);
                    if (req.Status > 100) req.Status = 100;

                    data = new byte[8];
                    // Segment header: toggle in bit 4, unused count in bits 1-3, last-segment flag
                    // in bit 0. For 3 bytes at offset 7: 0x10 | 4 << 1 | 1 = 0x19.
                    data[0] = (byte)((req.NextDataPointer & 1) << 4);
                    data[0] |= (byte)((7 - Len) << 1);
                    if (Len < 7) data[0] |= 0x01;

                    Array.Copy(req.Data, req.NextDataPointer, data, 1, Len);
                    req.LastReqTime = DateTime.Now;

                    Driver.CanWrite((uint)COBidPrefix | (uint)req.DestNode << 7 | (uint)NodeID, true, data.Length, data);
                }
            }

            if (ReqNext)
            {
                // Upload segment request 0x60 plus the toggle of the segment expected next: 0x60
                // at offset 0, 0x70 at offset 7.
                data = new byte[8];
                data[0] |= (byte)(0x60 | ((req.NextDataPointer & 1) << 4));
                req.LastReqTime = DateTime.Now;

                Driver.CanWrite((uint)COBidPrefix | (uint)req.DestNode << 7 | (uint)NodeID, true, data.Length, data);
            }
        }

        private void SendAbortMessage(int COBidPrefix, int DestNode, int VarAddress, int AbortCode)
        {
            // Abort frame 0x80 with the address bytes and the code little-endian, sent to DestNode
            // on the given prefix. The callers update the local request state themselves.
            byte[] data = new byte[8];

            data[0] = 0x80;
            data[1] = (byte)(VarAddress >> 8);
            data[2] = (byte)(VarAddress >> 16);
            data[3] = (byte)VarAddress;

            int Value = AbortCode;
            for (int i = 0; i < 4; i++)
            {
                data[4 + i] = (byte)Value;
                Value >>= 8;
            }

            Driver.CanWrite((uint)COBidPrefix | (uint)DestNode << 7 | (uint)NodeID, true, data.Length, data);
        }

        /// <summary>
        /// called when a request has reached completion state
        /// </summary>
        /// <param name="Req">The completed request</param>
        protected virtual void RequestCompleted(TCANrequest Req)
        {
            // Clearing the offset lets a re-armed request (Mode 5, or one reused by AddRequest)
            // start again from the first segment with toggle 0.
            Req.NextDataPointer = 0;

            // no tight loop -> no lock inside event call
            CallDelegateThreadSafeAsync(OnRequestCompleted, Req);
        }

        // --------------------------------------------------------
        // Miscellanea
        // --------------------------------------------------------

        public static string GetCANAbortCodeDescription(int code)
        {
            // Maps ReturnCode values to short texts, with 0 as success and abort codes otherwise;
            // several codes share one text. Any other code becomes "Unknown 0x" plus 8 hex digits,
            // so 0x6040041 gives Unknown 0x06040041.
            string result = "";
            switch (code)
            {
                case 0:
                    result = "Ok";
                    break;

                case 0x5030000:
                    result = "Toggle (protocol)";
                    break;

                case 0x5040000:
                    result = "Timeout";
                    break;

                case 0x5040001:
                    result = "Bad command specifier";
                    break;

                case 0x5040002:
                    result = "Invalid block size";
                    break;

                case 0x5040003:
                    result = "Invalid sequence number";
                    break;

                case 0x5040004:
                    result = "CRC error";
                    break;

                case 0x5040005:
                    result = "Out of memory";
                    break;

                case 0x6010000:
                    result = "Unsupported access";
                    break;

                case 0x6010001:
                    result = "Write Only";
                    break;

                case 0x6010002:
                    result = "Read Only";
                    break;

                case 0x6020000:
                    result = "Object does not exist";
                    break;

                case 0x6060000:
                    result = "Access failed due to an hardware error";
                    break;

                case 0x6070010:
                    result = "Data length mismatch";
                    break;

                case 0x6070012:
                    result = "Data length mismatch";
                    break;

                case 0x6070013:
                    result = "Data length mismatch";
                    break;

                case 0x6090011:
                    result = "Bad subindex";
                    break;

                case 0x6090030:
                    result = "Value out of range";
                    break;

                case 0x6090031:
                    result = "Value out of range";
                    break;

                case 0x6090032:
                    result = "Value out of range";
                    break;

                case 0x6090036:
                    result = "Value out of range";
                    break;

                case 0x8000000:
                    result = "General error";
                    break;

                case 0x8000020:
                    result = "Device state";
                    break;

                case 0x8000021:
                    result = "Device state";
                    break;

                case 0x8000022:
                    result = "Device state";
                    break;

                case 0x8000023:
                    result = "Object dictionary not found";
                    break;

                default:
                    result = "Unknown " + "0x" + code.ToString("X8");
                    break;
            }

            return result;
        }
    }
}
