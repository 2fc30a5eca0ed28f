/*
 * Supplies the run context that the pipeline stages share: cancellation, progress reporting, a
 * timestamped log, size-capped copying, SHA-256 hashing and a content-addressed output cache.
 * Publish hashes an operation name and its input digests into a folder name and holds a lock file
 * for that name. It returns an existing folder when ValidCache confirms its SHA256SUMS.txt.
 * Otherwise it fills a pending folder through a callback and moves it into place. LocalError
 * carries a French message alongside the English exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace NitroBuilder {
    internal sealed class LocalError : Exception {
        internal readonly string French;
        internal LocalError(string french, string english) : base(english) { French = french; }
    }

    internal sealed class Run {
        internal const string IpaSha = "26ec7c1d8869e64aadbf5899a663c77416164b94515a6ef7014e56a28781e4f2";
        internal const string StandardSha = "14ee4790f13ce678a7ee82d97c45d4fb09bae281298eec51ed5580b7075023e5";
        /// <summary>
        /// Fixed zip entry time, so archives built from the same inputs carry identical metadata.
        /// </summary>
        internal static readonly DateTimeOffset ZipTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Writes no byte order mark and throws on invalid bytes, so malformed manifest text raises
        /// DecoderFallbackException instead of being silently replaced.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal readonly CancellationToken Token;
        private readonly Action<long,long,string,string,bool> report;
        private readonly TextWriter log;
        /// <summary>
        /// progress and journal may be null; Step then only checks cancellation and Log does
        /// nothing.
        /// </summary>
        internal Run(CancellationToken token, Action<long,long,string,string,bool> progress, TextWriter journal) { Token=token; report=progress; log=journal; }
        /// <summary>
        /// Cancellation is checked before reporting, so every progress step is also a cancellation
        /// point.
        /// </summary>
        internal void Step(long done,long total,string french,string english,bool bytes=false){Token.ThrowIfCancellationRequested();if(report!=null)report(done,total,french,english,bytes);}
        /// <summary>
        /// Locking on the writer keeps lines from concurrent callers whole; timestamps are UTC in
        /// round-trip format.
        /// </summary>
        internal void Log(string message) { if (log != null) lock (log) { log.WriteLine(DateTime.UtcNow.ToString("o") + " " + message); log.Flush(); } }
        /// <summary>
        /// Bytes are counted before writing, so the chunk that first crosses limit is never
        /// written; e.g. with a 1 MiB limit, a stream of 1 MiB plus 1 byte throws after exactly 1
        /// MiB has reached target.
        /// </summary>
        internal void Copy(Stream source,Stream target,long limit){byte[] b=new byte[128*1024];long total=0;int n;while((n=source.Read(b,0,b.Length))>0){Token.ThrowIfCancellationRequested();total+=n;if(total>limit)throw new InvalidDataException("Input exceeds size limit.");target.Write(b,0,n);}}
        /// <summary>
        /// Reads 128 KiB blocks from the current position to the end, checking cancellation per
        /// block, and returns lowercase hex.
        /// </summary>
        internal string Hash(Stream stream){using(SHA256 sha=SHA256.Create()){byte[] b=new byte[128*1024];int n;while((n=stream.Read(b,0,b.Length))>0){Token.ThrowIfCancellationRequested();sha.TransformBlock(b,0,n,b,0);}sha.TransformFinalBlock(new byte[0],0,0);return Hex(sha.Hash);}}
        internal string HashFile(string file){using(FileStream f=Open(file))return Hash(f);}
        internal static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
        internal static FileStream Open(string file){return new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,FileOptions.SequentialScan);}
        /// <summary>
        /// The declared uncompressed length is checked before and after decompression, so an entry
        /// whose data is shorter than declared is also rejected.
        /// </summary>
        internal byte[] ReadEntry(ZipArchiveEntry entry,int limit){if(entry==null||entry.Length>limit)throw new InvalidDataException("Missing or oversized ZIP entry.");using(Stream z=entry.Open())using(MemoryStream m=new MemoryStream()){Copy(z,m,limit);if(m.Length!=entry.Length)throw new InvalidDataException("Incorrect ZIP entry length.");return m.ToArray();}}
        internal static Stream Resource(string name){Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name);if(s==null)throw new InvalidDataException("Missing application resource: "+name);return s;}
        /// <summary>
        /// The key is the first 24 hex characters of a SHA-256 over a fixed prefix, the operation
        /// and the inputs. Under the lock, an existing output that fails ValidCache is left in
        /// place and the names -repair1, -repair2 and so on are tried next. produce fills a
        /// uniquely named pending folder. Its top-level files are listed in ordinal name order, and
        /// the folder is then moved into place. The finally removes pending whenever the move did
        /// not happen.
        /// </summary>
        internal string Publish(string destination,string operation,string inputs,Action<string> produce){string root=Path.Combine(Path.GetFullPath(destination),"NitroKart2-Builder-1.0");Directory.CreateDirectory(root);RequireRegular(root);string key;using(MemoryStream material=new MemoryStream(Utf8.GetBytes("3.1.0|1|"+operation+"|"+inputs)))key=Hash(material).Substring(0,24);string outputName=operation+"-"+key,output=Path.Combine(root,outputName),pending=Path.Combine(root,"pending-"+Guid.NewGuid().ToString("N"));using(FileStream gate=Lock(Path.Combine(root,"."+outputName+".lock"))){int repair=0;while(Directory.Exists(output)||File.Exists(output)){if(ValidCache(output)){Log("CACHE HIT  "+output);return output;}Log("CACHE INVALID  "+output);output=Path.Combine(root,outputName+"-repair"+(repair+1).ToString(CultureInfo.InvariantCulture));repair++;}Directory.CreateDirectory(pending);try{produce(pending);Token.ThrowIfCancellationRequested();string[] lines=Directory.EnumerateFiles(pending).OrderBy(f=>Path.GetFileName(f),StringComparer.Ordinal).Select(f=>HashFile(f)+"  "+Path.GetFileName(f)).ToArray();if(lines.Length==0)throw new InvalidDataException("Empty operation result.");File.WriteAllText(Path.Combine(pending,"SHA256SUMS.txt"),string.Join("\n",lines)+"\n",Utf8);Token.ThrowIfCancellationRequested();Directory.Move(pending,output);Log("PUBLISHED  "+output);return output;}finally{if(Directory.Exists(pending))Directory.Delete(pending,true);}}
        }
        /// <summary>
        /// Opens the lock file exclusively. While Windows reports a sharing or lock violation
        /// (codes 32 and 33) it retries every 100 ms, giving up after 300 retries. Other errors,
        /// including a lock file that is a reparse point, are thrown at once.
        /// </summary>
        private FileStream Lock(string name){int n=0;while(true){Token.ThrowIfCancellationRequested();try{if(File.Exists(name))RequireRegular(name);return new FileStream(name,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException error){int code=error.HResult&0xffff;if(code!=32&&code!=33||n>=300)throw;Token.WaitHandle.WaitOne(100);}n++;}}
        /// <summary>
        /// A folder is valid only if it has no subfolders and a manifest of at most 256 KiB. Each
        /// manifest line must be a 64-character digest, two spaces and a unique plain file name
        /// whose file hashes to that digest. No files may exist beyond those listed plus the
        /// manifest. IO, access and decoding errors count as invalid instead of failing the run.
        /// </summary>
        private bool ValidCache(string folder){try{RequireRegular(folder);string manifest=Path.Combine(folder,"SHA256SUMS.txt");RequireRegular(manifest);if(new FileInfo(manifest).Length>256*1024||Directory.GetDirectories(folder).Length!=0)return false;HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(string line in File.ReadLines(manifest,Utf8)){if(line.Length<67||line.Substring(64,2)!="  ")return false;string name=line.Substring(66);if(!Regex.IsMatch(name,@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,100}\z")||name.Equals("SHA256SUMS.txt",StringComparison.OrdinalIgnoreCase)||!names.Add(name))return false;string path=Path.Combine(folder,name);RequireRegular(path);if(HashFile(path)!=line.Substring(0,64))return false;}return names.Count>0&&Directory.GetFiles(folder).Length==names.Count+1;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}catch(DecoderFallbackException){return false;}}
        /// <summary>
        /// Only reparse points are refused here; a missing path makes GetAttributes throw, which
        /// ValidCache also treats as an invalid cache.
        /// </summary>
        internal static void RequireRegular(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse points are not supported: "+path);}
    }
}
