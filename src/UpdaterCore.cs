/*
 * Downloads a release manifest from a feed, validates it and builds a new versioned install folder
 * next to the active one. Install fetches and parses latest.json and returns the active folder if
 * it already matches. Otherwise it stages each listed file, either copying an identical file from
 * the active folder or downloading and hash-checking it. The finished staging folder receives the
 * manifest as installed.json and is moved under versions. Then current.txt is rewritten through a
 * temp file to point at it. SafePath confines every relative path to a root, and VerifiedCurrent
 * rechecks the active folder against its stored manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class ReleaseFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
public sealed class Release { public int schema { get; set; } public string version { get; set; } public ReleaseFile[] files { get; set; } }
public static class Updates
{
 public static readonly string Feed = SelfUpdate.Feed + "alpha/";
 /// <summary>
 /// This limit matches the 262144-byte cap Install applies while reading latest.json.
 /// </summary>
 public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
 /// <summary>
 /// Produces 64 lowercase hex characters, the form Parse accepts in sha256 and Matches compares
 /// case-insensitively.
 /// </summary>
 public static string Hash(string path){using(var s=File.OpenRead(path))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 public static string SafePath(string root,string relative)
 {
  // Rejects empty paths, paths over 180 characters, characters outside the allowed set, and empty,
  // "." or ".." segments. So "a//b", "/a" and "a/../b" all fail, as does any segment ending in a
  // dot.
  if(string.IsNullOrEmpty(relative)||relative.Length>180||!Regex.IsMatch(relative,"^[a-zA-Z0-9_./-]+$")||relative.Split('/').Any(p=>p==""||p=="."||p==".."||p.EndsWith(".")))throw new InvalidDataException("Ruta de actualización no válida.");
  var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
  // The appended separator stops a root "C:\x" from accepting "C:\xy\f".
  if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("La ruta sale de la instalación.");
  return full;
 }
 public static Release Parse(string text)
 {
  var r=Json.Deserialize<Release>(text);
  // Only schema 1 is accepted, with between 2 and 100 files.
  if(r==null||r.schema!=1||r.version==null||!Regex.IsMatch(r.version,"^[0-9A-Za-z][0-9A-Za-z._-]{0,63}$")||r.files==null||r.files.Length<2||r.files.Length>100)throw new InvalidDataException("Manifiesto de actualización no válido.");
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
  foreach(var f in r.files)
  {
   if(f==null)throw new InvalidDataException("Archivo no válido.");
   // The result is discarded; the call only applies the path rules before any real root is known.
   SafePath(Path.GetTempPath(),f.path);
   // Duplicates are found case-insensitively. The name installed.json is reserved because Install
   // writes the manifest there. Each size must fall between 1 byte and 4 GiB.
   if(!seen.Add(f.path)||f.path.Equals("installed.json",StringComparison.OrdinalIgnoreCase)||f.sha256==null||!Regex.IsMatch(f.sha256,"^[a-fA-F0-9]{64}$")||f.size<=0||f.size>4294967296L)throw new InvalidDataException("Archivo de actualización no válido.");
   total+=f.size;
  }
  // The combined size is capped at 8 GiB, and both named files must be present.
  if(total>8589934592L||!seen.Contains("treceMMO.exe")||!seen.Contains("treceMMO.pck"))throw new InvalidDataException("La actualización no contiene el juego completo.");
  return r;
 }
 /// <summary>
 /// The size is compared first, so &amp;&amp; skips hashing files whose length already differs.
 /// </summary>
 public static bool Matches(string path,ReleaseFile file){return File.Exists(path)&&new FileInfo(path).Length==file.size&&string.Equals(Hash(path),file.sha256,StringComparison.OrdinalIgnoreCase);}
 public static string Current(string root)
 {
  var cur=Path.Combine(root,"current.txt"); if(!File.Exists(cur))return null; var id=File.ReadAllText(cur).Trim();
  // The id cannot contain dots or slashes, so it names exactly one folder under versions.
  if(!Regex.IsMatch(id,"^[a-zA-Z0-9_-]+$"))return null; return SafePath(Path.Combine(root,"versions"),id);
 }
 public static bool Verify(string directory,Release release){return directory!=null&&release.files.All(f=>Matches(SafePath(directory,f.path),f));}
 public static string VerifiedCurrent(string root)
 {
  var dir=Current(root); var marker=dir==null?null:Path.Combine(dir,"installed.json");
  if(marker==null||!File.Exists(marker))return null;
  // Parse throws on a corrupt marker instead of returning null.
  return Verify(dir,Parse(File.ReadAllText(marker)))?dir:null;
 }
 public static async Task<string> Install(string root,HttpClient http,Action<string,double> report,CancellationToken cancellation)
 {
  report("Buscando actualizaciones…",0);
  // A 30-second limit, linked to the caller's token, covers both the headers and the body read. A
  // leading BOM is stripped before parsing.
  string latest; using(var t=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){t.CancelAfter(TimeSpan.FromSeconds(30));using(var latestResponse=await http.GetAsync(Feed+"latest.json",HttpCompletionOption.ResponseHeadersRead,t.Token))using(var latestStream=await latestResponse.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())using(var buffer=new MemoryStream()){var bytes=new byte[8192];int n;while((n=await latestStream.ReadAsync(bytes,0,bytes.Length,t.Token))!=0){if(buffer.Length+n>262144)throw new InvalidDataException("Manifiesto demasiado grande.");buffer.Write(bytes,0,n);}latest=Encoding.UTF8.GetString(buffer.ToArray()).TrimStart('\uFEFF');}}
  var release=Parse(latest);
  var previous=Current(root);
  report("Comprobando versión "+release.version+"…",0);
  // If the active folder already holds every listed file, nothing is downloaded.
  if(previous!=null&&await Task.Run(()=>Verify(previous,release),cancellation))return previous;
  // The 32-hex-digit name is reused for the versions folder and for current.txt, and it passes the
  // id check in Current.
  var staging=Path.Combine(root,"staging",Guid.NewGuid().ToString("N"));
  var final=Path.Combine(root,"versions",Path.GetFileName(staging));
  Directory.CreateDirectory(staging);
  int index=0;
  foreach(var file in release.files)
  {
   cancellation.ThrowIfCancellationRequested();
   var target=SafePath(staging,file.path);
   Directory.CreateDirectory(Path.GetDirectoryName(target));
   // Unchanged files are copied locally instead of downloaded.
   var cached=previous==null?null:SafePath(previous,file.path);
   if(cached!=null&&await Task.Run(()=>Matches(cached,file),cancellation))
   {
    File.Copy(cached,target);
    index++;
    continue;
   }
   var url=Feed+"releases/"+release.version+"/"+file.path;
   using(var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancellation))
   {
    response.EnsureSuccessStatusCode();
    // A missing Content-Length is allowed; the byte count below still enforces the size.
    if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=file.size)throw new InvalidDataException("Tamaño incorrecto: "+file.path);
    using(var responseStream=await response.Content.ReadAsStreamAsync())
    using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<16,true))
    {
     var buffer=new byte[1<<16];long done=0;int n;
     DateTime lastRepaint=DateTime.MinValue;
     while((n=await responseStream.ReadAsync(buffer,0,buffer.Length,cancellation))!=0)
     {
      done+=n;
      if(done>file.size)throw new InvalidDataException("Descarga mayor de lo esperado.");
      await output.WriteAsync(buffer,0,n,cancellation);
      // Progress is reported at most every 200 ms; 50 of 200 bytes gives 25%.
      if((DateTime.UtcNow-lastRepaint).TotalMilliseconds>200){ double percent=done*100.0/file.size; report(string.Format("Descargando {0} ({1}/{2}) · {3:0}%",file.path,index+1,release.files.Length,percent),percent); lastRepaint=DateTime.UtcNow; }
     }
    }
   }
   // The full hash check also catches truncated downloads.
   if(!await Task.Run(()=>Matches(target,file),cancellation))throw new InvalidDataException("Descarga incompleta o dañada: "+file.path);
   index++;
  }
  cancellation.ThrowIfCancellationRequested();
  // The manifest is written last, so an interrupted staging folder never verifies.
  File.WriteAllText(Path.Combine(staging,"installed.json"),latest,new UTF8Encoding(false));
  Directory.CreateDirectory(Path.GetDirectoryName(final));
  Directory.Move(staging,final);
  var current=Path.Combine(root,"current.txt"); var temp=Path.Combine(root,"next-"+Path.GetFileName(staging)+".txt");
  File.WriteAllText(temp,Path.GetFileName(staging));
  // File.Replace swaps the pointer in a single call; the first install has no pointer yet, so it
  // uses Move.
  if(File.Exists(current))File.Replace(temp,current,null);else File.Move(temp,current);
  return final;
 }
}
