/*
 * Unpacks an archive: Main reads a table of 8-byte entries from byte 0x800 (4-byte tag, sector
 * offset, sector length) and hands each non-empty entry to RecurseOrWrite. RecurseOrWrite either
 * writes the bytes to disk through WriteFile, with an extension taken from the tag, or, for a "PAC
 * " tag, passes them to ParsePac, which splits them into numbered subfiles and sends each back
 * through RecurseOrWrite. Each nested PAC becomes a directory named after it, so the output tree
 * mirrors the nesting. A first argument of EVMT, UsedCutscenes or UsedCutsceneStuff instead runs a
 * subcommand that dumps or cross-references data files the unpacker already wrote.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace Smackdown
{
    class Program
    {
        /// <summary>
        /// Never overwrites: while the target exists, a random 8-character name from
        /// GetRandomFileName is inserted before the extension, so entries with the same name all
        /// survive.
        /// </summary>
        static void WriteFile(string outDir, string name, string possExt, byte[] data)
        {
            Directory.CreateDirectory(outDir);
            // For example, outDir "out", name "5" and extension "ukn" give "out/5.ukn".
            string filename = string.Format("{0}{1}{2}.{3}", outDir, Path.DirectorySeparatorChar, name, possExt);
            while (File.Exists(filename))
            {
                filename = string.Format("{0}{1}{2}-{3}.{4}", outDir, Path.DirectorySeparatorChar, name, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()), possExt);
            }
            Console.WriteLine("Writing {0}, {1} bytes", filename, data.Length);
            File.WriteAllBytes(filename, data);
        }

        /// <summary>
        /// Layout is "PAC ", an int32 count, then count 8-byte entries (int16 number, 3-byte
        /// offset, 3-byte size); subfile data follows the table.
        /// </summary>
        static private void ParsePac(byte[] data, string pathSoFar)
        {
            MemoryStream stream = new MemoryStream(data, false);
            BinaryReader reader = new BinaryReader(stream);

            char[] headerType = reader.ReadChars(4);

            if (new String(headerType) != "PAC ")
            {
                Console.WriteLine("Huh, how did we get to ParsePac if we don't have a PAC header?");
                return;
            }

            int fileCount = reader.ReadInt32();
            List<PACEntry> filesInPac = new List<PACEntry>(fileCount);

            for (int i = 0; i < fileCount; i++)
            {
                PACEntry entry = new PACEntry();
                entry.fileNum = reader.ReadInt16();
                // buf[3] is never written and stays zero, so each 3-byte little-endian field reads
                // as a 24-bit value; bytes 10 02 00 give 0x0210 = 528.
                byte[] buf = new byte[4];
                reader.Read(buf, 0, 3);
                entry.offset = BitConverter.ToInt32(buf, 0);
                reader.Read(buf, 0, 3);
                entry.size = BitConverter.ToInt32(buf, 0);
                filesInPac.Add(entry);
            }
            // Entry offsets count from the end of the table; with 3 entries that is byte 8 + 3*8 =
            // 32, so offset 0 means byte 32.
            long currentOffset = stream.Position;
            foreach (PACEntry e in filesInPac)
            {
                stream.Position = currentOffset + e.offset;
                // ReadBytes returns fewer bytes if the data ends early, so a short subfile is
                // passed on truncated rather than failing.
                byte[] subfile = reader.ReadBytes(e.size);
                // Subfiles are named by their decimal entry number, and the trailing separator
                // makes pathSoFar, ending in ".PAC", a directory.
                RecurseOrWrite(subfile, pathSoFar + Path.DirectorySeparatorChar, e.fileNum.ToString());
            }
        }

        static void RecurseOrWrite(byte[] data, string pathSoFar, string name)
        {
            // A subfile shorter than 4 bytes gives a shorter tag, and so the "ukn" extension.
            string fileType = Encoding.UTF8.GetString(data, 0, Math.Min(4, data.Length));
            // The tag holds at most four characters, so a match at index 0 means it is exactly
            // "PAC ".
            if (fileType.IndexOf("PAC ", StringComparison.Ordinal) == 0)
            {
                string path = pathSoFar + name + ".PAC";
                Console.WriteLine("Recursing for {0}...", path);
                ParsePac(data, path);
            }
            else
            {
                // All four characters are checked, since all four end up in the extension; a tag
                // that decodes to fewer characters fails.
                bool allAlphaNum = true;
                for (int i = 0; i < 4; i++)
                {
                    if (i >= fileType.Length || !char.IsLetterOrDigit(fileType[i]))
                    {
                        allAlphaNum = false;
                        break;
                    }
                }
                // The whole 4-byte tag is used as the extension when all four characters pass,
                // otherwise "ukn".
                WriteFile(pathSoFar, name, allAlphaNum ? fileType : "ukn", data);
            }
        }

        static void Main(string[] args)
        {
            // rest drops the subcommand name so each subcommand sees its own arguments from index
            // 0.
            string[] rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault())
            {
                case "EVMT": EVMTMain(rest); return;
                case "UsedCutscenes": UsedCutscenesMain(rest); return;
                case "UsedCutsceneStuff": UsedCutsceneStuffMain(rest); return;
            }

            // Any other first argument is taken as the archive path.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: UnpacTheSmack <c:/path/to/a/smackdown.pac> <outdir>");
                Console.WriteLine("       UnpacTheSmack EVMT <indir> <outdir>");
                Console.WriteLine("       UnpacTheSmack UsedCutscenes <widthmax> <cutscene dir> <outdir>");
                Console.WriteLine("       UnpacTheSmack UsedCutsceneStuff <cutscene dir> <outdir>");
                return;
            }

            string outDir = args[1];

            using (FileStream infile = new FileStream(args[0], FileMode.Open, FileAccess.Read))
            {
                // The entry table starts in the second 2048-byte sector.
                infile.Position = 0x800;
                BinaryReader reader = new BinaryReader(infile);
                byte[] fileType = reader.ReadBytes(4);
                // Offset and length are counted in 2048-byte sectors, e.g. an offset of 3 means
                // byte 6144; values are unsigned 16-bit, so counts go up to 0xFFFF.
                int offset = reader.ReadUInt16() * 2048;
                int length = reader.ReadUInt16() * 2048;

                int fileNum = 1;
                // A tag whose first byte is zero ends the table; entries with zero length are
                // skipped but still read.
                while (fileType[0] != 0)
                {
                    // Characters that can't stand in a file name, such as a zero byte, become '_'.
                    string s = string.Join("_", Encoding.UTF8.GetString(fileType).Split(Path.GetInvalidFileNameChars()));

                    if (length > 0)
                    {
                        // The table position is saved and restored around the data read so the
                        // next entry is read from where the table left off.
                        long current = infile.Position;
                        infile.Position = offset;
                        byte[] data = reader.ReadBytes(length);
                        // The sanitized tag is the output name, so repeated tags get random
                        // suffixes in WriteFile.
                        RecurseOrWrite(data, outDir + Path.DirectorySeparatorChar, s);
                        fileNum++;
                        infile.Position = current;
                    }

                    fileType = reader.ReadBytes(4);
                    offset = reader.ReadUInt16() * 2048;
                    length = reader.ReadUInt16() * 2048;
                }
            }
        }

        /// <summary>
        /// With Pack=1 the record is 2 + 2 + 12 + 6 + 4 = 26 bytes, the stride Marshal.SizeOf gives
        /// for stepping through emtb.ukn.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct CutsceneData
        {
            public ushort unknown;
            public ushort cutsceneId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=6, ArraySubType=UnmanagedType.U2)]
            public ushort[] cutsceneTextIds;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=6, ArraySubType=UnmanagedType.U1)]
            public byte[] cutsceneXAIds;
            public uint flags;
        }

        /// <summary>
        /// One ParsePac table entry; offset is relative to the end of the table.
        /// </summary>
        struct PACEntry
        {
            public short fileNum;
            public int offset;
            public int size;
        }

        /// <summary>
        /// Sorts the lines of evtx.ukn into used and unused by the text ids the emtb.ukn records
        /// refer to, and collects the distinct XA ids those records list.
        /// </summary>
        static void UsedCutsceneStuffMain(string[] args)
        {
            var allCuketxt = new List<string>(File.ReadAllLines(Path.Combine(args[0], "evtx.ukn"), Encoding.UTF8));
            HashSet<byte> usedXAids = new HashSet<byte>();
            List<string> usedStuff = new List<string>();
            byte[] evtbytes = File.ReadAllBytes(Path.Combine(args[0], "emtb.ukn"));
            // Pinning stops the array from moving, so the raw pointer stays valid for
            // PtrToStructure until Free.
            GCHandle evtHandle = GCHandle.Alloc(evtbytes, GCHandleType.Pinned);
            IntPtr ptr = evtHandle.AddrOfPinnedObject();
            Type t = typeof(CutsceneData);
            int size = Marshal.SizeOf(t);
            CutsceneData cuke;

            do
            {
                cuke = (CutsceneData)Marshal.PtrToStructure(ptr, t);
                // Each line moves to usedStuff the first time an id below 999 names it, and
                // setting it to null keeps a second reference from adding it again; order of first
                // use is kept.
                foreach (ushort txt in cuke.cutsceneTextIds)
                {
                    if (txt < 999 && allCuketxt[txt] != null)
                    {
                        usedStuff.Add(allCuketxt[txt]);
                        allCuketxt[txt] = null;
                    }
                }
                foreach (byte id in cuke.cutsceneXAIds)
                {
                    usedXAids.Add(id);
                }
                ptr = new IntPtr(ptr.ToInt64() + size);
            } while (cuke.cutsceneId != 0xffff);
            evtHandle.Free();

            {
                // Lines never referenced are the ones still non-null.
                List<string> unused = allCuketxt.FindAll(str => str != null);

                File.WriteAllLines(Path.Combine(args[1], "cutscene.txt"), unused.ToArray(), Encoding.UTF8);
                File.WriteAllLines(Path.Combine(args[1], "usedcutscene.txt"), usedStuff.ToArray(), Encoding.UTF8);

                using (StreamWriter sw = File.CreateText(Path.Combine(args[1], "usedxaids.txt")))
                {
                    // Ids are written in the set's enumeration order, one lowercase hex value per
                    // line, without padding.
                    foreach (byte id in usedXAids)
                    {
                        sw.WriteLine("{0:x}", id);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the distinct cutscene ids in emtb.ukn, including the 0xffff end marker, and
        /// writes them as 4-digit hex separated by spaces.
        /// </summary>
        static void UsedCutscenesMain(string[] args)
        {
            int widthmax = int.Parse(args[0]);
            byte[] evtbytes = File.ReadAllBytes(Path.Combine(args[1], "emtb.ukn"));
            HashSet<ushort> usedStuff = new HashSet<ushort>();
            GCHandle evtHandle = GCHandle.Alloc(evtbytes, GCHandleType.Pinned);
            IntPtr ptr = evtHandle.AddrOfPinnedObject();
            Type t = typeof(CutsceneData);
            int size = Marshal.SizeOf(t);
            CutsceneData cuke;

            do
            {
                cuke = (CutsceneData)Marshal.PtrToStructure(ptr, t);
                usedStuff.Add(cuke.cutsceneId);
                ptr = new IntPtr(ptr.ToInt64() + size);
            } while (cuke.cutsceneId != 0xffff);
            evtHandle.Free();

            {
                using (StreamWriter sw = File.CreateText(Path.Combine(args[2], "usedids.txt")))
                {
                    int width = 0;
                    foreach (ushort id in usedStuff)
                    {
                        sw.Write("{0:x4} ", id);
                        width++;
                        // A line break follows every widthmax-th id; with widthmax 8 that is after
                        // the 8th, 16th and so on.
                        if (width % widthmax == 0)
                        {
                            sw.WriteLine();
                        }
                    }

                    sw.Flush();
                }
            }
        }
        
        /// <summary>
        /// For each subdirectory of the input, reads its 0000.ukn as a uint32 count plus count
        /// 8-byte entries and writes a text dump named after the subdirectory.
        /// </summary>
        static void EVMTMain(string[] args)
        {
            string[] dirs = Directory.GetDirectories(args[0]);
            foreach (var subdir in dirs)
            {
                string evmtFilename = Path.Combine(subdir, "0000.ukn");
                // A subdirectory such as "in/0012.PAC" gives "0012.txt".
                string outFilename = Path.Combine(args[1], Path.GetFileNameWithoutExtension(subdir) + ".txt");
                using (FileStream fs = new FileStream(evmtFilename, FileMode.Open, FileAccess.Read))
                {
                    using (FileStream outfs = new FileStream(outFilename, FileMode.Create))
                    {
                        BinaryReader br = new BinaryReader(fs);
                        // The writer is flushed explicitly because it is never disposed; disposing
                        // outfs alone would leave buffered text unwritten.
                        StreamWriter text = new StreamWriter(outfs);

                        uint count = br.ReadUInt32();
                        text.WriteLine("Entries: {0}({0:x}), ukn size {1:X}", count, fs.Length);
                        for (int i = 0; i < count; i++)
                        {
                            ushort unknownFlag = br.ReadUInt16();
                            byte flag1 = br.ReadByte();
                            byte flag2 = br.ReadByte();
                            ushort flagRest1 = br.ReadUInt16();
                            ushort flagRest2 = br.ReadUInt16();

                            // The low 4 bits of flagRest2 go above flagRest1 and the upper 12 bits
                            // form eventNum: flagRest2 0x1235 with flagRest1 0x0010 give
                            // unknownNum2 0x50010 and eventNum 0x123.
                            uint unknownNum1 = (uint)(flagRest2 & 0x0F);
                            uint unknownNum2 = (unknownNum1 << 16) | flagRest1;
                            uint eventNum = (flagRest2 & 0xFFFFFFF0) >> 4;

                            // Position minus 8 is where this entry began, since each entry is 8
                            // bytes.
                            text.WriteLine("Entry {0} at {1:x} - {2:x}, {3:x}, {4:x}, {5:x}, {6:x}", i + 1, fs.Position - 8, unknownFlag, flag1, flag2, unknownNum2, eventNum);
                        }

                        // Written as 4 + 8*count, the offset where any data after the entries
                        // starts.
                        text.WriteLine("Post-header read offset = {0:x}", fs.Position);
                        text.Flush();
                    }
                }
            }
        }
    }
}
