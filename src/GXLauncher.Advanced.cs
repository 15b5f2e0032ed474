/*
 * Holds the launcher's advanced VODKA features: frame-generation and MFG rules, preset profiles,
 * verified engine installation, pipeline-cache reuse, and the neural-rendering and
 * performance-test dialog. Graphics choices flow through GraphicsPrefs. Generator, GenerationModes
 * and CheckGenerator decide which generation multipliers a detected GPU may use, and the buttons
 * and profiles write changes back through Change. PlaceEngine validates a downloaded package,
 * extracts it into a temporary folder and checks it before swapping it in. AdvancedDialog reads
 * settings.ini and GX-VodkaPerformance.ini once and refuses to save if either file changed while
 * the dialog was open.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal partial class GXLauncher {
    /// <summary>
    /// Advanced rules apply only to the VODKA GPU key once Ready7 holds; otherwise the upscaler
    /// alone picks the generator.
    /// </summary>
    bool Advanced { get { return gpu=="VODKA" && Ready7; } }
    /// <summary>
    /// VODKA also accepts the saved values "auto" and "20" even when ValidFps rejects them.
    /// </summary>
    static bool SavedFps(string k, string f) { return ValidFps(f) || (k == "VODKA" && (f == "auto" || f == "20")); }
    /// <summary>
    /// VODKA checks FG against the wider multipliers list and also requires a known generator
    /// engine; other keys check FG against generations only.
    /// </summary>
    static bool SavedGeneration(string k, GraphicsPrefs p) { return Allowed(k == "VODKA" ? multipliers : generations, p.FG) && (k != "VODKA" || Allowed(generatorEngines, p.Generator)); }
    /// <summary>
    /// In advanced mode an explicit generator wins; "auto", or non-advanced mode, falls back to the
    /// chosen upscaler.
    /// </summary>
    string Generator(GraphicsPrefs p) { return Advanced && p.Generator != "auto" ? p.Generator : p.Upscaler; }
    bool DlssFG(GraphicsPrefs p) { return p.FG != "off" && Generator(p) == "dlss"; }
    /// <summary>
    /// MFG is needed for DLSS generation when RtxFG rejects the hardware, or when anything beyond
    /// 2x is asked on a name without "RTX 5xxx". Example: "RTX 5080" at 3x needs no MFG if RtxFG
    /// accepts it, but another RTX that RtxFG accepts at 3x does.
    /// </summary>
    bool NeedsMfg(GraphicsPrefs p) { return DlssFG(p) && (!RtxFG(hardware) || (p.FG != "2x" && !Regex.IsMatch(hardware ?? "", @"\bRTX\s*5\d{3}\b", RegexOptions.IgnoreCase))); }
    /// <summary>
    /// Prefers the library copy and falls back to the game's bin/mfg folder; the returned path may
    /// not exist.
    /// </summary>
    string MfgPath() { string f=Lib("mfg", "MFGUnlocker.dll"); return File.Exists(f) ? f : Path.Combine(root, "Game", "bin", "mfg", "MFGUnlocker.dll"); }
    /// <summary>
    /// Accepts the DLL only if it exists, is not a reparse point and its hash equals MfgHash
    /// (case-insensitive). Callers rely on the exception to stop before MFG is enabled.
    /// </summary>
    string VerifiedMfg() { string f=MfgPath(); Guard(f);
        if(!File.Exists(f) || Reparse(f) || !string.Equals(Hash(f), MfgHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Instala MFG-Unlocker 1.7.3 en VODKA original → Componentes. No se encontró la DLL verificada en mfg.");
        return f; }
    /// <summary>
    /// Throws a user-facing error for engine and multiplier combinations the hardware cannot run;
    /// returns at once outside advanced mode or with FG off.
    /// </summary>
    void CheckGenerator(GraphicsPrefs p) {
        if(!Advanced || p.FG=="off") return;
        string engine=Generator(p);
        if(engine=="dlss") {
            if(!Rtx) throw new IOException("El generador DLSS requiere una RTX detectada.");
            if(NeedsMfg(p) && !p.Mfg) throw new IOException("Activa MFG 1.7.3 para esta combinación de RTX y generación.");
            // Even when MFG is not strictly needed, an enabled MFG flag still requires the
            // verified DLL.
            if(p.Mfg) VerifiedMfg();
        } else if(p.FG!="2x" && !(engine=="xess" && Regex.IsMatch(hardware ?? "", @"\bArc\b", RegexOptions.IgnoreCase))) throw new IOException("FSR admite 2×. XeSS admite hasta 4× en Intel Arc. En RTX elige DLSS para 3× o 4×.");
    }
    /// <summary>
    /// Mfg is computed last because NeedsMfg reads the FG and Generator values set just before it.
    /// </summary>
    void MaxSmoothness(GraphicsPrefs p) { p.Profile="S"; p.Resolution="Auto"; p.Upscaler="dlss"; p.Quality="balanced"; p.FG="3x"; p.Generator="dlss"; p.Fps="60"; p.Mfg=NeedsMfg(p); }
    /// <summary>
    /// Profile names are matched by exact display text, so they must stay identical to the strings
    /// listed in AdvancedButtons.
    /// </summary>
    void ApplyProfile(string name) {
        if(name=="VODKA original") Original("VODKA"); else if(name=="Estabilidad") Stable();
        else if(name=="Calidad · DLAA") ApplyNvidia(false);
        else if(name=="Fluidez · 2×") ApplyNvidia(true);
        else if(name=="Máxima fluidez · 3×") { Change(MaxSmoothness); if(Extra().Mfg && !File.Exists(MfgPath())){Change(delegate(GraphicsPrefs x){x.Mfg=false;});Info("Perfil guardado. Pulsa MFG · Instalar y, después de instalarlo en Componentes, activa MFG en GX.");} else if(Extra().Mfg) CheckGenerator(Extra()); }
    }
    /// <summary>
    /// Draws the generator, MFG and profile buttons. quick picks the compact layout coordinates,
    /// and ok=false draws them without actions.
    /// </summary>
    void AdvancedButtons(GraphicsPrefs p, bool ok, bool quick) {
        int y=quick ? 460 : 558;
        // Without an RTX only auto, FSR and XeSS are offered. After a pick, FG resets to off if
        // the new engine's GenerationModes no longer contain it.
        Button("Generador · "+ES(p.Generator)+" ▾", quick ? 887 : 731, y, quick ? 260 : 212, 40, ok ? new Action(delegate() { Menu(Rtx ? generatorEngines : new string[]{"auto", "fsr", "xess"}, delegate(string v){ p.Generator=v; if(!Allowed(GenerationModes(p), p.FG)) p.FG="off"; }, quick ? 887 : 731, y + 40, false, false); }) : null, false);
        // found is sampled when the button is drawn; the click handler checks the file again
        // before enabling MFG.
        bool found=File.Exists(MfgPath());
        Button(!found ? "MFG · Instalar" : p.Mfg ? "MFG 1.7.3 · Sí" : "MFG · No", quick ? 1155 : 952, y, quick ? 245 : 193, 40,
            ok && Rtx ? new Action(delegate(){ if(found && p.Mfg) Change(delegate(GraphicsPrefs x){x.Mfg=false;}); else { if(!File.Exists(MfgPath())) { Info("En Componentes instala MFG-Unlocker 1.7.3. Cierra VODKA y vuelve a activar MFG en GX."); Original("VODKA"); return; } VerifiedMfg(); Change(delegate(GraphicsPrefs x){x.Mfg=true;}); } }) : null, p.Mfg && found != false);
        var list=new List<string>();
        // The profiles offered depend on the detected card: the 3x and DLAA presets need Rtx, the
        // 2x preset needs RtxFG, and Estabilidad and VODKA original are always listed.
        if(Rtx) list.Add("Máxima fluidez · 3×");
        if(RtxFG(hardware)) list.Add("Fluidez · 2×");
        if(Rtx) list.Add("Calidad · DLAA");
        list.Add("Estabilidad"); list.Add("VODKA original");
        // The width of 1400-px keeps the button's right edge at x=1400 in both layouts; its y
        // stays at 558 even in quick mode.
        int px=quick ? 1192 : 1154; Button("Perfiles · VODKA ▾", px, 558, 1400-px, 40, ok ? new Action(delegate(){ Menu(list.ToArray(), ApplyProfile, px, 598, false, false); }) : null, true, 16);
    }
    /// <summary>
    /// Installs or repairs the engine variant keys[i] from a downloaded zip. Every validation
    /// happens inside a private temporary folder before Swap or SwapChecked replaces the live
    /// folder, and that folder is removed in finally.
    /// </summary>
    void PlaceEngine(int i, Package p, string zip, bool repair, CancellationToken token) {
    string variant=keys[i];
    string old=EngineDir(variant); string id=Guid.NewGuid().ToString("N");
    string tmp=Path.Combine(root, ".gx4-"+id.Substring(0,10));
    Guard(zip);Guard(tmp);Guard(old);
    // Rejects the package unless it is non-experimental, matches this variant, carries a SHA-256
    // digest and a GitHub asset URL, and is either StableVodka (i==0) or has exactly the known
    // digest for its slot.
    if(!RootOK(root)||p.Experimental||p.Variant!=variant||!IsSha(p.Digest)
       ||!GitHubAssetUrl(p.Url)||(i==0?!StableVodka(p):!string.Equals(p.Digest,knownZip[i],
       StringComparison.OrdinalIgnoreCase))) throw new IOException("Paquete incompatible.");
    // The random ten-character suffix should be unused; an existing entry aborts rather than
    // mixing with foreign files.
    if(Directory.Exists(tmp)||File.Exists(tmp))throw new IOException("Temporal ocupado.");
    Directory.CreateDirectory(tmp);
    UpdateMeter meter=new UpdateMeter(this, variant);
    try {
        string extract=Path.Combine(tmp, "u"); Directory.CreateDirectory(extract);
        // The zip stays open with FileShare.Read while it is hashed and extracted, so writers are
        // locked out between the check and the read.
        using(File.Open(zip, FileMode.Open, FileAccess.Read, FileShare.Read)){meter.Begin("Comprobando SHA-256", "");CheckHash(zip, p.Digest);
        ExtractPackage(zip, extract, token, meter);}
        // Packages may wrap their files in a known top folder; if it is absent, the extraction
        // root is used.
        string src=Path.Combine(extract, i==0 ? "vodka-win64" : "Larp");
        if(!Directory.Exists(src)) src=extract;
        meter.Begin("Verificando compatibilidad", "");
        if(i==0) {
            // A package must not bring its own ticket file. One is issued locally only after
            // CheckLayout passes, for digests VodkaZipVersion does not know.
            if(File.Exists(Path.Combine(src, TicketFile)))throw new IOException("Registro inesperado.");
            if(VodkaZipVersion(p.Digest)==null) {CheckLayout(src);IssueTicket(src,p);}
        }
        string pending=Inspect(variant, src, p.Version); string installed;
        // The version Inspect expects must equal the one Verified reads back, or the extracted
        // tree is rejected.
        if(!Verified(variant, src, out installed) || pending!=installed) throw new IOException("Motor incompatible.");
        IdleMotors(); token.ThrowIfCancellationRequested();
        bool existing=EngineAbsent(i);
        if(!existing) {
            // In this branch work continues only in repair mode when the old tree fails
            // verification; otherwise the current install is kept untouched.
            if(!repair || Verified(variant, old, out installed)) throw new IOException("Se conservó la instalación existente.");
            // For VODKA, saves are backed up before Preserve carries data from the old folder into
            // the new tree.
            if(i==0 && Directory.Exists(VodkaSaveDir()))BackupSaves();
            Preserve(old, src, i==0, meter);
        }
        EnsureEngineFolders(src);
        if(i!=0) { AtomicText(Path.Combine(src, "game-dir.txt"), Path.Combine(root, "Game"), false);
            // Non-VODKA variants get their game directory written, and a default frame_rate only
            // when options.ini is missing, so existing options are kept.
            if(!File.Exists(Path.Combine(src, "options.ini"))) SetConfigValue(Path.Combine(src, "options.ini"), "frame_rate", i==1 ? nvFps : amdFps); }
        string backup=Path.Combine(BackupFolder(root, "GX-Motor-Backups"), variant+"-"+id);
        token.ThrowIfCancellationRequested(); IdleMotors();
        // Engines are idled again and the destination is checked again, because the state may have
        // changed during the long extract and verify steps.
        if(!repair && !EngineAbsent(i))throw new IOException("El destino cambió.");
        meter.Begin("Instalando", "");
        if(i==0)SwapChecked(old,src,backup,pending,new Action(IdleMotors));else Swap(old,src,backup,new Action(IdleMotors));
    } finally { if(Directory.Exists(tmp))Directory.Delete(LocalTree(tmp),true); }
}
    /// <summary>
    /// Accepts a pipeline-cache file only if it is 1 byte to 512 MiB and has a recognised path and,
    /// for binary files, the expected 8-byte header.
    /// </summary>
    static bool PipelineFile(string relative, string file) {
        relative=relative.Replace('\\', '/');
        long length=new FileInfo(file).Length;
        if(length==0 || length>536870912L) return false;
        if(Regex.IsMatch(relative, @"\Ablobs(?:-[0-9a-f]{16})?/[0-9a-f]{2}/[0-9a-f]{30}\z")) return true;
        if(relative=="drawn-pipelines.txt" || relative=="quad-pipelines.txt") return true;
        string magic=relative=="created-pipelines.bin" ? "VICPSOS1" : relative=="created-shaders.bin" ? "VICPSHD1"
            : Regex.IsMatch(relative, @"\Ablobs(?:-[0-9a-f]{16})?/warm-manifest-v2-[0-9a-f]{64}\.bin\z") ? "VICMAN02" : null;
        if(magic==null) return false;
        using(var reader=new BinaryReader(File.OpenRead(file))) {
            if(Encoding.ASCII.GetString(reader.ReadBytes(8))!=magic) return false;
            if(magic!="VICMAN02") return true;
            // A manifest is 8 header bytes, 32 hash bytes, then 32-byte records. Example: 104
            // bytes gives (104-40)%32==0 with two records. The 32 bytes, as lowercase hex, must
            // appear in the file name.
            return length>=40 && (length-40)%32==0 && relative.Contains(BitConverter.ToString(reader.ReadBytes(32)).Replace("-", "").ToLowerInvariant());
        }
    }
    /// <summary>
    /// Copies reusable graphics-cache files from one engine tree to another in two passes, scan
    /// then copy, so the meter knows the totals. It returns how many files were copied.
    /// </summary>
    static int ReusePipelines(string from, string to, UpdateMeter meter=null) {
        string source=Path.Combine(from, "cache", "pipelines"), target=Path.Combine(to, "cache", "pipelines");
        Guard(source); Guard(target);
        if(!Directory.Exists(source)) return 0;
        var found=new List<string>(); long total=0, copied=0;
        if(meter!=null) meter.Begin("Revisando caché de gráficos", "");
        var pending=new Stack<string>(); pending.Push(source);
        while(pending.Count>0) {
            string folder=pending.Pop(); Guard(folder);
            foreach(string entry in Directory.EnumerateFileSystemEntries(folder)) {
                string relative=entry.Substring(source.Length+1);
                // Entries whose source or target path would reach 248 characters are skipped
                // instead of failing the copy.
                if(entry.Length>=248 || Path.Combine(target, relative).Length>=248) continue;
                Guard(entry);
                // Only blobs folders, optionally with a 16-hex suffix, and their two-hex
                // subfolders are descended; other directories are ignored.
                if(Directory.Exists(entry)) { if(Regex.IsMatch(relative.Replace('\\', '/'), @"\Ablobs(?:-[0-9a-f]{16})?(?:/[0-9a-f]{2})?\z")) pending.Push(entry); }
                else if(PipelineFile(relative, entry)) { found.Add(relative); total+=new FileInfo(entry).Length; if(meter!=null) meter.Count(found.Count, 0, total, 0, false); }
            }
        }
        int count=0;
        if(meter!=null) meter.Begin("Conservando caché de gráficos", "");
        foreach(string relative in found) {
            string origin=Path.Combine(source, relative), copy=Path.Combine(target, relative);
            Guard(origin); Guard(copy);
            // Existing target files are never overwritten, so the new tree's own cache wins and
            // reruns copy nothing twice.
            if(File.Exists(copy)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(origin, copy, false);
            copied+=new FileInfo(copy).Length; count++;
            if(meter!=null) meter.Count(count, found.Count, copied, total, false);
        }
        return count;
    }
    /// <summary>
    /// Extracts one neural-rendering DLL from a hash-checked archive into output. The folder
    /// argument picks the entry and the expected final hash.
    /// </summary>
    static void ExtractNR(string archive, string output, string folder, CancellationToken token) {
        Guard(archive); Guard(output);
        using(var stream=File.OpenRead(archive)) {
            CheckLength(stream.Length, SizeNR); CheckHash(archive, ArchiveNR);
            using(var zip=new ZipArchive(stream, ZipArchiveMode.Read)) {
                var entry=zip.GetEntry(folder=="dlss" ? "OptiScaler/streamline/nvngx_dlssnr.dll" : NrFile);
                if(entry==null || entry.Length<1 || entry.Length>276162560L) throw new IOException("Paquete incompatible.");
                using(var input=entry.Open())
                using(var file=File.Open(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer=new byte[65536]; int read;
                    while((read=input.Read(buffer, 0, buffer.Length))!=0) {
                        token.ThrowIfCancellationRequested();
                        // Bytes written may never exceed the entry's declared length, and the
                        // total must match it exactly afterwards.
                        if(file.Length+read>entry.Length) throw new IOException("Longitud ZIP incorrecta.");
                        file.Write(buffer, 0, read);
                    }
                    CheckLength(file.Length, entry.Length);
                }
            }
        }
        // The hash check on the extracted file is the last gate; a partial file is left for the
        // caller to handle on failure.
        CheckHash(output, NrHash(folder));
    }
    /// <summary>
    /// Picks the NR folder from the GPU name and engine version. Example: "RTX 5080" on 0.7.2 gives
    /// "dlss", "RTX 4090" on 0.7.2 gives null, and on 0.7.3 it gives "dlss-nr-compat".
    /// </summary>
    static string NrFolder(string name, string version) {
        var rtx=Regex.Match(name ?? "", @"\bRTX\s*([2345])0\d\d\b", RegexOptions.IgnoreCase);
        if(!rtx.Success || (version!="0.7.2" && !NR73(version))) return null;
        if(rtx.Groups[1].Value=="5") return "dlss";
        return NR73(version) ? "dlss-nr-compat" : null;
    }
    static string NrHash(string folder) { return folder=="dlss" ? NativeNR : CompatNR; }
    /// <summary>
    /// Carries valid NR DLLs to a new engine tree, skipping targets that already exist and sources
    /// that fail their hash. 0.7.2 keeps only the dlss folder.
    /// </summary>
    static void KeepNR(string from, string to, string version) {
        foreach(string folder in new[]{"dlss", "dlss-nr-compat"}) {
            if(!NR73(version) && !(version=="0.7.2" && folder=="dlss")) continue;
            string source=Path.Combine(from, folder, NrFile), target=Path.Combine(to, folder, NrFile);
            Guard(target);
            if(File.Exists(target) || !Match(source, NrHash(folder))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target); CheckHash(target, NrHash(folder));
        }
    }
    /// <summary>
    /// Index 4 is enabled with "0", index 0 with "match", and every other index with "1".
    /// </summary>
    static string PerfValue(int i) { return i==4 ? "0" : i==0 ? "match" : "1"; }
    /// <summary>
    /// Seven test keys for 0.7.3 through 0.7.6, five for 0.7.2 and none for any other version.
    /// </summary>
    static int PerfCount(string v) { return NR73(v) ? 7 : v=="0.7.2" ? 5 : 0; }
    string PerfFile() { return Path.Combine(root, "GX-VodkaPerformance.ini"); }
    /// <summary>
    /// A key is exported to the engine's environment only when the ini holds exactly its enabled
    /// value.
    /// </summary>
    static void SetPerf(ProcessStartInfo ps, string v, string cfg) {
        for(int i=0;i<PerfCount(v);i++)
            if(IniValue(cfg, PerfKeys[i])==PerfValue(i)) ps.EnvironmentVariables[PerfKeys[i]]=PerfValue(i);
    }
    /// <summary>
    /// Snapshots settings.ini and the performance file before building the dialog; both buttons
    /// compare against these snapshots to detect outside edits.
    /// </summary>
    void AdvancedDialog() {
        IdleMotors();
        string version=versions[0]; string folder=NrFolder(hardware, version);
        string file=Path.Combine(VodkaSaveDir(), "settings.ini");
        string before=ReadText(file), perf=ReadText(PerfFile());
        using(var form=new Form{Text="GX PORTS   /   VODKA "+version, BackColor=bg, ForeColor=white, Font=new Font("Segoe UI", 10f), ClientSize=new Size(570, 610),
            FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, StartPosition=FormStartPosition.CenterParent}) {
            Action<string,int,int> label=delegate(string t, int y, int h){ form.Controls.Add(new Label{Left=18, Top=y, Width=534, Height=h, Text=t, ForeColor=white}); };
            label(hardware+"  ·  "+(folder ?? "NR —"), 12, 25);
            var nr=new CheckBox{Text="DLSS 5 Neural Rendering · "+GXLang.T("Experimental"), Left=18, Top=42, Width=343, Height=32, Checked=IniValue(before, "neural_rendering")=="on"};
            var scale=new ComboBox{Left=390, Top=45, Width=154, DropDownStyle=ComboBoxStyle.DropDownList, BackColor=tile, ForeColor=white, FlatStyle=FlatStyle.Flat};
            scale.Items.AddRange(NrScales(version));
            // Unknown scales give IndexOf -1, which Math.Max turns into the first item, "100%".
            scale.SelectedIndex=Math.Max(0, scale.Items.IndexOf(NrScaleText(before)));
            // The checkbox stays enabled while NR is already on, even without a supported folder,
            // so it can still be switched off.
            nr.Enabled=folder!=null || nr.Checked;
            scale.Enabled=folder!=null && nr.Checked;
            nr.CheckedChanged+=delegate(object s, EventArgs e){ scale.Enabled=folder!=null && nr.Checked; };
            form.Controls.Add(nr); form.Controls.Add(scale);
            label(GXLang.T("Requiere Windows nativo y DLSS, FSR o XeSS. RTX 50 usa NGX. RTX 20/30/40 requieren 0.7.3, openNR y controlador 610.88+. Puede reducir los FPS y consumir más VRAM."), 82, 69);
            label(GXLang.T("Pruebas de rendimiento · desmarca para usar el valor del motor"), 156, 42);
            string[] labels={"Prioridad de almacenamiento", "Límites mip adaptativos", "Precarga de cinemáticas", "Precarga de pipelines relacionados", "Desactivar promoción de recursos", "Detile por lotes", "Barreras acotadas"};
            var choices=new List<CheckBox>();
            for(int i=0;i<PerfCount(version);i++) {
                string key=PerfKeys[i];
                var box=new CheckBox{Text=GXLang.T(labels[i]), Left=18, Top=201+i*34, Width=280, Height=30, Checked=IniValue(perf, key)==PerfValue(i)};
                choices.Add(box); form.Controls.Add(box);
                form.Controls.Add(new Label{Text=key+"="+PerfValue(i), Left=300, Top=207+i*34, Width=264, Height=24, ForeColor=dim, Font=new Font("Segoe UI", 8f)});
            }
            Action<string,int,int,Action> button=delegate(string title, int x, int y, Action act){
                var control=new Button{Left=x, Top=y, Width=259, Height=39, Text=GXLang.T(title), FlatStyle=FlatStyle.Flat, BackColor=tile, ForeColor=white};
                control.FlatAppearance.BorderColor=edge;
                control.Click+=delegate(object s, EventArgs e){
                    // Engines are idled before each action, and any exception becomes a message
                    // box instead of closing the dialog.
                    try { IdleMotors(); act(); }
                    catch(Exception error) { MessageBox.Show(form, GXLang.Display(error.Message), "GX PORTS"); }
                };
                form.Controls.Add(control);
            };
            button("Verificar shaders", 18, 450, delegate(){ form.Close(); AuditShaders(); });
            if(NR73(version) && folder!=null) button("Instalar DLSS 5", 290, 450, delegate(){ form.Close(); InstallNR(folder); });
            else button("Componentes originales", 290, 450, delegate(){ form.Close(); Original("VODKA"); });
            button("Restaurar ajustes", 18, 500, delegate(){
                string saved=ReadText(file+".gx-backup");
                // Restore needs a non-empty backup and an unchanged settings file. The current
                // text is kept as .gx-previous before the backup is written back.
                if(saved=="" || ReadText(file)!=before) throw new IOException(GXLang.T("Sin copia válida o ajustes modificados."));
                if(!Confirm(GXLang.T("¿Restaurar settings.ini sin tocar las partidas?"))) return;
                AtomicText(file+".gx-previous", before, false);
                AtomicText(file, saved, false);
                form.Close();
            });
            button("Guardar", 290, 500, delegate(){
                if(ReadText(file)!=before || ReadText(PerfFile())!=perf) throw new IOException("Los ajustes cambiaron. Vuelve a abrir VODKA +.");
                bool changed=nr.Checked!=(IniValue(before, "neural_rendering")=="on");
                string chosen=scale.SelectedItem.ToString();
                GraphicsPrefs prefs;
                // The RTX, upscaler and installed-DLL checks run only when NR is being turned on
                // or its scale changed, so saving with NR off needs no component.
                if(nr.Checked && (changed || (scale.Enabled && chosen!=NrScaleText(before)))) {
                    if(folder==null || !extras.TryGetValue("VODKA", out prefs) || !new[]{"dlss", "fsr", "xess"}.Contains(prefs.Upscaler))
                        throw new IOException(GXLang.T("Comprueba la RTX y selecciona DLSS, FSR o XeSS en Inicio."));
                    if(!Match(Path.Combine(VodkaDir(), folder, NrFile), NrHash(folder)))
                        throw new IOException(GXLang.T("Instala el componente DLSS 5 en VODKA original → Get Runtimes.")+"\n"+folder+"\\nvngx_dlssnr.dll");
                }
                string after=changed ? SetIniValue(before, "neural_rendering", nr.Checked ? "on" : "off") : before;
                if(nr.Checked && scale.Enabled && chosen!=NrScaleText(before)) after=SetIniValue(after, "neural_rendering_scale", chosen);
                string perfText="";
                for(int n=0;n<choices.Count;n++) if(choices[n].Checked) perfText+=PerfKeys[n]+"="+PerfValue(n)+"\r\n";
                Directory.CreateDirectory(VodkaSaveDir());
                // settings.ini is written only when its text changed, after backing up the
                // previous non-empty content.
                if(after!=before) { if(before!="") AtomicText(file+".gx-backup", before, false); AtomicText(file, after, false); }
                try { AtomicText(PerfFile(), perfText, false); }
                catch { if(after!=before) AtomicText(file, before, false); throw; }
                form.Close();
            });
            label(GXLang.T("Guardar aplica los cambios al próximo inicio del motor."), 556, 45);
            form.ShowDialog(win);
        }
    }
    /// <summary>
    /// Returns the partial-download path named after the upper-cased digest; only the folder is
    /// created, not the file.
    /// </summary>
    string CachedZip(string digest) {
        if(!IsSha(digest)) throw new IOException("SHA-256 incorrecto. No se instalará.");
        string folder=Path.Combine(root, "GX-Descargas"); Guard(folder);
        Directory.CreateDirectory(folder);
        string part=Path.Combine(folder, digest.ToUpperInvariant()+".part"); Guard(part);
        return part;
    }
    /// <summary>
    /// Counts files under source whose counterpart in target is missing or has a different hash.
    /// Extra files that exist only in target are not counted.
    /// </summary>
    static int CompareTrees(string source, string target) {
        Guard(source); Guard(target); int count=0;
        foreach(string entry in Directory.GetFileSystemEntries(source)) {
            Guard(entry); string other=Path.Combine(target, Path.GetFileName(entry));
            if(Directory.Exists(entry)) count+=CompareTrees(entry, other); else if(!Match(other, Hash(entry))) count++;
        }
        return count;
    }
    string[] GenerationModes(GraphicsPrefs p) {
        string engine=Generator(p);
        if(engine=="dlss") {
            if(!Rtx) return new string[]{"off"};
            if(p.Mfg || Regex.IsMatch(hardware ?? "", @"\bRTX\s*5\d{3}\b", RegexOptions.IgnoreCase)) return multipliers;
            return RtxFG(hardware) ? generations : new string[]{"off"};
        }
        // XeSS reaches the wider multipliers only on hardware whose name contains "Arc"; every
        // other non-DLSS engine gets generations.
        if(engine=="xess" && Regex.IsMatch(hardware ?? "", @"\bArc\b", RegexOptions.IgnoreCase)) return multipliers;
        return generations;
    }
    static bool V74(string v) { return v=="0.7.4" || v=="0.7.5" || v=="0.7.6"; }
    static bool NR73(string v) { return v=="0.7.3" || V74(v); }
    static string[] NrScales(string v) { return V74(v) ? new string[]{"100%", "75%", "50%", "25%"} : new string[]{"100%", "75%", "50%"}; }
    /// <summary>
    /// Maps the stored fraction to its menu text, for example "0.5" to "50%". Any other value is
    /// returned unchanged.
    /// </summary>
    static string NrScaleText(string text) {
        string v=IniValue(text, "neural_rendering_scale");
        switch(v) { case "0.25": return "25%"; case "0.5": return "50%"; case "0.75": return "75%"; case "1": return "100%"; }
        return v;
    }
    string PanelPrefsFile() { return Path.Combine(root, "GX-Vodka430.ini"); }
}
