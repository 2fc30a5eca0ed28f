/*
 * Builds a signed Android launcher APK from a tab-separated plan file. PackageLauncher reads the
 * plan with ReadPlan, checks its header and DEX hash line, and turns the remaining rows into
 * entries with Parse. CheckLauncher and VerifyInputs then check those entries, and a cache key is
 * built from the plan lines plus the hashes of the tools and the keystore. Inside the Publish
 * callback, Snapshot copies and rehashes every input into a scratch folder, Compile runs javac and
 * then D8, an optional libNAME.so is added under lib/arm64-v8a, and Apk.Build signs the result.
 * HistoricalAndroid also holds an NDK revision check and a fixed set of compiler flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NitroBuilder
{
/// <summary>
/// Resolves the JDK, d8.jar and android.jar once, so Fingerprints and Compile refer to the same
/// tool files.
/// </summary>
internal sealed class AndroidJava
{
 private readonly string java,javac,d8,androidJar;
 internal AndroidJava()
 {
  java=PipelineTools.Java();
  // javac is taken from the directory of the java executable, which ties both tools to one JDK.
  javac=PipelineTools.RequiredFile(Path.Combine(Path.GetDirectoryName(java),"javac.exe"),"JDK javac.exe");
  d8=PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","lib/d8.jar");
  androidJar=PipelineTools.RequiredFile(PipelineTools.Configured("NITRO_BUILDER_ANDROID_JAR"),"NITRO_BUILDER_ANDROID_JAR");
 }
 internal IEnumerable<string> Fingerprints(Run run){
  // Hashes come out in the fixed order java, javac, d8, android.jar; the Select is lazy, so
  // hashing happens only when the caller enumerates the result.
  return new[]{java,javac,d8,androidJar}.Select(run.HashFile);
 }
 /// <summary>
 /// The prefix "dex-sha256\t" is 11 characters long, so Substring(11) is the hash; uppercase hex or
 /// "auto" are rejected here.
 /// </summary>
 internal static string ExpectedDex(string line){if(!line.StartsWith("dex-sha256\t",StringComparison.Ordinal)||!Regex.IsMatch(line.Substring(11),@"\A[0-9a-f]{64}\z"))throw new InvalidDataException("The source plan requires a lowercase SHA-256 for classes.dex.");return line.Substring(11);}
 internal void Compile(string work,IEnumerable<string> sources,string expected,Run run)
 {
  // jc receives javac's class files and jd receives D8's output; the tools get these relative
  // names together with work.
  Directory.CreateDirectory(Path.Combine(work,"jc"));Directory.CreateDirectory(Path.Combine(work,"jd"));
  PipelineTools.Execute(javac,work,run,new[]{"--release","8","-encoding","UTF-8","-proc:none","-classpath",androidJar,"-d","jc"}.Concat(sources).ToArray());
  // Cutting work.Length+1 characters makes each path relative, e.g. work\jc\a\B.class becomes
  // jc\a\B.class; the ordinal sort gives D8 the same argument order on every run.
  string[]classFiles=Directory.GetFiles(Path.Combine(work,"jc"),"*.class",SearchOption.AllDirectories).Select(file=>file.Substring(work.Length+1)).OrderBy(file=>file,StringComparer.Ordinal).ToArray();
  if(classFiles.Length==0||classFiles.Length>4096)throw new InvalidDataException("Expected 1 to 4096 Java class files.");
  // D8 runs in a JVM with a 192 MB heap at minimum API 28, with android.jar as the library.
  PipelineTools.Execute(java,work,run,new[]{"-Xmx192m","-cp",d8,"com.android.tools.r8.D8","--min-api","28","--lib",androidJar,"--output","jd"}.Concat(classFiles).ToArray());
  string dex=Path.Combine(work,"jd","classes.dex");
  // jd must hold exactly one file, and it must be classes.dex; any second file, such as
  // classes2.dex, fails the build.
  if(Directory.GetFiles(Path.Combine(work,"jd")).Length!=1||!File.Exists(dex))throw new InvalidDataException("Expected one generated classes.dex.");
  string hash=run.HashFile(dex);run.Log("LAUNCHER DEX SHA-256 "+hash);
  // A null expected value, which comes from a version 2 "auto" line, skips the comparison; the
  // hash is still logged.
  if(expected!=null&&expected!=hash)throw new InvalidDataException("Launcher DEX SHA-256 differs from the source plan.");
  // The DEX goes into the android folder so that Apk.Build packages it; PackageLauncher later
  // copies it from there as well.
  File.Move(dex,Path.Combine(work,"android","classes.dex"));
 }
 internal static string PackageLauncher(string plan,string destination,string key,Run run,string runtime=null)
 {
  // At least four lines are needed: the header, the DEX line, and rows for at least one Java
  // source and the manifest.
  string[]lines=HistoricalAndroid.ReadPlan(plan);if(lines.Length<4||(lines[0]!="nitro-launcher\t1"&&lines[0]!="nitro-launcher\t2"))throw new InvalidDataException("Expected a nitro-launcher source plan.");
  // Only a version 2 header may use "auto"; a version 1 plan with "auto" fails inside ExpectedDex.
  string expectedDex=lines[0]=="nitro-launcher\t2"&&lines[1]=="dex-sha256\tauto"?null:ExpectedDex(lines[1]);
  // Relative paths resolve against the plan's own directory, and .inc headers and the catalog are
  // not allowed here.
  List<HistoricalAndroid.Entry>rows=HistoricalAndroid.Parse(Path.GetDirectoryName(Path.GetFullPath(plan)),lines.Skip(2),false);HistoricalAndroid.CheckLauncher(rows);
  if(rows.Any(row=>row.Role!="java"&&row.Role!="android"))throw new InvalidDataException("A launcher plan accepts Java sources and Android manifest, resources and assets.");
  // Inputs are hashed before the tools are resolved, so a bad input fails before any tool lookup.
  HistoricalAndroid.VerifyInputs(rows,run);AndroidJava compiler=new AndroidJava();
  // An explicit key argument overrides NITRO_BUILDER_KEYSTORE.
  key=PipelineTools.RequiredFile(key??PipelineTools.Configured("NITRO_BUILDER_KEYSTORE"),"local signing keystore");
  // The key alias goes into the key as text, while the keystore and tools go in as hashes, so
  // changing any of them yields a new cache entry.
  IEnumerable<string>fingerprint=lines.Concat(compiler.Fingerprints(run)).Concat(new[]{run.HashFile(key),PipelineTools.Configured("NITRO_BUILDER_KEY_ALIAS"),run.HashFile(PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","aapt2.exe")),run.HashFile(PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","zipalign.exe")),run.HashFile(PipelineTools.ToolIn("NITRO_BUILDER_BUILD_TOOLS","lib/apksigner.jar")),run.HashFile(PipelineTools.RequiredFile(Path.Combine(Path.GetDirectoryName(compiler.java),"jar.exe"),"JDK jar.exe"))});
  string libraryHash=runtime==null?null:run.HashFile(runtime);
  // The runtime is hashed before it is copied so that the copy can be checked against it;
  // "libnitro.so" passes the name check, while "nitro.so" fails.
  if(runtime!=null){if(!Regex.IsMatch(Path.GetFileName(runtime),@"\Alib[A-Za-z0-9_+.-]+\.so\z"))throw new InvalidDataException("Expected an Android libNAME.so filename.");fingerprint=fingerprint.Concat(new[]{libraryHash,Path.GetFileName(runtime)});}
  return run.Publish(destination,runtime==null?"launcher-android":"runtime-android",PipelineTools.Key(fingerprint.ToArray()),stage=>{
   // The scratch folder lw is deleted in finally, on both success and failure, leaving only the
   // APK, classes.dex and source-roles.tsv in stage.
   string work=Path.Combine(stage,"lw");try{HistoricalAndroid.Snapshot(rows,work,run);run.Step(0,1,"Compilation Java et vérification du DEX","Compiling Java and verifying DEX",false);compiler.Compile(work,rows.Where(row=>row.Role=="java").Select(row=>row.Relative),expectedDex,run);
    if(runtime!=null){string library=Path.Combine(work,"android","lib","arm64-v8a",Path.GetFileName(runtime));Directory.CreateDirectory(Path.GetDirectoryName(library));File.Copy(runtime,library);if(run.HashFile(library)!=libraryHash)throw new InvalidDataException("Runtime changed during packaging.");}
    // source-roles.tsv rewrites the plan with "\n" line endings and a final newline; blank lines
    // were already dropped by ReadPlan.
    Apk.Build(Path.Combine(work,"android"),stage,key,run,true);if(runtime==null)File.Move(Path.Combine(stage,"NitroBuilder-Android.apk"),Path.Combine(stage,"NitroBuilder-Launcher.apk"));File.Copy(Path.Combine(work,"android","classes.dex"),Path.Combine(stage,"classes.dex"));File.WriteAllText(Path.Combine(stage,"source-roles.tsv"),string.Join("\n",lines)+"\n",Run.Utf8);
   }finally{if(Directory.Exists(work))Directory.Delete(work,true);}});
 }
}
internal static class HistoricalAndroid
{
 /// <summary>
 /// NdkBin accepts an NDK only when Pkg.Revision equals this string exactly.
 /// </summary>
 internal const string Revision="29.0.14206865";
 internal static readonly string[]RuntimeFlags={"--target=aarch64-linux-android28","-O2","-fPIC","-Wall","-Wextra","-Werror"};
 internal sealed class Entry{internal string Role,Relative,Source,Sha;}
 /// <summary>
 /// The byte limit is checked against the file length before reading; blank lines are skipped and
 /// do not count toward maxRows.
 /// </summary>
 internal static string[] ReadPlan(string plan,int maxRows=513,int maxBytes=262144)
 {
  using(FileStream file=Run.Open(plan))using(StreamReader reader=new StreamReader(file,Run.Utf8,false))
  {
   if(file.Length>maxBytes)throw new InvalidDataException("Plan exceeds its byte limit.");
   List<string>result=new List<string>();string line;while((line=reader.ReadLine())!=null){if(line.Length==0)continue;if(result.Count>=maxRows)throw new InvalidDataException("Plan has too many rows.");result.Add(line);}
   if(result.Count==0)throw new InvalidDataException("Android source plan is empty.");return result.ToArray();
  }
 }
 internal static void CheckLauncher(IList<Entry>rows)
 {
  if(!rows.Any(row=>row.Role=="java")||rows.Count(row=>row.Role=="android"&&row.Relative=="android/AndroidManifest.xml")!=1)throw new InvalidDataException("The source launcher requires Java sources and an Android manifest.");
  // An android row must be the manifest or lie under res/ or assets/, and it must not use a code
  // extension (compared in lower case); android/res/raw/x.SO and android/lib/x.png both fail.
  foreach(Entry row in rows.Where(row=>row.Role=="android")){string extension=Path.GetExtension(row.Relative).ToLowerInvariant();bool packageResource=row.Relative=="android/AndroidManifest.xml"||row.Relative.StartsWith("android/res/",StringComparison.Ordinal)||row.Relative.StartsWith("android/assets/",StringComparison.Ordinal);if(packageResource&&!(new[]{".dex",".class",".jar",".apk",".so",".o",".a"}).Contains(extension))continue;throw new InvalidDataException("Source launcher plans exclude prebuilt Android code: "+row.Relative);}
 }
 internal static void VerifyInputs(IEnumerable<Entry>rows,Run run)
 {
  // One budget runs across all rows, and each file is hashed from the same stream whose length was
  // checked.
  long budget=0;foreach(Entry row in rows)using(FileStream file=Run.Open(row.Source)){CheckBudget(row,file,ref budget);if(run.Hash(file)!=row.Sha)throw new InvalidDataException("Android input SHA-256 mismatch: "+row.Relative);}
 }
 internal static void Snapshot(IEnumerable<Entry>rows,string work,Run run)
 {
  long budget=0;
  foreach(Entry row in rows)
  {
   string destination=Path.Combine(work,row.Relative.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(destination));
   // CreateNew fails if the destination already exists; because Parse rejects paths that differ
   // only in case, two rows never map to one file.
   using(FileStream source=Run.Open(row.Source))using(FileStream output=new FileStream(destination,FileMode.CreateNew)){CheckBudget(row,source,ref budget);run.Copy(source,output,source.Length);}
   // Rehashing the copy checks the bytes that were actually written to work, not just the source.
   if(run.HashFile(destination)!=row.Sha)throw new InvalidDataException("Android input SHA-256 mismatch: "+row.Relative);
  }
 }
 /// <summary>
 /// The total limit is 0x30000000 (768 MiB); each guest file may be up to 512 MiB and any other
 /// file up to 128 MiB.
 /// </summary>
 private static void CheckBudget(Entry row,Stream file,ref long budget){budget+=file.Length;if(budget>0x30000000||file.Length>(row.Role=="guest"?0x20000000L:0x8000000L))throw new InvalidDataException("Android source inputs exceed the size budget.");}
 internal static string NdkBin(out string properties)
 {
  string root=PipelineTools.Configured("NITRO_BUILDER_NDK");properties=PipelineTools.ToolIn("NITRO_BUILDER_NDK","source.properties");
  // A line counts only if it splits on '=' into exactly two parts, with trimmed key Pkg.Revision
  // and a trimmed value equal to Revision.
  if(!File.ReadAllLines(properties).Any(line=>line.Split('=').Length==2&&line.Split('=')[0].Trim()=="Pkg.Revision"&&line.Split('=')[1].Trim()==Revision))throw new InvalidDataException("The historical native preset requires Android NDK r29 (29.0.14206865).");
  return Path.Combine(root,"toolchains","llvm","prebuilt","windows-x86_64","bin");
 }
 internal static List<Entry> Parse(string root,IEnumerable<string>lines,bool allowIncludes=false)
 {
  List<Entry>result=new List<Entry>();HashSet<string>seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Each row is role, path and hash; no path segment may start or end with '.', so "src/../A.java"
  // fails; duplicates are compared ignoring case.
  foreach(string line in lines){string[]row=line.Split('\t');if(row.Length!=3||!Regex.IsMatch(row[2],@"\A[0-9a-f]{64}\z")||!Regex.IsMatch(row[1],@"\A[A-Za-z0-9_-][A-Za-z0-9_.-]*(?:/[A-Za-z0-9_-][A-Za-z0-9_.-]*)*\z")||row[1].Split('/').Any(part=>part.EndsWith(".", StringComparison.Ordinal))||!seen.Add(row[1]))throw new InvalidDataException("Invalid or duplicated historical role entry.");
   // Each role is tied to a top folder and to allowed extensions; .inc headers and
   // runtime/catalog.json are accepted only when allowIncludes is true.
   string role=row[0],relative=row[1],extension=Path.GetExtension(relative);bool shape=role=="guest"&&relative.StartsWith("guest/")&&(extension==".ipa"||extension==".macho")||role=="profile"&&relative.StartsWith("guest/")&&extension==".tsv"||role=="source"&&relative.StartsWith("runtime/")&&(extension==".c"||extension==".cpp")||role=="header"&&relative.StartsWith("runtime/")&&(extension==".h"||extension==".hpp"||allowIncludes&&extension==".inc")||allowIncludes&&role=="catalog"&&relative=="runtime/catalog.json"||role=="java"&&relative.StartsWith("src/")&&extension==".java"||role=="android"&&relative.StartsWith("android/");
   if(!shape)throw new InvalidDataException("Unexpected historical role or filename: "+role+" "+relative);
   // RequireRegular is called on each growing prefix of the path, from the first folder down to
   // the file itself.
   string source=root;foreach(string part in relative.Split('/')){source=Path.Combine(source,part);Run.RequireRegular(source);}result.Add(new Entry{Role=role,Relative=relative,Source=source,Sha=row[2]});
  }
  return result;
 }
}
}
