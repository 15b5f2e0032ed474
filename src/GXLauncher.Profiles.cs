/*
 * Provides the launcher's engine checks, settings profiles, data migration and graphics-runtime
 * download. Before a ticket is trusted, CheckLayout and CheckBinary verify the installed engine
 * folder, and IssueTicket seals the package version and executable hashes for Ticket to compare
 * later. Graphics preferences are kept per GPU key in the extras map: LoadExtra repairs the shared
 * file, then LoadPortableProfiles overrides entries from each engine's own folder, and
 * SavePortableProfiles writes the current key back. MigrateTree and SwapChecked stage new content
 * beside its target and swap it in only after verification. GetSdk downloads a package that
 * ExtractSdk must then hash-check before unpacking.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Media;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SD = System.Drawing.Drawing2D;
using SM = System.Security.Cryptography.SHA256;

partial class GXLauncher {
   /// <summary>
   /// Accepts files from 1 KiB to 128 MiB, reads the PE header offset stored at byte 60, and
   /// requires the MZ and PE signatures, an x64 PE32+ image and no DLL flag. The offset must lie
   /// between 64 and length minus 26 so the reads at pe+24 stay inside the array. The whole file is
   /// then decoded as ASCII so each marker string can be searched as text.
   /// </summary>
   static void CheckBinary(string file,params string[] markers){Guard(file);var fi=new FileInfo(file);if(!fi.Exists||fi.Length<1024||fi.Length>134217728)throw new IOException("Tamaño inesperado de "+fi.Name);byte[] b=File.ReadAllBytes(file);int pe=BitConverter.ToInt32(b,60);if(b[0]!=77||b[1]!=90||pe<64||pe>b.Length-26||BitConverter.ToUInt32(b,pe)!=17744||BitConverter.ToUInt16(b,pe+4)!=0x8664||BitConverter.ToUInt16(b,pe+24)!=0x20B||(BitConverter.ToUInt16(b,pe+22)&0x2000)!=0)throw new IOException("Se esperaba una aplicación Windows x64 en "+fi.Name);string t=Encoding.ASCII.GetString(b);foreach(string m in markers)if(!t.Contains(m))throw new IOException("Cambió la interfaz de VODKA. No se detectó "+m+".");}
   /// <summary>
   /// Both executables must contain their expected option and variable names. The script must be
   /// under 1 MiB, and its upper-cased text must contain every pinned component digest and every
   /// NvFiles digest, so the digests in the script and in this class have to stay in step.
   /// </summary>
   static void CheckLayout(string dir){CheckBinary(Path.Combine(dir,"vodka.exe"),"prepare-shaders","--pipelines","--execute","series-s","series-x","LARP_DATA_DIR","LARP_CACHE_DIR","LARP_RESOLUTION","LARP_DISPLAY_MODE","LARP_VSYNC","LARP_FRAME_RATE","LARP_UPSCALER_SCALE","LARP_FRAME_GENERATION");CheckBinary(Path.Combine(dir,"vodka-launcher.exe"),"vodka-portable.txt");string script=Path.Combine(dir,"scripts","get-runtimes.ps1");Guard(script);if(!File.Exists(script)||new FileInfo(script).Length>1048576||!Directory.Exists(Path.Combine(dir,"shader-replace")))throw new IOException("La estructura de VODKA cambió.");string s=File.ReadAllText(script).ToUpperInvariant();foreach(string h in new[]{Agility,SDL,SlHash})if(!s.Contains(h))throw new IOException("Cambió un componente de VODKA.");foreach(NvFile f in NvFiles)if(!s.Contains(f.Digest))throw new IOException("Cambió "+f.Name+".");}
   /// <summary>
   /// Refuses experimental, non-VODKA or non-SHA packages, and any version Future rejects. The
   /// sealed text is version|package digest|engine hash|launcher hash, encrypted with DPAPI for the
   /// current user using the purpose entropy, then base64-encoded and written atomically.
   /// </summary>
   void IssueTicket(string dir,Package p){string v=Path.Combine(dir,"vodka.exe"),l=Path.Combine(dir,"vodka-launcher.exe"),ticket=Path.Combine(dir,TicketFile);Guard(ticket);Guard(v);Guard(l);if(!IsSha(p.Digest)||p.Experimental||p.Variant!="VODKA"||!Future(p.Version))throw new IOException("Publicación no válida.");string data=string.Join("|",p.Version,p.Digest,Hash(v),Hash(l));byte[] raw=ProtectedData.Protect(Encoding.UTF8.GetBytes(data),purpose,DataProtectionScope.CurrentUser);AtomicText(ticket,Convert.ToBase64String(raw),false);}
   /// <summary>
   /// Decrypts the same four-field ticket and returns only its package digest in upper case,
   /// throwing if the field count or digest format is wrong.
   /// </summary>
   static string TicketDigest(string dir){byte[] raw=ProtectedData.Unprotect(Convert.FromBase64String(ReadText(Path.Combine(dir,TicketFile))),purpose,DataProtectionScope.CurrentUser);string[] a=Encoding.UTF8.GetString(raw).Split('|');if(a.Length!=4||!IsSha(a[1]))throw new IOException("Paquete incompatible.");return a[1].ToUpperInvariant();}
   /// <summary>
   /// Returns true only when the ticket decrypts for this user, has four fields, and its stored
   /// hashes equal the engine and ui values passed in. Any exception, or a ticket over 16 KiB,
   /// yields false with version left as "Sin validar".
   /// </summary>
   static bool Ticket(string dir,string engine,string ui,out string version){version="Sin validar";try{string ticket=Path.Combine(dir,TicketFile);Guard(ticket);if(!File.Exists(ticket)||new FileInfo(ticket).Length>16384)return false;byte[] raw=ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(ticket)),purpose,DataProtectionScope.CurrentUser);string[] a=Encoding.UTF8.GetString(raw).Split('|');if(a.Length!=4||!Future(a[0])||!IsSha(a[1])||engine!=a[2]||ui!=a[3])return false;version=a[0];return true;}catch(Exception){return false;}}
   /// <summary>
   /// A package digest that VodkaZipVersion maps must map to the package's own version; if it maps
   /// to nothing, the version must pass Future instead.
   /// </summary>
   static bool StableVodka(Package p){return p!=null&&!p.Experimental&&p.Variant=="VODKA"&&IsSha(p.Digest)&&(VodkaZipVersion(p.Digest)==p.Version||Future(p.Version)&&VodkaZipVersion(p.Digest)==null);}
   /// <summary>
   /// The mode file is written before the field flips, so a failed write leaves the setting
   /// unchanged. Clearing lastAttempt lets Check try again immediately when automatic mode is
   /// turned on.
   /// </summary>
   void ChangeVodkaAuto(){bool v=!vodkaAuto;AtomicText(AutoPath(),ModeText(v,auto),false);vodkaAuto=v;lastAttempt=string.Empty;notice=v?"VODKA · instalación automática de versiones estables compatibles.":"VODKA · solo notificaciones.";if(v)Check();}
   /// <summary>
   /// For example, ModeText(true,true) gives "vodka-auto+larp" and ModeText(false,false) gives
   /// "vodka-manual".
   /// </summary>
   static string ModeText(bool v,bool l){return (v?"vodka-auto":"vodka-manual")+(l?"+larp":"");}
   /// <summary>
   /// An empty mode enables automatic VODKA updates; "vodka-manual+larp", for example, leaves
   /// vodkaAuto false and sets auto true.
   /// </summary>
   void LoadMode(string mode){vodkaAuto=mode==""||mode=="estables-3.2"||mode=="notificar"||mode=="vodka-auto"||mode=="vodka-auto+larp";auto=mode=="estables-3.2"||mode=="vodka-auto+larp"||mode=="vodka-manual+larp";}
   /// <summary>
   /// backup records whether dest existed before Swap. If verification fails or the version
   /// differs, the new folder goes back to stage and, when there was a backup, old returns to dest;
   /// a failed rollback names old so the user can recover it by hand.
   /// </summary>
   static void SwapChecked(string dest,string stage,string old,string expected,Action idle){bool backup=Directory.Exists(dest);Swap(dest,stage,old,idle);try{string current;if(!Verified("VODKA",dest,out current)||current!=expected)throw new IOException("Verificación final de VODKA fallida.");}catch{try{Directory.Move(dest,stage);if(backup)Directory.Move(old,dest);}catch(Exception e){throw new IOException("Revisa el respaldo en "+old+". "+e.Message);}throw new IOException("Falló la comprobación final. Se revirtió la instalación.");}}
   /// <summary>
   /// Creates and stores an empty preferences entry for the current gpu key on first use, so
   /// callers can modify the result directly.
   /// </summary>
   GraphicsPrefs Extra(){GraphicsPrefs g;if(!extras.TryGetValue(gpu,out g)||g==null){g=new GraphicsPrefs();extras[gpu]=g;}return g;}
   string ExtraPath(){return Path.Combine(root,"GXGraphics.json");}
   static bool Allowed(string[] list,string x){return Array.IndexOf(list,x)>=0;}
   /// <summary>
   /// The VODKA key offers all five upscaler values, and the AMD key only auto, off and fsr.
   /// </summary>
   string[] Upscalers(){return gpu=="VODKA"?new[]{"auto","off","dlss","fsr","xess"}:gpu=="AMD"?new[]{"auto","off","fsr"}:new[]{"auto","off","dlss","fsr"};}
   /// <summary>
   /// Read or parse errors are swallowed, so defaults are used. Each of the three keys gets an
   /// entry, then every field outside its allowed set is reset instead of the entry being dropped.
   /// Frame generation "2x" is turned off when no explicit upscaler is chosen. Profiles stored in
   /// the engine folders override these entries afterwards, and profile follows the current key.
   /// </summary>
   void LoadExtra(){try{Guard(ExtraPath());if(File.Exists(ExtraPath())){if(Reparse(ExtraPath()))throw new IOException("Configuración enlazada");var v=new JavaScriptSerializer().Deserialize<Dictionary<string,GraphicsPrefs>>(File.ReadAllText(ExtraPath()));if(v!=null)extras=v;}}catch{}foreach(string k in new[]{"AMD","NVIDIA","VODKA"}){GraphicsPrefs prev;if(!extras.TryGetValue(k,out prev)||prev==null)extras[k]=new GraphicsPrefs{Profile=profile};}foreach(KeyValuePair<string,GraphicsPrefs> e in extras){GraphicsPrefs g=e.Value;if(g==null)continue;if(g.Profile!="S")g.Profile="X";if(!SavedFps(e.Key,g.Fps))g.Fps="30";if(!SavedResolution(e.Key,g.Resolution))g.Resolution="Auto";if(!Allowed(displays,g.Display))g.Display="windowed";if(!SavedQuality(e.Key,g))g.Quality="quality";if(!SavedGeneration(e.Key,g))g.FG="off";if(!Allowed(new[]{"auto","off","dlss","fsr","xess"},g.Upscaler)||(e.Key=="AMD"&&g.Upscaler=="dlss"))g.Upscaler="auto";if(g.FG=="2x"&&(g.Upscaler=="auto"||g.Upscaler=="off"))g.FG="off";}LoadPortableProfiles();profile=Extra().Profile;}
   /// <summary>
   /// The temporary file sits beside the target so File.Replace or File.Move stay on one volume.
   /// The finally block removes the temporary file if the swap never happened.
   /// </summary>
   void AtomicText(string file,string text,bool bom=false){Guard(file);if(File.Exists(file)&&Reparse(file))throw new IOException("Archivo enlazado: "+file);string temp=file+".gx-"+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,text,new UTF8Encoding(bom));if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}finally{if(File.Exists(temp))File.Delete(temp);}}
   string EngineDir(string k){return k=="VODKA"?VodkaDir():Path.Combine(root,"Larp-"+k);}
   /// <summary>
   /// Creates the five fixed subfolders, refusing a missing or linked engine folder and any
   /// existing subfolder that is a reparse point.
   /// </summary>
   void EnsureEngineFolders(string dir){Guard(dir);if(!Directory.Exists(dir)||Reparse(dir))throw new IOException("Carpeta del motor ausente o enlazada.");foreach(string d in new[]{"data","cache","profiles","logs","backups"}){string p=Path.Combine(dir,d);Guard(p);if(Directory.Exists(p)&&Reparse(p))throw new IOException("Directorio enlazado: "+p);Directory.CreateDirectory(p);}}
   string PortableProfile(string k){return Path.Combine(EngineDir(k),"profiles","gx-graphics.json");}
   /// <summary>
   /// Unlike LoadExtra, an engine-folder profile that fails any check is skipped whole rather than
   /// repaired. Errors are caught per key, so one bad file does not block the others. Accepted
   /// profiles also refresh the per-vendor fps, overlay and tearing fields.
   /// </summary>
   void LoadPortableProfiles(){foreach(string k in new[]{"AMD","NVIDIA","VODKA"}){try{string p=PortableProfile(k);Guard(p);if(!File.Exists(p)||Reparse(p))continue;var g=new JavaScriptSerializer().Deserialize<GraphicsPrefs>(File.ReadAllText(p));if(g==null||!SavedFps(k,g.Fps)||!SavedResolution(k,g.Resolution)||!Allowed(displays,g.Display)||!SavedQuality(k,g)||!SavedGeneration(k,g)||!Allowed(new[]{"auto","off","dlss","fsr","xess"},g.Upscaler)||(k=="AMD"&&g.Upscaler=="dlss")||g.Profile!="X"&&g.Profile!="S")continue;if(g.Upscaler=="off"||g.Upscaler=="auto")if(g.FG=="2x")g.FG="off";extras[k]=g;if(k=="AMD"){amdFps=g.Fps;amdOverlay=g.Overlay;amdNoTearing=g.NoTearing;}if(k=="NVIDIA"){nvFps=g.Fps;nvOverlay=g.Overlay;nvNoTearing=g.NoTearing;}}catch{}}}
   /// <summary>
   /// Copies the per-vendor fields into the current key's entry first. Nothing is written when that
   /// engine folder does not exist yet.
   /// </summary>
   void SavePortableProfiles(){GraphicsPrefs g=Extra();if(gpu=="AMD"){g.Fps=amdFps;g.Overlay=amdOverlay;g.NoTearing=amdNoTearing;}if(gpu=="NVIDIA"){g.Fps=nvFps;g.Overlay=nvOverlay;g.NoTearing=nvNoTearing;}string dir=EngineDir(gpu);Guard(dir);if(!Directory.Exists(dir))return;EnsureEngineFolders(dir);AtomicText(PortableProfile(gpu),new JavaScriptSerializer().Serialize(g));}
   static string LegacyVodka(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"app.skuza.vodka");}
   string VodkaDir(){return Path.Combine(root,"vodka-win64");}
   bool VodkaReady(){return File.Exists(Path.Combine(VodkaDir(),"vodka-launcher.exe"))&&File.Exists(Path.Combine(VodkaDir(),"vodka.exe"));}
   /// <summary>
   /// Disposes every returned Process so handles are released even though only the count is used.
   /// </summary>
   static bool Running(string name){Process[] items=Process.GetProcessesByName(name);try{return items.Length>0;}finally{foreach(Process item in items)item.Dispose();}}
   static bool AnyMotorRunning(){return Running("game_scarlett_master")||Running("larp")||Running("vodka")||Running("vodka-launcher");}
   /// <summary>
   /// Returns display text, with all adapter names joined by " / ", rather than a GPU key; query
   /// failures fall back to a manual-selection message.
   /// </summary>
   static string DetectGpu(){try{var names=new List<string>();using(var searcher=new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))using(var items=searcher.Get())foreach(ManagementObject item in items)using(item){string n=Convert.ToString(item["Name"]);if(!string.IsNullOrWhiteSpace(n))names.Add(n);}return names.Count>0?"GPU: "+string.Join(" / ",names.ToArray()):"GPU no identificada";}catch{return "GPU no identificada · selección manual";}}
   /// <summary>
   /// Returns a sibling of basePath: "C:\Games\GALLERA" gives "C:\Games\name", while a drive root
   /// such as "C:\" has no parent and gives "C:\name".
   /// </summary>
   static string BackupFolder(string basePath,string name){string rootPath=Path.GetFullPath(basePath),parentPath=Path.GetDirectoryName(rootPath.TrimEnd(Path.DirectorySeparatorChar));if(String.IsNullOrEmpty(parentPath)||!Path.IsPathRooted(parentPath))parentPath=rootPath;Guard(Path.Combine(parentPath,name));return Path.Combine(parentPath,name);}
   /// <summary>
   /// Only drive-letter paths pass on Windows, so a UNC path fails the full[1] check. For example,
   /// "D:\Data\" becomes "\\?\D:\Data", and the prefix lifts the usual path-length limit.
   /// </summary>
   static string LocalTree(string rootPath){Guard(rootPath);string full=Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar);if(Path.DirectorySeparatorChar!='\\')return full;if(full.Length<3||full[1]!=':'||full[2]!='\\')throw new IOException("La migración requiere una unidad local.");return @"\\?\"+full;}
   static void CheckEntry(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("No se copian enlaces ni puntos de reanálisis.");}
   /// <summary>
   /// Copies into a randomly named folder next to destination, so the final Directory.Move stays
   /// within one parent. An optional first pass counts files and bytes for the meter. Each file is
   /// hashed while it streams and compared with a fresh hash of the written copy, keeping its write
   /// time. Names with colons or a trailing space or dot are rejected because they cannot
   /// round-trip as Windows paths. Cancellation passes through unwrapped, other errors are wrapped
   /// with the last path, and finally removes the stage and recreates an emptied destination.
   /// </summary>
   static void MigrateTree(string source,string destination,CancellationToken token,Action<int> copied,Action beforeCommit,UpdateMeter meter=null,string label=""){string parentPath=Path.GetDirectoryName(destination);Guard(parentPath);Guard(destination);Guard(source);if(Within(source,parentPath)||Within(parentPath,source))throw new IOException("Las carpetas de origen y destino se solapan.");string sourceRoot=LocalTree(source);string temp=Path.Combine(parentPath,"g"+Guid.NewGuid().ToString("N").Substring(0,9));string tempRoot=LocalTree(temp);string current=source;bool stageCreated=false;bool destinationSwapped=false;int files=0;try{token.ThrowIfCancellationRequested();if(Directory.Exists(destination)&&Directory.GetFileSystemEntries(destination).Length>0)throw new IOException("Ya existen datos portables. Se mantienen ambas copias separadas.");if(Directory.Exists(temp)||File.Exists(temp))throw new IOException("Carpeta temporal ocupada. Vuelve a intentarlo.");Directory.CreateDirectory(temp);stageCreated=true;CheckEntry(tempRoot);long totalFiles=0,totalBytes=0,doneBytes=0;if(meter!=null){meter.Begin("Contando "+label,"");var pending=new Stack<string>();pending.Push(sourceRoot);while(pending.Count>0){token.ThrowIfCancellationRequested();string dir=pending.Pop();CheckEntry(dir);foreach(FileSystemInfo fi in new DirectoryInfo(dir).EnumerateFileSystemInfos()){if((fi.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("No se copian enlaces.");if(fi is DirectoryInfo)pending.Push(fi.FullName);else{totalFiles++;totalBytes+=((FileInfo)fi).Length;meter.Count(totalFiles,0,totalBytes,0,false);}}}meter.Begin("Copiando "+label,"");meter.Count(0,totalFiles,0,totalBytes,false);}byte[] buffer=new byte[65536];Stack<string> pendingTree=new Stack<string>();pendingTree.Push(String.Empty);while(pendingTree.Count>0){token.ThrowIfCancellationRequested();string relative=pendingTree.Pop();string srcDir=Path.Combine(sourceRoot,relative),dstDir=Path.Combine(tempRoot,relative);CheckEntry(srcDir);CheckEntry(dstDir);foreach(string item in Directory.EnumerateFileSystemEntries(srcDir)){token.ThrowIfCancellationRequested();string name=Path.GetFileName(item);if(string.IsNullOrEmpty(name)||name=="."||name==".."||name.Contains(":")||name.EndsWith(" ")||name.EndsWith("."))throw new IOException("Nombre de archivo no compatible con la instalación portable.");current=Path.Combine(relative,name);string target=Path.Combine(dstDir,name);CheckEntry(item);if((File.GetAttributes(item)&FileAttributes.Directory)!=0){Directory.CreateDirectory(target);CheckEntry(target);pendingTree.Push(current);continue;}using(FileStream input=new FileStream(item,FileMode.Open,FileAccess.Read,FileShare.Read))using(SHA256 hasher=SHA256.Create()){using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){int count;while((count=input.Read(buffer,0,buffer.Length))!=0){token.ThrowIfCancellationRequested();output.Write(buffer,0,count);doneBytes+=count;if(meter!=null)meter.Count(files,totalFiles,doneBytes,totalBytes,false);hasher.TransformBlock(buffer,0,count,buffer,0);}hasher.TransformFinalBlock(buffer,0,0);}if(meter!=null)meter.Count(files,totalFiles,doneBytes,totalBytes,true);if(BitConverter.ToString(hasher.Hash).Replace("-","")!=Hash(target))throw new IOException("La copia no superó la verificación SHA-256.");File.SetLastWriteTimeUtc(target,File.GetLastWriteTimeUtc(item));}copied(++files);if(meter!=null)meter.Count(files,totalFiles,doneBytes,totalBytes,false);}}token.ThrowIfCancellationRequested();beforeCommit();token.ThrowIfCancellationRequested();Guard(destination);Guard(temp);if(Directory.Exists(destination)){Directory.Delete(destination,false);destinationSwapped=true;}Directory.Move(temp,destination);stageCreated=false;}catch(OperationCanceledException){throw;}catch(Exception error){throw new IOException("No se completó la copia. Se conserva el origen.\nÚltima ruta revisada: "+current+"\n"+error.Message,error);}finally{if(stageCreated){if(destinationSwapped&&!Directory.Exists(destination))Directory.CreateDirectory(destination);if(Directory.Exists(temp)){Guard(temp);Directory.Delete(tempRoot,true);}}}}
   /// <summary>
   /// Uses TLS 1.2, no redirects and 30-second timeouts, and aborts the request when the token is
   /// cancelled. An unknown length (-1) is allowed, but the stream is cut off once it exceeds
   /// SdkBytes. CreateNew makes an existing file at path an error.
   /// </summary>
   static void GetSdk(string path,CancellationToken token,Action<long,long> report){Guard(path);token.ThrowIfCancellationRequested();ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;HttpWebRequest request=(HttpWebRequest)WebRequest.Create(SdkUrl);request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.UserAgent="GXPORTS-Launcher/"+OwnVersion;using(token.Register(request.Abort))using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=SdkBytes))throw new IOException("Respuesta de NuGet inesperada.");using(Stream input=response.GetResponseStream())using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[65536];long done=0;int count;while((count=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();done+=count;if(done>SdkBytes)throw new IOException("Paquete mayor de lo esperado.");output.Write(buffer,0,count);report(done,SdkBytes);}CheckLength(done,SdkBytes);}}}
   /// <summary>
   /// The package hash is checked before anything is unpacked. Exactly three entries are extracted
   /// by file name only, so zip folder paths never reach the target. Each must be non-empty and at
   /// most 32,000,000 bytes, and must match its pinned digest after writing.
   /// </summary>
   static void ExtractSdk(string package,string target,CancellationToken token){token.ThrowIfCancellationRequested();Guard(package);Guard(target);using(FileStream stream=new FileStream(package,FileMode.Open,FileAccess.Read,FileShare.Read)){CheckHash(package,SdkDigest);Directory.CreateDirectory(target);using(ZipArchive zip=new ZipArchive(stream,ZipArchiveMode.Read)){string[] source={"build/native/bin/x64/D3D12Core.dll","LICENSE.txt","LICENSE-CODE.txt"};string[] digest={Agility,"C30B054818F141F016901BBB6260069BED3BDB0EE30BBAD52F389258EC1A50AF","903DF5512F7D02609FED0C780A9B704F5A3EEB6E4D84EBE42A29845C81899A3C"};for(int i=0;i<source.Length;i++){token.ThrowIfCancellationRequested();ZipArchiveEntry entry=zip.GetEntry(source[i]);if(entry==null||entry.Length<=0||entry.Length>32000000)throw new IOException("Contenido incompleto en el paquete de Microsoft.");string destination=Path.Combine(target,Path.GetFileName(source[i]));Guard(destination);using(Stream input=entry.Open())using(FileStream output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);CheckHash(destination,digest[i]);}}}}
   /// <summary>
   /// Needs a four-digit model number starting with 4 or 5 after the prefix word: "4070" matches,
   /// while "3080" or a three-digit number does not.
   /// </summary>
   static bool RtxFG(string name){return Regex.IsMatch(name??"",@"\bRTX\s*[45]\d{3}\b",RegexOptions.IgnoreCase);}
   /// <summary>
   /// Only DLL entries are checked, and files in the streamline folder are skipped when fg is
   /// false; an entry is listed when its file does not match its digest.
   /// </summary>
   static List<NvFile> NvMissing(string dir,bool fg){List<NvFile> result=new List<NvFile>();foreach(NvFile f in NvFiles){if(!f.Name.EndsWith(".dll")||(!fg&&f.Folder=="streamline"))continue;if(!Match(f.At(dir),f.Digest))result.Add(f);}return result;}
   /// <summary>
   /// The URI must pass SafeUri and use one of six fixed GitHub host names.
   /// </summary>
   static bool NvUrl(Uri u){return SafeUri(u)&&(u.Host=="github.com"||u.Host=="raw.githubusercontent.com"||u.Host=="media.githubusercontent.com"||u.Host=="release-assets.githubusercontent.com"||u.Host=="objects.githubusercontent.com"||u.Host=="github-releases.githubusercontent.com");}
}
