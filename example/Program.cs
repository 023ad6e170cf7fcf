/*
 * Walks one device through its main uses in order: open, a disk query and copy, a recursive
 * listing, a read-back of one file, and a CANopen write and read on node 1. The CANopen manager is
 * created over the open connection and quit before that connection is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VelneLin;

namespace Example
{
    /// <summary>
    /// Opens the first MMIMYK device, copies the folder given on the command line to its disk 0,
    /// reads one file back and writes and reads a variable of its CAN node 1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means a wrong argument and 1 means Initialize listed no device. After
            // that, each step only prints its result, and Main returns 0 even when a step fails.
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.WriteLine("usage: Example.exe FOLDER");
                return (2);
            }

            ElveRelClass ElveRel = new ElveRelClass();
            string[] SerialNumbers;
            string[] Descriptions;
            if (ElveRel.Initialize(out SerialNumbers, out Descriptions) <= 0)
            {
                Console.WriteLine("No MMIMYK device found.");
                return (1);
            }

            Console.WriteLine("Opening " + Descriptions[0] + " " + SerialNumbers[0] + ": " + ElveRel.OpenConnection(SerialNumbers[0]));
            Console.WriteLine("Version: " + ElveRel.ElveRelVersionStr);
            Console.WriteLine("Free space of disk 0: " + ElveRel.GetFreeDiskSpace(0) + " bytes");

            // The trailing separator is trimmed for GetFileName's sake: an argument C:\data\ stays
            // C:\data\ after GetFullPath, and its file name is empty. Trimmed, the name is data,
            // so cDest becomes 0:/data.
            string cSource = Path.GetFullPath(args[0]).TrimEnd('/', '\\');
            string cDest = "0:/" + Path.GetFileName(cSource);
            Console.WriteLine("Copy " + cSource + " to " + cDest + ": " + ElveRel.CopyDirToElveRel(cSource, cDest));
            PrintDir(ElveRel.GetDir("0:", true), "0:");

            string[] Files = Directory.GetFiles(cSource);
            byte[] Content;
            // Only the first top-level file that GetFiles returns is checked, and only when
            // ReadAllBytes succeeds. Comparing the Base64 forms compares the two arrays byte for
            // byte.
            if (Files.Length > 0 && ElveRel.ReadAllBytes(cDest + "/" + Path.GetFileName(Files[0]), out Content))
                Console.WriteLine("Read back " + Path.GetFileName(Files[0]) + ": " + Content.Length + " bytes, same as sent: " + (Convert.ToBase64String(Content) == Convert.ToBase64String(File.ReadAllBytes(Files[0]))));

            TCANopenMng CANopen = new TCANopenMng(ElveRel);
            int Value = 0;
            Console.WriteLine("Write 12345 to variable 0x2000 of node 1: " + TCANopenMng.GetCANAbortCodeDescription(CANopen.WriteVar(1, 0x2000, 12345)));
            int Code = CANopen.ReadVar(1, 0x2000, ref Value);
            Console.WriteLine("Read variable 0x2000 of node 1: " + TCANopenMng.GetCANAbortCodeDescription(Code) + ", value " + Value);
            CANopen.Quit();

            ElveRel.CloseConnection();
            return (0);
        }

        /// <summary>
        /// Prints one line per entry, a trailing slash for folders and the size for files. It
        /// recurses into SubItems where they are not null, building each child's path from its
        /// parent's, as in 0:/data/a.txt.
        /// </summary>
        private static void PrintDir(List<ElveRelClass.DirEntryInfo> Entries, string cPath)
        {
            foreach (ElveRelClass.DirEntryInfo Entry in Entries)
            {
                Console.WriteLine("  " + cPath + "/" + Entry.Name + (Entry.IsDirectory ? "/" : " " + Entry.Length + " bytes"));
                if (Entry.SubItems != null)
                    PrintDir(Entry.SubItems, cPath + "/" + Entry.Name);
            }
        }
    }
}
