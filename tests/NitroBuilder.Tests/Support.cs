/*
 * Shared by the tests: starts build/NitroBuilder.exe under Mono the way a user does, makes the
 * small thin ARMv6 Mach-O and nitro-ranges profiles that export-ranges reads, and temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NitroBuilder.Tests
{
    internal static class Support
    {
        internal static readonly string Root = FindRoot();
        internal static readonly string Exe = Path.Combine(Root, "build", "NitroBuilder.exe");

        static string FindRoot()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs", "ghidra"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        internal static string Temp()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nitro-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static Process Start(params string[] args)
        {
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            start.EnvironmentVariables["NITRO_BUILDER_JAVA"] = Environment.GetEnvironmentVariable("NITRO_BUILDER_JAVA") ?? "/usr/bin/java";
            start.EnvironmentVariables["NITRO_BUILDER_GHIDRA"] = Path.Combine(Root, "stubs", "ghidra");
            return Process.Start(start);
        }

        internal static int Wait(Process process)
        {
            using (process) { if (!process.WaitForExit(300000)) { process.Kill(); throw new TimeoutException(); } return process.ExitCode; }
        }

        /// <summary>Runs "--cli command log operands…" and returns the exit code and the log.</summary>
        internal static (int Code, string Log) Cli(string command, params string[] operands)
        {
            var log = Path.Combine(Temp(), "log.txt");
            int code = Wait(Start(new[] { "--cli", command, log }.Concat(operands).ToArray()));
            return (code, System.IO.File.ReadAllText(log));
        }

        internal static string Save(string folder, string name, byte[] bytes)
        {
            var path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// A 32-bit Mach-O with one LC_SEGMENT that maps the file's 0x80 bytes at 0x1000; the code
        /// at 0x1060 is the bytes 0 to 31. commandBytes other than 56 leaves uncovered padding.
        /// </summary>
        internal static byte[] MachO(uint cpu = 12, uint commandBytes = 56)
        {
            var memory = new MemoryStream();
            var writer = new BinaryWriter(memory);
            foreach (uint value in new uint[] { 0xfeedface, cpu, 6, 2, 1, commandBytes, 0, 1, 56 }) writer.Write(value);
            writer.Write(Encoding.ASCII.GetBytes("__TEXT".PadRight(16, '\0')));
            foreach (uint value in new uint[] { 0x1000, 0x1000, 0, 0x80, 5, 5, 0, 0 }) writer.Write(value);
            while (memory.Length < 0x60) writer.Write((byte)0);
            for (int i = 0; i < 32; i++) writer.Write((byte)i);
            return memory.ToArray();
        }

        internal static string Sha(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A nitro-ranges profile for image, one line a row.</summary>
        internal static string Profile(string folder, string name, byte[] image, params string[] rows)
        {
            return Save(folder, name, Encoding.UTF8.GetBytes("nitro-ranges\t1\nsha256\t" + Sha(image) + "\n" + string.Join("\n", rows) + "\n"));
        }
    }
}
