/*
 * The rules the jobs rest on: export-ranges' Mach-O, profile and digest checks, the ZIP
 * central-directory reader, CRC-32 and Run.Publish's cache and repair rules.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace NitroBuilder.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A Run that can't be cancelled, with an optional writer for its log text.
        /// </summary>
        static Run Quiet(StringWriter log = null) { return new Run(CancellationToken.None, null, log); }

        [Theory]
        [InlineData(7u, 56u, "First\t1060\t1070\t1060\t-", false, "A thin accessible ARMv6 Mach-O is required.")]
        [InlineData(12u, 60u, "First\t1060\t1070\t1060\t-", false, "Unexpected Mach-O load command padding.")]
        [InlineData(12u, 56u, "First\t1060\t1070\t1060\t-", true, "Range profile and Mach-O SHA-256 must match.")]
        [InlineData(12u, 56u, "First\t1060\t1070\t1060\t-\nfirst\t1070\t1080\t1070\t-", false, "Invalid or duplicate P-code range.")]
        [InlineData(12u, 56u, "First\t1060\t107A\t1060\t-", false, "Invalid or duplicate P-code range.")]
        public void ExportRangesRefusesBadImagesAndProfiles(uint cpu, uint commandBytes, string rows, bool otherImage, string message)
        {
            var folder = Support.Temp(); var image = Support.MachO(cpu, commandBytes);
            // For otherImage, the profile's digest is taken over the image plus one extra byte, so
            // it can't match the file actually exported.
            var profile = Support.Profile(folder, "ranges.tsv", otherImage ? Support.MachO(12, 56).Concat(new byte[] { 0 }).ToArray() : image, rows);
            // Calls BinaryPipeline directly rather than the exe, so the refusal arrives as an
            // InvalidDataException whose message is checked exactly.
            var error = Assert.Throws<InvalidDataException>(() => BinaryPipeline.ExportRanges(Support.Save(folder, "Kart", image), Path.Combine(folder, "out"), profile, Quiet()));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void ExportRangesMatchesADigestOverCrlfAndElseRefuses()
        {
            var folder = Support.Temp(); var image = Support.MachO(); var macho = Support.Save(folder, "Kart", image);
            // The digest is taken over the CRLF form of Second's export. The run must accept it
            // and store exactly those CRLF bytes in the archive.
            var crlf = Encoding.UTF8.GetBytes(JobTests.Exported.Value[1].Replace("\n", "\r\n"));
            var (code, log) = Support.Cli("export-ranges", macho, Path.Combine(folder, "out"), Support.Profile(folder, "crlf.tsv", image, "Second\t1070\t1080\t1070\t" + Support.Sha(crlf)));
            Assert.True(code == 0, log);
            using (var archive = ZipFile.OpenRead(Path.Combine(JobTests.Result(log), "pcode.zip")))
            using (var memory = new MemoryStream())
            {
                archive.GetEntry("Second.pcode.tsv").Open().CopyTo(memory);
                Assert.Equal(crlf, memory.ToArray());
            }
            (code, log) = Support.Cli("export-ranges", macho, Path.Combine(folder, "out"), Support.Profile(folder, "wrong.tsv", image, "Second\t1070\t1080\t1070\t" + new string('0', 64)));
            Assert.Equal(1, code);
            Assert.Contains("ERROR P-code SHA-256 mismatch: Second.pcode.tsv", log);
        }

        static MemoryStream Zip(params string[] names)
        {
            var memory = new MemoryStream();
            // leaveOpen is true, so the MemoryStream stays usable after the archive is disposed
            // and its central directory is written.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var name in names) using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("data of " + name);
            return memory;
        }

        [Fact]
        public void ZipDirectoryReadsEachEntryCrc()
        {
            var crcs = ZipDirectory.ReadCrcs(Zip("a.txt", "b/c.txt"));
            foreach (var name in new[] { "a.txt", "b/c.txt" })
            {
                // StreamWriter writes UTF-8 without a byte order mark by default, so these bytes
                // are exactly what each entry holds.
                var crc = new Crc(); var data = Encoding.UTF8.GetBytes("data of " + name); crc.Add(data, data.Length);
                Assert.Equal(crc.Value, crcs[name]);
            }
        }

        [Fact]
        public void ZipDirectoryRefusesOneEntryFlagsAndDuplicates()
        {
            // A single-entry archive is refused for its size or count, and a repeated name is
            // refused as a duplicate.
            Assert.Equal("Incorrect ZIP directory size or count.", Assert.Throws<InvalidDataException>(() => ZipDirectory.ReadCrcs(Zip("a.txt"))).Message);
            Assert.Equal("Duplicate ZIP directory entry: a.txt", Assert.Throws<InvalidDataException>(() => ZipDirectory.ReadCrcs(Zip("a.txt", "a.txt"))).Message);
            var bytes = Zip("a.txt", "b.txt").ToArray();
            // Finds the first central directory header by its signature. Offset 8 of that header
            // is the general purpose flag, and bit 0 marks the entry as encrypted.
            int central = Enumerable.Range(0, bytes.Length - 4).First(i => BitConverter.ToUInt32(bytes, i) == 0x02014b50);
            bytes[central + 8] |= 1;
            Assert.Equal("Unsupported ZIP directory entry.", Assert.Throws<InvalidDataException>(() => ZipDirectory.ReadCrcs(new MemoryStream(bytes))).Message);
        }

        [Fact]
        public void CrcIsStandardCrc32AcrossCalls()
        {
            var crc = new Crc(); var data = Encoding.ASCII.GetBytes("123456789");
            // Feeding 4 bytes and then 5 must give 0xCBF43926, the standard CRC-32 check value for
            // "123456789", so state carries across Add calls.
            crc.Add(data, 4); crc.Add(data.Skip(4).ToArray(), 5);
            Assert.Equal(0xCBF43926u, crc.Value);
        }

        [Fact]
        public void PublishHitsTheCacheAndRepairsATamperedOutput()
        {
            var folder = Support.Temp(); var log = new StringWriter(); var run = Quiet(log); int produced = 0;
            // produce counts its calls and writes a.txt into the stage folder it is given.
            Action<string> produce = stage => { produced++; File.WriteAllText(Path.Combine(stage, "a.txt"), "a"); };
            var output = run.Publish(folder, "op", "inputs", produce);
            Assert.Equal(output, run.Publish(folder, "op", "inputs", produce));
            Assert.Equal(1, produced);
            Assert.Contains("CACHE HIT", log.ToString());
            // Changing a published file makes the next Publish log CACHE INVALID, call produce
            // again and publish to the same folder name with "-repair1" appended.
            File.WriteAllText(Path.Combine(output, "a.txt"), "b");
            Assert.Equal(output + "-repair1", run.Publish(folder, "op", "inputs", produce));
            Assert.Contains("CACHE INVALID", log.ToString());
            Assert.Equal(2, produced);
        }

        [Fact]
        public void PublishRefusesAnEmptyResultAndLeavesNoPendingFolder()
        {
            var folder = Support.Temp();
            Assert.Equal("Empty operation result.", Assert.Throws<InvalidDataException>(() => Quiet().Publish(folder, "op", "inputs", stage => { })).Message);
            // A stage with no output is refused, and no folder remains under the cache root that
            // Publish creates in the given folder.
            Assert.Empty(Directory.GetDirectories(Path.Combine(folder, "NitroKart2-Builder-1.0")));
        }
    }
}
