/*
 * Turns a prepared input folder into a signed, aligned Android package. ReadInputs walks the
 * folder through Enumerate, admits only a fixed set of relative paths, and hashes each file. Build
 * checks the required entries, tools and signing settings, then builds a fingerprint from the
 * input hashes, tool hashes, keystore hash and alias. The stage delegate copies and re-checks each
 * input in a scratch apk-work folder, then links, packs, aligns, signs and verifies. It deletes
 * that folder whether it succeeds or throws, and it runs either directly in the destination or
 * through run.Publish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NitroBuilder {
static class Apk {
 /// <summary>
 /// Sha and Length are captured when the folder is read, so a later copy can be compared against
 /// them.
 /// </summary>
 sealed class Input { internal string Relative, Full, Sha; internal long Length; }
 /// <summary>
 /// Returns destination itself when useParentStage is set; otherwise returns whatever run.Publish
 /// returns for the fingerprint key.
 /// </summary>
 internal static string Build(string folder, string destination, string key, Run run, bool useParentStage=false) {
  if(string.IsNullOrWhiteSpace(folder)) throw new InvalidDataException("Select the Android input folder.");
  folder=Path.GetFullPath(folder);
  var inputs=ReadInputs(folder,run);
  if(!inputs.Any(x=>x.Relative=="AndroidManifest.xml")) throw new InvalidDataException("AndroidManifest.xml is required.");
  // A package with no classes.dex is accepted only when some arm64-v8a library is present;
  // classes2.dex alone does not satisfy this.
  if(!inputs.Any(x=>x.Relative=="classes.dex" || x.Relative.StartsWith("lib/arm64-v8a/"))) throw new InvalidDataException("Provide classes.dex or a library for a native Android entry point.");
  string aapt=PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","aapt2.exe");
  string zipalign=PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","zipalign.exe");
  string signer=PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","lib/apksigner.jar");
  string jar=PipelineTools.RequiredFile(PipelineTools.Configured("NITRO_BUILDER_ANDROID_JAR"),"NITRO_BUILDER_ANDROID_JAR");
  string java=PipelineTools.Java();
  string jarTool=PipelineTools.RequiredFile(Path.Combine(Path.GetDirectoryName(java),"jar.exe"),"JDK jar.exe");
  key=PipelineTools.RequiredFile(key ?? PipelineTools.Configured("NITRO_BUILDER_KEYSTORE"),"local signing keystore");
  var alias=PipelineTools.Configured("NITRO_BUILDER_KEY_ALIAS");
  // The alias must start with a letter or digit and be 1 to 64 characters long. The store password
  // is only checked to be non-empty and is later handed to the signer as an env: reference.
  if(!Regex.IsMatch(alias ?? "",@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z") || string.IsNullOrEmpty(PipelineTools.Configured("NITRO_BUILDER_STORE_PASSWORD")))
   throw new LocalError("Configurez NITRO_BUILDER_KEY_ALIAS et NITRO_BUILDER_STORE_PASSWORD.","Configure NITRO_BUILDER_KEY_ALIAS and NITRO_BUILDER_STORE_PASSWORD.");
  // Inputs are already sorted, so the same folder and tools give the same fingerprint list in the
  // same order.
  var fingerprint=inputs.Select(x=>x.Relative+":"+x.Sha).Concat(new[]{aapt,zipalign,signer,jar,java,jarTool}.Select(run.HashFile)).ToList();
  using(var keyFile=Run.Open(key)){
   fingerprint.Add(run.Hash(keyFile));
   fingerprint.Add(alias);
   Action<string> stage=delegate(string stagePath){
    string work=Path.Combine(stagePath,"apk-work"); Directory.CreateDirectory(work);
    try {
     run.Step(0,5,"Validation des fichiers Android","Checking Android inputs");
     foreach(var input in inputs){
      string file=Path.Combine(work,input.Relative.Replace('/',Path.DirectorySeparatorChar));
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // CreateNew throws if the target exists. Re-hashing the copy catches a source file that
      // changed after ReadInputs hashed it.
      using(var source=Run.Open(input.Full))using(var dest=new FileStream(file,FileMode.CreateNew)) run.Copy(source,dest,input.Length);
      if(run.HashFile(file)!=input.Sha) throw new InvalidDataException("Android input changed: "+input.Relative);
      if(input.Relative.StartsWith("lib/"))CheckLibrary(file);
      // Only top-level .dex files are checked, which matches the only DEX names ReadInputs admits.
      if(input.Relative.IndexOf('/') < 0 && input.Relative.EndsWith(".dex"))CheckDex(file);
     }
     run.Step(1,5,"Compilation des ressources et liaison du manifeste","Compiling resources and linking the manifest");
     var arguments=new List<string>{"link","-I",jar,"--manifest","AndroidManifest.xml","-o","unsigned.apk"};
     if(inputs.Any(x=>x.Relative.StartsWith("res/"))) {
      PipelineTools.Execute(aapt,work,run,"compile","--dir","res","-o","resources.zip"); arguments.Add("resources.zip");
     }
     PipelineTools.Execute(aapt,work,run,arguments.ToArray());
     var addArguments=new List<string>{"--update","--file","unsigned.apk","--no-compress","--no-manifest"};
     foreach(string top in new[]{"assets","lib"})
      if(inputs.Any(x=>x.Relative.StartsWith(top+"/"))) addArguments.AddRange(new[]{"-C",".",top});
     var dex=inputs.Where(x=>x.Relative.IndexOf('/') < 0 && x.Relative.EndsWith(".dex")).ToArray();
     if(dex.Length>64) throw new InvalidDataException("At most 64 DEX files are supported.");
     foreach(var item in dex)addArguments.AddRange(new[]{"-C",".",item.Relative});
     // The list starts with five fixed arguments, so jar runs only when something was appended.
     if(addArguments.Count>5)PipelineTools.Execute(jarTool,work,run,addArguments.ToArray());
     run.Step(2,5,"Alignement Android 16 Kio","Aligning Android contents to 16 KiB");
     // Page-aligns shared libraries to 16 KiB and aligns other uncompressed entries to 4 bytes; -f
     // overwrites an existing aligned.apk.
     PipelineTools.Execute(zipalign,work,run,"-P","16","-f","4","unsigned.apk","aligned.apk");
     run.Step(3,5,"Signature avec la clé locale","Signing with the local key");
     string output=Path.Combine(stagePath,"NitroBuilder-Android.apk");
     var signArgs=new List<string>{"-jar",signer,"sign","--ks",key,"--ks-key-alias",alias,"--ks-pass","env:NITRO_BUILDER_STORE_PASSWORD","--v4-signing-enabled","false","--out",output};
     if(!string.IsNullOrEmpty(PipelineTools.Configured("NITRO_BUILDER_KEY_PASSWORD"))) signArgs.AddRange(new[]{"--key-pass","env:NITRO_BUILDER_KEY_PASSWORD"});
     signArgs.Add("aligned.apk"); PipelineTools.Execute(java,work,run,true,signArgs.ToArray());
     run.Step(4,5,"Vérification du certificat et de l’alignement","Verifying signature and alignment");
     PipelineTools.Execute(java,work,run,"-jar",signer,"verify","--verbose","--print-certs",output);
     PipelineTools.Execute(zipalign,work,run,"-c","-P","16","4",output);
     // Confirms that every staged library reached the signed package stored and aligned, not just
     // the unsigned one.
     CheckNativeZip(output,inputs.Where(x=>x.Relative.StartsWith("lib/")).Select(x=>x.Relative),run);
     PipelineTools.Execute(aapt,work,run,"dump","badging",output);
     // Writes one "sha<TAB>path" line per input in sorted order, each ending with LF.
     File.WriteAllText(Path.Combine(stagePath,"android-inputs.tsv"),string.Join("\n",inputs.Select(x=>x.Sha+"\t"+x.Relative))+"\n",Run.Utf8);
     run.Step(5,5,"APK signé vérifié","Signed APK verified");
    } finally { if(Directory.Exists(work))Directory.Delete(work,true); }
   };
   if(useParentStage){ stage(destination); return destination; }
   return run.Publish(destination,"android-apk",PipelineTools.Key(fingerprint.ToArray()),stage);
  }
 }
 /// <summary>
 /// Throws on the first bad path, duplicate or budget breach, so a returned list is complete and
 /// already validated.
 /// </summary>
 static List<Input> ReadInputs(string folder,Run run) {
  var result=new List<Input>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
  foreach(string file in @Enumerate(folder,0)) {
   run.Token.ThrowIfCancellationRequested();
   // Example: folder C:\in and file C:\in\lib\arm64-v8a\libx.so give lib/arm64-v8a/libx.so; the +1
   // skips the separator.
   string relative=file.Substring(folder.TrimEnd('\\','/').Length+1).Replace('\\','/');
   if(!Regex.IsMatch(relative,@"\A[A-Za-z0-9_.-]+(?:/[A-Za-z0-9_.-]+)*\z")) throw new InvalidDataException("Invalid APK input path: "+relative);
   // Accepts classes.dex, classes2.dex through classes9.dex, and classes10.dex and up. It rejects
   // classes1.dex and classes01.dex.
   bool allowed=relative=="AndroidManifest.xml" || Regex.IsMatch(relative,@"\Aclasses(?:[2-9]|[1-9][0-9]+)?\.dex\z")
    || Regex.IsMatch(relative,@"\Alib/arm64-v8a/lib[A-Za-z0-9_.+-]+\.so\z") || relative.StartsWith("assets/",StringComparison.Ordinal) || relative.StartsWith("res/",StringComparison.Ordinal);
   // Duplicates are compared case-insensitively, so paths differing only in case are rejected. The
   // 4097th file throws.
   if(!allowed || !seen.Add(relative) || result.Count>=4096) throw new InvalidDataException("Unexpected or duplicate APK input: "+relative);
   // Each file may be at most 128 MiB, and the running total at most 512 MiB.
   long length=new FileInfo(file).Length; total+=length; if(length>128L*1024*1024 || total>512L*1024*1024) throw new InvalidDataException("APK input budget exceeded.");
   result.Add(new Input{Relative=relative,Full=file,Sha=run.HashFile(file),Length=length});
  }
  return result.OrderBy(x=>x.Relative,StringComparer.Ordinal).ToList();
 }
 static void CheckNativeZip(string path,IEnumerable<string> libraries,Run run) {
  var expected=new HashSet<string>(libraries,StringComparer.Ordinal);
  // The callback seeks to each entry's local header and restores the stream position afterward, so
  // the directory walk resumes where it left off.
  using(var stream=Run.Open(path)) using(var reader=new BinaryReader(stream)) ZipDirectory.ReadCrcs(stream,8192,delegate(string name,int method,long offset){
   run.Token.ThrowIfCancellationRequested();
   // Entries that are not expected libraries are skipped. Removing a name means a repeated entry
   // name is checked only once.
   if(!expected.Remove(name)) return;
   long back=stream.Position; stream.Position=offset; byte[] head=reader.ReadBytes(30);
   // The local header must be intact, with compression method 0, and its data must start on a 16
   // KiB boundary. Example: a header at 16000 with a 24-byte name and 330-byte extra field has
   // data at 16384, which passes.
   if(head.Length!=30 || BitConverter.ToUInt32(head,0)!=0x04034b50 || method!=0
    || BitConverter.ToUInt16(head,8)!=0
    || (offset+30+BitConverter.ToUInt16(head,26)+BitConverter.ToUInt16(head,28))%0x4000!=0)
    throw new InvalidDataException("Native APK library is compressed or unaligned: "+name);
   run.Log("APK native library stored and 16 KiB aligned: "+name); stream.Position=back;
  });
  // Any library never seen in the ZIP directory is left in the set and fails here.
  if(expected.Count!=0) throw new InvalidDataException("An APK library is missing from the final ZIP.");
 }
 static void CheckLibrary(string path) {
  using(var stream=Run.Open(path))using(var r=new BinaryReader(stream)){
   // Requires a 64-bit little-endian ELF shared object for AArch64.
   byte[] h=r.ReadBytes(64); if(h.Length!=64 || BitConverter.ToUInt32(h,0)!=0x464C457F || h[4]!=2 || h[5]!=1
    || BitConverter.ToUInt16(h,16)!=3 || BitConverter.ToUInt16(h,18)!=183) throw new InvalidDataException("APK library must be an ELF AArch64 shared object.");
   ulong offset=BitConverter.ToUInt64(h,32); int entrySize=BitConverter.ToUInt16(h,54), count=BitConverter.ToUInt16(h,56);
   // Program-header entries must be 56 bytes, number between 1 and 1024, and fit inside the file.
   if(entrySize!=56 || count<1 || count>1024 || offset>(ulong)stream.Length || (ulong)entrySize*(ulong)count>(ulong)(stream.Length-(long)offset)) throw new InvalidDataException("Invalid ELF program-header table.");
   stream.Position=(long)offset; int loads=0;
   for(int i=0;i<count;i++){byte[] p=r.ReadBytes(entrySize);
    if(BitConverter.ToUInt32(p,0)==1){ulong align=BitConverter.ToUInt64(p,48),fileOffset=BitConverter.ToUInt64(p,8),addr=BitConverter.ToUInt64(p,16),size=BitConverter.ToUInt64(p,32);
      // Each load segment needs a power-of-two alignment of at least 16 KiB. Its file offset and
      // address must match modulo that alignment, and its file range must lie within the file.
      if(align<0x4000 || (align&(align-1))!=0 || (fileOffset&(align-1))!=(addr&(align-1)) || fileOffset>(ulong)stream.Length || size>(ulong)(stream.Length-(long)fileOffset)) throw new InvalidDataException("Invalid or misaligned ELF load segment; use 16 KiB page alignment.");
      loads++;}
   }
   if(loads==0) throw new InvalidDataException("The ELF has no loadable segments.");
  }
 }
 /// <summary>
 /// Yields lazily, with files before subdirectories. The root is depth 0, so 17 directory levels
 /// are allowed.
 /// </summary>
 static IEnumerable<string> Enumerate(string directory,int depth) {
  if(depth>16) throw new InvalidDataException("APK directory nesting exceeds the limit.");
  Run.RequireRegular(directory);
  foreach(string file in Directory.EnumerateFiles(directory)) { Run.RequireRegular(file); yield return file; }
  foreach(string sub in Directory.EnumerateDirectories(directory)) foreach(string file in Enumerate(sub,depth+1)) yield return file;
 }
 static void CheckDex(string path) {
  using(var stream=Run.Open(path))using(var r=new BinaryReader(stream)) {
   // Checks the first four magic bytes, that byte 7 is zero, and that the header's file-size field
   // at offset 32 equals the real length.
   byte[] h=r.ReadBytes(112); if(h.Length!=112 || BitConverter.ToUInt32(h,0)!=0x0A786564 || h[7]!=0
    || BitConverter.ToUInt32(h,32)!=stream.Length) throw new InvalidDataException("Invalid DEX header or length.");
  }
 }
}
}
