/*
 * Drives the program end to end: each test builds input files in a private temporary directory,
 * runs the program's entry point with command-line arguments, and checks the files or console text
 * it produces. Run swaps Console.Out for a buffer around the call and restores it afterwards. Pac
 * and Archive build the binary layouts that the unpacking tests read, and Cutscenes builds the
 * record table for the cutscene reports. The EVMT test writes its own table files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Smackdown.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own fresh directory, since xUnit makes a new instance per
        /// test, and Dispose deletes it with everything inside.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("smackdown").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // Runs the program's own Main and returns what it printed.
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The argument array is wrapped in an object[] so that Main receives it as its
                // single string[] parameter. An exception thrown inside Main arrives wrapped in a
                // TargetInvocationException.
                Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps a failing run from leaving later output captured in a
                // dead buffer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static byte[] Bytes(string s) => Encoding.ASCII.GetBytes(s);

        // A "PAC " sub-archive: 2-byte numbers with 3-byte offsets and sizes, offsets counted from the table's end.
        static byte[] Pac(params (short num, byte[] data)[] entries)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Bytes("PAC "));
            writer.Write(entries.Length);
            int offset = 0;
            foreach (var (num, data) in entries)
            {
                writer.Write(num);
                // Only the low three bytes are kept, so offsets and sizes must stay below 16 MiB.
                // On a little-endian machine these are the low-order bytes. For example, entries
                // of 8 and 5 bytes get offsets 0 and 8.
                writer.Write(BitConverter.GetBytes(offset), 0, 3);
                writer.Write(BitConverter.GetBytes(data.Length), 0, 3);
                offset += data.Length;
            }
            foreach (var (num, data) in entries)
            {
                writer.Write(data);
            }
            return stream.ToArray();
        }

        // A top-level archive: the table at 0x800, each entry's data at its sector.
        string Archive(params (string tag, ushort sector, ushort sectors, byte[] data)[] entries)
        {
            string path = Path.Combine(dir, "test.pac");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Seeking past the end zero-fills the gap, so the first 0x800 bytes and any unused
                // sector space read as zeros.
                writer.Seek(0x800, SeekOrigin.Begin);
                foreach (var (tag, sector, sectors, data) in entries)
                {
                    writer.Write(Bytes(tag));
                    writer.Write(sector);
                    writer.Write(sectors);
                }
                // Eight zero bytes, the size of one table entry (4-byte tag, sector, sector
                // count), follow the last real entry.
                writer.Write(new byte[8]);
                foreach (var (tag, sector, sectors, data) in entries)
                {
                    // The ushort sector is widened to int before multiplying, so sector 0x8000
                    // lands at byte 67,108,864 without overflow. Entries sharing a sector
                    // overwrite each other in list order.
                    writer.Seek(sector * 2048, SeekOrigin.Begin);
                    writer.Write(data);
                }
            }
            return path;
        }

        /// <summary>
        /// Relative paths sorted ordinally give the assertions a fixed, platform-independent order.
        /// </summary>
        static string[] Files(string outDir) =>
            Directory.GetFiles(outDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(outDir, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void UnpacksNestedArchivesAndKeepsEveryFile()
        {
            byte[] tim = Bytes("TIM2data");
            // NONE and the first SAME share sector 3, so LOST is overwritten by TEXTone. NONE's
            // zero sector count expects no output at all. The duplicate SAME tag expects a second,
            // SAME- prefixed file. That gives four files: two inside the nested PAC folders and
            // two SAME files.
            string archive = Archive(
                ("TOP1", 2, 1, Pac((1, tim), (2, Pac((7, new byte[] { 1, 2, 3, 4, 5 }))))),
                ("NONE", 3, 0, Bytes("LOST")),
                ("SAME", 3, 1, Bytes("TEXTone")),
                ("SAME", 4, 1, Bytes("TEXTtwo")));
            string outDir = Path.Combine(dir, "out");

            Run(archive, outDir);

            string[] files = Files(outDir);
            Assert.Equal(4, files.Length);
            Assert.Equal(tim, File.ReadAllBytes(Path.Combine(outDir, "TOP1.PAC", "1.TIM2")));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(outDir, "TOP1.PAC", "2.PAC", "7.ukn")));
            // A one-sector entry is expected to be written as a full 2048 bytes, not just its 7
            // data bytes.
            Assert.Equal(2048, new FileInfo(Path.Combine(outDir, "SAME.TEXT")).Length);
            Assert.Single(files, f => f.StartsWith("SAME-") && f.EndsWith(".TEXT"));
            Assert.DoesNotContain(files, f => f.StartsWith("NONE"));
        }

        [Fact]
        public void ReadsSectorsPast0x7FFFAsUnsigned()
        {
            string outDir = Path.Combine(dir, "out");

            // 0x8000 is negative when read as a signed short, so a correct result shows the sector
            // was read unsigned.
            Run(Archive(("FAR ", 0x8000, 1, Bytes("DATAfar"))), outDir);

            // StartsWith is used because the file holds the whole 2048-byte sector. The tag's
            // trailing space is expected to stay in the name.
            Assert.StartsWith("DATAfar", File.ReadAllText(Path.Combine(outDir, "FAR .DATA")));
        }

        [Fact]
        public void KeepsTagCharactersThatCantNameAFileOutOfNames()
        {
            string outDir = Path.Combine(dir, "out");
            byte[] twoByteLetter = { 0xc3, 0xa9, 0x41, 0x42 };

            // The tag's NUL becomes "_" in the folder name. Entry data that is not a recognised
            // four-byte type is expected to fall back to "ukn": text with a NUL, a non-ASCII
            // letter, empty data and a lowercase "pac " prefix.
            Run(Archive(("TOP\0", 2, 1, Pac((3, Bytes("AB1\0rest")), (4, twoByteLetter), (5, new byte[0]), (6, Bytes("pac x"))))), outDir);

            Assert.Equal(new[] { "3.ukn", "4.ukn", "5.ukn", "6.ukn" }.Select(f => Path.Combine("TOP_.PAC", f)), Files(outDir));
        }

        // 26-byte cutscene records: unknown, id, six text ids, six XA ids, flags.
        string Cutscenes(params (ushort id, ushort[] texts, byte[] xaIds)[] records)
        {
            string cutsceneDir = Directory.CreateDirectory(Path.Combine(dir, "CSN")).FullName;
            using (var writer = new BinaryWriter(File.Create(Path.Combine(cutsceneDir, "emtb.ukn"))))
            {
                foreach (var (id, texts, xaIds) in records)
                {
                    // Each record is 2 + 2 + 12 + 6 + 4 = 26 bytes. The leading word and the
                    // trailing flags are always zero here.
                    writer.Write((ushort)0);
                    writer.Write(id);
                    foreach (ushort text in texts)
                    {
                        writer.Write(text);
                    }
                    writer.Write(xaIds);
                    writer.Write(0u);
                }
            }
            return cutsceneDir;
        }

        static readonly ushort[] NoTexts = { 0xffff, 0xffff, 0xffff, 0xffff, 0xffff, 0xffff };
        static readonly byte[] NoXAIds = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

        [Fact]
        public void ReportsUsedCutsceneIds()
        {
            string cutsceneDir = Cutscenes((0x10, NoTexts, NoXAIds), (0x20, NoTexts, NoXAIds), (0x10, NoTexts, NoXAIds), (0xffff, NoTexts, NoXAIds));

            // Duplicate id 0x10 is expected once, in first-seen order. With "2", two ids sit on
            // each line.
            Run("UsedCutscenes", "2", cutsceneDir, dir);

            Assert.Equal("0010 0020 " + Environment.NewLine + "ffff ", File.ReadAllText(Path.Combine(dir, "usedids.txt")));
        }

        [Fact]
        public void ReportsUsedAndUnusedCutsceneLines()
        {
            string cutsceneDir = Cutscenes(
                (0x10, new ushort[] { 2, 0, 999, 2, 1000, 0xffff }, new byte[] { 1, 2, 1, 0, 0, 0 }),
                (0xffff, NoTexts, NoXAIds));
            File.WriteAllLines(Path.Combine(cutsceneDir, "evtx.ukn"), new[] { "zero", "one", "two", "three" });

            Run("UsedCutsceneStuff", cutsceneDir, dir);

            Assert.Equal(new[] { "two", "zero" }, File.ReadAllLines(Path.Combine(dir, "usedcutscene.txt")));
            Assert.Equal(new[] { "one", "three" }, File.ReadAllLines(Path.Combine(dir, "cutscene.txt")));
            Assert.Equal(new[] { "1", "2", "0", "ff" }, File.ReadAllLines(Path.Combine(dir, "usedxaids.txt")));
        }

        [Fact]
        public void DumpsTheEventTableOfEachFolder()
        {
            string inDir = Path.Combine(dir, "in");
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            byte[] entry = { 0x02, 0x01, 0x03, 0x04, 0x10, 0x00, 0x35, 0x12 };
            byte[] allSet = { 0xff, 0xff, 0xff, 0x00, 0xff, 0xff, 0xff, 0xff };
            foreach (var (name, table) in new[] { ("A.PAC", new byte[][] { entry }), ("B", new byte[][] { entry, allSet }) })
            {
                string sub = Directory.CreateDirectory(Path.Combine(inDir, name)).FullName;
                // Each table file is an int32 entry count followed by the 8-byte entries.
                File.WriteAllBytes(Path.Combine(sub, "0000.ukn"), BitConverter.GetBytes(table.Length).Concat(table.SelectMany(e => e)).ToArray());
            }

            Run("EVMT", inDir, outDir);

            // The folder extension is dropped from the report name, so "A.PAC" gives A.txt.
            Assert.Equal(new[] { "A.txt", "B.txt" }, Files(outDir));
            // B's table is 4 + 2 × 8 = 0x14 bytes, with entries at 4 and 0xc. Bytes 02 01 read as
            // 0x102. The last four bytes, 0x12350010, split into a low 20-bit value 50010 and a
            // high 12-bit value 123.
            Assert.Equal(new[]
            {
                "Entries: 2(2), ukn size 14",
                "Entry 1 at 4 - 102, 3, 4, 50010, 123",
                "Entry 2 at c - ffff, ff, 0, fffff, fff",
                "Post-header read offset = 14",
            }, File.ReadAllLines(Path.Combine(outDir, "B.txt")));
        }

        [Fact]
        public void PrintsUsageWithoutArguments()
        {
            Assert.StartsWith("Usage:", Run());
        }
    }
}
