/*
 * Runs external tools and supplies shared file helpers, all tied to one cancellation token and one
 * log callback. Progress, Hash and Run check the token, so a cancel takes effect at the next
 * progress line, hash chunk or 150 ms poll of a running tool. Run quotes each argument with Quote,
 * starts the process with a pruned environment, streams both outputs into the log and throws on a
 * non-zero exit code. LocalPath rejects relative paths that could leave their root, and Quarantine
 * renames old outputs aside instead of deleting them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PortableAndroid
{
    internal sealed class ToolSession
    {
        internal readonly CancellationToken Token;
        internal readonly Action<string> Log;
        /// <summary>
        /// Optional; when it is null, Progress only logs.
        /// </summary>
        private readonly Action<string, string, long, long> progress;
        internal ToolSession(CancellationToken token, Action<string> log, Action<string, string, long, long> progress = null)
        { Token = token; Log = log; this.progress = progress; }
        internal void Progress(string phase, string name, long done, long total)
        {
            Token.ThrowIfCancellationRequested();
            string count = Number(done) + "/" + Number(total);
            // BUILD lines read like "BUILD 3/6 label"; other phases read like "PHASE name 3/6".
            Log(phase + " " + (phase == "BUILD" ? count + " " + name : name + " " + count));
            if (progress != null) progress(phase, name, done, total);
        }
        internal static string Number(long value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns lowercase hex SHA-256, or SHA-1 when sha1 is true. It reads 128 KiB at a time
        /// and checks for cancellation after each chunk, so hashing a large file can stop partway.
        /// </summary>
        internal string Hash(string file, bool sha1 = false)
        {
            Token.ThrowIfCancellationRequested();
            using (FileStream stream = File.OpenRead(file)) using (HashAlgorithm algorithm = sha1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
            {
                var data = new byte[128 * 1024]; int read;
                while ((read = stream.Read(data, 0, data.Length)) > 0) { Token.ThrowIfCancellationRequested(); algorithm.TransformBlock(data, 0, read, data, 0); }
                algorithm.TransformFinalBlock(new byte[0], 0, 0); return Hex(algorithm.Hash);
            }
        }
        internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes before a quote are
        /// doubled and one more escapes the quote, and trailing backslashes are doubled before the
        /// closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        internal static string Quote(string value)
        {
            var result = new StringBuilder("\""); int slashes = 0;
            foreach (char c in value) { if (c == '\\') slashes++;  else { result.Append('\\', c == '"' ? 2 * slashes + 1 : slashes); result.Append(c); slashes = 0; } }
            return result.Append('\\', 2 * slashes).Append('"').ToString();
        }
        internal void Run(string exe, string work, IDictionary<string, string> environment, params string[] args)
        {
            Token.ThrowIfCancellationRequested();
            var info = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
            // Inherited variables that inject JVM or compiler options, change search paths or
            // carry the signing password are removed first. The caller's entries are applied
            // afterwards, so only a caller that passes PORTABLE_SIGN_PASSWORD explicitly hands it
            // on.
            foreach (string name in new[] { "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS", "_JAVA_OPTIONS", "CLASSPATH", "CPATH", "C_INCLUDE_PATH",
                "CPLUS_INCLUDE_PATH", "LIBRARY_PATH", "SDKROOT", "CCC_OVERRIDE_OPTIONS", "PORTABLE_SIGN_PASSWORD" }) info.EnvironmentVariables.Remove(name);
            foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            using (Process process = Process.Start(info))
            {
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Log(e.Data); };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Log(e.Data); };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Polling every 150 ms lets a cancel stop the whole process tree instead of
                // waiting for the tool to finish.
                while (!process.WaitForExit(150)) if (Token.IsCancellationRequested) { StopTree(process); Token.ThrowIfCancellationRequested(); }
                // The untimed WaitForExit also waits for the redirected output to drain, so the
                // last log lines arrive before the exit code is checked.
                process.WaitForExit(); Token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new InvalidOperationException(Path.GetFileName(exe) + " exited with " + process.ExitCode);
            }
        }
        private static void StopTree(Process process)
        {
            if (process.HasExited) return;
            // taskkill /T /F ends child processes as well. Kill is the fallback if the process is
            // still running after the five-second wait.
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/T /F /PID " + process.Id) { UseShellExecute = false, CreateNoWindow = true };
            using (Process killer = Process.Start(info)) killer.WaitForExit(5000);
            if (!process.HasExited) process.Kill(); process.WaitForExit();
        }
        /// <summary>
        /// Returns 0 for a missing directory instead of throwing.
        /// </summary>
        internal static long Size(string path) { return Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) : 0; }
        internal static string LocalPath(string root, string relative)
        {
            // Rejects rooted paths, colons, backslashes, empty, dot and dot-dot segments, segments
            // ending in a dot or space, and invalid file-name characters. Example: java/a/B.java
            // maps to root\java\a\B.java, while java/../x throws.
            if (Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0 || relative.IndexOf('\\') >= 0 ||
                relative.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(".")
                    || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new InvalidDataException("Invalid local path: " + relative);
            return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        }
        internal static void Quarantine(string path)
        {
            // A random suffix keeps repeated quarantines from colliding. When neither a directory
            // nor a file exists at the path, nothing happens.
            string name = path + ".incomplete-" + Guid.NewGuid().ToString("N");
            if (Directory.Exists(path)) Directory.Move(path, name); else if (File.Exists(path)) File.Move(path, name);
        }
    }
}
