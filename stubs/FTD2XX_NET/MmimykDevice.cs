// Stand-in for the MMIMYK device behind an open FTDI: not its firmware, but a plain device that
// answers the command records of the device record format from the disks in its folder (disk 0 is
// the subfolder "0", disk 1 the subfolder "1" where it exists), and passes CAN records to its CAN
// node 1 (MmimykCanNode). Every record, both ways, is a 12-byte header and then data, big-endian.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FTD2XX_NET
{
    internal class MmimykDevice : IDisposable
    {
        private static readonly long[] DiskKB = { 16384, 1048576 };

        public EventWaitHandle Notify;

        private string Folder;
        private List<byte> Input = new List<byte>();
        private List<byte> Output = new List<byte>();
        private Dictionary<int, FileStream> Files = new Dictionary<int, FileStream>();
        private List<string> Listing;
        private DateTime BusyUntil;
        private MmimykCanNode Node;
        private Timer Heartbeat;

        public MmimykDevice(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(Path.Combine(folder, "0"));
            Node = new MmimykCanNode(SendCan);
            Heartbeat = new Timer(Beat, null, 1000, 1000);
        }

        public bool Plugged
        {
            get { return Directory.Exists(Folder); }
        }

        public int Available
        {
            get { lock (this) return Output.Count; }
        }

        public void Dispose()
        {
            Heartbeat.Dispose();
            lock (this)
                CloseFiles();
        }

        public int Read(byte[] buffer, int count)
        {
            lock (this)
            {
                count = Math.Min(count, Output.Count);
                Output.CopyTo(0, buffer, 0, count);
                Output.RemoveRange(0, count);
                return count;
            }
        }

        public void Write(byte[] data, int count)
        {
            lock (this)
            {
                Input.AddRange(data.Take(count));
                while (Input.Count > 0)
                {
                    if (Input[0] != 0xA5 || (Input.Count > 1 && Input[1] != 1 && Input[1] != 2))
                    {
                        Input.RemoveAt(0);
                        continue;
                    }
                    if (Input.Count < 12)
                        break;
                    int size = 12 + Word(Input, 10);
                    if (Input.Count < size)
                        break;

                    byte[] record = Input.GetRange(0, size).ToArray();
                    Input.RemoveRange(0, record.Length);
                    if (DateTime.Now < BusyUntil)
                        continue;
                    byte[] payload = record.Skip(12).ToArray();
                    if (record[1] == 2)
                        Node.Receive((uint)(Word(record, 2) << 16 | Word(record, 4)), record[9], payload);
                    else
                        Command(Word(record, 2), Word(record, 4), Word(record, 8), payload);
                }
            }
        }

        private static int Word(IList<byte> bytes, int at)
        {
            return bytes[at] << 8 | bytes[at + 1];
        }

        private void Beat(object state)
        {
            lock (this)
            {
                if (Plugged && DateTime.Now >= BusyUntil)
                    Node.Heartbeat();
            }
        }

        private void Send(byte type, uint head, byte value, byte result, byte[] payload)
        {
            Output.AddRange(new byte[] { 0xA5, type, (byte)(head >> 24), (byte)(head >> 16), (byte)(head >> 8), (byte)head, value, result,
                (byte)(payload.Length >> 8), (byte)payload.Length, (byte)(payload.Length >> 8), (byte)payload.Length });
            Output.AddRange(payload);
            if (Notify != null)
                Notify.Set();
        }

        private void SendCan(uint cobId, bool extended, byte[] data)
        {
            Send(2, cobId, (byte)(extended ? 1 : 0), 0, data);
        }

        private void Reply(int cmd, bool done, byte value = 0, byte[] payload = null)
        {
            Send(1, (uint)cmd << 16, value, (byte)(done ? 0 : 1), payload ?? new byte[0]);
        }

        private void Command(int cmd, int param, int len, byte[] data)
        {
            string path = null;
            if (data.Contains((byte)0))
                path = Resolve(Encoding.ASCII.GetString(data, 0, Array.IndexOf(data, (byte)0)));

            try
            {
                switch (cmd)
                {
                    case 0x001:
                        Reply(cmd, true, 0, new byte[] { 1, 0 });
                        break;
                    case 0x004:
                        File.Delete(Path.Combine(Folder, "password"));
                        Reply(cmd, true);
                        break;
                    case 0x005:
                        CloseFiles();
                        if (File.Exists(Path.Combine(Folder, "0", "mmimyk.bin")))
                            File.Copy(Path.Combine(Folder, "0", "mmimyk.bin"), Path.Combine(Folder, "flash.bin"), true);
                        BusyUntil = DateTime.Now.AddSeconds(2);
                        break;
                    case 0x006:
                        Reply(cmd, true, 0, DiskInfo());
                        break;
                    case 0x100:
                        Listing = Directory.GetFileSystemEntries(path).OrderBy(e => e, StringComparer.Ordinal).ToList();
                        Reply(cmd, true);
                        break;
                    case 0x101:
                        ReadNextEntry(cmd);
                        break;
                    case 0x102:
                        OpenFile(cmd, param, path);
                        break;
                    case 0x103:
                        Files[param].Write(data, 0, data.Length);
                        Reply(cmd, true);
                        break;
                    case 0x104:
                        byte[] buffer = new byte[len];
                        Reply(cmd, true, 0, buffer.Take(Files[param].Read(buffer, 0, len)).ToArray());
                        break;
                    case 0x105:
                        Files[param].Dispose();
                        Reply(cmd, Files.Remove(param));
                        break;
                    case 0x106:
                        Reply(cmd, !Directory.Exists(path) && !File.Exists(path) && Directory.CreateDirectory(path).Exists);
                        break;
                    case 0x107:
                        if (File.Exists(path))
                            File.Delete(path);
                        else if (Path.GetDirectoryName(path) != Folder)
                            Directory.Delete(path);
                        else
                            throw new IOException("a disk cannot be deleted");
                        Reply(cmd, true);
                        break;
                    case 0x108:
                        string disk = Path.Combine(Folder, param.ToString());
                        Directory.Delete(disk, true);
                        Directory.CreateDirectory(disk);
                        Reply(cmd, true);
                        break;
                    default:
                        Reply(cmd, false);
                        break;
                }
            }
            catch (Exception)
            {
                Reply(cmd, false);
            }
        }

        /// <summary>
        /// Maps "D:" or "D:/folder/name" into the disk's folder; null for a path that would leave
        /// its disk, or a disk that is not there.
        /// </summary>
        private string Resolve(string devicePath)
        {
            if (devicePath.Length < 2 || devicePath[1] != ':' || (devicePath[0] != '0' && devicePath[0] != '1'))
                return null;
            string disk = Path.Combine(Folder, devicePath.Substring(0, 1));
            if (!Directory.Exists(disk))
                return null;

            List<string> parts = new List<string>();
            foreach (string part in devicePath.Substring(2).Split('/'))
            {
                if (part == "..")
                {
                    if (parts.Count == 0)
                        return null;
                    parts.RemoveAt(parts.Count - 1);
                }
                else if (part != "" && part != ".")
                    parts.Add(part);
            }
            parts.Insert(0, disk);
            return Path.Combine(parts.ToArray());
        }

        private byte[] DiskInfo()
        {
            bool disk1 = Directory.Exists(Path.Combine(Folder, "1"));
            long[] words = { disk1 ? 1 : 0, FreeKB(0), disk1 ? FreeKB(1) : 0, DiskKB[0], disk1 ? DiskKB[1] : 0 };
            return words.SelectMany(w => new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w }).ToArray();
        }

        private long FreeKB(int disk)
        {
            long used = Directory.GetFiles(Path.Combine(Folder, disk.ToString()), "*", SearchOption.AllDirectories)
                .Sum(f => (new FileInfo(f).Length + 1023) / 1024);
            return DiskKB[disk] - used;
        }

        private void ReadNextEntry(int cmd)
        {
            byte[] payload = new byte[17];
            if (Listing == null)
            {
                Reply(cmd, false, 0, payload);
                return;
            }

            byte attributes = 0;
            if (Listing.Count > 0)
            {
                string entry = Listing[0];
                Listing.RemoveAt(0);
                string name = Path.GetFileName(entry);
                Encoding.ASCII.GetBytes(name, 0, Math.Min(12, name.Length), payload, 0);
                long size = File.Exists(entry) ? new FileInfo(entry).Length : 0;
                payload[13] = (byte)(size >> 24);
                payload[14] = (byte)(size >> 16);
                payload[15] = (byte)(size >> 8);
                payload[16] = (byte)size;
                attributes = (byte)(File.Exists(entry) ? 0x20 : 0x10);
            }
            Reply(cmd, true, attributes, payload);
        }

        private void OpenFile(int cmd, int mode, string path)
        {
            FileMode fileMode = FileMode.Open;
            if ((mode & 8) != 0)
                fileMode = FileMode.Create;
            else if ((mode & 4) != 0)
                fileMode = FileMode.CreateNew;
            FileAccess access = (mode & 3) == 3 ? FileAccess.ReadWrite : (mode & 2) != 0 ? FileAccess.Write : FileAccess.Read;

            int handle = 1;
            while (Files.ContainsKey(handle))
                handle++;
            Files[handle] = new FileStream(path, fileMode, access);
            Reply(cmd, true, (byte)handle);
        }

        private void CloseFiles()
        {
            foreach (FileStream file in Files.Values)
                file.Dispose();
            Files.Clear();
        }
    }
}
