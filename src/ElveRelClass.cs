/*
 * Exposes an ElveRel device's storage and maintenance commands over a request/reply link inherited
 * from the base class. Each operation sends a numbered command with ElveRel_WriteCommand, waits
 * for the matching reply with WaitResponse, reads fields from ReceiveBuffer and then consumes that
 * reply with RemoveFromBuffer, so exchanges run one after another and each reply is removed before
 * the next command. Directory listing and file transfer are built from small open/read/write/close
 * primitives, and bulk copies, disk sizing and the BIOS update are composed from those.
 * ProgressPos, ProgressMax and ProgressDescr are shared by all bulk operations and reported
 * through ReportProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VelneLin
{
    public class ElveRelClass : ElveRelClass_VCAN
    {
        public delegate void ReportProgressEventHandler(float Perc, string Descr);
        /// <summary>
        /// Raised from UpdateProgress with the current fraction from 0 to 1 and the current
        /// ProgressDescr.
        /// </summary>
        public event ReportProgressEventHandler ReportProgress;
        /// <summary>
        /// Largest payload, in bytes, sent per WriteFile command and requested per ReadFile
        /// command; a 450-byte file moves as 200, 200 and 50.
        /// </summary>
        private const int MaxFileTransferSize = 200;

        public string ProgressDescr;
        /// <summary>
        /// long.MaxValue marks that no operation is in progress; ProgressPercent then reports 0.
        /// </summary>
        private long ProgressMax=long.MaxValue;
        private long ProgressPos;

        /// <summary>
        /// Clamps ProgressPos/ProgressMax to the range 0..1, reading each field once into a local
        /// so all checks use the same pair. Example: Pos 150 of Max 600 gives 0.25; Pos 700 of Max
        /// 600 gives 1; a negative Pos gives 0.
        /// </summary>
        public float ProgressPercent
        {
            get
            {
                long Max = ProgressMax;
                long Pos = ProgressPos;
                if (Max == long.MaxValue)
                    return (0f);

                if (Pos >= Max)
                    return (1f);

                if (Pos < 0)
                    return (0f);
                return ((float)Pos / Max);
            }
        }

        /// <summary>
        /// Passes false so the virtual CAN driver is not opened when this class is created;
        /// VCanConnected can enable it later.
        /// </summary>
        public ElveRelClass()
            : base(false)
        { }

        /// <summary>
        /// Reply layout used here: bytes 8-9 hold the payload length big-endian, the payload starts
        /// at byte 12, bytes 12-15 are a disk mask, and bytes 16-19 and 20-23 hold free space in KB
        /// for disk 0 and disk 1. Returns bytes, or -1 for a failed exchange, a short payload, a
        /// DiskID other than 0 or 1, or disk 1 missing from the mask. Example: bytes 16-19 = 00 00
        /// 04 00 give 1024 KB, returned as 1048576.
        /// </summary>
        public long GetFreeDiskSpace(int DiskID)
        {
            if (!ElveRel_WriteCommand(6))
                return -1;

            if (!WaitResponse(6))
                return (-1);

            int Len = (ReceiveBuffer[8] << 8) | ReceiveBuffer[9];
            long res = -1;
            if (Len > 16)
            {
                uint DiskMask = (uint)(ReceiveBuffer[12] << 24) | (uint)(ReceiveBuffer[13] << 16) | (uint)(ReceiveBuffer[14] << 8) | (uint)ReceiveBuffer[15];
                if (DiskID == 0)
                    res = (ReceiveBuffer[16] << 24) | (ReceiveBuffer[17] << 16) | (ReceiveBuffer[18] << 8) | ReceiveBuffer[19];
                else if (DiskID == 1)
                {
                    if ((DiskMask & 0x01) != 0)
                        res = (ReceiveBuffer[20] << 24) | (ReceiveBuffer[21] << 16) | (ReceiveBuffer[22] << 8) | ReceiveBuffer[23];
                    else
                        res = -1;
                }
            }
            // Consumes the 12-byte header plus payload even when nothing was parsed, so the next
            // reply starts at byte 0.
            RemoveFromBuffer(12 + Len);

            if (res >= 0)
                return (res * 1024);

            return (res);
        }

        public bool ResetFactoryPassword()
        {
            if (!ElveRel_WriteCommand(4))
                return false;
            if (!WaitResponse(4))
                return false;

            // Byte 7 of a reply is the status; zero is treated as success throughout this class.
            bool res = (ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }

        /// <summary>
        /// Only sends the command and awaits no reply; UpdateBios afterwards polls GetFreeDiskSpace
        /// until the device answers again.
        /// </summary>
        private bool SendUpdateBiosTrigger()
        {
            if (!ElveRel_WriteCommand(5))
                return false;

            return (true);
        }

        public bool FormatDisk(int DiskID)
        {
            // The disk number travels as the command argument; the outcome comes back in status
            // byte 7.
            if (!ElveRel_WriteCommand(0x100 + 8, DiskID))
                return (false);

            if (!WaitResponse(0x100 + 8))
                return (false);

            bool res=(ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }


        /// <summary>
        /// One listing entry; SubItems is filled only for directories when GetDir runs recursively
        /// and stays null otherwise.
        /// </summary>
        public class DirEntryInfo
        {
            public string Name;
            public FileAttributes Attributes;
            public long Length;
            public DateTime LastWriteTime;
            public List<DirEntryInfo> SubItems;

            public bool IsDirectory
            {
                get { return (((Attributes & FileAttributes.Directory) != 0)); }
            }
        }

        /// <summary>
        /// Opens cPath and reads entries until ReadDir fails or yields an empty name. If OpenDir
        /// fails the result is an empty list, never null.
        /// </summary>
        public List<DirEntryInfo> GetDir(string cPath, bool Recursive = false)
        {
            List<DirEntryInfo> lstInfo = new List<DirEntryInfo>();

            if (OpenDir(cPath))
            {
                string name;
                uint attr;
                long size;

                while(ReadDir(out name, out attr, out size))
                {
                    if (name == "")
                        break;

                    DirEntryInfo Info = new DirEntryInfo();
                    Info.Name = name;
                    Info.Length = size;

                    // Attribute bits follow the FAT layout: an entry with all four low bits set is
                    // a long-filename fragment and one with bit 0x08 is a volume label, so both
                    // are dropped; the rest map 0x10 directory, 0x01 read-only, 0x02 hidden, 0x04
                    // system and 0x20 archive.
                    if ((attr & 15) != 15 && (attr & 0x08)==0)  //Avoid long filenames
                    {
                        if ((attr & 16) != 0) Info.Attributes |= FileAttributes.Directory;
                        if ((attr & 1) != 0) Info.Attributes |= FileAttributes.ReadOnly;
                        if ((attr & 2) != 0) Info.Attributes |= FileAttributes.Hidden;
                        if ((attr & 4) != 0) Info.Attributes |= FileAttributes.System;
                        if ((attr & 32) != 0) Info.Attributes |= FileAttributes.Archive;
                        lstInfo.Add(Info);
                    }
                }
            }

            // Subfolders are listed only after the parent loop has finished, because ReadDir
            // carries no directory handle and a nested OpenDir would replace the listing still
            // being read. Child paths are joined with '/'.
            if(Recursive)
            {
                for (int i = 0; i < lstInfo.Count; i++)
                {
                    if (lstInfo[i].IsDirectory)
                    {
                        lstInfo[i].SubItems = GetDir(cPath + "/" + lstInfo[i].Name, true);
                    }
                }
            }
            
            return (lstInfo);
        }


        private bool OpenDir(string cPath)
        {
            // The path is sent as ASCII with a trailing NUL, and the declared length counts that
            // NUL: "0:" goes out as 3 bytes.
            if (!ElveRel_WriteCommand(0x100, 0, cPath.Length + 1, ASCIIEncoding.ASCII.GetBytes(cPath + (char)0)))
                return false;

            if (!WaitResponse(0x100))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }

        /// <summary>
        /// Reply layout: byte 6 attribute bits, byte 7 status, bytes 8-9 payload length, bytes
        /// 12-24 a NUL-terminated name of at most 13 characters, bytes 25-28 the size big-endian. A
        /// payload shorter than 13 bytes ends the listing with false after it has been consumed.
        /// </summary>
        private bool ReadDir(out string name, out uint type, out long size)
        {
            name = "";
            type=0;
            size=0;

            if (!ElveRel_WriteCommand(0x100 + 1, 0))
                return false;

            if (!WaitResponse(0x100 + 1))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            int Len = (ReceiveBuffer[8] << 8) | ReceiveBuffer[9];
            if (Len < 13)
            {
                RemoveFromBuffer(12 + Len);
                return (false);
            }
            size = (ReceiveBuffer[25] << 24) | (ReceiveBuffer[26] << 16) | (ReceiveBuffer[27] << 8) | ReceiveBuffer[28];

            type = ReceiveBuffer[6];

            for (int i = 12; i < 25; i++)
            {
                if (ReceiveBuffer[i] == 0)
                    break;
                name += (char)ReceiveBuffer[i];
            }

            RemoveFromBuffer(12 + Len);
            return (res);
        }

        public bool MakeDir(string cPath)
        {
            if (!ElveRel_WriteCommand(0x100 + 6, 0, cPath.Length + 1, ASCIIEncoding.ASCII.GetBytes(cPath + (char)0)))
                return false;

            if (!WaitResponse(0x100 + 6))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }

        /// <summary>
        /// Deletes children first by recursing over GetDir(cPath); when cPath cannot be opened as a
        /// directory the listing is empty and nothing is recursed.
        /// </summary>
        public bool DeleteEntry(string cPath)
        {
            List<DirEntryInfo> Info= GetDir(cPath, false);
            foreach (DirEntryInfo Item in Info)
            {
                DeleteEntry(cPath + "/" + Item.Name);
            }

            // Reopening the root listing and pausing 100 ms before the delete leaves cPath no
            // longer the last opened listing; the OpenDir result is not checked.
            OpenDir("0:/");
            System.Threading.Thread.Sleep(100);

            if (!ElveRel_WriteCommand(0x100 + 7, 0, cPath.Length, ASCIIEncoding.ASCII.GetBytes(cPath + (char)0)))
                return false;

            if (!WaitResponse(0x100 + 7))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }

        /// <summary>
        /// Sets the progress range to the content length, writes, then resets progress to idle
        /// whether or not the write succeeded.
        /// </summary>
        public bool WriteAllBytes(string cPath, byte[] Content)
        {
            ProgressPos = 0;
            ProgressMax = Content.Length;

            bool Done = WriteAllBytes2(cPath, Content);
            UpdateProgress(long.MaxValue);
            return (Done);
        }

        /// <summary>
        /// Called directly by UpdateBios and the folder copy so they keep one progress range across
        /// several files. The file is created or truncated, sent in MaxFileTransferSize chunks, and
        /// closed even after a failed chunk; a failed close returns false regardless of the chunk
        /// results.
        /// </summary>
        private bool WriteAllBytes2(string cPath, byte[] Content)
        {
            bool Done = true;
            int FileH;

            if (!OpenFile(cPath, OpenFileMode.Write | OpenFileMode.CreateAlways, out FileH))
                return false;

            ProgressDescr = "writing " + cPath;
            long p = 0;
            while (p < Content.Length)
            {
                int Len = (int)Math.Min(MaxFileTransferSize, Content.Length - p);
                byte[] Data = new byte[Len];
                Array.Copy(Content, p, Data, 0, Len);
                if (!WriteFile(FileH, Data))
                {
                    Done = false;
                    break;
                }

                p += Len;

                // Advances the shared position rather than p, so a folder copy accumulates
                // progress across files.
                UpdateProgress(ProgressPos + Len);
                Thread.Sleep(1);
            }

            if (!CloseFile(FileH))
                return false;
            return (Done);
        }

        /// <summary>
        /// The size taken from the parent listing only sets the progress range; a file absent from
        /// that listing returns false before any open.
        /// </summary>
        public bool ReadAllBytes(string cPath, out Byte[] Content)
        {
            Content = null;

            long Size = GetFileSize(cPath);
            if (Size < 0)
                return (false);

            ProgressPos = 0;
            ProgressMax = Size;
            bool Done = ReadAllBytes2(cPath, out Content);
            UpdateProgress(long.MaxValue);
            return (Done);
        }

        /// <summary>
        /// Requests 200 bytes at a time until a reply carries no data, keeping each full buffer;
        /// the final copy caps each chunk by the bytes still needed, which trims the unused tail of
        /// the last one. Example: replies of 200, 200 and 50 bytes total 450 and are copied as 200,
        /// 200 and 50.
        /// </summary>
        private bool ReadAllBytes2(string cPath, out Byte[] Content)
        {
            Content = null;
            bool Done = true;
            int FileH;
            if (!OpenFile(cPath, OpenFileMode.Read, out FileH))
                return false;

            ProgressDescr = "reading " + cPath;
            List<byte[]> Buff = new List<byte[]>();
            int Len = 1;
            long Siz = 0;
            while (Len > 0)
            {
                byte[] Data = new byte[MaxFileTransferSize];
                if (!ReadFile(FileH, ref Data, out Len))
                {
                    Done = false;
                    break;
                }
                if (Len <= 0)
                    break;
                Buff.Add(Data);
                Siz += Len;
                UpdateProgress(ProgressPos + Len);
                Thread.Sleep(0);
            }

            // Close runs after a failed read too; if the close fails, Content stays null.
            if (!CloseFile(FileH))
                return false;

            Content = new byte[Siz];
            Siz = 0;
            foreach (byte[] Data in Buff)
            {
                Len = (int)Math.Min(Data.Length, Content.Length - Siz);
                Array.Copy(Data, 0, Content, Siz, Len);
                Siz += Len;
            }

            return (Done);
        }

        /// <summary>
        /// Combined bitwise into the open command's argument; WriteAllBytes2 passes Write |
        /// CreateAlways, which is 10.
        /// </summary>
        [Flags]
        public enum OpenFileMode
        {
            Read = 1,
            Write = 2,
            CreateNew = 4,
            CreateAlways = 8
        }

        /// <summary>
        /// Byte 6 of the reply carries the file handle used by ReadFile, WriteFile and CloseFile;
        /// FileH is set even when the status reports failure.
        /// </summary>
        private bool OpenFile(string cPath, OpenFileMode Mode, out int FileH)
        {
            FileH = -1;
            if (!ElveRel_WriteCommand(0x100 + 2, (int)Mode, cPath.Length + 1, ASCIIEncoding.ASCII.GetBytes(cPath + (char)0)))
                return false;

            if (!WaitResponse(0x100 + 2))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            FileH = ReceiveBuffer[6];
            RemoveFromBuffer(12);
            return (res);
        }

        private bool CloseFile(int FileH)
        {
            if (FileH < 0)
                return false;

            if (!ElveRel_WriteCommand(0x100 + 5, FileH))
                return false;

            if (!WaitResponse(0x100 + 5))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }

        private bool WriteFile(int FileH, Byte[] data)
        {
            if (FileH < 0)
                return false;

            if (!ElveRel_WriteCommand(0x100 + 3, FileH, data.Length, data))
                return false;

            if (!WaitResponse(0x100 + 3))
                return (false);

            bool res = (ReceiveBuffer[7] == 0);
            RemoveFromBuffer(12);
            return (res);
        }

        /// <summary>
        /// Asks for up to buff.Length bytes; the reply length in bytes 8-9 says how many arrived,
        /// and zero signals end of file. The status byte is not checked, so true only means a reply
        /// arrived.
        /// </summary>
        private bool ReadFile(int FileH, ref byte[] buff, out int len)
        {
            len = 0;

            if (FileH < 0)
                return false;

            if (!ElveRel_WriteCommand(0x100 + 4, FileH, buff.Length))
                return false;

            if (!WaitResponse(0x100 + 4))
                return (false);

            len = (ReceiveBuffer[8] << 8) | ReceiveBuffer[9];
            Array.Copy(ReceiveBuffer, 12, buff, 0, len);
            RemoveFromBuffer(12 + len);
            return (true);
        }

        /// <summary>
        /// Splits at the last '/' and looks the name up, case-sensitively, in the parent's listing;
        /// a name with no '/' or with '/' only at index 0 gives -1. Example: "0:/a.bin" lists "0:"
        /// and searches for "a.bin".
        /// </summary>
        private long GetFileSize(string cFileName)
        {
            int p = cFileName.LastIndexOf('/');
            if (p < 1)
                return (-1);

            string cPath = cFileName.Substring(0, p);
            string cName = cFileName.Substring(p + 1);

            List<DirEntryInfo> Info = GetDir(cPath, false);
            foreach (DirEntryInfo Item in Info)
            {
                if (Item.Name == cName)
                    return (Item.Length);
            }
            return (-1);
        }

        /// <summary>
        /// Estimates total size as used space from the recursive listing, rounded up to whole KB,
        /// plus free space. Example: 1500 bytes used round to 2048; DiskID 0 lists "0:".
        /// </summary>
        public long GetDiskSize(int DiskID)
        {
            long Free=GetFreeDiskSpace(DiskID);
            if (Free < 0)
                return (-1);

            string cPath = ((char)('0' + DiskID)) + ":";
            long Size = GetElveRelFolderSize(cPath);
            Size = ((Size + 1023) / 1024) * 1024;
            return (Size + Free);
        }

        private long GetElveRelFolderSize(string cPath)
        {
            long Size = 0;
            List<DirEntryInfo> Info = GetDir(cPath, false);
            foreach (DirEntryInfo Item in Info)
            {
                if(!Item.IsDirectory)
                    Size+=Item.Length;
                else
                    Size += GetElveRelFolderSize(cPath + "/" + Item.Name);
            }
            return (Size);
        }

        /// <summary>
        /// Sums local file lengths recursively; a missing folder counts as 0.
        /// </summary>
        private long GetPCFolderSize(string cPath)
        {
            long Size = 0;
            if (Directory.Exists(cPath))
            {
                string[] Files=Directory.GetFiles(cPath);
                foreach(string File in Files)
                {
                    FileInfo Info = new FileInfo(File);
                    Size += Info.Length;
                }

                Files=Directory.GetDirectories(cPath);
                foreach(string Folder in Files)
                {
                    Size += GetPCFolderSize(Folder);
                }
            }
            return (Size);
        }

        /// <summary>
        /// Looks for the fixed image name inside cBiosPath, formats disk 0 with its result ignored,
        /// writes the image to the root, sends the trigger, then polls once a second for up to 40
        /// tries until GetFreeDiskSpace answers. Afterwards it deletes the image and rereads the
        /// version; true is returned even if the device never answered within the polling window.
        /// </summary>
        public bool UpdateBios(string cBiosPath)
        {
            string cBiosName = "mmimyk.bin";
            if (!File.Exists(cBiosPath + "\\" + cBiosName))
                return false;

            FormatDisk(0);
            Byte[] Content= File.ReadAllBytes(cBiosPath + "\\" + cBiosName);
            ProgressPos= 0;
            ProgressMax=Content.Length;

            if (!WriteAllBytes2("0:/" + cBiosName, Content))
                return false;
            
            //Copy BIOS
            if (!SendUpdateBiosTrigger())
                return false;

            ProgressDescr = "Waiting reboot...";
            UpdateProgress(0);
            Thread.Sleep(1000);

            // ProgressPos is compared before it is incremented, so the loop runs at most 40 times
            // and reports positions 1 through 40.
            for (ProgressMax = 40, ProgressPos = 0; ProgressPos++ < ProgressMax; )
            {
                if (GetFreeDiskSpace(0) >= 0)
                    break;
                UpdateProgress(ProgressPos);
                Thread.Sleep(1000);
            }

            DeleteEntry("0:/" + cBiosName);
            ReadElveRelVersion();
            UpdateProgress(long.MaxValue);
            return (true);
        }

        /// <summary>
        /// long.MaxValue resets the range to idle instead of moving the position, so the closing
        /// report after a bulk operation carries percent 0 with the last description.
        /// </summary>
        private void UpdateProgress(long Pos)
        {
            if (Pos == long.MaxValue)
                ProgressMax = long.MaxValue;
            else
                ProgressPos = Pos;
            CallDelegateThreadSafeAsync(ReportProgress, ProgressPercent, ProgressDescr);
        }

        /// <summary>
        /// The progress range covers the whole local tree even when Recurse is false. Returns false
        /// only for a missing source or a failed file or subfolder copy.
        /// </summary>
        public bool CopyDirToElveRel(string cSourcePath, string cDestPath, bool Recurse=true)
        {
            if (!Directory.Exists(cSourcePath))
                return (false);

            ProgressPos = 0;
            ProgressMax = GetPCFolderSize(cSourcePath);

            bool Done=CopyDirToElveRel2(cSourcePath, cDestPath, Recurse);
            UpdateProgress(long.MaxValue);
            return (Done);
        }

        private bool CopyDirToElveRel2(string cSourcePath, string cDestPath, bool Recurse)
        {
            bool Done = true;

            // The result is ignored, so an already existing destination folder does not stop the
            // copy.
            MakeDir(cDestPath);

            string[] Files=Directory.GetFiles(cSourcePath);

            // Stops at the first file that fails, and subfolders are then skipped.
            foreach (string File in Files)
            {
                byte[] Content = System.IO.File.ReadAllBytes(File);
                string cFile = cDestPath + "/" + Path.GetFileName(File);
                if (!WriteAllBytes2(cFile, Content))
                {
                    Done = false;
                    break;
                }
            }

            if (Done)
            {
                if (Recurse)
                {
                    Files = Directory.GetDirectories(cSourcePath);
                    foreach (string Folder in Files)
                    {
                        if (!CopyDirToElveRel2(Folder, cDestPath + "/" + Path.GetFileName(Folder), true))
                        {
                            Done = false;
                            break;
                        }
                    }
                }
            }
            return (Done);
        }

        public bool CopyDirToPC(string cSourcePath, string cDestPath, bool Recurse=true)
        {
            // The range comes from the recursive device listing of the source, even when Recurse
            // is false.
            ProgressMax = GetElveRelFolderSize(cSourcePath);
            ProgressPos = 0;

            bool Done = CopyDirToPC2(cSourcePath, cDestPath, Recurse);
            UpdateProgress(long.MaxValue);
            return (Done);
        }

        private bool CopyDirToPC2(string cSourcePath, string cDestPath, bool Recurse)
        {
            bool Done = true;

            Directory.CreateDirectory(cDestPath);

            List<DirEntryInfo> Info=GetDir(cSourcePath);

            foreach (DirEntryInfo Item in Info)
            {
                // Each name from the device listing must resolve inside cDestPath before anything
                // is written; a name that would land elsewhere ends the whole copy with false.
                if (!IsInsideFolder(cDestPath, Item.Name))
                {
                    Done = false;
                    break;
                }

                if (Item.IsDirectory)
                {
                    // With Recurse false, directories are skipped; a failed subfolder copy stops
                    // the loop.
                    if (!Recurse || CopyDirToPC2(cSourcePath + "/" + Item.Name, cDestPath + "\\" + Item.Name, true))
                        continue;
                    Done = false;
                    break;
                }

                Byte[] Content;

                if (!ReadAllBytes2(cSourcePath + "/" + Item.Name, out Content))
                {
                    Done = false;
                    break;
                }

                // Local write errors become a false result instead of an exception.
                try
                {
                    File.WriteAllBytes(cDestPath + "\\" + Item.Name, Content);
                }
                catch { Done = false; break;}
            }

            return (Done);
        }

        /// <summary>
        /// Resolves both paths and checks, ignoring case, that the target starts with the base plus
        /// a separator. The added separator keeps C:\outside from matching C:\out, and a name like
        /// ..\x resolves to C:\x and fails. Paths that GetFullPath rejects by throwing yield false.
        /// </summary>
        private static bool IsInsideFolder(string cFolder, string cName)
        {
            try
            {
                string cBase = Path.GetFullPath(cFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string cTarget = Path.GetFullPath(cFolder + "\\" + cName);
                return cTarget.StartsWith(cBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
