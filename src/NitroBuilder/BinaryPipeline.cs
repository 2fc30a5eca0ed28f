/*
 * Turns a Mach-O or IPA plus a tab-separated range profile into a cached P-code archive.
 * ExportRanges gets the executable bytes from ReadImage. For an IPA, ReadImage finds the
 * executable named by the app's Info.plist. Parse and ReadHeader then decode the universal table
 * and thin headers into Image records. Once the image and profile agree on SHA-256, a cache key is
 * built from the profile and tool digests. Run.Publish then calls back into a staging folder where
 * Ghidra runs headless, each export is checked against its expected digest, and pcode.zip plus a
 * rebuilt ranges.tsv are left behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;

namespace NitroBuilder {
    internal static class BinaryPipeline {
        /// <summary>
        /// Byte cap of 64 MiB used for a bare Mach-O file, the IPA executable entry, an exported
        /// P-code file being normalised and each zip entry copy.
        /// </summary>
        private const int Limit = 64 * 1024 * 1024;

        /// <summary>
        /// Hashes an in-memory buffer through the same chunked SHA-256 routine used for files, so
        /// results compare directly with Run.HashFile output as lowercase hex.
        /// </summary>
        private static string Digest(byte[] data, Run run) { using (MemoryStream stream = new MemoryStream(data, false)) return run.Hash(stream); }

        /// <summary>
        /// Returns the published cache folder. The profile's second line must carry the SHA-256 of
        /// the extracted executable, not of the IPA, because actual is computed from image;
        /// sourceDigest, the hash of the file as supplied, only feeds the cache key.
        /// </summary>
        internal static string ExportRanges(string path, string destination, string profile, Run run) {
            string sourceDigest; byte[] image = ReadImage(path, run, out sourceDigest);
            // Only a single thin, unencrypted, 32-bit header passes: CPU type 12 with subtype 6 in
            // the low 24 bits, the ARMv6 combination named in the message. Images from a universal
            // file are flagged Universal by Parse and so are refused here, even when there is only
            // one slice.
            Image[] images = Parse(image); if (images.Length != 1 || images[0].Encrypted || images[0].Universal || images[0].Wide || images[0].Cpu != 12 || (images[0].Subtype & 0xffffff) != 6) throw new InvalidDataException("A thin accessible ARMv6 Mach-O is required.");
            string actual = Digest(image, run); string[] lines = HistoricalAndroid.ReadPlan(profile, 4098, 1024 * 1024);
            if (lines.Length < 3 || lines.Length > 4098 || lines[0] != "nitro-ranges\t1" || lines[1] != "sha256\t" + actual) throw new InvalidDataException("Range profile and Mach-O SHA-256 must match.");
            // Rows are the profile after its two header lines. Names are compared ignoring case
            // because each becomes a file name in the export folder and the zip; e.g. Update and
            // update would collide, so the second is rejected.
            string[][] rows = lines.Skip(2).Select(line => line.Split('\t')).ToArray(); HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each row needs five tab fields: a name of 1 to 120 letters, digits or underscores,
            // three lowercase hex numbers of up to eight digits, and either '-' for no expected
            // digest or a 64-digit lowercase SHA-256.
            foreach (string[] row in rows) if (row.Length != 5 || !Regex.IsMatch(row[0], @"\A[A-Za-z0-9_]{1,120}\z") || !names.Add(row[0]) || row.Skip(1).Take(3).Any(x => !Regex.IsMatch(x, @"\A[0-9a-f]{1,8}\z")) || (row[4] != "-" && !Regex.IsMatch(row[4], @"\A[0-9a-f]{64}\z"))) throw new InvalidDataException("Invalid or duplicate P-code range.");
            string jar = PipelineTools.ToolIn("NITRO_BUILDER_GHIDRA", "Ghidra/Framework/Utility/lib/Utility.jar"), properties = PipelineTools.ToolIn("NITRO_BUILDER_GHIDRA", "Ghidra/application.properties"), java = PipelineTools.Java(), scriptDigest; using (Stream script = Run.Resource("ExportObjectPcode.java")) scriptDigest = run.Hash(script);
            // The key covers the whole profile plus the input file, the embedded script, the
            // Ghidra properties, the jar and the Java executable, so replacing any of them yields
            // a new output folder instead of a stale cache hit.
            string key = PipelineTools.Key(lines.Concat(new[] { sourceDigest, scriptDigest, run.HashFile(properties), run.HashFile(jar), run.HashFile(java) }).ToArray());
            // stage is Publish's pending folder, and every file left directly in it is listed in
            // SHA256SUMS.txt.
            return run.Publish(destination, "pcode", key, stage => { string workspace = Path.Combine(stage, "gh"), exports = Path.Combine(workspace, "exports"); Directory.CreateDirectory(exports);
                // The script, image and ranges are written into one workspace folder so the
                // headless run reads all of its inputs from there, and the finally can delete it
                // as a whole.
                try { using (Stream input = Run.Resource("ExportObjectPcode.java")) using (FileStream output = File.Create(Path.Combine(workspace, "ExportObjectPcode.java"))) run.Copy(input, output, 1024 * 1024); File.WriteAllBytes(Path.Combine(workspace, "source.macho"), image); string ranges = Path.Combine(workspace, "ranges.tsv"); File.WriteAllLines(ranges, lines.Skip(2), Run.Utf8);
                    // User home, settings, cache and temp folders all point into the workspace.
                    // -max-cpu is 1 when NITRO_BUILDER_LOW_MEMORY is exactly "1", otherwise the
                    // processor count capped at 4; e.g. 8 cores give 4 and 2 cores give 2.
                    PipelineTools.Execute(java, workspace, run, "-Xmx1536m", "-Djava.awt.headless=true", "-Dfile.encoding=UTF-8", "-Duser.home=" + workspace, "-Djava.system.class.loader=ghidra.GhidraClassLoader", "-Dapplication.settingsdir=" + Path.Combine(workspace, "settings"), "-Dapplication.cachedir=" + Path.Combine(workspace, "cache"), "-Dapplication.tempdir=" + Path.Combine(workspace, "temp"), "-cp", jar,
                      "ghidra.Ghidra", "ghidra.app.util.headless.AnalyzeHeadless", workspace, "Ranges", "-import", Path.Combine(workspace, "source.macho"), "-deleteProject", "-analysisTimeoutPerFile", "240", "-max-cpu",
                      Environment.GetEnvironmentVariable("NITRO_BUILDER_LOW_MEMORY") == "1" ? "1" : Math.Min(4, Environment.ProcessorCount).ToString(CultureInfo.InvariantCulture), "-scriptPath", workspace, "-postScript", "ExportObjectPcode.java", "--ranges", ranges, exports);
                    // The script's complete marker must exist before any export is read.
                    if (!File.Exists(Path.Combine(exports, "complete"))) throw new InvalidDataException("Incomplete Ghidra range export.");
                    // The manifest keeps the profile header unchanged and rebuilds each row in
                    // profile order with the digest actually stored; a missing export file makes
                    // HashFile throw, which aborts the publish.
                    List<string> manifest = new List<string> { lines[0], lines[1] }; using (ZipArchive archive = ZipFile.Open(Path.Combine(stage, "pcode.zip"), ZipArchiveMode.Create)) foreach (string[] row in rows) { string name = row[0] + ".pcode.tsv", local = Path.Combine(exports, name), digest = run.HashFile(local);
                        // When an expected digest differs from the raw file, line endings are
                        // normalised. The text is hashed first with LF endings, then with CRLF
                        // endings, and the first form that matches is written back so the zip
                        // holds bytes that match the profile. E.g. a file written with CRLF whose
                        // profile digest was taken over LF passes on the first try.
                        if (row[4] != "-" && row[4] != digest) { if (new FileInfo(local).Length > Limit) throw new InvalidDataException("P-code exceeds the per-unit byte limit: " + name); string text = File.ReadAllText(local, Run.Utf8).Replace("\r\n", "\n"); byte[] canonical = Run.Utf8.GetBytes(text); if (Digest(canonical, run) != row[4]) canonical = Run.Utf8.GetBytes(text.Replace("\n", "\r\n")); if (Digest(canonical, run) != row[4]) throw new InvalidDataException("P-code SHA-256 mismatch: " + name); File.WriteAllBytes(local, canonical); digest = row[4]; }
                        // The fixed 1980 timestamp keeps entry metadata identical between runs.
                        ZipArchiveEntry entry = archive.CreateEntry(name); entry.LastWriteTime = Run.ZipTime; using (FileStream input = Run.Open(local)) using (Stream output = entry.Open()) run.Copy(input, output, Limit); manifest.Add(string.Join("\t", row.Take(4)) + "\t" + digest); }
                    // Written after the archive is closed, and it lists the same digests as the
                    // entries stored in pcode.zip.
                    File.WriteAllLines(Path.Combine(stage, "ranges.tsv"), manifest, Run.Utf8);
                } finally { if (Directory.Exists(workspace)) Directory.Delete(workspace, true); }
            });
        }

        /// <summary>
        /// Returns the executable bytes and, through sourceDigest, the SHA-256 of the file as
        /// supplied; for an IPA that is the digest of the whole archive.
        /// </summary>
        private static byte[] ReadImage(string path, Run run, out string sourceDigest) {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("A local Mach-O or IPA is required.");
            // Size bounds depend on the extension: at least 28 bytes, and at most 512 MiB for .ipa
            // or 64 MiB otherwise. Position is reset after hashing because Hash reads to the end
            // of the stream.
            using (FileStream source = Run.Open(path)) { bool ipa = Path.GetExtension(path).Equals(".ipa", StringComparison.OrdinalIgnoreCase); if (source.Length < 28 || source.Length > (ipa ? 512L * 1024 * 1024 : Limit)) throw new InvalidDataException("Binary or IPA size outside supported limits."); sourceDigest = run.Hash(source); source.Position = 0; if (!ipa) using (MemoryStream stream = new MemoryStream()) { run.Copy(source, stream, Limit); return stream.ToArray(); }
                // leaveOpen is true, so the using around source remains the only owner that closes
                // the file.
                using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read, true, Run.Utf8)) {
                    if (archive.Entries.Count > 8192) throw new InvalidDataException("Too many IPA ZIP entries.");
                    // Exactly one Info.plist must sit directly inside a single .app folder under
                    // Payload; the pattern allows no further slashes, so plists in deeper folders
                    // do not match.
                    ZipArchiveEntry[] plists = archive.Entries.Where(e => Regex.IsMatch(e.FullName, @"\APayload/[^/\\]+\.app/Info\.plist\z")).ToArray();
                    if (plists.Length != 1) throw new InvalidDataException("Expected a single app Info.plist.");
                    // The plist is parsed as XML with resolvers off and DTDs ignored, capped at 1
                    // MiB of bytes and 1 MiB of characters; a binary plist is not valid XML and
                    // makes Load throw.
                    byte[] plistBytes = run.ReadEntry(plists[0], 1024 * 1024); XmlDocument document = new XmlDocument { XmlResolver = null }; using (MemoryStream plistStream = new MemoryStream(plistBytes)) using (XmlReader reader = XmlReader.Create(plistStream, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Ignore, MaxCharactersInDocument = 1024 * 1024 })) document.Load(reader);
                    XmlNodeList keys = document.SelectNodes("/plist/dict/key[text()='CFBundleExecutable']"); if (keys.Count != 1) throw new InvalidDataException("Missing or duplicated CFBundleExecutable.");
                    // The value is the next element sibling after the key, skipping whitespace and
                    // comment nodes, and it must be a string element. The member path drops the 10
                    // characters of Info.plist; e.g. Payload/Kart.app/Info.plist with value Kart
                    // gives Payload/Kart.app/Kart.
                    XmlNode valueNode = keys[0].NextSibling; while (valueNode != null && valueNode.NodeType != XmlNodeType.Element) valueNode = valueNode.NextSibling; if (valueNode == null || valueNode.Name != "string" || !Regex.IsMatch(valueNode.InnerText, "\\A[A-Za-z0-9][A-Za-z0-9._ -]{0,99}\\z")) throw new InvalidDataException("Unsupported CFBundleExecutable."); string member = plists[0].FullName.Substring(0, plists[0].FullName.Length - 10) + valueNode.InnerText;
                    // Matching ignores case first, so two entries differing only in case are both
                    // counted and rejected; the exact spelling is then still required.
                    ZipArchiveEntry[] executables = archive.Entries.Where(x => x.FullName.Equals(member, StringComparison.OrdinalIgnoreCase)).ToArray(); if (executables.Length != 1 || executables[0].FullName != member) throw new InvalidDataException("Expected a single matching app executable.");
                    return run.ReadEntry(executables[0], Limit);
                }
            }
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value, the order used by the universal header
        /// whatever the host.
        /// </summary>
        private static uint BigEndian(byte[] bytes, int start) { return (uint)bytes[start] << 24 | (uint)bytes[start + 1] << 16 | (uint)bytes[start + 2] << 8 | bytes[start + 3]; }

        private static Image[] Parse(byte[] bytes) {
            if (bytes.Length < 28) throw new InvalidDataException("Incomplete Mach-O header.");
            // Any magic other than the two universal values is handed to ReadHeader as a single
            // thin image covering the whole buffer.
            uint magic = BigEndian(bytes, 0); if (magic != 0xcafebabe && magic != 0xcafebabf) return new[] { ReadHeader(bytes, 0, bytes.Length) };
            // Table entries are 20 bytes in the 32-bit layout (five 32-bit fields) and 32 bytes in
            // the 64-bit one. From 1 to 32 entries are allowed, and the table must fit; e.g. 2
            // entries of 20 bytes need at least 48 bytes.
            int stride = magic == 0xcafebabf ? 32 : 20; uint count = BigEndian(bytes, 4); if (count == 0 || count > 32 || 8L + count * stride > bytes.Length) throw new InvalidDataException("Invalid universal Mach-O table.");
            List<Image> images = new List<Image>();
            // In each entry the CPU type sits at pair, with offset and size following at record.
            // For 64-bit entries the high halves of offset and size must be zero so that both fit
            // in 32 bits. A slice must start after the table and end inside the buffer, and its
            // header CPU must agree with the table.
            for (int i = 0; i < count; i++) { int pair = 8 + i * stride, record = pair + 8; if (stride == 32 && (BigEndian(bytes, record) != 0 || BigEndian(bytes, record + 8) != 0)) throw new InvalidDataException("Universal Mach-O slice exceeds file limit."); uint offset = BigEndian(bytes, record + (stride == 32 ? 4 : 0)), size = BigEndian(bytes, record + (stride == 32 ? 12 : 4)); if (offset < 8L + count * stride || (ulong)offset + size > (ulong)bytes.Length) throw new InvalidDataException("Universal Mach-O slice outside file."); Image image = ReadHeader(bytes, (int)offset, (int)size); image.Universal = true; if (image.Cpu != BigEndian(bytes, pair)) throw new InvalidDataException("Mismatched Mach-O slice CPU."); images.Add(image); }
            return images.ToArray();
        }

        /// <summary>
        /// BitConverter reads in host byte order, so a byte-swapped magic equals neither accepted
        /// value and is refused.
        /// </summary>
        private static Image ReadHeader(byte[] bytes, int start, int length) {
            if (length < 28) throw new InvalidDataException("Expected a full thin Mach-O header.");
            // The header is 28 bytes for the 32-bit magic and 32 bytes for the 64-bit one. At most
            // 4096 load commands are allowed, and their stated total size must fit after the
            // header.
            uint magic = BitConverter.ToUInt32(bytes, start); bool wide = magic == 0xfeedfacf; int headerSize = !wide ? 28 : 32; if (length < headerSize || (!wide && magic != 0xfeedface)) throw new InvalidDataException("Unsupported Mach-O byte order or format."); uint commands = BitConverter.ToUInt32(bytes, start + 16), bytesUsed = BitConverter.ToUInt32(bytes, start + 20); if (commands > 4096 || bytesUsed > (uint)(length - headerSize)) throw new InvalidDataException("Invalid Mach-O load command area.");
            Image result = new Image { Wide = wide, Cpu = BitConverter.ToUInt32(bytes, start + 4), Subtype = BitConverter.ToUInt32(bytes, start + 8), Type = BitConverter.ToUInt32(bytes, start + 12), Commands = (int)commands }; int position = start + headerSize, end = position + (int)bytesUsed;
            // Each command must be at least 8 bytes, a multiple of 4 and end inside the area. The
            // two encryption commands need at least 20 or 24 bytes, and a nonzero value at offset
            // 16 marks the image Encrypted; several such commands are ORed together.
            for (uint i = 0; i < commands; i++) { if (position > end - 8) throw new InvalidDataException("Truncated Mach-O load command."); uint command = BitConverter.ToUInt32(bytes, position), size = BitConverter.ToUInt32(bytes, position + 4); if (size < 8 || size > end - position || (size & 3) != 0) throw new InvalidDataException("Invalid Mach-O load command length."); if (command == 0x21 || command == 0x2c) { ulong minimum = command == 0x21 ? (ulong)20 : 24; if (size < minimum) throw new InvalidDataException("Invalid encryption command."); result.Encrypted |= BitConverter.ToUInt32(bytes, position + 16) != 0; } position += (int)size; }
            // The walk must end exactly at the stated size, so bytes in the area not covered by
            // any command are rejected.
            if (position != end) throw new InvalidDataException("Unexpected Mach-O load command padding."); return result;
        }

        /// <summary>
        /// Fields decoded from one thin header; Universal is set afterwards by Parse for slices
        /// taken from a universal file.
        /// </summary>
        private sealed class Image { internal uint Cpu, Subtype, Type; internal bool Encrypted, Wide, Universal; internal int Commands; }
    }
}
