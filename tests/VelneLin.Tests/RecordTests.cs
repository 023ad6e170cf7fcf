/*
 * Drives the record parser in ElveRelClass_base through a subclass whose reads yield one queued
 * byte per call and whose writes always succeed. The single test queues a fixed byte script,
 * opens, and checks the version, the receive error count and the last frame raised. It passes only
 * if records are rebuilt across reads that split them at every byte.
 */
using System.Collections.Generic;
using Xunit;

namespace VelneLin.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// A link that hands over the bytes it was given one at a time, and accepts every write.
        /// </summary>
        private class OneByteLink : ElveRelClass_base
        {
            public Queue<byte> Bytes = new Queue<byte>();

            public override int Initialize(out string[] ElveRelSerialNumberArray, out string[] ElveRelDescriptionArray)
            {
                ElveRelSerialNumberArray = ElveRelDescriptionArray = new string[0];
                return (0);
            }

            public override bool IsOpen()
            {
                return (true);
            }

            protected override bool ElveRel_Write(byte[] byteArrayData)
            {
                return (true);
            }

            protected override int ElveRel_Read(out uint numBytesRead, out byte[] byteArrayRead)
            {
                lock (Bytes)
                {
                    // An empty queue returns a zero-length array with 0 bytes read rather than
                    // blocking.
                    byteArrayRead = Bytes.Count > 0 ? new[] { Bytes.Dequeue() } : new byte[0];
                    numBytesRead = (uint)byteArrayRead.Length;
                    return ((int)numBytesRead);
                }
            }
        }

        [Fact]
        public void RecordsAreSplitFromAnyReadsDroppingStrayBytesAndStaleResponses()
        {
            OneByteLink Link = new OneByteLink();
            string Frame = null;
            // The fields are joined with no separator, so the expected string reads as CobID in
            // hex, Ext, Len, Data[1] and Error, in that order.
            Link.OnReceivedCANframe += (CobID, Ext, Len, Data, Error) => Frame = CobID.ToString("X") + Ext + Len + Data[1] + Error;
            byte[] Script =
            {
                0x00,
                0xA5, 2, 0x12, 0x34, 0x56, 0x78, 1, 3, 0, 2, 0, 2, 0x11, 0x22,
                0xA5, 1, 0, 6, 0, 0, 0, 0, 0, 1, 0, 1, 9,
                0xA5, 1, 0, 1, 0, 0, 0, 0, 0, 2, 0, 2, 2, 5
            };
            foreach (byte b in Script)
                Link.Bytes.Enqueue(b);

            Assert.Equal(0, Link.OpenConnection(null));
            Assert.Equal(0x205, Link.ElveRelVersion);
            Assert.Equal("2.05", Link.ElveRelVersionStr);
            // The script is expected to cause exactly one receive error, while the open still
            // succeeds.
            Assert.Equal(1, Link.RxErrorCount);
            Assert.Equal("12345678True2343", Frame);
            Link.CloseConnection();
        }
    }
}
