// Stand-in for CAN node 1 of the MMIMYK device (the panel itself): a store of variables, empty at
// start, read and written the way TCANopenMng asks. Requests come with COB-ID
// 0x4000 | node << 7 | client, answers go with 0x8000 | client << 7 | node, extended; MPDO writes
// come with 0x10000 | client and are stored without answer. One transfer at a time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    internal class MmimykCanNode
    {
        private const int Node = 1;

        private Action<uint, bool, byte[]> Send;
        private Dictionary<int, byte[]> Store = new Dictionary<int, byte[]>();

        // The segmented transfer under way: Upload holds what is read, Download what is written.
        private int Address;
        private byte[] Upload;
        private List<byte> Download;
        private int Position;
        private int Toggle;

        public MmimykCanNode(Action<uint, bool, byte[]> send)
        {
            Send = send;
        }

        public void Heartbeat()
        {
            Send(0x700 | Node, false, new byte[] { 0x05 });
        }

        public void Receive(uint cobId, int len, byte[] data)
        {
            if (len < 1 || data.Length < len)
                return;
            int address = len < 4 ? 0 : data[1] << 8 | data[2] << 16 | data[3];

            if ((cobId & 0xFFFFFF80) == 0x10000 && len == 8 && data[0] == (0x80 | Node))
            {
                Store[address] = data.Skip(4).Take(4).ToArray();
                return;
            }
            if ((cobId & 0xFFFFC000) != 0x4000 || ((cobId >> 7) & 0x7F) != Node)
                return;

            uint answer = 0x8000 | (cobId & 0x7F) << 7 | Node;
            int cmd = data[0];
            byte[] value = null;
            if (cmd == 0x40 && !Store.TryGetValue(address, out value))
                Abort(answer, address, 0x06020000);
            else if (cmd == 0x40 && value.Length > 0 && value.Length <= 4)
                Answer(answer, (byte)(0x43 | (4 - value.Length) << 2), address, value);
            else if (cmd == 0x40)
            {
                Begin(address, value, null);
                Answer(answer, 0x41, address, BitConverter.GetBytes(value.Length));
            }
            else if (cmd == 0x23 && len == 8)
            {
                Store[address] = data.Skip(4).Take(4).ToArray();
                Answer(answer, 0x60, address, new byte[0]);
            }
            else if (cmd == 0x21)
            {
                Begin(address, null, new List<byte>());
                Answer(answer, 0x60, address, new byte[0]);
            }
            else if ((cmd & 0xE0) == 0x60 && Upload != null)
                UploadSegment(answer, cmd);
            else if ((cmd & 0xE0) == 0x00 && Download != null)
                DownloadSegment(answer, cmd, len, data);
            else if (cmd == 0x80)
                Begin(0, null, null);
        }

        private void Begin(int address, byte[] upload, List<byte> download)
        {
            Address = address;
            Upload = upload;
            Download = download;
            Position = 0;
            Toggle = 0;
        }

        private void Answer(uint cobId, byte cmd, int address, byte[] value)
        {
            byte[] frame = new byte[8];
            frame[0] = cmd;
            frame[1] = (byte)(address >> 8);
            frame[2] = (byte)(address >> 16);
            frame[3] = (byte)address;
            Array.Copy(value, 0, frame, 4, value.Length);
            Send(cobId, true, frame);
        }

        private void Abort(uint cobId, int address, int code)
        {
            Begin(0, null, null);
            Answer(cobId, 0x80, address, BitConverter.GetBytes(code));
        }

        private bool ToggleFault(uint cobId, int cmd)
        {
            if ((cmd & 0x10) == Toggle)
                return false;
            Abort(cobId, Address, 0x05030000);
            return true;
        }

        private void UploadSegment(uint cobId, int cmd)
        {
            if (ToggleFault(cobId, cmd))
                return;

            int n = Math.Min(7, Upload.Length - Position);
            bool last = Position + n == Upload.Length;
            byte[] frame = new byte[8];
            frame[0] = (byte)(Toggle | (7 - n) << 1 | (last ? 1 : 0));
            Array.Copy(Upload, Position, frame, 1, n);
            Position += n;
            Toggle ^= 0x10;
            if (last)
                Upload = null;
            Send(cobId, true, frame);
        }

        private void DownloadSegment(uint cobId, int cmd, int len, byte[] data)
        {
            if (ToggleFault(cobId, cmd))
                return;

            Download.AddRange(data.Skip(1).Take(Math.Min(len - 1, 7 - ((cmd >> 1) & 7))));
            byte[] frame = new byte[8];
            frame[0] = (byte)(0x20 | Toggle);
            Toggle ^= 0x10;
            if ((cmd & 1) != 0)
            {
                Store[Address] = Download.ToArray();
                Download = null;
            }
            Send(cobId, true, frame);
        }
    }
}
