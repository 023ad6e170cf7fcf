/*
 * Tests the virtual CAN bridge over loopback UDP. The test binds Port + 1 as the target, points
 * NVMDEBUG_VCAN_PORT at Port and exchanges 14-byte frames through Send and Receive. One test
 * checks that ElveRelClass forwards target requests to the device, and returns the reply, only
 * while VCanConnected is true. The others push a domain through TVCanDriver and TCANopenMng and
 * check the completed request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VelneLin.Tests
{
    /// <summary>
    /// A UdpClient on the virtual CAN's port + 1 plays the debugged target.
    /// </summary>
    public class VCanTests : IDisposable
    {
        private const int Port = 27100;
        private UdpClient Target = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port + 1));

        public VCanTests()
        {
            Environment.SetEnvironmentVariable("NVMDEBUG_VCAN_PORT", Port.ToString());
            Target.Client.ReceiveTimeout = 2000;
        }

        public void Dispose()
        {
            Target.Close();
        }

        private void Send(uint CobID, params byte[] Data)
        {
            // Layout: CobID big-endian in bytes 0 to 3, the fixed values 1 and 8 in bytes 4 and 5,
            // and data from byte 6. For example, 0x4080 becomes 00 00 40 80. More than eight data
            // bytes would make CopyTo throw.
            byte[] Frame = new byte[14];
            Frame[0] = (byte)(CobID >> 24);
            Frame[1] = (byte)(CobID >> 16);
            Frame[2] = (byte)(CobID >> 8);
            Frame[3] = (byte)CobID;
            Frame[4] = 1;
            Frame[5] = 8;
            Data.CopyTo(Frame, 6);
            Target.Send(Frame, 14, new IPEndPoint(IPAddress.Loopback, Port));
        }

        private string Receive()
        {
            IPEndPoint From = null;
            try
            {
                byte[] Frame = Target.Receive(ref From);
                // Only the CobID and the eight data bytes are shown, as hyphenated hex; bytes 4
                // and 5 are skipped. A SocketException, including the 2000 ms receive timeout,
                // returns null.
                return BitConverter.ToString(Frame, 0, 4) + " " + BitConverter.ToString(Frame, 6, 8);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        [Fact]
        public void TheBridgeCarriesTheTargetsRequestsToTheDeviceAndBack()
        {
            using (Bus Bus = new Bus())
            {
                ElveRelClass ElveRel = Bus.Open();
                List<uint> Seen = new List<uint>();
                ElveRel.OnReceivedCANframe += (CobID, Ext, Len, Data, Error) => { lock (Seen) Seen.Add(CobID); };
                ElveRel.VCanConnected = true;

                Send(0x4080, 0x40, 0x00, 0x00, 0x09, 0, 0, 0, 0);
                Assert.Equal("00-00-80-01 80-00-00-09-00-00-02-06", Receive());
                Assert.True(Bus.Until(() => Seen.Contains(0x4080) && Seen.Contains(0x8001)));

                // After disconnecting, the same request gets no reply, so Receive times out and
                // returns null.
                ElveRel.VCanConnected = false;
                Send(0x4080, 0x40, 0x00, 0x00, 0x09, 0, 0, 0, 0);
                Assert.Null(Receive());
            }
        }

        private TCANopenMng.TCANrequest PushDomain(uint Size, params byte[][] Segments)
        {
            TVCanDriver Driver = new TVCanDriver();
            Driver.Open();
            TCANopenMng CANopen = new TCANopenMng(Driver);
            TCANopenMng.TCANrequest Done = null;
            CANopen.OnRequestCompleted += Req => Done = Req;
            int Sent = 0;
            Driver.OnSentCANframe += (CobID, Ext, Len, Data, Error) => Sent++;
            try
            {
                // The size follows the four header bytes in BitConverter's byte order, which is
                // little-endian on common platforms.
                Send(0x4005, new byte[] { 0x21, 0x12, 0x00, 0x34 }.Concat(BitConverter.GetBytes(Size)).ToArray());
                // The expected reply depends on whether Size is below the manager's
                // MaxReceiveDomainLen.
                Assert.Equal("00-00-82-80 " + (Size < CANopen.MaxReceiveDomainLen ? "60-12-00-34-00-00-00-00" : "80-12-00-34-05-00-04-05"), Receive());
                foreach (byte[] Segment in Segments)
                {
                    Send(0x4005, Segment);
                    Assert.NotNull(Receive());
                }
                Assert.True(Bus.Until(() => Done != null));
                // Sent counts one frame for the reply to the initiating frame plus one for each
                // segment.
                Assert.Equal(Segments.Length + 1, Sent);
                return Done;
            }
            finally
            {
                CANopen.Quit();
                Driver.Close();
            }
        }

        [Fact]
        public void ADomainThatTheTargetPushesIsHandedOnWhole()
        {
            // The ten bytes arrive as seven in the first segment and three in the last.
            TCANopenMng.TCANrequest Req = PushDomain(10, new byte[] { 0x00, 1, 2, 3, 4, 5, 6, 7 }, new byte[] { 0x19, 8, 9, 10, 0, 0, 0, 0 });
            Assert.Equal(0, Req.ReturnCode);
            Assert.Equal(0x1234, Req.VarAddress);
            Assert.Equal(5, Req.DestNode);
            Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i), Req.Data);
        }

        [Fact]
        public void APushedDomainIsAbortedOnAToggleFaultOrWhenTooLarge()
        {
            Assert.Equal(0x05030000, PushDomain(10, new byte[] { 0x10, 1, 2, 3, 4, 5, 6, 7 }).ReturnCode);
            // With uint.MaxValue no segments are sent, so the first reply alone ends the transfer
            // with this code.
            Assert.Equal(0x05040005, PushDomain(uint.MaxValue).ReturnCode);
        }
    }
}
