/*
 * Tests the device class against folders on disk: enumeration by description, open and close, a
 * CAN frame round trip, disk size and format, folders, multi-block file transfer, tree copies,
 * password reset, firmware update and unplugging. Each test instance gets its own Bus and
 * therefore its own SN1 folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VelneLin.Tests
{
    public class ElveRelClassTests : IDisposable
    {
        private Bus Bus = new Bus();

        public void Dispose()
        {
            Bus.Dispose();
        }

        [Fact]
        public void InitializeListsOnlyMmimykDevicesAndOpenOfAnUnpluggedSerialFails()
        {
            // SN1 has no description file, yet it is expected to report "MMIMYK". OTHER's
            // non-matching description keeps it out of the list.
            Directory.CreateDirectory(Path.Combine(Bus.Folder, "SN2"));
            File.WriteAllText(Path.Combine(Bus.Folder, "SN2", "description"), "MMIMYK panel B");
            Directory.CreateDirectory(Path.Combine(Bus.Folder, "OTHER"));
            File.WriteAllText(Path.Combine(Bus.Folder, "OTHER", "description"), "FT232R USB UART");

            string[] Serials, Descriptions;
            Assert.Equal(2, Bus.ElveRel.Initialize(out Serials, out Descriptions));
            Assert.Equal(new[] { "SN1", "SN2" }, Serials);
            Assert.Equal(new[] { "MMIMYK", "MMIMYK panel B" }, Descriptions);
            // A serial that is not listed returns -1 and leaves the connection closed.
            Assert.Equal(-1, Bus.ElveRel.OpenConnection("SN9"));
            Assert.False(Bus.ElveRel.IsOpen());
        }

        [Fact]
        public void OpenReadsTheVersionAndCloseClearsIt()
        {
            ElveRelClass ElveRel = Bus.Open();
            Assert.True(ElveRel.IsOpen());
            // The expected pairs here and in the record tests tie 0x100 to "1.00" and 0x205 to
            // "2.05".
            Assert.Equal(0x100, ElveRel.ElveRelVersion);
            Assert.Equal("1.00", ElveRel.ElveRelVersionStr);

            Assert.Equal(0, ElveRel.CloseConnection());
            Assert.False(ElveRel.IsOpen());
            Assert.Equal(0, ElveRel.ElveRelVersion);
            Assert.Equal("", ElveRel.ElveRelVersionStr);
        }

        [Fact]
        public void CanFramesAreSentAndReceivedThroughTheDevice()
        {
            ElveRelClass ElveRel = Bus.Open();
            List<string> Sent = new List<string>(), Received = new List<string>(), Logged = new List<string>();
            // Data[0] is formatted as two hex digits, so request 0x4080 with first byte 0x40 is
            // recorded as "4080:40".
            ElveRel.OnSentCANframe += (CobID, Ext, Len, Data, Error) => Sent.Add(CobID.ToString("X") + ":" + Data[0].ToString("X2"));
            ElveRel.OnReceivedCANframe += (CobID, Ext, Len, Data, Error) => { lock (Received) Received.Add(CobID.ToString("X") + ":" + Data[0].ToString("X2")); };
            // The log handler keeps only CobIDs and is expected to see both the sent request and
            // the received answer.
            ElveRel.OnLogCANframe += (CobID, Ext, Len, Data, Error) => { lock (Logged) Logged.Add(CobID.ToString("X")); };

            // A read of a variable that node 1 does not hold: it answers with an abort.
            Assert.True(ElveRel.CanWrite(0x4080, true, 8, new byte[] { 0x40, 0x00, 0x00, 0x07, 0, 0, 0, 0 }));
            Assert.True(Bus.Until(() => Received.Contains("8001:80")));
            Assert.Equal(new[] { "4080:40" }, Sent);
            Assert.Contains("4080", Logged);
            Assert.Contains("8001", Logged);
        }

        [Fact]
        public void FreeSpaceDiskSizeAndFormat()
        {
            ElveRelClass ElveRel = Bus.Open();
            Assert.Equal(16384L * 1024, ElveRel.GetFreeDiskSpace(0));
            // Disk 1 reports -1 until its folder exists.
            Assert.Equal(-1, ElveRel.GetFreeDiskSpace(1));
            Assert.True(ElveRel.WriteAllBytes("0:/a.bin", new byte[1500]));
            // The expected drop assumes space is counted in 1024-byte blocks: 1500 bytes round up
            // to 2 blocks, so free space falls from 16384 to 16382 KiB.
            Assert.Equal((16384L - 2) * 1024, ElveRel.GetFreeDiskSpace(0));
            Assert.Equal(16384L * 1024, ElveRel.GetDiskSize(0));

            Directory.CreateDirectory(Path.Combine(Bus.Device, "1"));
            Assert.Equal(1048576L * 1024, ElveRel.GetFreeDiskSpace(1));

            // Formatting disk 0 empties it and restores its full free space. Disk 2 has no folder,
            // so formatting it fails.
            Assert.True(ElveRel.FormatDisk(0));
            Assert.Empty(ElveRel.GetDir("0:"));
            Assert.Equal(16384L * 1024, ElveRel.GetFreeDiskSpace(0));
            Assert.False(ElveRel.FormatDisk(2));
        }

        [Fact]
        public void FoldersAreListedMadeAndDeletedWithTheirFiles()
        {
            ElveRelClass ElveRel = Bus.Open();
            Assert.True(ElveRel.MakeDir("0:/logs"));
            Assert.True(ElveRel.MakeDir("0:/logs/old"));
            // Making a folder that already exists fails, and so does a path that climbs out of the
            // disk with "..".
            Assert.False(ElveRel.MakeDir("0:/logs"));
            Assert.False(ElveRel.MakeDir("0:/../escape"));
            File.WriteAllBytes(Bus.Disk0("logs/old/1.log"), new byte[300]);
            File.WriteAllBytes(Bus.Disk0("logs/2.log"), new byte[2]);

            // The second argument asks for a nested listing, so files under logs appear as
            // SubItems. Entries are expected in name order.
            List<ElveRelClass.DirEntryInfo> Dir = ElveRel.GetDir("0:", true);
            ElveRelClass.DirEntryInfo Logs = Assert.Single(Dir);
            Assert.True(Logs.IsDirectory);
            Assert.Equal(new[] { "2.log", "old" }, Logs.SubItems.Select(e => e.Name));
            Assert.Equal(2, Logs.SubItems[0].Length);
            // A plain file written from the PC side is expected to carry only the Archive
            // attribute.
            Assert.Equal(FileAttributes.Archive, Logs.SubItems[0].Attributes);
            Assert.Equal(300, Logs.SubItems[1].SubItems.Single().Length);

            // Deleting a folder also removes its files and subfolders, both on the device and on
            // disk.
            Assert.True(ElveRel.DeleteEntry("0:/logs"));
            Assert.Empty(ElveRel.GetDir("0:"));
            Assert.False(Directory.Exists(Bus.Disk0("logs")));
        }

        [Fact]
        public void FilesOfSeveralBlocksAreWrittenAndReadBack()
        {
            ElveRelClass ElveRel = Bus.Open();
            List<float> Progress = new List<float>();
            ElveRel.ReportProgress += (Perc, Descr) => Progress.Add(Perc);
            // Each byte is i * 7 truncated to a byte, so the pattern repeats only every 256 bytes
            // and shifted data would not compare equal. For example, i = 37 gives 259, stored as
            // 3.
            byte[] Content = Enumerable.Range(0, 1234).Select(i => (byte)(i * 7)).ToArray();

            Assert.True(ElveRel.WriteAllBytes("0:/data.bin", Content));
            Assert.Equal(Content, File.ReadAllBytes(Bus.Disk0("data.bin")));
            // Progress must reach exactly 1f on the write, and again on the read below.
            Assert.Contains(1f, Progress);

            Progress.Clear();
            byte[] Back;
            Assert.True(ElveRel.ReadAllBytes("0:/data.bin", out Back));
            Assert.Equal(Content, Back);
            Assert.Contains(1f, Progress);
            // Reading a file that does not exist returns false.
            Assert.False(ElveRel.ReadAllBytes("0:/missing.bin", out Back));
        }

        [Fact]
        public void FolderTreesAreCopiedToTheDeviceAndBack()
        {
            ElveRelClass ElveRel = Bus.Open();
            string Source = Path.Combine(Bus.Folder, "pc", "src");
            Directory.CreateDirectory(Path.Combine(Source, "sub", "deep"));
            File.WriteAllText(Path.Combine(Source, "a.txt"), "alpha");
            File.WriteAllBytes(Path.Combine(Source, "sub", "deep", "b.bin"), new byte[450]);

            // The copy keeps nested folders, which is checked through the file two levels down.
            Assert.True(ElveRel.CopyDirToElveRel(Source, "0:/copy"));
            Assert.Equal(new byte[450], File.ReadAllBytes(Bus.Disk0("copy/sub/deep/b.bin")));

            string Back = Path.Combine(Bus.Folder, "pc", "back");
            Assert.True(ElveRel.CopyDirToPC("0:/copy", Back));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(Back, "a.txt")));
            Assert.Equal(new byte[450], File.ReadAllBytes(Path.Combine(Back, "sub", "deep", "b.bin")));
            // A source folder that does not exist makes the copy fail.
            Assert.False(ElveRel.CopyDirToElveRel(Path.Combine(Bus.Folder, "none"), "0:/none"));
        }

        [Fact]
        public void ResetFactoryPasswordDeletesThePassword()
        {
            File.WriteAllText(Path.Combine(Bus.Device, "password"), "secret");
            Assert.True(Bus.Open().ResetFactoryPassword());
            Assert.False(File.Exists(Path.Combine(Bus.Device, "password")));
        }

        [Fact]
        public void UpdateBiosFlashesTheImageAndWaitsForTheDevice()
        {
            ElveRelClass ElveRel = Bus.Open();
            string Bios = Path.Combine(Bus.Folder, "bios");
            Directory.CreateDirectory(Bios);
            byte[] Image = Enumerable.Range(0, 700).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(Bios, "mmimyk.bin"), Image);

            // After the update the image must sit in flash.bin, no mmimyk.bin may be left on disk
            // 0, and the version must read "1.00" again.
            Assert.True(ElveRel.UpdateBios(Bios));
            Assert.Equal(Image, File.ReadAllBytes(Path.Combine(Bus.Device, "flash.bin")));
            Assert.False(File.Exists(Bus.Disk0("mmimyk.bin")));
            Assert.Equal("1.00", ElveRel.ElveRelVersionStr);

            File.WriteAllText(Bus.Disk0("keep.txt"), "data");
            // A bios folder that does not exist makes the update fail and leaves the files on disk
            // 0 in place.
            Assert.False(ElveRel.UpdateBios(Path.Combine(Bus.Folder, "none")));
            Assert.True(File.Exists(Bus.Disk0("keep.txt")));
        }

        [Fact]
        public void AnUnpluggedDeviceFailsItsCommandsAndCloses()
        {
            ElveRelClass ElveRel = Bus.Open();
            // With the device folder gone, the next command returns -1 and the connection is
            // expected to close within the wait.
            Directory.Delete(Bus.Device, true);
            Assert.Equal(-1, ElveRel.GetFreeDiskSpace(0));
            Assert.True(Bus.Until(() => !ElveRel.IsOpen()));
            // Puts SN1 back before Bus disposal closes the connection.
            Directory.CreateDirectory(Bus.Device);
        }

        [Fact]
        public void TCANdriverdllOpensAndClosesWithNoDevice()
        {
            TCANdriverdll Driver = new TCANdriverdll();
            string[] Serials, Descriptions;
            // With no device, the driver lists nothing and accepts an open with 0, yet reports the
            // connection closed and the version as 0.
            Assert.Equal(0, Driver.Initialize(out Serials, out Descriptions));
            Assert.Equal(0, Driver.OpenConnection("any"));
            Assert.Equal(0, Driver.ElveRelVersion);
            Assert.False(Driver.IsOpen());
            Assert.Equal(0, Driver.CloseConnection());
        }
    }
}
