/*
 * Runs the builder either as a Windows Forms window or as a command-line tool, and supplies the
 * shared helpers it builds on. Main opens the window when there are no arguments or a "--ui-smoke"
 * path is given. With "--cli" it sends one command to the IPA hash check, Game.Build,
 * BinaryPipeline.ExportRanges or LauncherLogo.Export, and writes a result or error line to a log.
 * Standard copies the bundled ZIP out and checks its size and hash. ZipDirectory and Crc read and
 * check ZIP central directories and compute CRC-32 values. PortablePipelines picks the tool cache
 * folder, moves an older cache's signing key and downloads into it, and runs each Android
 * preparation or build while holding the cache lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NitroBuilder
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // These switches let System.IO accept paths longer than the classic Windows limit.
            // They must be set before any file API is used.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            if (args.Length == 0 || args.Length == 2 && args[0] == "--ui-smoke")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var form = new MainForm())
                {
                    // In smoke mode, args[1] is the result path. The test runs only after the form
                    // is first shown, and BeginInvoke defers it past the Shown handler. Any
                    // failure is written to args[1] + ".error" and sets the exit code to 1. The
                    // form closes either way, so Application.Run returns and Main returns
                    // Environment.ExitCode.
                    if (args.Length == 2) form.Shown += delegate
                    {
                        form.BeginInvoke(new Action(async delegate
                        {
                            try { await form.Smoke(args[1]); }
                            catch (Exception exception) { File.WriteAllText(args[1] + ".error", exception.ToString()); Environment.ExitCode = 1; }
                            form.Close();
                        }));
                    };
                    Application.Run(form);
                }
                return Environment.ExitCode;
            }
            // Exit code 64 means bad usage. The CLI form is "--cli <command> <log path>
            // <operands…>", optionally ending with "--isolated".
            if (args.Length < 3 || args[0] != "--cli") return 64;
            // The flag counts only as the last argument, and only when something follows the log
            // path. It is stripped here so the exact argument counts checked below apply with or
            // without it.
            bool isolated = args.Length > 3 && args[args.Length - 1] == "--isolated";
            if (isolated) Array.Resize(ref args, args.Length - 1);
            // The log file is created or truncated before the command is checked. An unknown
            // command or a wrong count still leaves an empty log and returns 64.
            using (var records = new StreamWriter(args[2], false, Run.Utf8))
            {
                var run = new Run(CancellationToken.None, null, records);
                try
                {
                    string output;
                    switch (args[1])
                    {
                        case "validate-ipa":
                            // Example: "--cli validate-ipa log.txt game.ipa" is four arguments.
                            // Only a file whose SHA-256 equals this one value is accepted.
                            if (args.Length != 4) return 64;
                            if (run.HashFile(args[3]) != Run.IpaSha)
                                throw new InvalidDataException("Unsupported Nitro Kart 2 IPA.");
                            output = "Nitro Kart 2 1.0.5";
                            break;
                        case "apk":
                            if (args.Length != 5) return 64;
                            output = Game.Build(args[3], args[4], run, isolated);
                            break;
                        case "export-ranges":
                            if (args.Length != 6) return 64;
                            output = BinaryPipeline.ExportRanges(args[3], args[4], args[5], run);
                            break;
                        case "launcher-logo":
                            if (args.Length != 5) return 64;
                            output = LauncherLogo.Export(args[3], args[4], run);
                            break;
                        default:
                            return 64;
                    }
                    // A command succeeds only after its RESULT line is written and exit code 0 is
                    // returned. Any exception instead produces an ERROR line, then the full
                    // exception text, and exit code 1.
                    run.Log("RESULT " + output);
                    return 0;
                }
                catch (Exception error)
                {
                    run.Log("ERROR " + Actions.Explain(error, false));
                    run.Log(error.ToString());
                    return 1;
                }
            }
        }
    }

    internal static class Standard
    {
        internal const string Name = "NitroKart2-HD-Standard-2.0.zip";
        /// <summary>
        /// The source is the path in NITRO_BUILDER_STANDARD, when PipelineTools.Configured returns
        /// one, or otherwise the ZIP next to the executable. An existing target is checked and
        /// kept, never overwritten.
        /// </summary>
        internal static string Export(string destination, Run run)
        {
            run.Step(0, 1, "Export de HD Standard 2.0", "Exporting HD Standard 2.0");
            var source = PipelineTools.RequiredFile(PipelineTools.Configured("NITRO_BUILDER_STANDARD") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name), Name);
            var directory = Path.GetFullPath(destination);
            Directory.CreateDirectory(directory);
            Run.RequireRegular(directory);
            var target = Path.Combine(directory, Name);
            if (!File.Exists(target))
            {
                // The copy goes to a uniquely named temporary file in the same folder. It is
                // flushed to disk and checked, then moved into place, so the final name only ever
                // holds a complete, verified ZIP.
                var partial = Path.Combine(directory, ".standard-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var input = Run.Open(source))
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
                    {
                        run.Copy(input, output, 8 * 1024 * 1024);
                        output.Flush(true);
                    }
                    Check(partial, run);
                    run.Token.ThrowIfCancellationRequested();
                    // If the move fails because another process created the target meanwhile, that
                    // file is checked instead. Any other IOException is rethrown. The finally
                    // block removes the temporary file in every case.
                    try { File.Move(partial, target); }
                    catch (IOException) { if (!File.Exists(target)) throw; Check(target, run); }
                }
                finally { if (File.Exists(partial)) File.Delete(partial); }
            }
            else Check(target, run);
            run.Log("SHA-256 " + Run.StandardSha);
            run.Step(1, 1, "ZIP Standard exporté", "Standard ZIP exported");
            return target;
        }
        private static void Check(string path, Run run)
        {
            Run.RequireRegular(path);
            // The length is compared first, so a wrong-sized file fails without being hashed.
            if (new FileInfo(path).Length != 4020588 || run.HashFile(path) != Run.StandardSha)
                throw new LocalError("L’empreinte du ZIP Standard diffère de la référence. Vérifiez le ZIP livré et la destination.",
                    "The Standard ZIP hash differs from the reference. Check the delivered ZIP and output folder.");
        }
    }

    internal static class ZipDirectory
    {
        /// <summary>
        /// Reads only the central directory of a seekable single-disk ZIP and maps each entry name
        /// (ordinal) to its stored CRC-32. For each entry it also calls visit with the name, the
        /// method and the local header offset. On success the stream is rewound to 0; on failure an
        /// InvalidDataException is thrown.
        /// </summary>
        internal static Dictionary<string, uint> ReadCrcs(Stream input, int maximum = 1281, Action<string, int, long> visit = null)
        {
            // 65557 is the 22-byte end record plus the largest possible 65535-byte comment.
            // Reading that much of the tail always covers the record.
            int length = (int)Math.Min(input.Length, 65557);
            var tail = new byte[length];
            input.Position = input.Length - length;
            ReadExact(input, tail, length);
            int end = length - 22;
            // Scans backward for the end record's signature. A match counts only if its
            // comment-length field equals the bytes that follow the record. This stops a
            // signature-like byte run inside a comment from being taken for the record.
            for (; end >= 0 && (BitConverter.ToUInt32(tail, end) != 0x06054b50 || BitConverter.ToUInt16(tail, end + 20) != length - end - 22); end--) ;
            // Both disk-number fields must be zero, so split or spanned archives are refused.
            if (end < 0 || BitConverter.ToUInt16(tail, end + 4) != 0 || BitConverter.ToUInt16(tail, end + 6) != 0) throw new InvalidDataException("Invalid single-disk ZIP directory.");
            int count = BitConverter.ToUInt16(tail, end + 10);
            long entriesLength = BitConverter.ToUInt32(tail, end + 12);
            long start = BitConverter.ToUInt32(tail, end + 16); long finish = input.Length - length + end;
            // The entry count must be from 2 to maximum and equal the total-entries field. The
            // directory must also end exactly where the end record begins. Example: a directory
            // starting at 1000 and 500 bytes long needs the record at 1500.
            if (count < 2 || count > maximum || count != BitConverter.ToUInt16(tail, end + 8) || start + entriesLength != finish) throw new InvalidDataException("Incorrect ZIP directory size or count.");
            var crcs = new Dictionary<string, uint>(StringComparer.Ordinal);
            input.Position = start; var header = new byte[46];
            for (int entry = 0; entry < count; entry++)
            {
                if (input.Position + 46 > finish) throw new InvalidDataException("Truncated ZIP directory.");
                ReadExact(input, header, 46);
                // The values come from fixed offsets in the 46-byte central header: flags at 8,
                // method at 10, CRC at 16, name length at 28.
                int flags = BitConverter.ToUInt16(header, 8), method = BitConverter.ToUInt16(header, 10), crc = (int)BitConverter.ToUInt32(header, 16), nameLength = BitConverter.ToUInt16(header, 28);
                // The extra-field length and the comment length are added together, because both
                // are skipped after the name.
                int extraLength = BitConverter.ToUInt16(header, 30) + BitConverter.ToUInt16(header, 32);
                long offset = BitConverter.ToUInt32(header, 42);
                // Rejects an entry if any of these hold: wrong header signature, any masked flag
                // bit set, a method other than stored (0) or deflate (8), a local header that
                // cannot fit before the directory, or a name of 0 or more than 260 bytes. It also
                // rejects an entry that overruns the directory or gives a nonzero starting disk.
                if (BitConverter.ToUInt32(header, 0) != 0x02014b50 || (flags & 0x2041) != 0 || (method != 0 && method != 8) || offset + 30 > start || (nameLength == 0 || nameLength > 260 || input.Position + nameLength + extraLength > finish) || BitConverter.ToUInt16(header, 34) != 0) throw new InvalidDataException("Unsupported ZIP directory entry.");
                // Names are decoded as UTF-8 for every entry, whatever the flags say.
                var buffer = new byte[nameLength]; ReadExact(input, buffer, buffer.Length); var name = Run.Utf8.GetString(buffer);
                if (crcs.ContainsKey(name)) throw new InvalidDataException("Duplicate ZIP directory entry: " + name);
                crcs.Add(name, (uint)crc); input.Position += extraLength;
                if (visit != null) visit(name, method, offset);
            }
            // After the last entry the position must land exactly on the end record, so no stray
            // bytes may sit between entries.
            if (input.Position != finish) throw new InvalidDataException("ZIP directory contains unexpected records.");
            input.Position = 0;
            return crcs;
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until size bytes are
        /// read. A zero return means the stream ended early.
        /// </summary>
        private static void ReadExact(Stream input, byte[] data, int size)
        {
            int read = 0;
            while (read < size)
            {
                int count = input.Read(data, read, size - read);
                if (count == 0) throw new InvalidDataException("Truncated ZIP.");
                read += count;
            }
        }
    }
    /// <summary>
    /// Computes the standard reflected CRC-32 (polynomial 0xEDB88320) incrementally. Call Add for
    /// each buffer in order, then read Value. Example: Add on the ASCII bytes "123456789" gives
    /// Value 0xCBF43926.
    /// </summary>
    internal sealed class Crc
    {
        private static readonly uint[] Table = BuildTable();
        /// <summary>
        /// The register starts at all ones, and Value returns its complement, as standard CRC-32
        /// requires. Reading Value does not reset the running state.
        /// </summary>
        private uint crc = 0xffffffff;
        internal uint Value { get { return ~crc; } }
        internal void Add(byte[] data, int count)
        {
            for (int index = 0; index < count; index++) crc = Table[(crc ^ data[index]) & 0xff] ^ (crc >> 8);
        }
        private static uint[] BuildTable()
        {
            var result = new uint[256];
            for (uint value = 0; value < 256; value++)
            {
                uint current = value;
                for (int bit = 0; bit < 8; bit++) current = (current >> 1) ^ (((current & 1) == 1) ? 0xEDB88320u : 0);
                result[value] = current;
            }
            return result;
        }
    }

    internal static class PortablePipelines
    {
        /// <summary>
        /// These static fields are initialized in textual order. SelectCacheRoot reads Home and
        /// LegacyCacheRoot, so both must stay declared before CacheRoot. An exception thrown there
        /// surfaces as a TypeInitializationException on first use of this class.
        /// </summary>
        internal static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string LegacyCacheRoot = Path.Combine(Home, "portable-cache");
        internal static readonly string CacheRoot = SelectCacheRoot();

        /// <summary>
        /// Choice order: NITRO_BUILDER_CACHE_ROOT, if set, must resolve to at most 75 characters.
        /// Otherwise the folder beside the executable is used if it has at most 55 characters.
        /// Otherwise a folder under local application data is used. Example: home "C:\Tools\NK2\"
        /// gives "C:\Tools\NK2\portable-cache" (27 characters), which is used.
        /// </summary>
        private static string SelectCacheRoot()
        {
            var configured = Environment.GetEnvironmentVariable("NITRO_BUILDER_CACHE_ROOT");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                var exact = Path.GetFullPath(configured);
                if (exact.Length > 75) throw new PathTooLongException("NITRO_BUILDER_CACHE_ROOT must be a short absolute path.");
                return exact;
            }
            if (LegacyCacheRoot.Length <= 55) return LegacyCacheRoot;
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            using (var hasher = System.Security.Cryptography.SHA256.Create())
            {
                // The fallback folder name is the first 16 hex digits of SHA-256 over the
                // upper-cased install path. Each install location thus gets its own cache, and
                // case differences in the path map to the same one.
                var identity = BitConverter.ToString(hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Home.ToUpperInvariant()))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                var fallback = Path.Combine(localAppData, "NK2", identity);
                if (fallback.Length > 75) throw new PathTooLongException("Local application data path is too long for Android tools. Use a shorter Windows user profile or move the Builder to a short writable folder.");
                return fallback;
            }
        }
        /// <summary>
        /// This runs only when the cache has moved away from the folder beside the executable. It
        /// copies signing files and download archives into the new root and never deletes the
        /// originals.
        /// </summary>
        private static void ImportLegacyCache(PortableAndroid.ToolCache cache)
        {
            if (string.Equals(CacheRoot, LegacyCacheRoot, StringComparison.OrdinalIgnoreCase)) return;
            cache.Session.Log("CACHE_ROOT " + CacheRoot);
            // Fails early, before any copying, if the old signing path is too long to inspect,
            // rather than treating the key as absent and later creating a new one.
            if (Path.Combine(LegacyCacheRoot, "signing", "password.txt").Length >= 248) throw new PathTooLongException("The previous cache path cannot be inspected safely. Move the entire Builder folder, including portable-cache, to a shorter path before continuing so that the existing signing key is preserved.");
            var oldSigning = Path.Combine(LegacyCacheRoot, "signing");
            var newSigning = Path.Combine(CacheRoot, "signing");
            if (Directory.Exists(oldSigning))
            {
                var requiredSigning = new[] { "android.p12", "password.txt" };
                if (!requiredSigning.All(name => File.Exists(Path.Combine(oldSigning, name)))) throw new IOException("The existing signing directory is incomplete; restore its private backup before continuing.");
                // If both caches already hold signing files, they must match byte for byte by
                // hash. A mismatch stops the run instead of choosing one key.
                if (Directory.Exists(newSigning))
                {
                    foreach (var name in requiredSigning)
                        if (!File.Exists(Path.Combine(newSigning, name)) || cache.Session.Hash(Path.Combine(oldSigning, name), false) != cache.Session.Hash(Path.Combine(newSigning, name), false))
                            throw new IOException("Signing keys differ between old and short caches; preserve both and resolve the conflict before continuing.");
                }
                else
                {
                    // The files are copied into a randomly named sibling folder and verified
                    // there. The folder is then renamed to "signing", so the new cache never shows
                    // a half-copied key directory.
                    var temporary = newSigning + ".import-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    Directory.CreateDirectory(temporary);
                    foreach (var name in requiredSigning)
                    {
                        var source = Path.Combine(oldSigning, name);
                        var destination = Path.Combine(temporary, name);
                        File.Copy(source, destination, false);
                        if (cache.Session.Hash(source, false) != cache.Session.Hash(destination, false)) throw new IOException("Signing key copy verification failed.");
                    }
                    Directory.Move(temporary, newSigning);
                    cache.Session.Log("SIGNING copied and verified from previous cache; original retained");
                }
            }
            var oldDownloads = Path.Combine(LegacyCacheRoot, "downloads");
            if (!Directory.Exists(oldDownloads)) return;
            var newDownloads = Path.Combine(CacheRoot, "downloads");
            Directory.CreateDirectory(newDownloads);
            foreach (var source in Directory.EnumerateFiles(oldDownloads))
            {
                var name = Path.GetFileName(source);
                // Only finished (.zip) and partial (.zip.part) archives are carried over. A file
                // already present in the new cache is left alone.
                if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".zip.part", StringComparison.OrdinalIgnoreCase)) continue;
                var destination = Path.Combine(newDownloads, name);
                if (File.Exists(destination)) continue;
                // Each archive goes through a ".import" file that is hash-checked before being
                // renamed. A stale ".import" from an interrupted run is deleted first.
                var temporary = destination + ".import";
                if (File.Exists(temporary)) File.Delete(temporary);
                File.Copy(source, temporary, false);
                if (cache.Session.Hash(source, false) != cache.Session.Hash(temporary, false)) throw new IOException("Download copy verification failed: " + name);
                File.Move(temporary, destination);
                cache.Session.Log("ARCHIVE imported from previous cache: " + name);
            }
        }
        /// <summary>
        /// Every pipeline builds its cache through here. The callback turns tool progress into
        /// bilingual Run.Step calls. For BUILD, the tool's name is shown as the English text, and
        /// phases not listed are ignored.
        /// </summary>
        private static PortableAndroid.ToolCache Cache(Run run, bool isolated)
        {
            return new PortableAndroid.ToolCache(CacheRoot, isolated, new PortableAndroid.ToolSession(
                run.Token,
                run.Log,
                delegate (string phase, string name, long done, long total)
                {
                    switch (phase)
                    {
                        case "DOWNLOAD":
                            run.Step(done, total, "Téléchargement · " + name, "Downloading · " + name, true);
                            break;
                        case "EXTRACT":
                            run.Step(done, total, "Extraction · " + name, "Extracting · " + name, true);
                            break;
                        case "BUILD":
                            run.Step(done, total, "Compilation Android · " + done + "/" + total, name);
                            break;
                        case "CHECK":
                            run.Step(done, total, "Vérification · " + name, "Checking · " + name);
                            break;
                    }
                }));
        }

        /// <summary>
        /// EnsureKey returns the keystore path, and the password is read from "password.txt" beside
        /// it. The same password is used for the store and the key. The collection initializer uses
        /// Add, so it throws if EnvironmentForTools already defines any of these names.
        /// </summary>
        private static IDictionary<string, string> AndroidEnvironment(PortableAndroid.ToolCache cache)
        {
            var keystore = cache.EnsureKey();
            var passwordFile = Path.Combine(Path.GetDirectoryName(keystore), "password.txt");
            var password = File.ReadAllText(passwordFile);
            var environment = new Dictionary<string, string>(cache.EnvironmentForTools)
            {
                { "NITRO_BUILDER_JAVA", Path.Combine(cache.Jdk, "bin", "java.exe") },
                { "NITRO_BUILDER_BUILD_TOOLS", cache.AndroidTools },
                { "NITRO_BUILDER_ANDROID_JAR", cache.AndroidJar },
                { "NITRO_BUILDER_NDK", cache.AndroidNdk },
                { "NITRO_BUILDER_KEYSTORE", keystore },
                { "NITRO_BUILDER_KEY_ALIAS", "portable" },
                { "NITRO_BUILDER_STORE_PASSWORD", password },
                { "NITRO_BUILDER_KEY_PASSWORD", password }
            };
            // Only tool locations are logged. The keystore and password entries are not in this
            // list, so they never reach the log.
            foreach (var name in new[] { "NITRO_BUILDER_PYTHON", "NITRO_BUILDER_GHIDRA", "NITRO_BUILDER_CMAKE_BIN", "NITRO_BUILDER_NDK", "NITRO_BUILDER_JAVA", "NITRO_BUILDER_BUILD_TOOLS", "NITRO_BUILDER_ANDROID_JAR", "NITRO_BUILDER_TOUCHHLE_ZIP", "NITRO_BUILDER_REALESRGAN", "NITRO_BUILDER_PILLOW", "NITRO_BUILDER_COMPRESSONATOR" })
                if (environment.ContainsKey(name)) cache.Session.Log("TOOL_PATH " + name + " " + environment[name]);
            return environment;
        }

        internal static string Prepare(Run run, bool game, bool isolated)
        {
            var cache = Cache(run, isolated);
            // The lock is held for the whole sequence: legacy import, preparation and measurement.
            // Importing happens before Prepare, so an existing signing key is in place before
            // EnsureKey could create one.
            using (cache.Lock())
            {
                ImportLegacyCache(cache);
                cache.Prepare(false);
                if (game) cache.PrepareGame(true);
                AndroidEnvironment(cache);
                cache.Measure();
            }
            return cache.Root;
        }

        /// <summary>
        /// The cache lock is handed back still held, so the environment stays valid while the
        /// caller uses it. The caller must dispose the returned object. If any step fails, the lock
        /// is released here before the exception propagates.
        /// </summary>
        internal static IDisposable PrepareGame(Run run, bool isolated, out IDictionary<string, string> environment)
        {
            var cache = Cache(run, isolated);
            var held = cache.Lock();
            try
            {
                ImportLegacyCache(cache);
                cache.Prepare(false);
                cache.PrepareNitroKart2();
                environment = AndroidEnvironment(cache);
                cache.Measure();
                return held;
            }
            catch
            {
                held.Dispose();
                throw;
            }
        }

        internal static string BuildProject(string project, string destination, Run run, bool isolated)
        {
            var projectPath = Path.GetFullPath(project);
            var output = Path.GetFullPath(destination);
            if (!Directory.Exists(projectPath)) throw new DirectoryNotFoundException(projectPath);
            // Both files must exist in the project root before the cache is locked or prepared.
            // The APK is expected at "PortableAndroid.apk" inside the output folder.
            if (!File.Exists(Path.Combine(projectPath, "AndroidManifest.xml")) || !File.Exists(Path.Combine(projectPath, "native.c")))
                throw new InvalidDataException("Expected AndroidManifest.xml and native.c in the Android source folder.");
            var cache = Cache(run, isolated);
            using (cache.Lock())
            {
                ImportLegacyCache(cache);
                cache.Prepare(false);
                new PortableAndroid.AndroidBuild(cache).Build(projectPath, output);
                cache.Measure();
            }
            return Path.Combine(output, "PortableAndroid.apk");
        }

        internal static string BuildCMake(string plan, string destination, Run run, bool isolated)
        {
            plan = Path.GetFullPath(plan);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The file's byte length is compared to the serializer's limit before the text is
            // read. A missing or non-object plan, or one without a "target" key, is rejected.
            if (new FileInfo(plan).Length > serializer.MaxJsonLength) throw new InvalidDataException("CMake plan is too large.");
            var values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(plan));
            if (values == null || !values.ContainsKey("target")) throw new InvalidDataException("Expected a CMake project plan.");
            var output = Path.GetFullPath(destination);
            // The output path must not exist yet. Only its parent folder is created here, and that
            // folder becomes the worker's working directory.
            if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Choose a new CMake output path.");
            var parent = Directory.CreateDirectory(Path.GetDirectoryName(output)).FullName;
            var cache = Cache(run, isolated);
            using (cache.Lock())
            {
                ImportLegacyCache(cache);
                cache.Prepare(false);
                // The presence of a "guest" key in the plan, whatever its value, decides what
                // PrepareCMake receives.
                cache.PrepareCMake(values.ContainsKey("guest"));
                var environment = AndroidEnvironment(cache);
                cache.Measure();
                // Python runs with -I (isolated mode) and -B (no bytecode files). The builder's
                // own assembly path is passed so the script can find it.
                PipelineTools.ExecuteWorker(environment["NITRO_BUILDER_PYTHON"], parent, run, null, environment, "-I", "-B", Path.Combine(Home, "AndroidProject.py"), plan, output, "--builder", System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            return Path.Combine(output, "NitroBuilder-Android.apk");
        }
        internal static string RestoreIcon(string ipa, string destination, Run run, bool isolated)
        {
            ipa = Path.GetFullPath(ipa);
            // The icon is restored only from the same supported IPA that validate-ipa accepts.
            if (run.HashFile(ipa) != Run.IpaSha) throw new InvalidDataException("Expected the supported 1.0.5 IPA.");
            var output = Path.GetFullPath(destination);
            if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Choose a new icon output path.");
            var cache = Cache(run, isolated);
            // Unlike the other pipelines, this path skips ImportLegacyCache and Prepare. It
            // prepares only the artwork tools, and takes its environment from EnvironmentForTools
            // without creating a signing key.
            using (cache.Lock())
            {
                cache.PrepareArtwork();
                cache.Measure();
                var environment = cache.EnvironmentForTools;
                var parent = Directory.CreateDirectory(Path.GetDirectoryName(output)).FullName;
                PipelineTools.ExecuteLocal(environment["NITRO_BUILDER_PYTHON"], parent, run, environment, "-I", "-B", Path.Combine(Home, "restore_ipa_icon.py"), ipa, environment["NITRO_BUILDER_REALESRGAN"], output, "--resources-only");
            }
            return output;
        }
    }
}
