/*
 * Builds a signed APK from a source folder in six numbered stages. Each stage writes one file into
 * a work directory named after a SHA-256 fingerprint of every input and tool file. Build checks
 * the folder layout, computes the fingerprint, holds an exclusive lock file in the output
 * directory and calls ToolBuild, which copies the inputs and runs the stages in order. Stage
 * reuses an output only while its .sha256 receipt matches the hashes of that output and of its
 * dependencies. After signing, the package is checked, then published with checksum and receipt
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PortableAndroid
{
    internal sealed class AndroidBuild
    {
        private readonly ToolCache tools;
        /// <summary>
        /// Per-fingerprint work directory. Build sets it before ToolBuild runs, and W, Run and
        /// Stage all resolve paths against it.
        /// </summary>
        private string work;

        internal AndroidBuild(ToolCache tools) { this.tools = tools; }

        private string Java(string name) { return Path.Combine(tools.Jdk, "bin", name + ".exe"); }
        private string Tool(string name) { return Path.Combine(tools.AndroidTools, name); }
        private string Ndk(string name) { return Path.Combine(tools.AndroidNdk, @"toolchains\llvm\prebuilt\windows-x86_64\bin\" + name + ".exe"); }

        internal void Build(string source, string output)
        {
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
            // Both directions are checked so neither folder can contain the other. Otherwise
            // listing the sources would pick up build output, or the work area would sit inside
            // the sources.
            if (Inside(source, output) || Inside(output, source))
                throw new IOException("Use an output directory separate from the source project.");
            // Ordinal order keeps the fingerprint text and the receipt's input list identical from
            // run to run.
            var names = SourceFiles(source).OrderBy(path => path, StringComparer.Ordinal).ToArray();
            if (!names.Contains("AndroidManifest.xml") || !names.Contains("native.c") ||
                !names.Any(name => name.StartsWith("java/", StringComparison.Ordinal)))
                throw new InvalidDataException("Expected AndroidManifest.xml, native.c and one or more java/**/*.java sources.");
            // Each name passes through LocalPath, so a path with empty, dot or invalid segments
            // stops the build here.
            var inputHashes = names.ToDictionary(name => name, name => tools.Session.Hash(ToolSession.LocalPath(source, name)));
            // The hashes of the build assembly and of the JDK and SDK tool files join the
            // fingerprint. Changing any of them therefore starts a fresh work directory instead of
            // reusing earlier stages.
            var frozenTools = new[] { typeof(AndroidBuild).Assembly.Location, Java("java"),
                Java("javac"), Java("jar"), Tool("aapt2.exe"), Tool("zipalign.exe"), Tool(@"lib\d8.jar"),
                Tool(@"lib\apksigner.jar"), tools.AndroidJar, Ndk("clang"), Ndk("ld.lld"),
                Path.Combine(tools.Jdk, @"lib\modules") };
            // Each input adds a line of hash, two spaces and name, followed by one bare hash per
            // tool file.
            var buildInput = string.Join("\n", names.Select(name => inputHashes[name] + "  " + name)
                .Concat(frozenTools.Select(file => tools.Session.Hash(file))));
            string fingerprint;
            using (SHA256 sha = SHA256.Create())
                fingerprint = ToolSession.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(buildInput)));
            Directory.CreateDirectory(output);
            // FileShare.None holds the lock file exclusively for the whole build, so a second
            // build into the same output fails to open it instead of sharing the work directory.
            using (var build = new FileStream(Path.Combine(output, ".build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                work = Directory.CreateDirectory(Path.Combine(output, ".work", fingerprint)).FullName;
                ToolBuild(source, output, names, inputHashes, fingerprint);
            }
        }

        private void ToolBuild(string source, string output, string[] names, Dictionary<string, string> inputHashes, string fingerprint)
        {
            string inputs = Directory.CreateDirectory(W("inputs")).FullName;
            foreach (var name in names)
            {
                string file = ToolSession.LocalPath(inputs, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // An existing copy is kept only if its hash still equals the one that went into
                // the fingerprint.
                if (!File.Exists(file) || tools.Session.Hash(file) != inputHashes[name])
                    File.Copy(ToolSession.LocalPath(source, name), file, true);
                // Hashing again after the copy catches a source edited since Build hashed it.
                // Without this, the build would use content the fingerprint does not describe.
                if (tools.Session.Hash(file) != inputHashes[name])
                    throw new IOException("Source changed while copying " + name);
            }

            var dex = Stage(1, "Java compilation and DEX", "classes.dex", delegate
            {
                // NewScratch moves leftovers from an interrupted run aside, so stale .class or
                // .dex files cannot enter this compilation.
                string classDir = NewScratch("classes"); string dexDir = NewScratch("dex");
                var javaInputs = names.Where(name => name.StartsWith("java/", StringComparison.Ordinal))
                    .Select(name => ToolSession.LocalPath(inputs, name)).ToArray();
                // The arguments go through an @file because the list grows with the number of
                // sources.
                JavaWithFileList(Java("javac"), "javac-inputs", new[] { "--release", "8", "-encoding", "UTF-8",
                    "-proc:none", "-classpath", tools.AndroidJar, "-d", classDir }.Concat(javaInputs));
                JavaWithFileList(Java("java"), "d8-inputs", new[] { "-Xmx256m", "-cp", Tool(@"lib\d8.jar"),
                    "com.android.tools.r8.D8", "--min-api", "28", "--lib", tools.AndroidJar, "--output", dexDir }
                    .Concat(Directory.GetFiles(classDir, "*.class", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal)));
                // Only a single classes.dex is packaged, so any other count of files in the DEX
                // folder fails the stage.
                if (Directory.GetFiles(dexDir).Length != 1) throw new InvalidDataException("Expected exactly one DEX file.");
                File.Move(Path.Combine(dexDir, "classes.dex"), W("classes.dex"));
            });
            const string nativeName = "lib/arm64-v8a/libportable.so";
            var native = Stage(2, "ARM64 compilation and native link", nativeName, delegate
            {
                Directory.CreateDirectory(Path.GetDirectoryName(W(nativeName)));
                // -Werror turns any warning into a failure. max-page-size 16384 lays out segments
                // for 16 KiB pages, and --no-undefined rejects unresolved symbols at link time.
                Run(Ndk("clang"), "--target=aarch64-linux-android28", "-O2", "-fPIC", "-shared", "-Wall", "-Wextra", "-Werror",
                    "-Wl,-z,max-page-size=16384", "-Wl,--no-undefined", Path.Combine(inputs, "native.c"), "-o", W(nativeName));
                // The readelf output only goes to the log; VerifyArm64 performs the header checks.
                Run(Ndk("llvm-readelf"), "--file-header", "--program-headers", W(nativeName));
                VerifyArm64(W(nativeName));
            }); 
            var unsigned = Stage(3, "Resource compilation and APK assembly", "unsigned.apk", delegate
            {
                var link = new List<string> { "link", "-I", tools.AndroidJar, "--manifest", Path.Combine(inputs, "AndroidManifest.xml"), "-o", W("unsigned.apk") };
                if (names.Any(name => name.StartsWith("res/", StringComparison.Ordinal)))
                {
                    // Any earlier resources.zip is moved aside so aapt2 writes a fresh archive.
                    string zip = W("resources.zip"); ToolSession.Quarantine(zip);
                    Run(Tool("aapt2.exe"), "compile", "--dir", Path.Combine(inputs, "res"), "-o", zip);
                    link.Add("-R"); link.Add(zip);
                }
                Run(Tool("aapt2.exe"), link.ToArray()); 
                // jar runs with the work directory as its working directory, so these relative
                // paths become the entry names. --no-compress stores the entries uncompressed.
                Run(Java("jar"), "--update", "--file", W("unsigned.apk"), "--no-compress", "classes.dex", nativeName);
            }, dex, native);
            // -P 16 aligns uncompressed shared libraries to 16 KiB pages, 4 is the general entry
            // alignment, and -f overwrites an existing output.
            var aligned = Stage(4, "16 KiB APK alignment", "aligned.apk", delegate
            { Run(Tool("zipalign.exe"), "-P", "16", "-f", "4", unsigned, W("aligned.apk")); }, unsigned);
            string key = tools.EnsureKey();
            string keyFinger = tools.Session.Hash(key);
            // The password reaches apksigner only through this variable, referenced as
            // env:PORTABLE_SIGN_PASSWORD, so it never appears on a command line. ToolSession.Run
            // strips the variable from every other tool's environment.
            var keyEnvironment = new Dictionary<string, string>(tools.EnvironmentForTools) { { "PORTABLE_SIGN_PASSWORD", File.ReadAllText(Path.Combine(Path.GetDirectoryName(key), "password.txt")) } };
            // Naming the signed file after the key's hash gives a different key a different stage
            // file and receipt, so a package signed with an earlier key is not reused.
            string signedName = keyFinger + ".apk";
            // This stage calls Session.Run directly because the local Run helper passes the shared
            // environment, which lacks the password.
            var signed = Stage(5, "Local APK signing", signedName, delegate
            { tools.Session.Run(Java("java"), work, keyEnvironment, "-jar", Tool(@"lib\apksigner.jar"), "sign", "--ks", key,
                "--ks-key-alias", "portable", "--ks-pass", "env:PORTABLE_SIGN_PASSWORD", "--v4-signing-enabled", "false", "--out", W(signedName), aligned); }, aligned);
            // Verification runs on every build, even when all five stages were verified
            // checkpoints.
            tools.Session.Progress("BUILD", "APK verification", 6, 6);
            Run(Java("java"), "-jar", Tool(@"lib\apksigner.jar"), "verify", "--verbose", "--print-certs", signed);
            Run(Tool("zipalign.exe"), "-c", "-P", "16", "4", signed);
            // Matching each entry's length and SHA-256 against the stage file shows that the
            // package holds exactly the DEX and library built here.
            using (var archive = ZipFile.OpenRead(signed))
            { VerifyMember(archive, "classes.dex", dex); VerifyMember(archive, nativeName, native); }
            string apk = Path.Combine(output, "PortableAndroid.apk");
            // The copy is skipped when the published APK already has the same hash.
            if (!File.Exists(apk) || tools.Session.Hash(apk) != tools.Session.Hash(signed))
            {
                // Writing to .pending first and then replacing or moving keeps the published APK
                // from ever being a half-written file.
                string pending = apk + ".pending"; File.Copy(signed, pending, true);
                if (File.Exists(apk)) File.Replace(pending, apk, null); else File.Move(pending, apk);
            }
            File.WriteAllLines(Path.Combine(output, "SHA256SUMS.txt"), new[] { tools.Session.Hash(apk) + "  PortableAndroid.apk" });
            string receipt = Path.Combine(output, "build-receipt.txt");
            // BUILD_OUTPUT_BYTES sums every file under the output directory, including the .work
            // tree, at the moment this array is built.
            File.WriteAllLines(receipt, new[] { "INPUT_PROFILE_SHA256 " + fingerprint, "DEX_SHA256 " + tools.Session.Hash(dex),
                "ARM64_ELF_SHA256 " + tools.Session.Hash(native), "APK_SHA256 " + tools.Session.Hash(apk),
                "BUILD_OUTPUT_BYTES " + ToolSession.Number(ToolSession.Size(output)) }
                .Concat(names.Select(name => inputHashes[name] + "  " + name)));
            tools.Session.Log("APK " + apk + " SHA-256 " + tools.Session.Hash(apk));
            tools.Session.Log("BUILD_OUTPUT_BYTES " + ToolSession.Number(ToolSession.Size(output)));
        }

        private string W(string name) { return ToolSession.LocalPath(work, name); }
        /// <summary>
        /// Any existing folder of that name is moved aside first, so the returned directory starts
        /// empty.
        /// </summary>
        private string NewScratch(string name) { string path = W(name); ToolSession.Quarantine(path); return Directory.CreateDirectory(path).FullName; }
        /// <summary>
        /// Every tool runs with the work directory as its working directory and with the shared
        /// tool environment.
        /// </summary>
        private void Run(string exe, params string[] args) { tools.Session.Run(exe, work, tools.EnvironmentForTools, args); }
        private void JavaWithFileList(string exe, string name, IEnumerable<string> args)
        {
            string file = W(name + ".args");
            // Backslashes become forward slashes and each argument is quoted on its own line. The
            // file is UTF-8 without a byte-order mark.
            File.WriteAllLines(file, args.Select(arg => ToolSession.Quote(arg.Replace('\\', '/'))), new UTF8Encoding(false));
            Run(exe, "@" + file);
        }

        /// <summary>
        /// The receipt holds the output's hash followed by one hash per dependency, one per line.
        /// For stage 4, aligned.apk.sha256 holds hash(aligned.apk) and then hash(unsigned.apk). If
        /// unsigned.apk was rebuilt with different bytes, the second line no longer matches and
        /// stage 4 runs again.
        /// </summary>
        private string Stage(int number, string label, string name, Action build, params string[] dependencies)
        {
            string file = W(name), receipt = file + ".sha256";
            // Dependency hashes are taken before build runs, from files that earlier stages
            // returned.
            var prior = dependencies.Select(path => tools.Session.Hash(path)).ToArray();
            Func<string[]> expected = () => new[] { tools.Session.Hash(file) }.Concat(prior).ToArray();
            bool valid = File.Exists(receipt) && File.Exists(file) && File.ReadAllLines(receipt).SequenceEqual(expected());
            tools.Session.Progress("BUILD", label + (valid ? " (verified checkpoint)" : ""), number, 6);
            if (!valid)
            {
                // The old receipt is moved away before building, so a build that throws leaves no
                // receipt and the next run retries the stage.
                ToolSession.Quarantine(receipt); ToolSession.Quarantine(file);
                // expected() is evaluated after build, so the receipt records the new output's
                // hash.
                build(); File.WriteAllLines(receipt, expected());
            }
            return file;
        }
        private void VerifyMember(ZipArchive archive, string name, string file)
        {
            var entry = archive.GetEntry(name);
            // Comparing lengths first rejects a mismatched entry without hashing it.
            if (entry == null || entry.Length != new FileInfo(file).Length) throw new InvalidDataException("Missing or invalid APK entry " + name);
            using (Stream stream = entry.Open()) using (SHA256 sha = SHA256.Create())
                if (ToolSession.Hex(sha.ComputeHash(stream)) != tools.Session.Hash(file)) throw new InvalidDataException("Unexpected APK entry " + name);
        }
        /// <summary>
        /// Reads the identification bytes at the start and two 16-bit fields at offset 16, and
        /// throws if either group differs from the values it compares against.
        /// </summary>
        private static void VerifyArm64(string file)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                if (reader.ReadUInt32() != 0x464c457f || reader.ReadByte() != 2 || reader.ReadByte() != 1)
                    throw new InvalidDataException("The new native library is not ELF64 little-endian.");
                reader.BaseStream.Position = 16;
                if (reader.ReadUInt16() != 3 || reader.ReadUInt16() != 183)
                    throw new InvalidDataException("The new library is not a shared AArch64 object.");
            }
        }
        /// <summary>
        /// A separator is appended to both paths so that siblings stay apart. For parent C:\out and
        /// child C:\output, "C:\output\" does not start with "C:\out\", so the result is false.
        /// Equal paths count as inside, and case is ignored.
        /// </summary>
        private static bool Inside(string parent, string child)
        {
            string c = child.TrimEnd('\\', '/') + "\\", p = parent.TrimEnd('\\', '/') + "\\";
            return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Yields paths relative to root with forward slashes: each of the two root files if
        /// present, every .java file under java, and every file under res. Example:
        /// C:\app\java\a\Main.java under root C:\app yields java/a/Main.java.
        /// </summary>
        private static IEnumerable<string> SourceFiles(string root)
        {
            foreach (var required in new[] { "AndroidManifest.xml", "native.c" })
                if (File.Exists(Path.Combine(root, required))) yield return required;
            foreach (var optional in new[] { "java", "res" })
            {
                string full = Path.Combine(root, optional);
                if (!Directory.Exists(full)) continue;
                foreach (string file in Directory.EnumerateFiles(full, optional == "java" ? "*.java" : "*", SearchOption.AllDirectories))
                    yield return file.Substring(root.TrimEnd('\\', '/').Length + 1).Replace('\\', '/');
            }
        }
    }
}
