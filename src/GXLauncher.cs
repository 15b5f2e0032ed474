/*
 * Handles the launcher's local state and its checks on files. Preferences and config edits are
 * read with fallbacks and written through temporary files that replace the target, and linked
 * paths (reparse points) are refused. ReadEngine trusts an engine build only when the SHA-256 that
 * BUILD.txt declares matches the one computed for bin\larp.exe. Fetch caps JSON replies at
 * 2,000,000 characters. Graphics capability checks build on the shared root, gpu, versions and
 * hardware fields, and these also shape the environment given to the game process. Save backups
 * copy the Vodka save folder into GX-Partidas under timestamped names, and restore swaps folders
 * so the previous copy can be put back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Text.RegularExpressions;
using System.Text;

partial class GXLauncher
{
    /// <summary>
    /// EnumDisplaySettings takes a raw pointer, so a caller must pass a buffer laid out as a
    /// DEVMODE structure.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool EnumDisplaySettings(string device, int mode, IntPtr dm);
    [DllImport("dxgi.dll", ExactSpelling=true)] static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr p);

    const string OwnVersion = "4.4.1";
    const string Website = "https://launcher-portal.example/";
    const string Youtube = "https://www.youtube.com/@example-channel";
    const string Releases = "https://github.com/larpcity/larp/releases";
    const string OwnEndpoint = "https://launcher-portal.example/api/launcher/updates";
    /// <summary>
    /// 4L&lt;&lt;30 is 4 × 2^30 = 4,294,967,296 bytes; the L suffix keeps the shift in 64-bit
    /// arithmetic.
    /// </summary>
    const long MaxDownload = 4L<<30;
        const string VodkaReleases = "https://github.com/skuza-oss/vodka/releases";
    /// <summary>
    /// SHA-256 digests written as 64 uppercase hex characters, the same form Hash produces, so an
    /// ordinal comparison works.
    /// </summary>
    const string VHash = "7F25F3F1FC25D7F36DF1DCA9AC84735DD730D526A247AE1A7B4A742479CB4524";
    const string VUI = "316C0A59052FD78658C5F81A2DBF2685AA01B71C3FD6DC7D6F6401BE5CCAECEC";
    const string NHash = "8E0461E4868939D031B71E47AA9490D1A5B1C22535F41941280DB9664EA2DA96";
    const string AHash = "A50D13ED91163236030E2C72CCB65831ED09431790933973930877D6AFB95B96";
    const string Agility = "70A6D47D335B4A15180544C01A35B84474522A369DC582D85FE057313A3AEAA0";
    const string SDL = "66844F10251CC1C10619ED5D8E4E3224F564900EE6D69BA87D63DE782ADDAE40";
    const string Engine063 = "DE963401C671B865945313F6E2EC27B53EFCA6F6F5E51B63E091E5465159C471";
    const string Launcher063 = "0CA145BFCBEA1294254DA11144E16C9C6E0BD0E13E52D45CDB344206CD25EEB8";
    const string Archive063 = "648141989CBD35A587E784C62411F35020A91A6A2B477E69DBE3951F2B952786";
    const string Engine062 = "1100CAB26652D8F020AA5C0921E5A29A2BDD6D922F0905642C87C84008C225F3";
    const string Launcher062 = "36F4D6E972BE862DF96AC2A6A8C8BECA32A541B9EFBFE90D2026DC2612B4DA12";
    const string Archive062 = "A40DE0EB46CB157386FB10579C5914C4D994A1FD2949E558F588EC07847CB14F";
    const string TicketFile = "gx-vodka.ver";
    const string SdkPackage = "microsoft.direct3d.d3d12.1.620.2.nupkg";
    const string SdkUrl = "https://api.nuget.org/v3-flatcontainer/microsoft.direct3d.d3d12/1.620.2/microsoft.direct3d.d3d12.1.620.2.nupkg";
    const string SdkDigest = "70489669C2BBEAF318B62D72B0AC3E753D521387BFC848C9763791C4E920BFCC";
    /// <summary>
    /// Byte length that goes with SdkDigest for the package named by SdkPackage.
    /// </summary>
    const long SdkBytes = 35006223;
    const string DlssBase = "https://github.com/NVIDIA/DLSS/raw/9981c6350dc58c0ce21f024fd65e31e851c31689/";
    const string SlUrl = "https://github.com/NVIDIA-RTX/Streamline/releases/download/v2.14.16/streamline-sdk-v2.14.16.zip";
    const string SlHash = "32041E51DB0CAB709A271B72A352281B690C2ABBD669A827809401A5DD23956B";
    const string Archive071 = "6A71A72E4FF896DDA4811592E2CF4F1107B3929305F9E206E0D177A18BF158FF";
    const string Engine071 = "BEEED5C182CEB16B501BD7661A7FD0D35A83AB5BC13F46F888CE18E9DFB32D6F";
    const string Launcher071 = "2B4814BB983A8EC8D0AA09D12F7CC47E188BDE880BF43146B4A17128EE8CB541";
    const string Archive070 = "5B13C9A6B0DF6579185E0D856C015AFACCED2A65D93D4817838BA18F98880A19";
    const string Engine070 = "F2B06D8BCC588EC130666E1B19244B726EBD2D172A4820AAA7F4288450E1C41D";
    const string Launcher070 = "D539A1E0463A95AACEECEA6B4AD57605C433E1046C82A8A266AE554ADF355CD2";
    const string MfgHash = "AE31D1D40AD47C017E7A61C94B40EE828475EBC544BF4A84711C70B7FA46DB7C";
    const string NativeNR = "2BC19BC09A7B89DD44F73E2AC0108FCC586E2154BDD0830F242F4F040E28789F";
    const string CompatNR = "CDFA6C1EC784867182164C7836F324F087B5C9F374D0C9FE46F54999FEABF3ED";
    const string NrFile = "nvngx_dlssnr.dll";
    const string ArchiveNR = "CCDAEED76F8A1CF4247909B11635B79AA23A727012A7BAF867C8B4796F7488E4";
    const long SizeNR = 745405590;
    const string UrlNR = "https://github.com/ShyVortex/dlss-unlocked/releases/download/NR-v0.10.11/dlss-unlocked-standalone-NR-v0.10.11.zip";
    const string LateName = "nvngx_latewarp.dll";
    const string LateUrl = "https://github.com/skuza-oss/vodka-runtimes/releases/download/latewarp-310.7/nvngx_latewarp.dll";
    const string LateHash = "4CD075C1602458F731480DB39C8C84965FB15C36E77C5ECC3304A6C199A893D2";

    string recentOwn="No verificado";
    bool nvOverlay, amdOverlay;
    bool nextDred;
    Window win; Bitmap hero;
    int page, monitor, hz; bool located, scanning, migrationSeen;
    Graphics g; float ox, oy; bool checking, auto, ownReady;
    /// <summary>
    /// Starting at DateTime.MinValue makes each timestamp read as older than any real time.
    /// </summary>
    DateTime lastOwn=DateTime.MinValue, lastLarp=DateTime.MinValue, lastVodka=DateTime.MinValue;
    Package[] recentLarp;
    Package recentVodka;
    bool busy, cancelable, playing;
    CancellationTokenSource stop;
    /// <summary>
    /// Volatile so a read on another thread sees the latest write.
    /// </summary>
    volatile int scanId;
    CancellationTokenSource measuring;
    volatile WorkReading reading;
    bool cacheFailed, pipelineFailed, zeroPipelines, zeroShaders;
    bool completingInstall;
    string quickStamp; bool quickInstalled;
    bool warpOn, rainOn;
    List<Video076> videoCache;
    string PrefPath() { return Path.Combine(root, "GXLauncher.ini"); }
    void LoadPrefs() { try { Guard(PrefPath()); if (File.Exists(PrefPath())) { var lines=File.ReadAllLines(PrefPath()); if (lines.Length>0 && (lines[0]=="AMD" || lines[0]=="NVIDIA" || lines[0]=="VODKA")) gpu=lines[0]; if (lines.Length>1 && (lines[1]=="S" || lines[1]=="X")) profile=lines[1]; if (lines.Length>2 && ValidFps(lines[2])) nvFps=lines[2]; if (lines.Length>3 && ValidFps(lines[3])) amdFps=lines[3]; if (lines.Length>4) nvOverlay=lines[4]=="1"; if (lines.Length>5) amdOverlay=lines[5]=="1"; if (lines.Length>6 && (lines[6]=="0" || lines[6]=="1")) nvNoTearing=lines[6]=="1"; if (lines.Length>7 && (lines[7]=="0" || lines[7]=="1")) amdNoTearing=lines[7]=="1"; } } catch {} }
    /// <summary>
    /// Writes the same eight-line order that LoadPrefs reads. It does nothing until located is set,
    /// and errors go to a message box instead of propagating.
    /// </summary>
    void SavePrefs() { try { if(!located) return; AtomicText(PrefPath(), string.Join(Environment.NewLine,new[]{gpu,profile,nvFps,amdFps,nvOverlay?"1":"0",amdOverlay?"1":"0",nvNoTearing?"1":"0",amdNoTearing?"1":"0"}) + Environment.NewLine, false); SavePortableProfiles(); Save(ExtraPath()); } catch(Exception ex) { MessageBox.Show(win,GXLang.Display("No se pudo guardar la configuración: "+ex.Message),"GX PORTS"); } }
    static bool ValidFps(string v) { return v=="30" || v=="40" || v=="60"; }
    /// <summary>
    /// VODKA takes its frame rate from the extra profile, not from nvFps or amdFps.
    /// </summary>
    string SelectedFps() { return gpu=="VODKA" ? Extra().Fps : (gpu=="AMD" ? amdFps : nvFps); }
    static void SetConfigValue(string path,string key,string value) {
        // A linked target is refused before anything is read or written.
        Guard(path);if(File.Exists(path) && Reparse(path)) throw new Exception("Configuración enlazada no admitida: "+Path.GetFileName(path));
        string text="";Encoding encoding=new UTF8Encoding(false);bool exists=File.Exists(path);
        // A strict UTF-8 decoder (with BOM detection) throws on invalid bytes. The catch then
        // re-reads the file with the system ANSI code page, and the write reuses that encoding.
        if(exists){var raw=File.ReadAllBytes(path);using(var sr=new StreamReader(new MemoryStream(raw),new UTF8Encoding(false,true),true)){try{text=sr.ReadToEnd();encoding=sr.CurrentEncoding;}catch(System.Text.DecoderFallbackException){encoding=Encoding.Default;text=encoding.GetString(raw);}}}
        // The newline style is taken from the file. The trailing empty item from a final newline
        // is dropped so the join does not double it: "a=1\r\nb=2\r\n" splits to ["a=1","b=2",""]
        // and is written back unchanged. An empty file gives no lines.
        string newline=text.Contains("\r\n")?"\r\n":(text.Contains("\n")?"\n":Environment.NewLine);var lines=new List<string>(Regex.Split(text,"\r\n|\n|\r"));if(lines.Count==1&&lines[0]=="")lines.Clear();else if(lines.Count>0&&lines[lines.Count-1]=="")lines.RemoveAt(lines.Count-1);
        // Matching ignores case and allows whitespace around the key, but the rewritten line
        // always uses the key as passed and no spaces.
        var rx=new Regex("^\\s*"+Regex.Escape(key)+"\\s*=",RegexOptions.IgnoreCase);bool done=false;
        // The first match is rewritten and later duplicates are deleted. A null value deletes
        // every match. i-- keeps the loop from skipping the line that moves into the removed slot.
        for(int i=0;i<lines.Count;i++) if(rx.IsMatch(lines[i])) { if(value==null||done)lines.RemoveAt(i--); else {lines[i]=key+"="+value;done=true;} }
        if(!done&&value!=null)lines.Add(key+"="+value);string tmp=path+".gx-"+Guid.NewGuid().ToString("N")+".tmp";
        // The text goes to a uniquely named temp file and is then swapped in. The finally removes
        // the temp file if the swap never consumed it.
        try{File.WriteAllText(tmp,string.Join(newline,lines.ToArray())+newline,encoding);if(exists)File.Replace(tmp,path,null);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
    void BackupLarpPrefs(string dir) {
        // A fresh GUID folder per call means File.Copy, which does not overwrite, never meets an
        // existing file.
        var backup=Path.Combine(dir,"backups","config-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);
        // Missing files are skipped. A linked file aborts the backup after any earlier files have
        // already been copied.
        foreach(var name in new[]{"options.ini","user.env","game-dir.txt"}){string src=Path.Combine(dir,name);if(File.Exists(src)){if(Reparse(src))throw new Exception("Configuración enlazada: "+name);File.Copy(src,Path.Combine(backup,name));}}
    }
    /// <summary>
    /// Every failure path returns an Engine with a user message in Info. Valid becomes true only
    /// when the variant matches, a hash is declared and equal, and a version was parsed.
    /// </summary>
    static Engine ReadEngine(string dir, string variant) {
        var e = new Engine { Dir=dir, Variant=variant };
        try {
            Guard(dir); string build=Path.Combine(dir,"BUILD.txt"), exe=Path.Combine(dir,"bin","larp.exe");
            Guard(build); Guard(exe);
            if (!File.Exists(build) || !File.Exists(exe)) { e.Info="Falta BUILD.txt o larp.exe."; return e; }
            string text=File.ReadAllText(build);
            // An empty BUILD.txt leaves no first line, and the resulting exception is caught below
            // as a failed check.
            string first=text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)[0];
            // Takes the version after a "v" word boundary, with an optional suffix: "v0.7.1-rc.2"
            // gives "0.7.1-rc.2".
            Match m=Regex.Match(first,@"\bv(\d+\.\d+\.\d+(?:-[A-Za-z0-9.\-]+)?)",RegexOptions.IgnoreCase);
            e.Version=m.Success?m.Groups[1].Value:"Versión no identificada";
            if (!Regex.IsMatch(first,@"\bWindows\s+"+variant+@"\b",RegexOptions.IgnoreCase)) {
                e.Version="Sin verificar"; e.Info="Variante incorrecta en BUILD.txt."; return e;
            }
            Match hm=Regex.Match(text,@"larp\.exe\s+SHA-256:\s*([a-fA-F0-9]{64})",RegexOptions.IgnoreCase);
            // The hash is computed before the declared hash is checked, so e.Hash is filled even
            // when confirmation fails.
            e.Hash=Hash(exe);
            if (!hm.Success) { e.Version="Sin confirmar"; e.Info="Falta el hash declarado."; return e; }
            e.Expected=hm.Groups[1].Value;
            if (!string.Equals(e.Hash,e.Expected,StringComparison.OrdinalIgnoreCase)) { e.Version="No confirmada"; e.Info="El ejecutable no coincide con BUILD.txt."; return e; }
            // A matching hash with an unparsed version still leaves Valid false.
            e.Valid=m.Success; e.Info="SHA-256 coincide con BUILD.txt. Seguridad no certificada.";
        } catch { e.Info="No se pudo verificar el motor."; }
        return e;
    }
    string GameVersion() {
        try {
            string m=Path.Combine(root,"Game","appxmanifest.xml"); Guard(m);
            // DTDs are prohibited, external resolution is off and size is capped, so the manifest
            // cannot pull in other content or grow without bound. Any error yields "No
            // identificada".
            var s=new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=2000000 };
            using (var x=XmlReader.Create(m,s)) {
                while (x.Read()) if (x.NodeType==XmlNodeType.Element && x.LocalName=="Identity") return x.GetAttribute("Version")??"No identificada";
            }
        } catch {} return "No identificada";
    }
    /// <summary>
    /// Returns 64 uppercase hex characters with the dashes from BitConverter removed.
    /// </summary>
    static string Hash(string path) { using (var sha=SHA256.Create()) using (var f=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-",""); }
    static void OpenUrl(string u) { Process.Start(new ProcessStartInfo(u) { UseShellExecute=true }); }
    /// <summary>
    /// True for symbolic links and junctions, which the code below refuses.
    /// </summary>
    static bool Reparse(string path) { return (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0; }
    /// <summary>
    /// Recurses depth-first. Each subdirectory's own call checks it for a reparse point, and
    /// File.Copy with overwrite false throws if a target file already exists.
    /// </summary>
    static void CopyTree(string src,string dest) { Guard(src); Guard(dest); if(Reparse(src))throw new Exception("No se permiten enlaces en el paquete o en los datos locales."); Directory.CreateDirectory(dest); foreach(string f in Directory.GetFiles(src)){ if(Reparse(f))throw new Exception("Archivo enlazado no admitido: "+f); string t=Path.Combine(dest,Path.GetFileName(f));Guard(t);File.Copy(f,t,false); } foreach(string d in Directory.GetDirectories(src)) CopyTree(d,Path.Combine(dest,Path.GetFileName(d))); }
    /// <summary>
    /// Adding a trailing separator to both paths stops "C:\Game2" from counting as inside
    /// "C:\Game". The comparison ignores case, and a path counts as within itself.
    /// </summary>
    static bool Within(string a,string b) { a=Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; b=Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; return a.StartsWith(b,StringComparison.OrdinalIgnoreCase); }

    static object Fetch(string url) {
        using (var wc=new TimedClient()) {
            wc.Headers[HttpRequestHeader.UserAgent]="IXNOMEX-Launcher/"+OwnVersion;
            wc.Headers[HttpRequestHeader.Accept]="application/json";
            using (var stream=wc.OpenRead(url)) using (var reader=new StreamReader(stream)) {
                // The buffer holds one character more than the limit, and ReadBlock fills it
                // unless the stream ends first. A full buffer therefore proves the reply is longer
                // than 2,000,000 characters.
                var chars=new char[2000001]; int n=reader.ReadBlock(chars,0,chars.Length);
                if (n>2000000) throw new Exception("Respuesta demasiado grande");
                // DeserializeObject returns nested Dictionary<string,object> and object[] values,
                // which Field reads.
                return new JavaScriptSerializer { MaxJsonLength=2000000 }.DeserializeObject(new string(chars,0,n));
            }
        }
    }
    /// <summary>
    /// Returns "" for a null dictionary, a missing key or a non-string value, so callers need no
    /// null checks.
    /// </summary>
    static string Field(Dictionary<string,object> d,string k) { object v; return d!=null && d.TryGetValue(k,out v) && v is string ? (string)v : ""; }
    /// <summary>
    /// Gives "HTTP 404"-style text when a response exists, otherwise the WebExceptionStatus name,
    /// such as Timeout.
    /// </summary>
    static string Fail(WebException ex) { var r=ex.Response as HttpWebResponse; return r==null ? ex.Status.ToString() : "HTTP "+(int)r.StatusCode; }

    /// <summary>
    /// Only RTX qualifies, and only when the VODKA profile is missing or frame generation is off.
    /// The latewarp DLL may sit in either the dlss or the streamline folder.
    /// </summary>
    bool CanWarp() { if (Rtx) { GraphicsPrefs dlss; if (!extras.TryGetValue("VODKA",out dlss) || dlss.FG=="off") return File.Exists(Path.Combine(VodkaDir(),"dlss",LateName)) || File.Exists(Path.Combine(VodkaDir(),"streamline",LateName)); } return false; }
    /// <summary>
    /// Ready7 runs first and short-circuits, so versions[0] reaches the second Version parse only
    /// after Future and the 0.7.0 check pass.
    /// </summary>
    bool Ready71 { get { return Ready7 && new Version(versions[0])>=new Version(0,7,1); } }
    /// <summary>
    /// Builds 0.7.0 and later add 3440x1440 to the 0.6.2 mode list.
    /// </summary>
    string[] ModesGX { get { return !Ready7 ? Modes062 : Modes062.Concat(new[]{"3440x1440"}).ToArray(); } }
    bool Ready7 { get { return supported[0] && Future(versions[0]) && new Version(versions[0])>=new Version(0,7,0); } }
    /// <summary>
    /// Matches RX followed by a 6, 7 or 9 and three more digits: "RX 7900" matches, "RX 580" does
    /// not.
    /// </summary>
    bool Radeon7 { get { return Ready7 && !Rtx && Regex.IsMatch(hardware??"",@"\bRX\s*[679]\d{3}\b",RegexOptions.IgnoreCase); } }
    string VodkaSaveDir() { return Path.Combine(VodkaDir(),"data","7952987A"); }
    string PlusPrefsFile() { return Path.Combine(root,"GX-VodkaPlus.ini"); }
    static string ReadText(string path) { Guard(path); return File.Exists(path)?File.ReadAllText(path):""; }
    /// <summary>
    /// Multiline and case-insensitive, and the last assignment wins. The value ends at #, ; or the
    /// line end, so "fps = 60 ; note" gives "60".
    /// </summary>
    static string IniValue(string text,string key) { var ms=Regex.Matches(text,@"(?im)^[ \t]*"+Regex.Escape(key)+@"\s*=[ \t]*([^#;\r\n]*)"); return ms.Count==0?"":ms[ms.Count-1].Groups[1].Value.Trim(); }
    static string SetIniValue(string text,string key,string value) {
        // Every existing line for the key is removed along with its line break. "default" means
        // the key is left out, so the reader's own default applies.
        string t=Regex.Replace(text,@"(?im)^[ \t]*"+Regex.Escape(key)+@"[ \t]*=[^\r\n]*(?:\r?\n|$)","");
        if(value=="default")return t; string sec=key=="reflection_quality"?"untested":"picture",line=key+" = "+value+"\r\n";var m=Regex.Match(t,@"(?im)^\["+sec+@"\][ \t]*\r?\n");
        // reflection_quality goes under [untested] and other keys under [picture], inserted right
        // after the header. A missing section is appended.
        return m.Success?t.Insert(m.Index+m.Length,line):t+"\r\n["+sec+"]\r\n"+line;
    }
    /// <summary>
    /// "fast" adds no argument and "balanced" selects balanced prepare mode. Anything else,
    /// including an empty value or a build before 0.7.0, falls back to --pipelines.
    /// </summary>
    string ShaderArgs() { string p=Ready7?IniValue(ReadText(PlusPrefsFile()),"prepare"):""; return p=="fast"?"":(p=="balanced"?" --prepare-mode balanced":" --pipelines"); }
    /// <summary>
    /// Frame generation is always turned off. An enabled upscaler becomes FSR when allowed,
    /// otherwise off. An upscaler that was already off stays off.
    /// </summary>
    void RadeonProfile() { var p=Extra(); p.FG="off"; if(p.Upscaler!="off") p.Upscaler=Allowed(Available(),"fsr")?"fsr":"off"; notice="Radeon experimental · "+p.Upscaler.ToUpperInvariant()+" · sin generación"; }
    void ApplyPlusPrefs(ProcessStartInfo ps) {
        var env=ps.EnvironmentVariables;string pref=ReadText(PlusPrefsFile()),pad=IniValue(pref,"pad");
        if(pad=="native" || pad=="sdl"){ env["LARP_DUALSENSE"]=pad=="native"?"native":"auto"; env["LARP_DS_SDL"]=pad=="native"?"0":"1"; }
        // Radeon 0.7 builds lose the DLSS and Streamline paths and have RR and Reflex forced off.
        // Returning early means the rr preference is ignored for them.
        if(Radeon7){ env.Remove("LARP_DLSS_PATH"); env.Remove("LARP_STREAMLINE_DIR"); env["LARP_RR"]="0"; env["LARP_REFLEX"]="0"; return; }
        string rr=IniValue(pref,"rr"); if(rr=="off")env["LARP_RR"]="0";
        else if(rr=="on" && Rtx && Extra().Upscaler=="dlss" && Has("dlss","nvngx_dlssd.dll"))env["LARP_RR"]="1";
    }
    string SaveBackupsDir() { string p=Path.Combine(root,"GX-Partidas"); Guard(p); Directory.CreateDirectory(p); return p; }
    /// <summary>
    /// Returns null when there is nothing to back up. The six GUID characters keep two backups made
    /// in the same second apart, and the name fits the pattern RestoreSaves accepts.
    /// </summary>
    string BackupSaves() { IdleMotors(); string save=VodkaSaveDir(); Guard(save); if(!Directory.Exists(save)||Directory.GetFileSystemEntries(save).Length==0)return null; string dest=Path.Combine(SaveBackupsDir(),"Vodka-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)); MigrateTree(save,dest,CancellationToken.None,n=>{},IdleMotors,null,""); return dest; }
    void RestoreSaves() {
        using (var fb=new FolderBrowserDialog { Description=GXLang.T("Elige un respaldo Vodka-… o una carpeta 7952987A"),SelectedPath=SaveBackupsDir(),ShowNewFolderButton=false }) {
            if(fb.ShowDialog()!=DialogResult.OK)return; string backup=fb.SelectedPath,save=VodkaSaveDir();Guard(backup);Guard(save);
            // Only a Vodka-… backup folder or a bare 7952987A folder is accepted, and it must not
            // be empty.
            if(!Regex.IsMatch(Path.GetFileName(backup),@"^(Vodka-\d{8}-\d{6}-[a-f0-9]{6}|7952987A)$") || Directory.GetFileSystemEntries(backup).Length==0) throw new IOException("Selecciona la carpeta completa del respaldo.");
            if(Path.GetFullPath(backup).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(save).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new IOException("Elige un respaldo distinto de la carpeta activa.");
            if(!Confirm("¿Restaurar partida y ajustes desde "+backup+"?\nLa copia actual se conservará en GX-Partidas."))return;
            // The backup is copied into a sibling temp folder before the live folder is touched,
            // so a failed copy leaves the saves as they were. The live folder is then moved into
            // GX-Partidas.
            IdleMotors(); Directory.CreateDirectory(Path.GetDirectoryName(save)); string replacement=save+"-"+Guid.NewGuid().ToString("N");MigrateTree(backup,replacement,CancellationToken.None,n=>{},IdleMotors,null,"");string old=Path.Combine(SaveBackupsDir(),"Vodka-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));IdleMotors();bool had=Directory.Exists(save);if(had)Directory.Move(save,old);
            // If the replacement cannot be moved in, the old folder is moved back before the
            // exception is rethrown.
            try{Directory.Move(replacement,save);}catch{if(had)Directory.Move(old,save);throw;}Info("Restauración terminada." + (had?"\nCopia anterior en "+old:""));
        }
    }
}
