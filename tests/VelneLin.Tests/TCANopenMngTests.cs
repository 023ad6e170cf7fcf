/*
 * Runs the CANopen manager over an opened SN1 device. It checks variable and domain transfers,
 * aborts, multiple reads fed by MPDO writes, node liveness, timeouts and shutdown. The constructor
 * opens the device before building the manager, and Dispose quits the manager before the Bus
 * closes and deletes the device.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelneLin.Tests
{
    public class TCANopenMngTests : IDisposable
    {
        private Bus Bus = new Bus();
        private TCANopenMng CANopen;

        public TCANopenMngTests()
        {
            CANopen = new TCANopenMng(Bus.Open());
        }

        public void Dispose()
        {
            // In the quit test Quit has already run, so this is a second call.
            CANopen.Quit();
            Bus.Dispose();
        }

        [Fact]
        public void VariablesAreWrittenAndReadBack()
        {
            int Value = 0;
            Assert.Equal(0, CANopen.WriteVar(1, 0x2001, -123456));
            Assert.Equal(0, CANopen.ReadVar(1, 0x2001, ref Value));
            Assert.Equal(-123456, Value);

            Assert.Equal(0, CANopen.WriteMBVar(1, 0x10, 0x12345678));
            Assert.Equal(0, CANopen.ReadMBVar(1, 0x10, ref Value));
            Assert.Equal(0x12345678, Value);
            // Address 0x550010 must only read back with return code 0; its value is not checked.
            Assert.Equal(0, CANopen.ReadVar(1, 0x550010, ref Value));
        }

        [Fact]
        public void AnUnknownVariableIsAbortedWithItsCode()
        {
            int Value = 5;
            int Code = CANopen.ReadVar(1, 0x3000, ref Value);
            // The failing read returns the abort code and leaves Value at its earlier 5.
            Assert.Equal(0x06020000, Code);
            Assert.Equal(5, Value);
            Assert.Equal("Object does not exist", TCANopenMng.GetCANAbortCodeDescription(Code));
            // A code without a description is formatted as "Unknown 0x" followed by eight hex
            // digits.
            Assert.Equal("Unknown 0x06040041", TCANopenMng.GetCANAbortCodeDescription(0x06040041));
        }

        [Fact]
        public void DomainsAreWrittenAndReadBack()
        {
            byte[] Domain = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            TCANopenMng.TCANrequest Done = null;
            CANopen.OnRequestCompleted += Req => Done = Req;

            // The async calls return at once. Completion is seen when OnRequestCompleted hands
            // back the same request object.
            TCANopenMng.TCANrequest Write = CANopen.WriteDomainAsync(1, 0x4000, Domain);
            Assert.True(Bus.Until(() => Done == Write));
            Assert.Equal(0, Write.ReturnCode);

            TCANopenMng.TCANrequest Read = CANopen.ReadDomainAsync(1, 0x4000);
            Assert.True(Bus.Until(() => Done == Read));
            Assert.Equal(0, Read.ReturnCode);
            Assert.Equal(Domain, Read.Data);
        }

        [Fact]
        public void AMultipleReadFollowsMpdoWrites()
        {
            Assert.Equal(0, CANopen.WriteVar(1, 0x2002, 1));
            TCANopenMng.TCANrequest Req = CANopen.AddMultipleReadVar(1, 0x2002);
            // Registering the same node and address again returns the existing request rather than
            // a new one.
            Assert.Same(Req, CANopen.AddMultipleReadVar(1, 0x2002));
            Assert.True(Bus.Until(() => Req.Status > 100 && Req.GetValueAsInt32() == 1));

            Assert.Equal(0, CANopen.WriteVarMPDO(1, 0x2002, 77));
            // The MPDO write alone must update the registered request's value, with no further
            // read call.
            Assert.True(Bus.Until(() => Req.GetValueAsInt32() == 77));
        }

        [Fact]
        public void Node1IsAliveWhileTheDeviceIsOpen()
        {
            int Changes = 0, LoggerChanges = 0;
            CANopen.DeviceStatusChanged += () => Changes++;
            // Both handlers are expected to run, so the event must reach every subscriber.
            CANopen.DeviceStatusChanged += () => LoggerChanges++;
            // The wait is 6000 ms instead of the default 5000.
            Assert.True(Bus.Until(() => CANopen.IsAlive(1), 6000));
            Assert.True(Changes > 0 && LoggerChanges > 0);
            Assert.False(CANopen.IsAlive(2));

            Bus.ElveRel.CloseConnection();
            // Closing the device must make node 1 read as not alive at once, with no wait.
            Assert.False(CANopen.IsAlive(1));
        }

        [Fact]
        public void ARequestToANodeNotOnTheBusTimesOutAndAThrowingHandlerStopsNoLaterRequest()
        {
            int Value = 0;
            // The handler throws only for the timeout code that node 9 produces. The later write
            // must still complete with 0 within 5 s.
            CANopen.OnRequestCompleted += Req => { if (Req.ReturnCode == 0x05040000) throw new InvalidOperationException(); };
            Assert.Equal(0x05040000, CANopen.ReadVar(9, 0x2000, ref Value));
            // The pause gives the throwing handler time to run before the write is issued.
            Thread.Sleep(100);

            Task<int> Write = Task.Run(() => CANopen.WriteVar(1, 0x2003, 1));
            Assert.True(Write.Wait(5000));
            Assert.Equal(0, Write.Result);
        }

        [Fact]
        public void ARequestWaitingWhenTheManagerQuitsFails()
        {
            int Value = 0;
            Task<int> Read = Task.Run(() => CANopen.ReadVar(9, 0x2000, ref Value));
            // The read to absent node 9 is still waiting after 200 ms, so Quit ends it and ReadVar
            // must return 0x08000000.
            Thread.Sleep(200);
            CANopen.Quit();
            Assert.Equal(0x08000000, Read.Result);
        }
    }
}
