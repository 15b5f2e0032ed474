/*
 * Runs a self-test of the installer logic and holds the install-step helpers it exercises.
 * SelfTest makes a throwaway root in the temp folder and points a fresh GXLauncher at it. It then
 * runs language, GPU routing, config, profile, cache cleaning, ZIP extraction, swap, restore and
 * version checks through Assert and Deny. At the end it writes the collected results beside the
 * executable and returns 0 or 1. TestProgress and RenderTests reuse that instance for progress
 * readings and drawn layouts. RangeTotal, BasePackage, EngineAbsent and AnyEngineAbsent decide what to fetch, DownloadPart
 * downloads a package with one resume-aware retry, and InstallPanel draws install status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web;

partial class GXLauncher {

/// <summary>
/// Returns 1 if an exception escapes the test body, the temp root cannot be deleted or the report
/// cannot be written, and 0 otherwise; messages go into results, which the finally block writes
/// out.
/// </summary>
static int SelfTest() {
    int code = 0; string temp = null;
    // GXLang.Id selects the display language; Spanish text is the key, so Id 1 must map it to
    // English and Id 2 to Portuguese, and Id 0 is restored before the file tests.
    GXLang.Id = 1;
    Assert(GXLang.T("Inicio")=="Home","English");
    GXLang.Id = 2;
    Assert(GXLang.T("Inicio")=="Início","Português");
    GXLang.Id = 0;
    // The folder name has a space and eight random hex characters, so every path test runs with
    // spaces and repeated runs don't share a folder.
    temp = Path.Combine(Path.GetTempPath(), "GALLERA prueba " + Guid.NewGuid().ToString("N").Substring(0,8));
    try {
        Directory.CreateDirectory(temp);
        // Setting root and located directly skips game-folder discovery, so every path the
        // instance derives lands under the temp folder.
        GXLauncher app = new GXLauncher(); app.root = temp; app.located = true;
        Assert(GXLang.Default("en")==1 && GXLang.Default("pt")==2 && GXLang.Default("es")==0 && GXLang.Default("fr")==0,"Idioma inicial");
        Assert(NrFolder("RTX 5070","0.7.2")=="dlss" && NrFolder("RTX 4070","0.7.2")==null && NrFolder("RTX 5070","0.7.1")==null,"NR según versión");
        foreach (string nr in new string[] {"2060","3070","4090"}) Assert(NrFolder("NVIDIA GeForce RTX "+nr,"0.7.3")=="dlss-nr-compat","openNR "+nr);
        Assert(NrFolder("RX 7900","0.7.3")==null && NrFolder("RTX 5070","0.7.3")=="dlss","Rutas GPU");
        // The variable is removed first so a value inherited from the parent environment cannot
        // make the 0.7.2 assertion pass.
        ProcessStartInfo psi = new ProcessStartInfo(); psi.EnvironmentVariables.Remove("VODKA_BATCH_DETILE");
        SetPerf(psi,"0.7.2","VODKA_BATCH_DETILE=1");
        Assert(psi.EnvironmentVariables["VODKA_BATCH_DETILE"]==null,"Sin opciones 073 en 072");
        SetPerf(psi,"0.7.3","VODKA_BATCH_DETILE=1");
        Assert(psi.EnvironmentVariables["VODKA_BATCH_DETILE"]=="1","Detile 073");
        string refDir = Path.Combine(temp,"ref073"), liveDir = Path.Combine(temp,"live073");
        Write(refDir,"a.bin","good"); Write(refDir,"b.toml","good");
        Write(liveDir,"a.bin","bad");
        // Two differences are expected: a.bin has other contents and b.toml is missing from the
        // live folder.
        Assert(CompareTrees(refDir,liveDir)==2,"Detecta shader dañado y auxiliar ausente");
        // After the swap the live folder holds the reference contents and old073 holds what was
        // live before, which is what the next line checks.
        Swap(liveDir, refDir, Path.Combine(temp,"old073"), delegate { });
        Assert(File.ReadAllText(Path.Combine(liveDir,"b.toml"))=="good" && File.ReadAllText(Path.Combine(temp,"old073","a.bin"))=="bad","Restauración de shaders y respaldo");
        GXLang.Id = 1;
        Assert(GXLang.Display("Descargando · 0.7.3")=="Downloading · 0.7.3","Progreso EN");
        GXLang.Id = 2;
        Assert(GXLang.Display("Descargando · 0.7.3")=="Baixando · 0.7.3","Progresso PT");
        GXLang.Id = 0;
        Assert(Assembly.GetExecutingAssembly().GetName().Version.ToString()=="4.4.1.0" && IntPtr.Size==8,"Versión 4.4.1.0 y proceso x64");
        TestVodkaPlus(); Tests076(); TestPlusPanel(temp); TestUpgradeKeepsData(Path.Combine(temp,"migration430")); TestVodkaPackage(temp); PackageTest076(temp);
        // The check on a real 0.7.1 archive only runs when GX_TEST_071 names a file; its hash is
        // verified before extraction, and a single vodka-win64 top folder is stepped into before
        // the layout is inspected.
        string zipPath = Environment.GetEnvironmentVariable("GX_TEST_071");
        if (!string.IsNullOrEmpty(zipPath)) {
            CheckHash(zipPath,Archive071);
            string unpack071=Path.Combine(temp,"zip071"); Directory.CreateDirectory(unpack071); ExtractPackage(zipPath,unpack071,CancellationToken.None,null);
            if (Directory.Exists(Path.Combine(unpack071,"vodka-win64"))) unpack071=Path.Combine(unpack071,"vodka-win64");
            CheckLayout(unpack071); Assert(Inspect("VODKA",unpack071,"0.7.1")=="0.7.1","ZIP oficial 0.7.1, extracción, componentes, comandos y ejecutables");
        }
        // The empty temp root must fail RootOK; after the Game executable fixture is written,
        // choosing the Game folder itself must resolve to its parent.
        Assert(!RootOK(temp),"Raíz incorrecta");
        Assert(typeof(string).GetMethod("Split", new Type[] { typeof(char[]), typeof(StringSplitOptions) })!=null,"Split compatible con .NET Framework 4.8");
        Write(temp,"Game/game_scarlett_master.exe","fixture"); Assert(ResolveRoot(Path.Combine(temp,"Game"))==temp,"Selección directa de Game");
        Assert(RootOK(temp),"Primera instalación con Game y sin motores"); Assert(app.AnyEngineAbsent(),"Detecta componentes ausentes");
        // Trace: "bytes 512-1023/1024" with offset 512 gives first 512 = offset, last 1023 =
        // total-1 and length 1024-512 = 512, so 1024 comes back; the next two headers fail on the
        // last byte and on the offset.
        Assert(RangeTotal("bytes 512-1023/1024",512,512)==1024,"Reanuda desde el byte correcto");
        Deny(delegate { RangeTotal("bytes 0-0/1024",0,1024); },"Rechaza datos superpuestos");
        Deny(delegate { RangeTotal("bytes 0-0/1024",1,0); },"Rechaza rango truncado");
        Assert(StableVodka(BasePackage(0)) && VodkaZipVersion(Archive070)=="0.7.0" && BasePackage(0).Version=="0.7.1" && VodkaZipVersion(BasePackage(0).Digest)=="0.7.1","Referencias históricas 0.7.1 y 0.7.0");
        for (int c=0;c<3;c++) Assert(BasePackage(c).Variant==keys[c] && GitHubAssetUrl(BasePackage(c).Url) && IsSha(BasePackage(c).Digest),"Canal de instalación " + keys[c]);
        // A variant folder that already holds data must not count as absent; the fixture is
        // removed again so later RootOK checks see empty engine folders.
        string exist=Write(temp,"Larp-AMD/data/estado","partida"); Assert(!app.EngineAbsent(2),"Respeta carpeta existente con datos"); File.Delete(exist); Directory.Delete(Path.GetDirectoryName(exist));
        foreach (string k in keys) Directory.CreateDirectory(app.EngineDir(k));
        Assert(RootOK(temp),"Instalación con espacios");
        Deny(delegate { Write(temp,"Una/Dos/Tres/Cuatro/Quinto/GALLERA Port Larp/carpeta/" + new string('a',80) + "/" + new string('b',80) + ".dll","x"); },"Ruta larga rechazada");
        // The fixture has a comment, another key and frame_rate twice; after SetConfigValue
        // exactly one frame_rate line must remain, with the new value.
        string ini=Write(temp,"test.ini","# conserva\r\nframe_rate=40\r\nother=ok\r\nframe_rate=30\r\n"); SetConfigValue(ini,"frame_rate","60"); string res=File.ReadAllText(ini);
        Assert(res.Contains("other=ok") && res.Contains("# conserva") && Regex.Matches(res,"frame_rate=").Count==1 && res.Contains("frame_rate=60"),"INI sin duplicados");
        string legacy=Write(temp,"anterior/data/save","original"); string migrated=Path.Combine(temp,"copia"); CopyTree(Path.GetDirectoryName(legacy),migrated);
        // Migrate must throw while the copy already exists, and neither the source nor the copy
        // may change.
        Deny(delegate { Migrate(temp); },"Migración con conflicto"); Assert(File.ReadAllText(legacy)=="original" && File.ReadAllText(Path.Combine(migrated,"save"))=="original","Migración conserva ambas copias");
        TestMigration(temp);
        app.LoadExtra(); app.Change(SeriesSPreset); app.Select("AMD");
        app.Change(Fps60Preset); app.Select("VODKA");
        app.Change(Resolution1440Preset);
        // Clearing extras and reloading proves each variant profile was written to disk and read
        // back independently of the other two.
        app.extras.Clear(); app.LoadPrefs(); app.LoadExtra(); Assert(app.extras["NVIDIA"].Fps=="40" && app.extras["NVIDIA"].Overlay && app.extras["AMD"].Fps=="60" && app.Extra().Resolution=="2560x1440","Tres perfiles persistentes independientes");
        Deny(delegate { app.Save(app.VodkaDir()); },"Rechazo de escritura sobre directorio");
        string amd=app.EngineDir("AMD"); Write(amd,"data/perfil/save.dat","partida"); Write(amd,"options.ini","abc"); app.BackupLarpPrefs(amd);
        Assert(Directory.GetFiles(Path.Combine(amd,"backups"),"options.ini",SearchOption.AllDirectories).Length==1,"Respaldo de configuración");
        // Renaming the root and reassigning it checks that the derived paths, environment values
        // and game-dir.txt are computed from the current root, not cached.
        string moved=temp+" movido"; Directory.Move(temp,moved); temp=moved; app.root=temp;
        ProcessStartInfo psV=app.VodkaProcess("prepare-shaders \""+Path.Combine(temp,"Game")+"\" --pipelines"); Assert(psV.EnvironmentVariables["LARP_CACHE_DIR"]==Path.Combine(app.VodkaDir(),"cache") && psV.Arguments.Contains("\""+temp) && psV.WorkingDirectory==app.VodkaDir(),"VODKA portable tras mover la raíz");
        app.Select("NVIDIA"); ProcessStartInfo ps=app.Prepare("NVIDIA",true); Assert(ps.Arguments.Contains("--console series-s") && ps.Arguments.Contains("\""+temp) && ps.EnvironmentVariables["LARP_PERF_OVERLAY"]=="mini" && ps.EnvironmentVariables["LARP_PIPELINE_CACHE_DIR"]==Path.Combine(ps.WorkingDirectory,"cache","pipelines") && File.ReadAllText(Path.Combine(ps.WorkingDirectory,"game-dir.txt")).Trim()==Path.Combine(temp,"Game"),"Arranque controlado LarpCity y rutas recalculadas");
        app.Select("VODKA"); Dictionary<string,string> opt=app.Options(); Assert(opt["LARP_RESOLUTION"]=="2560x1440" && opt["LARP_DISPLAY_MODE"]=="windowed" && !opt.ContainsKey("LARP_VSYNC"),"Opciones VODKA y ausencia de VSync inventado");
        // The AMD variant must refuse the dlss upscaler; the value goes back to auto so later
        // option tests start from a valid setting.
        app.Select("AMD"); app.Extra().Upscaler="dlss"; Deny(delegate { app.Prepare("AMD",false); },"AMD rechaza DLSS"); app.Extra().Upscaler="auto";
        // Integer division truncates, so 1/3 reports 33; a zero total, a count above the total,
        // text without the PROGRESS form and an unknown total all yield -1.
        Assert(ParseProgress("PROGRESS 64/100")==64 && ParseProgress("PROGRESS 1/3")==33 && ParseProgress("PROGRESS 0/0")==-1 && ParseProgress("PROGRESS 9/8")==-1 && ParseProgress("cache hit 99%")==-1 && Ratio(200,-1)==-1,"Contadores reales e indeterminados");
        app.LarpLine("pipelines: every queued one is made, the title gets its input"); Assert(app.summary.Contains("Cola inicial") && app.percent==-1,"Señal de fin de cola LarpCity sin inventar porcentaje");
        app.ShaderLine("prepared     5/7 shaders (3 cached, 2 newly translated, 1 pipelines, 2 skipped)"); Assert(app.summary.Contains("5 de 7"),"Preparación parcial");
        string dir=app.EngineDir("AMD");
        string h=new string('c',62),h2=new string('d',62);
        // The test shader is 20 bytes: VSH1, four zero bytes, one 0x04 byte, three zero bytes,
        // DXBC and four zero bytes; the file without that header and the copy under shader-replace
        // must not be counted.
        string good=Write(dir,"cache/shaders/ab/"+h,"VSH1\0\0\0\0\x04\0\0\0DXBC\0\0\0\0"),other=Write(dir,"cache/shaders/ab/"+h2,"otro"),repl=Write(dir,"shader-replace/"+h,"VSH1\0\0\0\0\x04\0\0\0DXBC\0\0\0\0");
        long bytes; List<string> list=Entries(dir,CancellationToken.None,out bytes,null); Assert(bytes==20 && list.Count==1,"Medición exacta de entradas VSH1");
        // Clean must throw when the token is already cancelled, when the folder passed is the
        // shader cache itself, when a listed file is locked, and when a path lies outside the
        // given folder.
        CancellationTokenSource cts=new CancellationTokenSource(); cts.Cancel(); Deny(delegate { Clean(dir,list,cts.Token,delegate{},delegate{}); },"Borrado cancelado");
        Deny(delegate { Clean(Path.Combine(dir,"cache","shaders"),new List<string>(),CancellationToken.None,delegate{},delegate{}); },"Motor activo simulado");
        using (FileStream locked=File.Open(good,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) Deny(delegate { Clean(dir,list,CancellationToken.None,delegate{},delegate{}); },"Archivo bloqueado");
        Deny(delegate { Clean(temp,new List<string> { Path.Combine(temp,"outside75") },CancellationToken.None,delegate{},delegate{}); },"Rechazo fuera de caché");
        // A successful clean reports 100 and removes only the counted entry, leaving the other
        // cache file, the replacement and the save untouched.
        int last=0; Clean(dir,list,CancellationToken.None,delegate(int p) { last=p; },delegate{}); Assert(last==100 && !File.Exists(good) && File.Exists(other) && File.Exists(repl) && File.ReadAllText(Path.Combine(dir,"data/perfil/save.dat"))=="partida","Borrado selectivo sin tocar partidas ni reemplazos");
        // A release candidate is not newer than its final release, and an unreadable version is
        // never treated as newer.
        Assert(!Higher("1.3.1","1.3.1") && Higher("1.3.2","1.3.1") && !Higher("1.3.1-rc.1","1.3.1") && !Higher("1.3.2","?"),"Versiones igual, nueva, candidata y desconocida");
        // A query string or plain HTTP is enough to reject an asset URL.
        Assert(GitHubAssetUrl("https://github.com/skuza-oss/vodka/releases/download/v0.6.1/vodka-win64.zip") && !GitHubAssetUrl("https://evil.example/file") && !OwnAssetUrl("https://ixnomex.example/a.exe?b") && !OwnAssetUrl("http://ixnomex.example/a.exe"),"Orígenes y HTTPS");
        Deny(delegate { RequireSignedPublicKey("30820222300D06092A864886F70D01010105000382020F003082020A0282020100A2E94581353ADE04D22DFB54CEDC2671DE6C9C2698AE43403E3FAA7C52D3A2341D718F7ECEE14CB55E38E0A18F212353DFEC9B60DDFD626A78BB09F6F59A",PublicKey(),"a.zip",new byte[] { 1 }); },"Sin clave o firma válida");
        string zip=Path.Combine(temp,"test.zip"), unpack=Path.Combine(temp,"out"); Directory.CreateDirectory(unpack);
        // Zip rebuilds the archive for each name, so every parent reference, drive path, device
        // name, colon and rooted path is tested on its own.
        foreach (string bad in new string[] { "../escape.txt","C:/raiz","nul.txt","a:b","/fuera","a/../b","..\\escape" }) { Zip(zip,bad); Deny(delegate { ExtractPackage(zip,unpack,CancellationToken.None,null); },"ZIP rechazado " + bad); }
        // The high external-attribute bits set on this entry must make extraction fail.
        using (ZipArchive z=new ZipArchive(File.Create(zip),ZipArchiveMode.Create)) { ZipArchiveEntry e=z.CreateEntry("nombre"); e.ExternalAttributes=unchecked((int)0xA1FF0000); }
        Deny(delegate { ExtractPackage(zip,unpack,CancellationToken.None,null); },"ZIP con enlace simbólico");
        // The two names differ only in case, so on a case-insensitive file system they would
        // collide.
        using (ZipArchive z=new ZipArchive(File.Create(zip),ZipArchiveMode.Create)) { z.CreateEntry("mismo.txt"); z.CreateEntry("MISMO.TXT"); }
        Deny(delegate { ExtractPackage(zip,unpack,CancellationToken.None,null); },"ZIP con nombres duplicados");
        File.WriteAllText(zip,"bad"); Deny(delegate { ExtractPackage(zip,unpack,CancellationToken.None,null); },"ZIP corrupto");
        Zip(zip,"carpeta/prueba.txt"); CancellationTokenSource cancelUnpack=new CancellationTokenSource(); cancelUnpack.Cancel();
        Deny(delegate { ExtractPackage(zip,unpack,cancelUnpack.Token,null); },"Extracción cancelada");
        ExtractPackage(zip,unpack,CancellationToken.None,null); Assert(File.Exists(Path.Combine(unpack,"carpeta","prueba.txt")) && !File.Exists(Path.Combine(temp,"escape.txt")),"Extracción válida");
        string target=Path.Combine(temp,"dest"), old=Path.Combine(temp,"prev"), stage=Path.Combine(temp,"nuevo");
        Write(target,"data/save","original"); Write(target,"a.dll","antigua"); Write(stage,"b.dll","nueva");
        // Preserve first copies the target's data into the staged folder; a callback that throws
        // during the swap must leave the old target in place and no backup folder behind.
        Preserve(target,stage,false,null); Deny(delegate { Swap(target,stage,old,delegate { throw new IOException("interrupción de prueba"); }); },"Fallo inyectado durante sustitución");
        // A completed swap moves the old DLL into the backup only, while the save copied by
        // Preserve reappears in the new target.
        Assert(File.Exists(Path.Combine(target,"a.dll")) && !Directory.Exists(old),"Restauración automática"); Swap(target,stage,old,delegate { }); Assert(File.Exists(Path.Combine(old,"a.dll")) && !File.Exists(Path.Combine(target,"a.dll")) && File.ReadAllText(Path.Combine(target,"data/save"))=="original","Respaldo sin mezclar DLL");
        Assert(OwnCheckWithoutKey(),"Cliente GALLERA inactivo sin clave o clave local presente");
        // A second Start while one is running must be refused; Finish releases the slot for later
        // tests.
        Assert(app.Start("a",true) && !app.Start("b",true),"Serialización de operaciones"); app.Finish();
        string found; Assert(VodkaPair(VHash,VUI,out found) && found=="0.6.1","VODKA 0.6.1 reconocido");
        // Engine and launcher hashes are recognised only as a matching pair, so a 0.6.3 engine
        // with a 0.6.2 launcher gives no version.
        Assert(VodkaPair(Engine063,Launcher063,out found) && found=="0.6.3" && VodkaZipVersion(Archive063)=="0.6.3" && !VodkaPair(Engine063,Launcher062,out found),"VODKA 0.6.3 y rechazo de ejecutables mezclados");
        Assert(VodkaPair(Engine062,Launcher062,out found) && found=="0.6.2","VODKA 0.6.2 reconocido");
        Assert(!VodkaPair(Engine062,VUI,out found) && !VodkaPair(VHash,Launcher062,out found),"Se rechazan las dos mezclas de versiones");
        Assert(!VodkaPair(Engine062,new string('0',64),out found),"Se rechaza una interfaz alterada");
        Assert(VodkaZipVersion(Archive062.ToLowerInvariant())=="0.6.2" && VodkaZipVersion(knownZip[0])=="0.6.1" && VodkaZipVersion(knownZip[1])==null,"Identificación de paquetes locales de VODKA sin red");
        app.RenderTests(temp);
        Deny(delegate { CheckHash(zip,Archive071); },"SHA-256 incorrecto");
        Deny(delegate { RangeTotal("bytes 0-511/1024",0,-1); },"Descarga parcial");
        Assert(Ratio(512,1024)==50,"Progreso de descarga por bytes");
        Assert(RtxFG("GPU: NVIDIA GeForce RTX 5070") && !RtxFG("RTX 3070"),"Detección de RTX 5070 para 2×");
        Assert(NvUrl(new Uri(SlUrl)) && !NvUrl(new Uri("http://github.com/")) && !NvUrl(new Uri("https://github.com.example.org/")),"Restricción de origen NVIDIA");
        // Stable must force the upscaler and frame generation off and the frame rate to 30,
        // overriding the dlss and 2x values set just before.
        app.Select("VODKA"); app.Extra().Upscaler="dlss"; app.Extra().FG="2x"; app.Stable();
        Dictionary<string,string> stable=app.Options(); Assert(stable["LARP_UPSCALER"]=="off" && stable["LARP_FRAME_GENERATION"]=="off" && stable["LARP_FRAME_RATE"]=="30","Estabilidad desactiva escalador y generación explícitamente");
        app.TestSeriesProfiles(temp);
        GXLauncher advanced = new GXLauncher(); advanced.TestAdvancedProfiles(Path.Combine(temp,"Prueba 410"));
        GXLauncher plus = new GXLauncher(); plus.root=Path.Combine(temp,"backup7");
        // VodkaSaveDir gives the save folder and BackupSaves copies it, so the sample slot must appear with
        // the same contents in the snapshot.
        Write(plus.VodkaSaveDir(),"sample/slot.dat","GX7"); string snap=plus.BackupSaves(); Assert(File.ReadAllText(Path.Combine(snap,"sample","slot.dat"))=="GX7","Respaldo VODKA +");
        app.TestProgress(temp);
        // hero is disposed here because the test instance is never shown or closed.
        app.hero.Dispose();
    } catch (Exception ex) { results.Add("ERROR " + ex); code=1; }
    finally { try { Directory.Delete(temp,true); } catch { results.Add("No se pudo limpiar el directorio temporal."); code=1; } try { string protectedPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"GX_SELFTEST.txt"); Guard(protectedPath); File.WriteAllLines(protectedPath,results.ToArray()); } catch { code=1; } }
    // The finally block runs before this return, so cleanup or report failures have already turned
    // code into 1.
    return code;
}
/// <summary>
/// Whenever a total is 0 the meter reports -1 instead of a percentage; with 2,500,000 of 10,000,000
/// bytes it reports 25, which comes from bytes, not from the 3 of 8 file count.
/// </summary>
void TestProgress(string temp) { UpdateMeter m=new UpdateMeter(this,"VODKA"); m.Begin("Contando partidas",""); m.Count(10,0,4200,0,false); Assert(reading.Percent==-1 && reading.Detail.Contains("10 archivos"),"Conteo sin porcentaje inventado");
 m.Begin("Copiando partidas y datos",""); m.Count(3,8,2500000,10000000,false); Assert(reading.Percent==25 && reading.Detail.Contains("3 de 8"),"Porcentaje calculado con bytes de la fase");
 // Drawing page 1 while busy is set only checks that the in-progress screen renders without
 // throwing; busy is cleared again afterwards.
 page=1; busy=true; using (Bitmap bmp=new Bitmap(1440,810)) using (Graphics g=Graphics.FromImage(bmp)) Draw(g,1440,810); busy=false;
 // The two files hold "uno" and "dos", three bytes each, so a complete backup must read 2 of 2
 // files and 6 B of 6 B.
 string src=Path.Combine(temp,"medir1"), dest=Path.Combine(temp,"medir2"); Write(src,"data/a","uno"); Write(src,"data/b","dos"); Directory.CreateDirectory(dest); Preserve(src,dest,false,m); Assert(reading.Percent==100 && reading.Detail.Contains("2 de 2 archivos") && reading.Detail.Contains("6 B de 6 B"),"Respaldo real y archivos verificados");
 string zip=Path.Combine(temp,"medir.zip"); Zip(zip,"prueba.txt"); string unpack=Path.Combine(temp,"medir3"); Directory.CreateDirectory(unpack); ExtractPackage(zip,unpack,CancellationToken.None,m); Assert(reading.Percent==100 && reading.Detail.Contains("1 de 1"),"Extracción medida");
 // Begin must reset the percentage and detail from the previous phase; reading is cleared so no
 // stale value reaches later tests.
 m.Begin("Verificando Direct3D",""); Assert(reading.Percent==-1 && reading.Detail=="","No se arrastra el porcentaje de la fase anterior"); reading=null; }
/// <summary>
/// Three languages, four pages and four widths give 48 renders; each height is width*9/16 with
/// integer division, so 1080 wide is 607 high.
/// </summary>
void RenderTests(string temp) {
    foreach (int lang in new int[] { 0,1,2 }) { GXLang.Id=lang; for(int p=0;p<4;p++) { page=p;
      foreach (int size in new int[] { 1080,1440,1800,2160 }) using (Bitmap bmp=new Bitmap(size,size*9/16)) using (Graphics g=Graphics.FromImage(bmp)) {
         // Fewer than five hit boxes means navigation was not drawn; every ordered pair is then
         // compared, so the first intersection stops the whole run.
         Draw(g,bmp.Width,bmp.Height); if (hits.Count<5) throw new Exception("Navegación ausente");
         foreach (HitBox a in hits) foreach (HitBox b in hits) if (!ReferenceEquals(a,b) && a.rect.IntersectsWith(b.rect)) throw new Exception("Controles superpuestos " + a.name + " / " + b.name);
    } } }
    GXLang.Id=0; Assert(true,"48 renders GDI+ sin superposición entre zonas activas");
}
/// <summary>
/// Accepts only a Content-Range that starts at offset and runs to the last byte of a file no larger
/// than MaxDownload; &amp;&amp; binds tighter than ||, so a negative length skips the length check.
/// </summary>
static long RangeTotal(string header, long offset, long length) {
    // A null header becomes an empty string, and the \A and \z anchors reject any extra text
    // around the range.
    Match m=Regex.Match(header ?? "",@"\Abytes (\d+)-(\d+)/(\d+)\z");
    long first, lastByte, total;
    if (!m.Success || !long.TryParse(m.Groups[1].Value,out first) || !long.TryParse(m.Groups[2].Value,out lastByte) || !long.TryParse(m.Groups[3].Value,out total) || total>MaxDownload || first!=offset || first>lastByte || lastByte!=total-1 || length>=0 && length!=total-first)
        throw new IOException("Rango incompleto.");
    return total;
}
/// <summary>
/// Index 0 gives the 0.7.1 engine archive with Archive071 as its digest, and indexes 1 and 2 give
/// 1.3.1 archives with knownZip[i]; each URL is a GitHub release asset built from the file name.
/// </summary>
static Package BasePackage(int i) {
    string name = i==0 ? "vodka-win64.zip" : i==1 ? "larp-v1.3.1-windows-FULL.zip" : "larp-v1.3.1-amd-windows-amd-FULL.zip";
    return new Package { Variant=keys[i], Name=name, Version=i==0?"0.7.1":"1.3.1", Digest=i==0?Archive071:knownZip[i], Url="https://github.com/" + (i==0?"skuza-oss/vodka/releases/download/v0.7.1/":"larpcity/larp/releases/download/v1.3.1/") + name };
}
/// <summary>
/// A plain file at the variant path counts as present; only a missing or empty folder counts as
/// absent, and Guard runs before either check.
/// </summary>
bool EngineAbsent(int i) {
    string dir=EngineDir(keys[i]); Guard(dir);
    return !File.Exists(dir) && (!Directory.Exists(dir) || Directory.GetFileSystemEntries(dir).Length==0);
}
bool AnyEngineAbsent() {
    // True as soon as one variant not marked supported has an absent folder; any exception, such
    // as from Guard, gives false.
    try { for (int i=0;i<3;i++) if (!supported[i] && EngineAbsent(i)) return true; } catch { }
    return false;
}
void InstallPanel() {
    T("Instalación inteligente",716,155,690,47,28,white,true,false,false);
    T("GTA 6 detectado   ·   Game",718,206,680,31,18,lilac,true,false,false);
    for (int i=0;i<3;i++) {
        // Tiles start at y 258 and step by 101, so with a height of 86 the three rows sit at 258,
        // 359 and 460 with 15 pixels between them.
        int y=258+i*101;
        Box(716,y,693,86,tile,C(1513001),colors[i],15,1f);
        T(i==0?"VODKA":"LarpCity  /  "+keys[i],738,y+12,370,32,20,colors[i],true,false,false);
        T(Path.GetFileName(EngineDir(keys[i])),738,y+45,330,25,15,dim,false,false,false);
        T(installStates[i],1065,y+20,320,42,17,white,true,true,false);
    }
    T("Los ajustes se abrirán al terminar. Puedes cancelar y continuar después.",720,584,673,78,17,dim,false,false,false);
}
void DownloadPart(Package p, string part, CancellationToken token) {
    Guard(part);
    // A partial file that already matches the digest counts as downloaded and needs no network
    // access.
    if (File.Exists(part) && Match(part,p.Digest.ToUpperInvariant())) return;
    // Any failure on the second attempt is rethrown, so the loop ends only by returning or
    // throwing.
    for (int attempt=0;attempt<2;attempt++) {
        long from=File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial file already at or above the size limit cannot be resumed, so it is deleted
        // and the download starts from byte 0.
        if (from>=MaxDownload) { File.Delete(part); from=0; }
        Stopwatch sw=Stopwatch.StartNew();
        try {
            Download(p.Url,part,p.Digest,true,delegate(long n, long total) {
                // A byte count below the starting offset means the transfer started over, so the
                // speed baseline is reset to 0.
                if (n<from) from=0;
                // Speed is bytes since the start over elapsed time with a 0.05 s floor; 1 MB after
                // 0.5 s shows 2 MB/s, and the floor keeps the first callbacks from dividing by
                // zero.
                reading=new WorkReading("Descargando · " + p.Variant, Volume(n) + (total>0 ? " de " + Volume(total) : "") + " · " + Volume((long)((n-from)/Math.Max(0.05,sw.Elapsed.TotalSeconds))) + "/s", Ratio(n,total));
            },token,true);
            return;
        } catch (WebException ex) {
            // Only status 416 on the first attempt is retried; the response is disposed before the
            // exception is rethrown or the loop continues.
            using (HttpWebResponse response=ex.Response as HttpWebResponse)
                if (response==null || response.StatusCode!=HttpStatusCode.RequestedRangeNotSatisfiable || attempt>0) throw;
        } catch (IOException) {
            // An I/O failure is retried only when it interrupted a resume from a non-zero offset
            // on the first attempt and no cancellation was requested.
            if (attempt>0 || from==0 || token.IsCancellationRequested) throw;
        }
        // The partial file is deleted so the retry starts from byte 0 rather than the offset that
        // just failed.
        if (File.Exists(part)) File.Delete(part);
    }
}
}
