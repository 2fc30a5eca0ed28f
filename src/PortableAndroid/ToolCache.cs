/*
 * Locates, downloads, verifies and unpacks a fixed set of pinned tool packages into a cache
 * folder, and builds the environment variables that child tools are later run with. The Prepare
 * methods pass each package to Resolve. Resolve first accepts a cache folder whose file manifest
 * still matches. Unless the cache is isolated, it then accepts a local install that passes
 * existence and hash checks. Otherwise it acquires the archive, with resumable downloads into a
 * .part file that becomes a .zip only after its length and digest match, and extracts just the
 * needed entries. Prepare must run before EnsureKey, because key generation uses Jdk and
 * EnvironmentForTools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace PortableAndroid {
    /// <summary>
    /// Each instance works on one cache root, and it accumulates resolved paths and tool
    /// environment across successive Prepare calls.
    /// </summary>
    internal sealed class ToolCache {
        private const string Google = "https://dl.google.com/android/repository/";
        internal const string Llvm = "toolchains/llvm/prebuilt/windows-x86_64/";
        /// <summary>
        /// Constructor order is name, URL, exact byte length, digest, required files, keep
        /// predicate, flat flag and compatibility predicate; the packages that pass root=&gt;true
        /// for the last argument rely on a verifyLocal hash check instead when a local install is
        /// offered.
        /// </summary>
        private static readonly Package Python = new Package("python-3.13.15", "https://www.python.org/ftp/python/3.13.15/python-3.13.15-embed-amd64.zip", 11009825, "d1f04d990aee1253d8569e8e5104e30fa9f5fa830899f14843448872d936a2cf", new[]{"python.exe","python313.dll"}, path=>path != "pythonw.exe", true, root=>true);
        private static readonly Package Pillow = new Package("pillow-12.3.0-cp313", "https://files.pythonhosted.org/packages/a6/9b/7a58e61d62be561da3a356fe2384d4059a6345fc130e23ef1c36a5b81d24/pillow-12.3.0-cp313-cp313-win_amd64.whl", 7239691, "1cca606cd25738df4ed873d5ad46bbdb3d83b5cbca291f6b4ff13a4df6b0bbe8", new[]{"PIL/__init__.py","PIL/_imaging.cp313-win_amd64.pyd"}, path=>true, true, root=>true);
        private static readonly Package RealEsrgan = new Package("realesrgan-0.2.5.0", "https://github.com/xinntao/Real-ESRGAN/releases/download/v0.2.5.0/realesrgan-ncnn-vulkan-20220424-windows.zip", 45474481, "abc02804e17982a3be33675e4d471e91ea374e65b70167abc09e31acb412802d", new[]{"realesrgan-ncnn-vulkan.exe","models/realesrgan-x4plus.param","models/realesrgan-x4plus.bin"}, path=>path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase), true, root=>true);
        /// <summary>
        /// TouchHle is only ever acquired as a zip and handed on by path, so its required list and
        /// keep predicate are never used for extraction.
        /// </summary>
        private static readonly Package TouchHle = new Package("touchhle-0.3.0", "https://github.com/touchHLE/touchHLE/releases/download/v0.3.0/touchHLE_v0.3.0_Windows_x86_x64.zip", 17626038, "a8663197dcd13d8fa4dcac3ff7d105b8cf54f0161e38d5d64b2b8ebd0df5a3d7", new string[]{}, path=>false);
        private static readonly Package CMake = new Package("cmake-3.22.1", Google + "cmake-3.22.1-windows.zip", 16116742, "c9a9d568452a20cf27d703cb21ef9529dd67bda6be048c4d4b884acb3ac3a2b8", new[]{"bin/cmake.exe","bin/ninja.exe","share/cmake-3.22/Modules/CMake.cmake"}, path=>path.StartsWith("share/", StringComparison.Ordinal) || path.StartsWith("bin/", StringComparison.Ordinal), true, root=>true);
        private static readonly Package Compressonator = new Package("compressonator-4.5.52", "https://github.com/GPUOpen-Tools/compressonator/releases/download/V4.5.52/compressonatorcli-4.5.52-win64.zip", 65898132, "49ca7c85e299fc104878aef82470d731a7c853cfb5facd879e9bc633fb48a444", new[]{"compressonatorcli.exe","Qt5Core.dll","Qt5Gui.dll","qt.conf","plugins/platforms/qwindows.dll"}, path=>true, false, root=>true);
        private static readonly Package Java = new Package("jdk25", "https://github.com/adoptium/temurin25-binaries/releases/download/jdk-25.0.5.1%2B2/OpenJDK25U-jdk_x64_windows_hotspot_25.0.5.1_2.zip", 141295462, "849d380ab0a64d9098e7d3a2de28beb73841c3b255c8284f019ccd8748c5eb5b", new[]{"bin/java.exe","bin/javac.exe","bin/jar.exe","bin/keytool.exe","lib/modules"}, path=>!path.StartsWith("jmods/", StringComparison.Ordinal) && path != "lib/src.zip");
        private static readonly Package BuildTools = new Package("build-tools-36.0.0", Google + "build-tools_r36_windows.zip", 58699878, "f16ccffd34de8790dede813a6c7d8e2c11a27b50", new[]{"aapt2.exe","zipalign.exe","lib/d8.jar","lib/apksigner.jar"}, path=>path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && path.IndexOf('/') < 0);
        private static readonly Package Platform = new Package("platform-36.1", Google + "platform-36.1_r01.zip", 66270841, "f87dc23b7ddba6934908da6cfb58fd5b258077ce", new[]{"android.jar"}, path=>false);
        /// <summary>
        /// Only the files named here plus what KeepNdk and IsNotice accept are unpacked, which
        /// trims the archive to the arm64 pieces the build needs.
        /// </summary>
        private static readonly Package Ndk = new Package("ndk-r29-arm64", Google + "android-ndk-r29-windows.zip", 833850862, "ab3bb30fbb9e6903666d60c55d11e78b04e07472", new[]{Llvm+"bin/clang.exe",Llvm+"bin/ld.lld.exe",Llvm+"bin/llvm-readelf.exe",Llvm+"sysroot/usr/include/jni.h",Llvm+"sysroot/usr/lib/aarch64-linux-android/28/libc.so",Llvm+"bin/libwinpthread-1.dll",Llvm+"bin/libxml2.dll",Llvm+"bin/clang++.exe","source.properties","build/cmake/android.toolchain.cmake",Llvm+"bin/llvm-ar.exe",Llvm+"bin/llvm-ranlib.exe"}, KeepNdk);
        private static readonly Package Ghidra = new Package("ghidra-12.2", "https://github.com/NationalSecurityAgency/ghidra/releases/download/Ghidra_12.2_build/ghidra_12.2_PUBLIC_20261016.zip", 569712708, "2c2cd776db3c1f6a097ba418922378ac3649cadd5e844a6f5f088ae628a7be67", new[]{"support/analyzeHeadless.bat","Ghidra/application.properties"}, path=>true);
        /// <summary>
        /// Each array lines up by index with the package's Required list; a null entry skips that
        /// file, and Required entries beyond the array's length are only checked for existence. For
        /// Ndk the eight hashes cover the first eight required files, so the last four are not
        /// hashed.
        /// </summary>
        private static readonly Dictionary<Package, string[]> LocalHashes = new Dictionary<Package, string[]> {
            {BuildTools, new[]{"babf3122e515ddb954c5ac4669e085ce990536c035e3072de30127bddd6e3608","c503c7da88bd4f6cddbcc8d3febd41e1e5022a525147f05f8caf4602353409c0","4097ff9c46c185c6e7214da7fe9b1befb5adeea5cc9ca349270e0249904f9240","3716d9311e55d2b0918a2fd9d54ba9e406c5f6abeea700b287f11259bc163dec"}},
            {Platform, new[]{"2981111371989ae7141868d6162070c89f0f1d505f66ac9dc7fdfd4d8c744264"}},
            {Ndk, new[]{"f2e1b93d9dd27b847773e7de61b00f1b49ae27eb20ba434297cc020f768a1dfb","1260f9d6e0522bd476d040203998fa03406607971c13a9aa74f3f66f1e6d1c5d",null,null,null,null,null,"3da8eb6f49b741ab885854665f10d3793822232f133f8c0233a8a4cb32c97dc0"}}
        };
        /// <summary>
        /// For these three packages Digest is compared through Session.Hash(path,true), and this
        /// table adds a second check with the default hash, so such an archive must match both.
        /// </summary>
        private static readonly Dictionary<Package, string> GoogleArchiveSha256 = new Dictionary<Package, string> {
            {BuildTools,"aa1095cb14d83e483818a748a2c06faaeb8e601561b06a356a119a1b2ca280d3"}, {Platform,"265e9aa7d8db6abe7ad1696085d5d62784b341084c625de46db530970b1e806d"}, {Ndk,"4f83a1a87ea0d33ae2b43812ce27b768be949bc78acf90b955134d19e3068f1c"}
        };
        /// <summary>
        /// Describes one pinned archive: Bytes and Digest pin the download, Required lists files
        /// that must exist after extraction or in a local install, Keep selects further entries,
        /// and Flat means entries have no top-level folder to strip.
        /// </summary>
        private sealed class Package {
            internal readonly string Name, Digest; internal readonly Uri Url; internal readonly long Bytes;
            internal readonly string[] Required; internal readonly Func<string,bool> Keep;
            internal readonly bool Flat; internal readonly Func<string,bool> IsCompatible;
            internal Package(string name,string url,long bytes,string digest,string[] required,Func<string,bool> keep,bool flat=false,Func<string,bool> isCompatible=null){Name=name;Url=new Uri(url);Bytes=bytes;Digest=digest;Required=required;Keep=keep;Flat=flat;IsCompatible=isCompatible;}
        }
        internal readonly string Root;
        internal readonly ToolSession Session;
        /// <summary>
        /// When true, local installs and local archives are ignored and only the cache or a fresh
        /// download is used.
        /// </summary>
        private readonly bool isolated;
        /// <summary>
        /// Counts bytes received over the network across all downloads in this instance; Measure
        /// reports it.
        /// </summary>
        private long transferred;
        /// <summary>
        /// Filled by the Prepare methods and passed to child processes, so later calls add to what
        /// earlier ones set.
        /// </summary>
        internal readonly Dictionary<string,string> EnvironmentForTools=new Dictionary<string,string>();
        internal string Jdk, AndroidJar, AndroidTools, AndroidNdk, GhidraHome;
        internal ToolCache(string root,bool isolated,ToolSession session){ Root=Path.GetFullPath(root); this.isolated=isolated; Session=session; }
        /// <summary>
        /// The stream is opened with FileShare.None, so while the returned handle is undisposed
        /// another process opening the same cache.lock gets a sharing-violation IOException.
        /// </summary>
        internal IDisposable Lock(){ Directory.CreateDirectory(Root); return new FileStream(Path.Combine(Root,"cache.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
        internal void Prepare(bool ghidraOnly){
            string androidSdk=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Android","Sdk");
            string androidHome=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"AppData/Local/Android/Sdk");
            string[] androidSdks=new[]{Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT"),Environment.GetEnvironmentVariable("ANDROID_HOME"),androidSdk,androidHome};
            // The JDK is resolved first because both modes need it and the environment below is
            // built from it.
            Jdk=Resolve(Java,JavaCandidates());
            EnvironmentForTools["JAVA_HOME"]=Jdk;
            // PATH is rebuilt from only the JDK bin folder and the Windows folders, so tools
            // cannot pick up a different java from the user's PATH.
            EnvironmentForTools["PATH"]=Path.Combine(Jdk,"bin")+";"+Environment.SystemDirectory+";"+Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            EnvironmentForTools["TEMP"]=EnvironmentForTools["TMP"]=Directory.CreateDirectory(Path.Combine(Root,"tmp")).FullName;
            // Ghidra-only mode stops here and leaves AndroidTools, AndroidJar and AndroidNdk
            // unset.
            if(ghidraOnly){ GhidraHome=ResolveGhidra(); Session.Log("GHIDRA_HOME "+GhidraHome); Session.Log("JAVA_HOME "+Jdk); return; }
            // Candidate order matters because Resolve takes the first that passes: explicit
            // environment variables come before the standard SDK locations.
            AndroidTools=Resolve(BuildTools,new[]{Environment.GetEnvironmentVariable("NITRO_BUILDER_BUILD_TOOLS")}.Concat(SdkCandidates(androidSdks,"build-tools/36.0.0")));
            AndroidJar=Path.Combine(Resolve(Platform,new[]{JarDirectory()}.Concat(SdkCandidates(androidSdks,"platforms/android-36.1"))),"android.jar");
            AndroidNdk=Resolve(Ndk,new[]{Environment.GetEnvironmentVariable("NITRO_BUILDER_NDK"),Environment.GetEnvironmentVariable("ANDROID_NDK_HOME")}.Concat(SdkCandidates(androidSdks,"ndk/29.0.14206865")));
            EnvironmentForTools["ANDROID_NDK_HOME"]=AndroidNdk;
        }
        /// <summary>
        /// Accepts the variable only when it is an absolute path to a file named android.jar, and
        /// returns that file's folder, because Resolve works with directories; otherwise null,
        /// which Resolve skips.
        /// </summary>
        private static string JarDirectory(){ string path=Environment.GetEnvironmentVariable("NITRO_BUILDER_ANDROID_JAR"); return Path.IsPathRooted(path) && Path.GetFileName(path)=="android.jar" ? Path.GetDirectoryName(path) : null; }
        private string ResolveGhidra(){ string programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); return Resolve(Ghidra,new[]{ Environment.GetEnvironmentVariable("NITRO_BUILDER_GHIDRA"),Environment.GetEnvironmentVariable("GHIDRA_INSTALL_DIR"),Environment.GetEnvironmentVariable("GHIDRA_HOME"),Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ghidra_12.2_PUBLIC"),Path.Combine(programFiles,"Ghidra","ghidra_12.2_PUBLIC") }); }
        private static IEnumerable<string> SdkCandidates(IEnumerable<string> sdks,string relative){ return sdks.Where(root=>!string.IsNullOrWhiteSpace(root)).Select(root=>Path.Combine(root,relative)); }
        private static IEnumerable<string> PythonCandidates(){
            string env=Environment.GetEnvironmentVariable("NITRO_BUILDER_PYTHON");
            // The variable names python.exe itself, so its folder is the candidate.
            if(Path.IsPathRooted(env)){ yield return Path.GetDirectoryName(env); }
            // This is an iterator, so the registry and PATH are only read if Resolve has not
            // already accepted an earlier candidate.
            foreach(RegistryKey root in new[]{Registry.CurrentUser,Registry.LocalMachine}){
                using(RegistryKey key=root.OpenSubKey(@"Software\Python\PythonCore\3.13\InstallPath")){
                    // A missing default value yields null, which Resolve filters out.
                    if(key!=null){ yield return key.GetValue(null) as string; }
                }
            }
            foreach(string item in (Environment.GetEnvironmentVariable("PATH")??"").Split(';')) yield return item.Trim('"');
        }
        private string Resolve(Package package,IEnumerable<string> candidates,Func<string,bool> verifyLocal=null){
            // The cache folder for a package is tools/<Name> under Root, so changing a package
            // name makes a fresh cache entry.
            string target=Path.Combine(Root,"tools",package.Name); Session.Progress("CHECK",package.Name,0,1);
            if(Directory.Exists(target)){
                if(VerifyInstalled(package,target)){ Session.Log("CACHE "+package.Name+" verified "+ToolSession.Number(ToolSession.Size(target))+" bytes"); Session.Progress("CHECK",package.Name,1,1); return target; }
                // A folder that fails verification, including one left without a manifest, is
                // quarantined and rebuilt instead of being trusted.
                ToolSession.Quarantine(target); Session.Log("CACHE "+package.Name+" failed integrity check; restoring");
            }
            // Candidates must be non-blank and rooted, and duplicates are dropped
            // case-insensitively; the first that passes both Compatible and verifyLocal is
            // returned as is, without copying into the cache.
            if(!isolated) foreach(string candidate in candidates.Where(path=>!string.IsNullOrWhiteSpace(path)&&Path.IsPathRooted(path)).Distinct(StringComparer.OrdinalIgnoreCase)){
                string local=Path.GetFullPath(candidate);
                if(Compatible(package,local)&&(verifyLocal==null||verifyLocal(local))){ Session.Log("LOCAL "+package.Name+" "+local); Session.Progress("CHECK",package.Name,1,1); return local; }
            }
            string archive=Acquire(package); Extract(package,archive,target); return target;
        }
        private bool Compatible(Package package,string root){
            if(!package.Required.All(name=>File.Exists(ToolSession.LocalPath(root,name)))) return false;
            if(package.IsCompatible!=null) return package.IsCompatible(root);
            // Example for Ndk: hashes[0] is checked against Required[0] (clang.exe), entries two
            // to six are null and skipped, and hashes[7] is checked against clang++.exe.
            string[] hashes; if(LocalHashes.TryGetValue(package,out hashes)) return hashes.Select((hash,i)=>hash==null||Session.Hash(ToolSession.LocalPath(root,package.Required[i])) == hash).All(x=>x);
            // The JDK is judged by its release file: it needs a JAVA_VERSION line starting with
            // 25. and an amd64 or x86_64 OS_ARCH line.
            if(package==Java){
                string file=Path.Combine(root,"release"); if(!File.Exists(file)) return false;
                string[] lines=File.ReadAllLines(file);
                return lines.Any(line=>line.StartsWith("JAVA_VERSION=\"25.",StringComparison.Ordinal)) && (lines.Contains("OS_ARCH=\"amd64\"")||lines.Contains("OS_ARCH=\"x86_64\""));
            }
            // Any package reaching this line, in practice Ghidra, must contain this exact version
            // line in its properties file.
            return File.ReadAllLines(Path.Combine(root,"Ghidra/application.properties")).Contains("application.version=12.2");
        }
        private bool VerifyInstalled(Package package,string root){
            // The manifest is written last during extraction, so a folder without one is treated
            // as unfinished.
            string manifest=Path.Combine(root,".files-sha256"); if(!File.Exists(manifest)) return false;
            string[] lines; try{ lines=File.ReadAllLines(manifest);}catch(IOException){return false;}
            // The first line must be the package digest, which ties the cached files to the
            // archive version currently pinned.
            if(lines.Length<2 || lines[0]!=package.Digest) return false;
            HashSet<string> files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(string line in lines.Skip(1)){
                // Each entry is 64 hex characters, two spaces, then a non-empty relative path,
                // which is why at least 67 characters are needed and the name starts at index 66.
                if(line.Length<67 || line.Substring(64,2) != "  "){ return false; }
                string name=line.Substring(66); string file=ToolSession.LocalPath(root,name);
                // Duplicate names, missing files and hash mismatches each fail the whole cache
                // folder.
                if(!files.Add(name) || !File.Exists(file) || Session.Hash(file) != line.Substring(0,64)){ return false; }
            }
            // Besides checking listed files, any extra file on disk except the manifest and the
            // allowed lock files also fails the folder.
            return package.Required.All(files.Contains) && Directory.EnumerateFiles(root,"*",SearchOption.AllDirectories).All(file=>file==manifest||IsExpectedCacheFile(package,file,root,files));
        }
        private static bool IsExpectedCacheFile(Package package,string file,string root,HashSet<string> files){
            string relative=file.Substring(root.Length+1).Replace('\\','/');
            if(files.Contains(relative)) return true;
            // The only unlisted files tolerated are Ghidra .sla.lock files under
            // Ghidra/Processors/ whose .sla sibling is listed; for example y.sla.lock is allowed
            // when y.sla is in the manifest.
            if(package!=Ghidra || !relative.StartsWith("Ghidra/Processors/",StringComparison.Ordinal) || !relative.EndsWith(".sla.lock",StringComparison.Ordinal) || !files.Contains(relative.Substring(0,relative.Length-5))) return false;
            FileInfo info=new FileInfo(file);
            // The lock file must also be empty and not a reparse point.
            return info.Length==0 && (info.Attributes&FileAttributes.ReparsePoint)==0;
        }
        private string Acquire(Package package){
            Session.Token.ThrowIfCancellationRequested();
            string downloads=Directory.CreateDirectory(Path.Combine(Root,"downloads")).FullName;
            string zip=Path.Combine(downloads,package.Name+".zip"), partial=zip+".part";
            // A finished zip that no longer validates is quarantined so it is downloaded again
            // below.
            if(File.Exists(zip) && !ValidArchive(package,zip)) ToolSession.Quarantine(zip);
            if(!File.Exists(zip)){
                // With an existing .part there are two attempts: the first resumes it, and if the
                // result fails validation the part is quarantined and the second starts from zero.
                // Without a .part there is one attempt.
                for(int tries=File.Exists(partial)?2:1;tries-->0;){
                    long offset=File.Exists(partial)?new FileInfo(partial).Length:0;
                    // A part already at full length skips the network and goes straight to
                    // validation; a longer one fails the length check and is discarded.
                    if(offset<package.Bytes) Download(package,partial,offset);
                    if(ValidArchive(package,partial)){ File.Move(partial,zip); break; }
                    ToolSession.Quarantine(partial);
                    // An exception thrown by Download leaves the .part in place, so the next run
                    // resumes from its length.
                    if(tries==0) throw new InvalidDataException("Archive failed length or publisher digest: "+package.Name);
                }
            }
            Session.Log("ARCHIVE "+package.Name+" "+ToolSession.Number(new FileInfo(zip).Length)+" bytes SHA-256 "+Session.Hash(zip)); return zip;
        }
        private bool ValidArchive(Package package,string path){
            // The length check comes first so a wrong-sized file is rejected without hashing it.
            if(new FileInfo(path).Length!=package.Bytes) return false;
            string expected;
            if(GoogleArchiveSha256.TryGetValue(package,out expected)){
                return Session.Hash(path) == expected && Session.Hash(path,true) == package.Digest;
            }
            return Session.Hash(path) == package.Digest;
        }
        private void Download(Package package,string file,long offset){
            var token=Session.Token;
            // This sets the protocol for the whole process, not just this request.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            using(HttpClient client=new HttpClient(new HttpClientHandler { MaxAutomaticRedirections = 8 }))
            using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Get,package.Url)){
                client.Timeout=TimeSpan.FromMinutes(3);
                // Example: with Bytes 11009825 and 4000000 bytes already on disk, this asks for
                // bytes=4000000- and expects Content-Range bytes 4000000-11009824/11009825.
                if(offset>0) request.Headers.Range=new RangeHeaderValue(offset,null);
                using(HttpResponseMessage response=client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).GetAwaiter().GetResult()){
                    response.EnsureSuccessStatusCode();
                    // RequestUri on the response's request is the address after redirects, so a
                    // redirect chain that ends on plain HTTP is rejected.
                    if(response.RequestMessage.RequestUri.Scheme!=Uri.UriSchemeHttps) throw new InvalidDataException("The publisher redirected away from HTTPS: "+package.Name);
                    if(response.StatusCode==HttpStatusCode.PartialContent){
                        ContentRangeHeaderValue range=response.Content.Headers.ContentRange;
                        if(range==null || range.From!=offset || range.To!=package.Bytes-1 || range.Length!=package.Bytes) throw new InvalidDataException("Unexpected HTTP content range: "+package.Name);
                    } else if(response.StatusCode==HttpStatusCode.OK){ offset=0; }
                    else throw new InvalidDataException("Unexpected HTTP response: "+response.StatusCode);
                    Session.Progress("DOWNLOAD",package.Name,offset,package.Bytes);
                    using(Stream input=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) using(FileStream output=new FileStream(file,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.Read)){
                        Stopwatch timer=Stopwatch.StartNew(); byte[] buffer=new byte[131072]; int bytes;
                        while((bytes=input.ReadAsync(buffer,0,buffer.Length,token).GetAwaiter().GetResult())>0){
                            transferred+=bytes; offset+=bytes;
                            // The size check runs before the write, so bytes past the pinned
                            // length are never written to the part file.
                            if(offset>package.Bytes) throw new InvalidDataException("Publisher response exceeds pinned size: "+package.Name);
                            output.Write(buffer,0,bytes);
                            // Flushing roughly every 750 ms keeps the on-disk length close to what
                            // was received, which is what a later resume reads as its offset.
                            if(timer.ElapsedMilliseconds>=750){output.Flush(); Session.Progress("DOWNLOAD",package.Name,offset,package.Bytes);timer.Restart();}
                        }
                        if(offset != package.Bytes) throw new IOException("Download ended early: "+package.Name+". Run the command again to resume.");
                    }
                    Session.Progress("DOWNLOAD",package.Name,offset,package.Bytes);
                }
            }
        }
        private void Extract(Package package,string zip,string target){
            // Extraction goes into a side folder that is renamed into place only at the end, so
            // the target never holds a half-unpacked package.
            string working=target+".extracting"; if(Directory.Exists(working)) ToolSession.Quarantine(working); Directory.CreateDirectory(working);
            List<string> manifest=new List<string>{package.Digest};
            using(ZipArchive archive=ZipFile.OpenRead(zip)){
                // Entries with an empty Name are directory entries and are skipped.
                var entries=archive.Entries.Where(entry=>entry.Name.Length>0).ToArray();
                // For non-flat archives the first entry's top folder is stripped from every path;
                // for example, a Java entry under a single top folder becomes bin/java.exe.
                // Entries outside that folder are then ignored.
                string prefix=package.Flat?"":entries[0].FullName.Split('/')[0]+"/";
                var items=entries.Where(entry=>entry.FullName.StartsWith(prefix,StringComparison.Ordinal)).Select(entry=>new{Entry=entry,Path=entry.FullName.Substring(prefix.Length)});
                var needed=items.Where(item=>package.Required.Contains(item.Path)||package.Keep(item.Path)||IsNotice(item.Path)).ToArray();
                // Entry.Length is the uncompressed size, so progress is measured in bytes written
                // to disk.
                long total=needed.Sum(item=>item.Entry.Length),written=0,reported=0;
                Session.Progress("EXTRACT",package.Name,0,total);
                foreach(var item in needed){
                    Session.Token.ThrowIfCancellationRequested(); string destination=ToolSession.LocalPath(working,item.Path);
                    try{
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)); item.Entry.ExtractToFile(destination);
                    }catch(PathTooLongException error){
                        // The exception is rethrown with the package, entry and working folder so
                        // the failing path can be shortened.
                        throw new PathTooLongException("Package "+package.Name+" entry "+item.Path+" exceeds a Windows path limit under "+working,error);
                    }
                    manifest.Add(Session.Hash(destination)+"  "+item.Path); written+=item.Entry.Length;
                    // Progress is reported at each 32 MiB step (32L<<20 is 33554432 bytes) and
                    // once at the end.
                    if(written==total || written-reported>=32L<<20){Session.Progress("EXTRACT",package.Name,written,total);reported=written;}
                }
            }
            // The extracted tree must pass the same checks as a local install, including the
            // LocalHashes pins, before it is accepted.
            if(!Compatible(package,working)) throw new InvalidDataException("Missing or incompatible tools in pinned package "+package.Name);
            // The manifest is written only after that check, so its presence marks a complete,
            // verified install.
            File.WriteAllLines(Path.Combine(working,".files-sha256"),manifest);
            Directory.Move(working,target); Session.Log("INSTALLED "+package.Name+" "+ToolSession.Number(ToolSession.Size(target))+" bytes");
        }
        /// <summary>
        /// Only top-level paths can match the license prefixes, because StartsWith tests from the
        /// start of the relative path; for example NOTICE.txt is kept and lib/NOTICE is not.
        /// </summary>
        private static bool IsNotice(string path){ return path=="source.properties" || path.StartsWith("legal/",StringComparison.Ordinal) || new[]{"LICENSE","NOTICE","COPYRIGHT","MODULE_LICENSE"}.Any(prefix=>path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Keeps the NDK's CMake support and metadata, plus from the prebuilt LLVM folder a few
        /// binary tools, clang headers and aarch64 runtime files, the arm64 sysroot, and its
        /// NOTICE.
        /// </summary>
        private static bool KeepNdk(string path){
            if(path.StartsWith("build/cmake/",StringComparison.Ordinal)||path.StartsWith("meta/",StringComparison.Ordinal)) return true;
            if(!path.StartsWith(Llvm,StringComparison.Ordinal)) return false;
            string item=path.Substring(Llvm.Length);
            if(item=="bin/llvm-strip.exe"||item=="bin/llvm-nm.exe"||item=="bin/llvm-objcopy.exe") return true;
            if(item.StartsWith("lib/clang/",StringComparison.Ordinal)) return item.IndexOf("/include/",StringComparison.Ordinal)>=0 || item.IndexOf("aarch64",StringComparison.Ordinal)>=0;
            // Sysroot headers are kept except those under the four listed non-arm64 target
            // folders; for example sysroot/usr/include/stdio.h is kept and
            // sysroot/usr/include/x86_64-linux-android/asm/types.h is not.
            if(item.StartsWith("sysroot/usr/include/",StringComparison.Ordinal)) return !new[]{"arm-linux-androideabi/","i686-linux-android/","riscv64-linux-android/","x86_64-linux-android/"}.Any(triple=>item.StartsWith("sysroot/usr/include/"+triple,StringComparison.Ordinal));
            return item.StartsWith("sysroot/usr/lib/aarch64-linux-android/",StringComparison.Ordinal)||item=="NOTICE";
        }
        internal string EnsureKey(){
            string root=Path.Combine(Root,"signing"),key=Path.Combine(root,"android.p12"),passwordFile=Path.Combine(root,"password.txt");
            if(Directory.Exists(root)){
                // An existing but incomplete folder throws instead of regenerating, because a new
                // key would sign builds differently. The 64-byte length matches the hex form of
                // the 32 random bytes written below, since File.WriteAllText writes ASCII text one
                // byte per character.
                if(!File.Exists(key)||!File.Exists(passwordFile)||new FileInfo(passwordFile).Length!=64) throw new IOException("The signing directory is incomplete. Restore its backup to preserve Android update compatibility.");
                Session.Log("SIGNING existing local key"); return key;
            }
            // The key is built in a side folder and renamed into place only after both files
            // exist, so the check above never sees half of a new key.
            string working=root+".creating"; ToolSession.Quarantine(working); Directory.CreateDirectory(working);
            byte[] secret=new byte[32]; using(RandomNumberGenerator random=RandomNumberGenerator.Create()) random.GetBytes(secret); string password=ToolSession.Hex(secret);
            // The password reaches keytool through an environment variable named by -storepass:env
            // and -keypass:env, not as a command-line argument. This call needs Jdk and
            // EnvironmentForTools, so Prepare must have run.
            Session.Run(Path.Combine(Jdk,"bin","keytool.exe"),working,new Dictionary<string,string>(EnvironmentForTools){{"PORTABLE_SIGN_PASSWORD",password}},"-genkeypair","-keystore","android.p12","-storetype","PKCS12","-alias","portable","-keyalg","RSA","-keysize","3072","-validity","10000","-dname","CN=Portable Android Local","-storepass:env","PORTABLE_SIGN_PASSWORD","-keypass:env","PORTABLE_SIGN_PASSWORD");
            File.WriteAllText(Path.Combine(working,"password.txt"),password); Directory.Move(working,root); Session.Log("SIGNING generated persistent local key"); return key;
        }
        /// <summary>
        /// NETWORK_BYTES covers only bytes downloaded in this instance, while the two sizes cover
        /// everything currently in the cache.
        /// </summary>
        internal void Measure(){ Session.Log("NETWORK_BYTES "+ToolSession.Number(transferred)); Session.Log("PORTABLE_CACHE_BYTES "+ToolSession.Number(ToolSession.Size(Root))); Session.Log("EXTRACTED_TOOLS_BYTES "+ToolSession.Number(ToolSession.Size(Path.Combine(Root,"tools")))); }
        private void PreparePython(){
            // Python's compatibility predicate always passes, so a local install is accepted only
            // when python.exe and python313.dll match these exact hashes.
            string pythonRoot=Resolve(Python,PythonCandidates(),local=>Session.Hash(Path.Combine(local,"python.exe")) == "85b71d8c6ec1905935f74be0c9869aae198d00e98f39df699ec66f9c5a84cecd" && Session.Hash(Path.Combine(local,"python313.dll")) == "e820bf024efd2b56bb2b82791e6b6ddc7303f070f8e72cba7637482a8a906238");
            EnvironmentForTools["NITRO_BUILDER_PYTHON"]=Path.Combine(pythonRoot,"python.exe");
        }
        internal void PrepareArtwork(){
            // Pillow gets no local candidates, so it always comes from the cache or a download.
            PreparePython(); EnvironmentForTools["NITRO_BUILDER_PILLOW"]=Resolve(Pillow,new string[0]);
            // The variable is used directly as the candidate folder, and all three required files
            // must match pinned hashes before it is used.
            EnvironmentForTools["NITRO_BUILDER_REALESRGAN"]=Resolve(RealEsrgan,new[]{Environment.GetEnvironmentVariable("NITRO_BUILDER_REALESRGAN")},root=>Session.Hash(Path.Combine(root,RealEsrgan.Required[0])) == "07e49f7cbb4ede01ae4dd4c399d3a7e5846e3d2085c3128eff881e55cb7b1a0c" && Session.Hash(Path.Combine(root,RealEsrgan.Required[1])) == "35330ececcea33b6c397a72548e788d5d53becee4734c50b7fada36e89f10a86" && Session.Hash(Path.Combine(root,RealEsrgan.Required[2])) == "713ee713b0353afaa27976f0563a64a5043bd70b9bd8936c2e26e25ebcdbcddf");
        }
        internal void PrepareGame(bool restoreIcon){
            SetGhidra();
            if(restoreIcon) PrepareArtwork(); else PreparePython();
            string local=Environment.GetEnvironmentVariable("NITRO_BUILDER_TOUCHHLE_ZIP");
            // The archive is used as a zip path, not extracted, and a local zip must still pass
            // the same length and digest check as a download.
            if(!isolated && Path.IsPathRooted(local) && File.Exists(local) && ValidArchive(TouchHle,local)){ Session.Log("LOCAL "+TouchHle.Name+" "+local); }
            else local=Acquire(TouchHle);
            EnvironmentForTools["NITRO_BUILDER_TOUCHHLE_ZIP"]=local;
        }
        internal void PrepareCMake(bool guest){
            PreparePython(); if(guest) SetGhidra();
            string env=Environment.GetEnvironmentVariable("NITRO_BUILDER_CMAKE_BIN");
            string androidSdk=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"AppData/Local/Android/Sdk");
            string[] androidSdks=new[]{Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT"),Environment.GetEnvironmentVariable("ANDROID_HOME"),androidSdk};
            // The variable names the CMake bin folder; trimming a trailing separator before taking
            // the parent gives the CMake root, for example C:\sdk\cmake\3.22.1\bin\ becomes
            // C:\sdk\cmake\3.22.1.
            var candidates=new[]{Path.IsPathRooted(env)?Path.GetDirectoryName(env.TrimEnd('/','\\')):null}.Concat(SdkCandidates(androidSdks,"cmake/3.22.1"));
            string cmakeRoot=Resolve(CMake,candidates,root=>Session.Hash(Path.Combine(root,"bin/cmake.exe")) == "41d609bae2a65a9a8e2060bb222d6e031d33c0546054d354137eb490933cb8ac" && Session.Hash(Path.Combine(root,"bin/ninja.exe")) == "d5d6705439aac3162ff6cfb1509246cdbbecaf9d10d7c846713af2c07d8d7ee8");
            EnvironmentForTools["NITRO_BUILDER_CMAKE_BIN"]=Path.Combine(cmakeRoot,"bin");
        }
        internal void PrepareNitroKart2(){
            SetGhidra(); PreparePython(); EnvironmentForTools["NITRO_BUILDER_PILLOW"]=Resolve(Pillow,new string[0]);
            // If the variable is an existing absolute file path its folder becomes the candidate;
            // otherwise the raw value is passed on, and Resolve drops it unless it is a rooted
            // path.
            string compressonatorCli=Environment.GetEnvironmentVariable("NITRO_BUILDER_COMPRESSONATOR"),compressonatorDir=Path.IsPathRooted(compressonatorCli)&&File.Exists(compressonatorCli)?Path.GetDirectoryName(compressonatorCli):compressonatorCli;
            string compressonatorRoot=Resolve(Compressonator,new[]{compressonatorDir},path=>Session.Hash(Path.Combine(path,"compressonatorcli.exe")) == "68eb6352585ef48471f3eec55926c333e637c1465091128f078bcb0c7ac6179b");
            EnvironmentForTools["NITRO_BUILDER_COMPRESSONATOR"]=Path.Combine(compressonatorRoot,"compressonatorcli.exe");
        }
        /// <summary>
        /// GhidraHome is also set here, so later code can read it without going through Prepare's
        /// Ghidra-only mode.
        /// </summary>
        private void SetGhidra(){ GhidraHome=ResolveGhidra(); EnvironmentForTools["NITRO_BUILDER_GHIDRA"]=GhidraHome; }

        private static IEnumerable<string> JavaCandidates(){
            yield return Environment.GetEnvironmentVariable("JAVA_HOME");
            // Android Studio's bundled runtime under Program Files is tried after JAVA_HOME.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Android/Android Studio/jbr");
            foreach(string item in (Environment.GetEnvironmentVariable("PATH")??"").Split(';')){
                // A PATH entry counts only if it holds javac.exe, and its parent folder is offered
                // because the JDK root sits above bin; Resolve normalises the trailing "..".
                string folder=item.Trim('"'); if(!string.IsNullOrWhiteSpace(item)&&File.Exists(Path.Combine(folder,"javac.exe"))) yield return Path.Combine(folder,"..");
            }
        }
    }
}
