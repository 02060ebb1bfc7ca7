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
                Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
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
                writer.Seek(0x800, SeekOrigin.Begin);
                foreach (var (tag, sector, sectors, data) in entries)
                {
                    writer.Write(Bytes(tag));
                    writer.Write(sector);
                    writer.Write(sectors);
                }
                writer.Write(new byte[8]);
                foreach (var (tag, sector, sectors, data) in entries)
                {
                    writer.Seek(sector * 2048, SeekOrigin.Begin);
                    writer.Write(data);
                }
            }
            return path;
        }

        static string[] Files(string outDir) =>
            Directory.GetFiles(outDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(outDir, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void UnpacksNestedArchivesAndKeepsEveryFile()
        {
            byte[] tim = Bytes("TIM2data");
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
            Assert.Equal(2048, new FileInfo(Path.Combine(outDir, "SAME.TEXT")).Length);
            Assert.Single(files, f => f.StartsWith("SAME-") && f.EndsWith(".TEXT"));
            Assert.DoesNotContain(files, f => f.StartsWith("NONE"));
        }

        [Fact]
        public void ReadsSectorsPast0x7FFFAsUnsigned()
        {
            string outDir = Path.Combine(dir, "out");

            Run(Archive(("FAR ", 0x8000, 1, Bytes("DATAfar"))), outDir);

            Assert.StartsWith("DATAfar", File.ReadAllText(Path.Combine(outDir, "FAR .DATA")));
        }

        [Fact]
        public void ChecksAllFourTagCharactersForTheExtension()
        {
            string outDir = Path.Combine(dir, "out");

            Run(Archive(("TOP1", 2, 1, Pac((3, Bytes("AB1\0rest"))))), outDir);

            Assert.Equal(new[] { Path.Combine("TOP1.PAC", "3.ukn") }, Files(outDir));
        }

        [Fact]
        public void PrintsUsageWithoutArguments()
        {
            Assert.StartsWith("Usage:", Run());
        }
    }
}
