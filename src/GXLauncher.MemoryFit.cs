/*
 * Estimates how much video memory the VODKA profile's graphics settings need, in hundredths of a
 * GiB, and compares that with 88% of a DXGI adapter's dedicated memory. If the estimate does not
 * fit, features are switched off in a fixed order until it does. ReadFit076 snapshots the INI,
 * preference and profile files into a FitState076. Trim076 works on a copy of that snapshot, and
 * FitChanges076 lists what differs. WriteFit076 must receive the snapshot that the trim started
 * from: it rereads the files, refuses to write if any of them changed, writes only the changed
 * files with side backups, and puts earlier contents back on failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;

internal partial class GXLauncher {
private static string[] keys = {"VODKA","NVIDIA","AMD"};
private static string[] names = {"VODKA","LARPCITY","LARPCITY"};
private static string[] cards = {"NVIDIA RTX","NVIDIA","AMD RADEON"};
private static Color bg = C(0x10101B), tile = C(0x1C1C2E), white = C(0xF6F5FF), dim = C(0xC1BED4), purple = C(0x7950C9), edge = C(0x494561), lilac = C(0xC992FF);
private static Color[] colors = {C(0xFF9E34),C(0x8CE442),C(0xFF525F)};

private class Engine {
  public string Dir, Variant, Hash, Expected;
  public string Version="No identificado", Info="No instalado";
  public bool Valid;
}

private static List<Video076> Detect076(){
 // Any exception clears the list, so callers get either every qualifying adapter or none. The
 // factory and each adapter are released in finally blocks whatever happens.
 List<Video076> v=new List<Video076>(); IntPtr f=IntPtr.Zero;
 try {
  Guid g=new Guid("770AAE78-F26F-4DBA-A829-253C83D1B387");
  if(CreateDXGIFactory1(ref g,out f)<0 || f==IntPtr.Zero) return v;
  // Both the factory and the adapters are called through raw COM vtable slots. The enumerator at
  // slot 12 takes an index, and the first failure or null adapter ends the loop, with 64 as a hard
  // cap.
  Enumerate076 en=(Enumerate076)Marshal.GetDelegateForFunctionPointer(Slot076(f,12),typeof(Enumerate076));
  for(uint i=0;i<64;i++){IntPtr adapter=IntPtr.Zero;
   try{
    if(en(f,i,out adapter)<0||adapter==IntPtr.Zero)break;
    Desc076 d=(Desc076)Marshal.GetDelegateForFunctionPointer(Slot076(adapter,10),typeof(Desc076));
    // If the description call fails for one adapter, only that adapter is skipped and enumeration
    // goes on.
    Adapter076 x;if(d(adapter,out x)<0)continue;
    // Adapters with either of the two low flag bits set are dropped, and so are adapters with
    // under 256 MiB (268435456 bytes) of dedicated memory.
    if((x.Flags&3)==0&&x.DedicatedVideo.ToUInt64()>=268435456UL)
     v.Add(new Video076{Name=x.Name,Vendor=x.Vendor,Bytes=x.DedicatedVideo.ToUInt64()});
   }finally{if(adapter!=IntPtr.Zero)Marshal.Release(adapter);} }
 }catch(Exception){v.Clear();}finally{if(f!=IntPtr.Zero)Marshal.Release(f);}
 return v;
}

/// <summary>
/// Round-trips the value through JSON, so the result shares no serialized member with p and Trim076
/// can change it freely.
/// </summary>
private static GraphicsPrefs Clone076(GraphicsPrefs p){JavaScriptSerializer j=new JavaScriptSerializer();return j.Deserialize<GraphicsPrefs>(j.Serialize(p));}
/// <summary>
/// Rounds halves upward, for example 2.5 to 3, unlike Math.Round's default banker's rounding.
/// </summary>
private static int Round076(double v){return (int)Math.Floor(v+.5);}
/// <summary>
/// Converts bytes to hundredths of a GiB. For 8 GiB, 8589934592 × 100 / 1073741824 gives 800.
/// </summary>
private static int Capacity076(ulong bytes){return Round076(bytes*100.0/1073741824.0);}
/// <summary>
/// Keeps 88% of capacity as the target. 8 GiB gives Round076(704.0) = 704, and 12 GiB gives 1056.
/// </summary>
private static int Budget076(ulong bytes){return Round076(Capacity076(bytes)*.88);}
private static int Estimate076(FitState076 s,uint vendor){
 GraphicsPrefs p=s.P;
 string[] sz=OutputSize(p).Split('x');int w,h;
 // Returns -1 for an unparseable or out-of-range output size. -1 is below any positive budget, so
 // Trim076 then changes nothing.
 if(sz.Length!=2||!int.TryParse(sz[0],out w)||!int.TryParse(sz[1],out h)||w<=0||h<=0||w>65535||h>65535)return -1;
 double pixels=(double)w*h;
 // Piecewise cost in hundredths of a GiB: 0 up to 1920x1080, rising linearly to 50 at 2560x1440,
 // then 60 more by 3840x2160. For 3840x2160 that is 50 + Round076(4608000 × 60 / 4608000) = 110.
 int scale=pixels<=3686400.0?Round076(Math.Max(0,pixels-2073600.0)*50.0/1612800.0):50+Round076((pixels-3686400.0)*60.0/4608000.0);
 // With Upscaler "auto", the engine and the mode come from the INI text, and an empty or default
 // value falls back by vendor: DLSS for 0x10DE (NVIDIA), FSR otherwise.
 string eng=p.Upscaler=="auto"?IniValue(s.Ini??"","upscaler"):p.Upscaler;
 if(eng==""||eng=="default"||eng=="auto")eng=vendor==0x10DEu?"dlss":"fsr";
 bool nvidia=vendor==0x10DEu, dlss=nvidia&&eng=="dlss";
 int n=(p.Profile=="X"?570:540)+scale;
 if(dlss&&s.RR)n+=90;
 // Neural rendering and frame warp are counted only on NVIDIA with upscaling on. Ray
 // reconstruction additionally needs the DLSS engine.
 if(nvidia&&eng!="off"&&s.NR)n+=80;
 n+=p.FG=="2x"?45:p.FG=="3x"?60:p.FG=="4x"?75:0;
 if(nvidia&&eng!="off"&&s.Warp){
  // Warp adds its 25 only when frame generation is off or is driven by DLSS.
  bool gen=p.FG!="off"&&((p.Generator=="auto"&&dlss)||p.Generator=="dlss");
  if(p.FG=="off"||gen)n+=25;
 }
 if(dlss){
  string q=p.Upscaler=="auto"?IniValue(s.Ini??"","upscaler_mode"):p.Quality;
  if(q==""||q=="default"||q=="auto")q=p.Profile=="S"?"quality":"performance";
  // "native" is downgraded to quality when NativeSize reports false, so it is charged 15 instead
  // of 45.
  if(q=="native"&&!NativeSize(p))q="quality";
  n+=q=="quality"?15:q=="ultra quality"?30:q=="native"?45:0;
 }
 return n;
}

private FitState076 ReadFit076(){
 string ini=ReadText(QuickPath()),pref=ReadText(PlusPrefsFile());
 GraphicsPrefs p=Clone076(Extra());
 string rr=IniValue(pref,"rr");
 // An "off" preference always wins. An "on" preference counts only with an explicit DLSS upscaler
 // and the DLSS library present; otherwise the INI's ray_reconstruction key decides. The raw texts
 // are kept so WriteFit076 can detect later edits.
 return new FitState076{P=p,Ini=ini,Prefs=pref,ProfileText=ReadText(PortableProfile("VODKA")),
  RR=rr!="off"&&((rr=="on"&&p.Upscaler=="dlss"&&Has("dlss","nvngx_dlssd.dll"))||IniValue(ini,"ray_reconstruction")=="on"),
  NR=IniValue(ini,"neural_rendering")=="on",Warp=IniValue(ini,"frame_warp")=="on"};
}

private static FitState076 Trim076(FitState076 s,Video076 v){
 FitState076 n=s.Copy();
 int target=Budget076(v.Bytes);
 // Settings already under the target come back unchanged, still as a copy.
 if(target<=0||Estimate076(n,v.Vendor)<target)return n;
 // Order matters: the cheapest-to-lose features go first and the profile drop comes last. The
 // quality step is skipped for "off" and "auto", because auto mode reads its quality from the INI
 // instead.
 Action[] steps={
  () => n.NR=false,
  () => n.RR=false,
  () => n.Warp=false,
  () => n.P.FG="off",
  () => {if(n.P.Upscaler!="off"&&n.P.Upscaler!="auto")n.P.Quality="performance";},
  () => n.P.Profile="S"
 };
 foreach(Action apply in steps){
  int before=Estimate076(n,v.Vendor);
  // Stops as soon as the estimate is below target. After the last step nothing rechecks, so the
  // result can still exceed the budget.
  if(before<target)break;
  FitState076 saved=n.Copy();
  apply();
  // Reverts any step that changes the output size or does not lower the estimate, for example a
  // profile drop whose default quality costs more. With 8 GiB and 875: NR off gives 795, RR off
  // gives 705, Warp off gives 680 (below 704), and the loop stops there.
  if(OutputSize(n.P)!=OutputSize(s.P)||Estimate076(n,v.Vendor)>=before)n=saved;
 }
 return n;
}

/// <summary>
/// Formats hundredths as GiB with two decimals, for example 704 becomes "7.04".
/// </summary>
private static string G076(int hundredths){return (hundredths/100.0).ToString("0.00");}
/// <summary>
/// Compares field by field and returns an empty string when nothing differs. The labels read "OFF"
/// and "Performance" because Trim076 only ever moves settings in those directions.
/// </summary>
private static string FitChanges076(FitState076 a,FitState076 b){
 List<string> rows=new List<string>();
 if(a.NR!=b.NR)rows.Add("DLSS 5 → OFF");
 if(a.RR!=b.RR)rows.Add("Ray Reconstruction → OFF");
 if(a.Warp!=b.Warp)rows.Add("Reflex 2 + Frame Warp → OFF");
 if(a.P.FG!=b.P.FG)rows.Add(GXLang.S("Generación de fotogramas","Frame generation","Geração de quadros")+" → OFF");
 if(a.P.Quality!=b.P.Quality)rows.Add(GXLang.T("Calidad")+" → "+GXLang.S("Rendimiento","Performance","Desempenho"));
 if(a.P.Profile!=b.P.Profile)rows.Add("Series "+a.P.Profile+" → Series "+b.P.Profile);
 return string.Join("\n",rows.ToArray());
}

private void WriteFit076(FitState076 before,FitState076 after,bool restore=false){
 IdleMotors();
 // Refuses while another operation is running, and throws before any file is touched.
 if(!Fit076||busy||checking||scanning)throw new IOException("VODKA 0.7.6");
 JavaScriptSerializer js=new JavaScriptSerializer();
 FitState076 cur=ReadFit076();
 // Stale-state guard: if any file or the profile changed since the assistant read them, nothing is
 // written.
 if(cur.ProfileText!=before.ProfileText||cur.Ini!=before.Ini||cur.Prefs!=before.Prefs||js.Serialize(cur.P)!=js.Serialize(before.P))
  throw new IOException(GXLang.S("Los ajustes cambiaron. Abre el asistente de nuevo.","Settings changed. Reopen the assistant.","As configurações mudaram. Reabra o assistente."));
 string ini=before.Ini,pref=before.Prefs;
 if(before.NR!=after.NR)ini=SetIniValue(ini,"neural_rendering",after.NR?"on":"off");
 if(before.Warp!=after.Warp)ini=SetIniValue(ini,"frame_warp",after.Warp?"on":"off");
 if(before.RR!=after.RR){ini=SetIniValue(ini,"ray_reconstruction",after.RR?"on":"off");pref=SetQuickPref(pref,"rr",after.RR?"on":"off");}
 // Restore mode writes back the raw texts held in after, which lets an earlier snapshot be
 // reinstated exactly.
 if(restore){ini=after.Ini;pref=after.Prefs;}
 string ip=QuickPath(),pp=PlusPrefsFile(),prof=PortableProfile("VODKA");
 string[] paths={ip,pp,prof},next={ini,pref,js.Serialize(after.P)};
 // Every path is checked and its old contents captured before the first write, so a linked file
 // aborts the whole operation with nothing changed. A null entry marks a file that did not exist.
 string[] old=paths.Select(p =>{
  Guard(p);if(File.Exists(p)&&Reparse(p))throw new IOException("Linked configuration: "+p);
  return File.Exists(p)?File.ReadAllText(p):null;
 }).ToArray();
 bool[] wrote=new bool[3];
 try{
  for(int i=0;i<paths.Length;i++){
   // Skips files whose new contents equal the snapshot, so unchanged files get neither a backup
   // nor a rewrite.
   if(i==0&&ini==before.Ini)continue;if(i==1&&pref==before.Prefs)continue;if(i==2&&js.Serialize(before.P)==next[2])continue;
   Directory.CreateDirectory(Path.GetDirectoryName(paths[i]));
   // The previous contents are saved beside the target with a ".gx-vram-backup" suffix before the
   // target is overwritten.
   if(old[i]!=null)AtomicText(paths[i]+".gx-vram-backup",old[i],false);
   AtomicText(paths[i],next[i],false);wrote[i]=true;
  }
 }catch{
  // Rolls back in reverse order, only for files this call wrote. A file that did not exist before
  // is deleted, and any other is rewritten with its old text. The original exception is then
  // rethrown.
  for(int i=paths.Length-1;i>=0;i--)
   if(wrote[i]){if(old[i]==null)File.Delete(paths[i]);else AtomicText(paths[i],old[i],false);}
  throw;
 }
 // In-memory state is updated only after every write succeeded.
 extras["VODKA"]=Clone076(after.P);profile=after.P.Profile;notice="";quickStamp=null;Refresh();
}

private void VramDialog076(){
 if(!Fit076||busy||checking||scanning)return;IdleMotors();
 // Only a non-empty detection is cached, so a failed detection is retried the next time the dialog
 // opens.
 List<Video076> videos=videoCache??Detect076();
 if(videos.Count>0)videoCache=videos;
 if(videos.Count==0){Info(GXLang.S("No se pudo detectar la VRAM dedicada mediante DXGI. No se cambiará el perfil.","DXGI could not detect dedicated VRAM. The profile will not change.","Não foi possível detectar a VRAM dedicada via DXGI. O perfil não será alterado."));return;}
 using(MemoryPanel p=new MemoryPanel(this,videos))p.ShowDialog(win);
}

private class TimedClient : WebClient {
  /// <summary>
  /// Connection and read/write timeouts are both 12 seconds, and HTTP redirects are not followed.
  /// </summary>
  protected override WebRequest GetWebRequest(Uri address) {
    WebRequest request = base.GetWebRequest(address);
    request.Timeout = 12000;
    HttpWebRequest http = request as HttpWebRequest;
    if (http != null) {
      http.ReadWriteTimeout = 12000;
      http.AllowAutoRedirect = false;
    }
    return request;
  }
}

private partial class Window : Form {
  private GXLauncher a;
  private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }; private int pressed; private string pressedName;
  /// <summary>
  /// Call this whenever busy, playing, visibility or the window state changes. The timer runs only
  /// while busy, not playing, and shown unminimized.
  /// </summary>
  public void SyncProgress() {
    timer.Enabled = a.busy && !a.playing && Visible &&
      WindowState != FormWindowState.Minimized;
  }
}

private static string[] knownZip = {
  "C8AD9FE90938B6AD6D34B4731242C82A784F9336A2F5AEF1C100BB2020B69EC4",
  "646510D49837CAD8B7EFC6ADB5B48A7E1ABCAD36DA95A07BEE05CDE66E6DD7A8",
  "CC0A6FC2A5E7551D432A38A36B60C4F24F2ACA9F9630CE2B7064AAB55F50FA50"
};
private static readonly string[] Modes062 = {"Auto","1280x720","1280x800","1664x936","1680x1050","1920x1080","1920x1200","2560x1440","2560x1600","3840x2160","3840x2400"};


private static void Tests076(){
 Assert(V74("0.7.6") && NR73("0.7.6") && PerfCount("0.7.6")==7,"Funciones 075 conservadas en 076");
 Assert(!V74("0.7.7") && Allowed(NrScales("0.7.6"),"25%"),"Compatibilidad explicita 076");
 FitState076 s=new FitState076{P=new GraphicsPrefs{Profile="X",Resolution="1920x1080",Upscaler="dlss",Quality="quality",FG="off"}};
 // 570 for profile X, plus 0 for 1080p, plus 15 for DLSS quality, gives 585.
 Assert(Estimate076(s,0x10DEu)==585,"Modelo 076: X 1080p calidad");
 s.P.Resolution="2560x1440";s.RR=true;s.NR=true;s.Warp=true;s.P.FG="2x";
 // 570 + 50 (1440p) + 90 (RR) + 80 (NR) + 45 (2x) + 25 (Warp) + 15 (quality) gives 875.
 Assert(Estimate076(s,0x10DEu)==875,"Modelo 076: 1440p + RR + NR + Warp + FG");
 Video076 eight=new Video076{Vendor=0x10DEu,Bytes=8589934592UL};
 FitState076 trim=Trim076(s,eight);
 // Also checks that trimming leaves the caller's state alone: s keeps NR and 2x.
 Assert(Budget076(eight.Bytes)==704 && Estimate076(trim,eight.Vendor)<704 && s.NR && s.P.FG=="2x","Recorte 8 GiB sin alterar el original");
 eight.Bytes=12884901888UL;
 // 875 is below 1056, the 12 GiB budget, so no change rows are produced.
 Assert(FitChanges076(s,Trim076(s,eight))=="","Sin cambios si cabe en 12 GiB");
 FitState076 amd=new FitState076{P=new GraphicsPrefs{Profile="S",Resolution="Auto",Upscaler="fsr",FG="off"},NR=true,RR=true,Warp=true};
 // On vendor 0x1002, the RTX-only features and the DLSS terms add nothing, so profile S stays at
 // 540 with no resolution cost.
 Assert(Estimate076(amd,0x1002u)==540,"Modelo AMD: no contar funciones RTX");
 FitState076 auto=new FitState076{P=new GraphicsPrefs{Profile="X",Resolution="Auto",Upscaler="auto",FG="off"},Ini="[picture]\r\nupscaler = dlss\r\nupscaler_mode = quality"};
 // 695 = 570 + 110 + 15: the DLSS quality mode is read from the INI because Upscaler is "auto".
 Assert(Estimate076(auto,0x10DEu)==695,"Modelo 4K, configuracion automatica y override INI");
}

private static void PackageTest076(string temp){
 // Runs only when GX_TEST_076 is set. Its value is passed to the install call.
 string old=Environment.GetEnvironmentVariable("GX_TEST_076");if(string.IsNullOrEmpty(old))return;
 ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;GXLauncher trial=new GXLauncher();
 // A fixture game executable is created here; the final assertion checks that it survived
 // untouched.
 trial.root=Path.Combine(temp,"trial076");Write(trial.root,"Game/game_scarlett_master.exe","fixture");
 Package p=trial.VodkaPackage("0.7.6");Assert(StableVodka(p) && p.Version=="0.7.6","Etiqueta y SHA-256 076");
 trial.PlaceEngine(0,p,old,false,CancellationToken.None);string v;
 Assert(Verified("VODKA",trial.VodkaDir(),out v) && v=="0.7.6","Instalacion y contrato binario 076");
 string prev=Environment.GetEnvironmentVariable("GX_TEST_075");
 // The migration part runs only when GX_TEST_075 is also set. It installs 0.7.5, seeds a save,
 // settings, a pipeline cache and a fixture, then swaps in 0.7.6 and checks that the old version
 // sits in the backup directory.
 if(!string.IsNullOrEmpty(prev)){
  GXLauncher s=new GXLauncher();s.root=Path.Combine(temp,"trial075to076");
  Write(s.root,"Game/game_scarlett_master.exe","fixture");Package o=s.VodkaPackage("0.7.5");
  Assert(StableVodka(o) && o.Version=="0.7.5","Etiqueta 075");
  s.PlaceEngine(0,o,prev,false,CancellationToken.None);
  string prevDir=s.VodkaDir(), target=trial.VodkaDir();
  const string saved="data/7952987A/settings.ini", save="data/7952987A/saves/gx-test", pso="cache/pipelines/blobs/01/"+"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
  Write(prevDir,saved,"[picture]\r\nframe_warp = off");Write(prevDir,save,"fixture save");Write(prevDir,pso,"pso");
  WriteDigestFixture(prevDir);
  Preserve(prevDir,target,true,null);string bak=Path.Combine(temp,"backup075to076");
  SwapChecked(prevDir,target,bak,"0.7.6",IdleMotors);
  Assert(Verified("VODKA",prevDir,out v) && v=="0.7.6" && Verified("VODKA",bak,out v) && v=="0.7.5","Migracion 075 a 076 y rollback disponible");
  Assert(File.ReadAllText(Path.Combine(prevDir,save))=="fixture save" && IniValue(ReadText(Path.Combine(prevDir,saved)),"frame_warp")=="off" && Entry(Path.Combine(prevDir,"cache/shaders/00/"+new string('0',62))) && File.ReadAllText(Path.Combine(prevDir,pso))=="pso","Partida, ajustes, VSH5 y PSO conservados 076");
  s.hero.Dispose();
 }
 Assert(File.ReadAllText(Path.Combine(trial.root,"Game","game_scarlett_master.exe"))=="fixture","Game intacta 076");trial.hero.Dispose();
}

private void VodkaPaths(){if(located&&supported[0])MigratePaths();else Info("Falta una instalación compatible.");}
/// <summary>
/// Preset: 30 fps, DLSS quality and 2x frame generation.
/// </summary>
private static void DlssTwoXPreset(GraphicsPrefs x){x.Fps="30";x.Upscaler="dlss";x.Quality="quality";x.FG="2x";}
private static void SeriesSPreset(GraphicsPrefs x){x.Profile="S";x.Fps="40";x.Overlay=true;}
private static void Fps60Preset(GraphicsPrefs x){x.Fps="60";}
private static void Resolution1440Preset(GraphicsPrefs x){x.Resolution="2560x1440";}
private static readonly byte[] purpose=Encoding.ASCII.GetBytes("IXNOMEX/VODKA/stable/1");

private static readonly string[] resolutions={"Auto","1280x720","1920x1080","1920x1200","2560x1440","3440x1440","3840x2160"};
private static readonly string[] displays={"windowed","borderless"};
private static readonly string[] qualities={"quality","balanced","performance"};
private static readonly string[] generations={"off","2x"};
private static readonly NvFile[] NvFiles = {
  new NvFile("dlss","nvngx_dlss.dll","D00B5B0AB29C3CA101B70C3A5ECB3A01B7EF33766A3383A28A18623083E6123E","lib/Windows_x86_64/rel/nvngx_dlss.dll"),
  new NvFile("dlss","LICENSE.txt","D4216E39EBEF5F9B50A6712EBB37BEEB5379862A67733A9999C651F21592AAF0","LICENSE.txt"),
  new NvFile("streamline","sl.interposer.dll","B1D7395AEBD7B9722841D64DCF7433680020B6A8E421F851C16D5BA0C2182EDF","bin/x64/sl.interposer.dll"),
  new NvFile("streamline","sl.common.dll","38EEA3B4209AFC455636EA372B5933D65FCC13BECEC6C84D101DCFC4D8648F75","bin/x64/sl.common.dll"),
  new NvFile("streamline","sl.dlss_g.dll","3ED9538DF724993BEA8A050195A6A78B9C8C8A566D5B05ADE477AAB3C390E90F","bin/x64/sl.dlss_g.dll"),
  new NvFile("streamline","sl.reflex.dll","443577E869352436FF7EC8F4D9C90418D3E95368436CE219261E0F4F07A38122","bin/x64/sl.reflex.dll"),
  new NvFile("streamline","sl.pcl.dll","5698C38E722318681F215C9FE68E45B9BEDD51378ACC699D8EEE26E961E57770","bin/x64/sl.pcl.dll"),
  new NvFile("streamline","nvngx_dlssg.dll","8D59D49B36410DD6B62FEF2503A5871D347415BD85D943FA0848563A95DD50C7","bin/x64/nvngx_dlssg.dll"),
  new NvFile("streamline","license.txt","7B6F23E7D6F3AD6292F9308D2B42CDC3D82AE4E9B2ABB55F230279D83BEDD43D","license.txt"),
  new NvFile("streamline","3rd-party-licenses.md","CB251639994465F31D2178C16ACEDF1FF4F9CEF1C370A09782ED36D4C86C1DCA","3rd-party-licenses.md"),
  new NvFile("streamline","nvngx_dlss.license.txt","3027F23CA5A46DD9CB8183FBD522983A86F64D7DAAC5982912BF9F214671F294","bin/x64/nvngx_dlss.license.txt"),
  new NvFile("streamline","reflex.license.txt","EBF83C07FB3B2939908C3795D887AFDE3161C89A28BA391724EFC784CE1BDABE","bin/x64/reflex.license.txt")
};
private static List<string> results = new List<string>();
private static readonly string[] multipliers={"off","2x","3x","4x"};
private static readonly string[] generatorEngines={"auto","dlss","fsr","xess"};
private static readonly string[] PerfKeys={"LARP_DSTORAGE_PRIORITY","LARP_ADAPTIVE_MIP_LIMITS","LARP_CUT_PSO_PRELOAD","LARP_WARM_SIBLINGS","LARP_PROMOTE_BINDINGS","VODKA_BATCH_DETILE","VODKA_SCOPED_BARRIERS"};
private static readonly string[] ReachSteps={"1.0","1.5","1.9","2.5","3.0","4.0"}, WorkerSteps={"0","5","6","7","8"};
/// <summary>
/// Uses the newest package only if it is stable and at least 0.7.6. Any failure, including an
/// unparsable version, falls back to the fixed 0.7.6 package.
/// </summary>
private Package VodkaInstallPackage() { try { Package p=RecentVodka(); if(StableVodka(p) && new Version(p.Version)>=new Version(0,7,6))return p; } catch(Exception) {} return VodkaPackage("0.7.6"); }
}
