/*
 * Installs engine packages, updates the launcher itself, and measures and clears shader caches,
 * with the slow steps run on Task.Run and results written back to shared launcher state.
 * RunPayload builds an UpdateWork, fetches or picks the ZIP, then runs PayloadWork.Verify and,
 * after confirmation, PayloadWork.Install, with Start paired with Finish around the whole job.
 * SelfUpdate downloads a newer executable, checks its file version, writes an expected manifest
 * and hands over to a copy of the running executable before closing the window. RefreshSizes and
 * CleanShaders both use Entries over the engine's shader directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class GXLauncher
{
    private sealed partial class PayloadWork
    {
        /// <summary>
        /// Runs on a worker thread and fills src and version for Install, so it must finish first;
        /// any mismatch throws IOException and RunPayload reports it.
        /// </summary>
        public void Verify()
        {
            Guard(work.zip);
            // The stream stays open with FileShare.Read until extraction ends, so no other writer
            // can change the ZIP between the size check, the hash and ExtractPackage.
            using (var zipFile=new FileStream(work.zip,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                if(zipFile.Length>MaxDownload)throw new IOException("ZIP demasiado grande.");
                string digest=Hash(work.zip);
                // Index 0 asks VodkaZipVersion for a version; other indexes accept only the single
                // stored digest at knownZip[i] and then report "1.3.1".
                string known=work.i==0?VodkaZipVersion(digest):digest==knownZip[work.i]?"1.3.1":null;
                if(known==null){
                    // An unknown digest is still accepted when it equals the published digest,
                    // ignoring letter case; without a publication it is rejected.
                    if(work.p==null||!string.Equals(digest,work.p.Digest,StringComparison.OrdinalIgnoreCase))
                        throw new IOException("El ZIP no coincide con un SHA-256 de confianza.");
                }
                ExtractPackage(work.zip,unpack,work.token,work.meter);
                work.meter.Begin("Validando compatibilidad","");
                // Packages may wrap their files in one top folder ("vodka-win64" for VODKA, "Larp"
                // otherwise); when it is absent the extraction root itself is the source.
                src=Path.Combine(unpack,work.k=="VODKA"?"vodka-win64":"Larp");
                if(!Directory.Exists(src))src=unpack;
                if(work.i==0){
                    if(File.Exists(Path.Combine(src,TicketFile)))
                        throw new IOException("ZIP con registro local inesperado.");
                    // Only an unlisted index 0 package must pass the publication checks and layout
                    // check before a ticket is written into the source tree; listed digests skip
                    // this step.
                    if(known==null){
                        if(!StableVodka(work.p)||!Future(work.p.Version))
                            throw new IOException("Publicación no compatible.");
                        CheckLayout(src);
                        work.launcher.IssueTicket(src,work.p);
                    }
                }
                // A listed digest supplies the version; otherwise the published version is used.
                version=Inspect(work.k,src,known??work.p.Version);
            }
        }
        /// <summary>
        /// Replaces the engine folder with src, keeping the previous one at old; cancellation is
        /// honoured only at the first line, before any files change.
        /// </summary>
        public void Install()
        {
            work.token.ThrowIfCancellationRequested();
            IdleMotors();
            // Unattended runs recheck the installed version, because it may have changed while the
            // download ran; it must still be verified and lower than the new one.
            if(work.unattended){
                string current;
                if(!Verified(work.k,work.dest,out current)||!Higher(version,current))
                    throw new IOException("La versión instalada cambió durante la descarga.");
            }
            if(work.i==0&&Directory.Exists(work.launcher.VodkaSaveDir()))work.launcher.BackupSaves();
            // Preserve fills recovered, a text that RunPayload appends to its success message.
            if(Directory.Exists(work.dest))recovered=Preserve(work.dest,src,work.i==0,work.meter);
            work.meter.Begin("Instalando y verificando motor","");
            IdleMotors();
            // Index 0 uses SwapChecked, which also receives the expected version; other engines
            // use a plain Swap.
            if(work.i==0){
                SwapChecked(work.dest,src,old,version,IdleMotors);
                return;
            }
            Swap(work.dest,src,old,IdleMotors);
        }
    }
    /// <summary>
    /// Async void, so every failure must be caught here and shown as notice or Info; nothing
    /// reaches the caller.
    /// </summary>
    private async void RunPayload(string k, bool local, bool unattended)
    {
        var w = new UpdateWork { k = k, unattended = unattended };
        w.launcher = this;
        if(checking||busy||scanning||!located)return;
        w.i=Array.IndexOf(keys,w.k);
        var p=packages[w.i];
        w.p=p;w.zip=null;
        if(local){
            var ofd=new OpenFileDialog{ Filter=GXLang.T("Paquete completo (*.zip)")+"|*.zip",
                RestoreDirectory=true };
            using (ofd) {
                if(ofd.ShowDialog(win)!=DialogResult.OK)return;
                w.zip=ofd.FileName;
            }
        } else if (!Ready(w.i)) {
            return;
        } else if (!w.unattended && !Confirm("¿Descargar y verificar "+w.p.Name+"?"+
                (w.p.Experimental?" Versión experimental.":"")+"\nSHA-256: "+w.p.Digest)) {
            return;
        }
        if(!Start("Verificando · "+w.k,true))return;
        w.token=stop.Token;
        var id=Guid.NewGuid().ToString("N");
        // The folder name takes the first 14 of the 32 GUID hex digits, e.g.
        // root\.gx-3f2a9c1b7d4e60; an existing file or folder there aborts the job.
        var temp=Path.Combine(root,".gx-"+id.Substring(0,14));
        w.dest=EngineDir(w.k);
        bool result=false,created=false;
        w.meter=new UpdateMeter(this,w.k);
        // An unattended run for an unsupported engine only checks the installed executables and
        // copies the ticket; it never swaps folders.
        bool ticketOnly=w.unattended&&!supported[w.i];
        try {
            var job=new PayloadWork();
            job.work=w;
            IdleMotors();
            Guard(temp);
            if(Directory.Exists(temp)||File.Exists(temp))
                throw new IOException("Carpeta temporal ocupada.");
            Directory.CreateDirectory(temp);
            created=true;
            job.unpack=Path.Combine(temp,"u");
            Directory.CreateDirectory(job.unpack);
            // An attended download reuses a preloaded file when one exists; index 0 downloads to a
            // path obtained from the published digest, others to temp\motor.zip, which is deleted
            // with temp.
            if(!local&&!w.unattended&&File.Exists(Preloaded(w.i))){
                w.zip=Preloaded(w.i);
            } else if(!local){
                if(w.i==0){
                    w.zip=CachedZip(w.p.Digest);
                    await Task.Run(new Action(w.DownloadCached));
                } else {
                    w.zip=Path.Combine(temp,"motor.zip");
                    await Task.Run(new Action(w.Download));
                }
            }
            percent=-1;
            w.meter.Begin("Verificando paquete","SHA-256");
            job.version=null;job.src=null;
            await Task.Run(new Action(job.Verify));
            w.token.ThrowIfCancellationRequested();
            job.recovered="";
            // Index 0 must pass Verified on the unpacked source; other engines may continue, but
            // the prompt then warns that the version is not yet validated.
            string oldHash;bool verified=Verified(w.k,job.src,out oldHash);
            if(w.i==0&&!verified)
                throw new IOException("La estructura de VODKA no es compatible.");
            if(ticketOnly){
                IdleMotors();
                // Both executables in the installed folder must match the new package by hash;
                // otherwise the local copy stays untouched.
                foreach(var file in new[]{"vodka.exe","vodka-launcher.exe"}){
                    if(!Match(Path.Combine(w.dest,file),Hash(Path.Combine(job.src,file))))
                        throw new IOException("La instalación local difiere de la publicación oficial. Se conserva sin cambios.");
                }
                AtomicText(Path.Combine(w.dest,TicketFile),
                        File.ReadAllText(Path.Combine(job.src,TicketFile)),false);
                result=true;
                return;
            }
            if(!w.unattended&&!Confirm((!verified?"ATENCIÓN. Esta versión aún no está validada para jugar directamente desde GX. Necesitarás usar la interfaz original hasta la próxima revisión.\n":"")+
                    "¿Instalar "+w.k+" "+job.version+"?\nSe guardará el motor anterior en GX-Motor-Backups. Se conservan los datos y perfiles. Solo se reutilizarán shaders compatibles y componentes verificados de VODKA. Las versiones sin validar requieren mantenimiento original."))
                return;
            // The backup name reuses the full GUID, so backups from separate runs do not collide.
            job.old=Path.Combine(BackupFolder(root,"GX-Motor-Backups"),w.k+"-"+id);
            // From here the job can no longer be cancelled, since Install moves folders.
            cancelable=false;
            w.meter.Begin("Preparando respaldo","");
            await Task.Run(new Action(job.Install));
            result=true;
            if(!w.unattended)Info(w.k+" "+job.version+" instalado."+
                    (Directory.Exists(job.old)?"\nRespaldo: "+job.old:"")+job.recovered);
        } catch(OperationCanceledException) {
            notice="Descarga cancelada.";
        } catch(Exception e) {
            // Unattended errors go into the status text and the published-version row instead of a
            // dialog.
            if (w.unattended) {
                notice = "VODKA · actualización detenida. " + e.Message;
                remote[0] = "Publicada   "+w.p.Version+" · "+e.Message;
            } else {
                notice = "No se instaló " + w.k + ".";
                Info(e.Message);
            }
        } finally {
            // Temp cleanup runs whether or not the job succeeded; a failed delete only tells the
            // user where the folder is.
            try {
                if(created&&Directory.Exists(temp))Directory.Delete(LocalTree(temp),true);
            } catch {
                Info("Revisa la carpeta temporal "+temp);
            }
            Finish();
            // The root is reloaded only after success, so the new version appears in the lists.
            if(result){
                LoadRoot(root);
                if(w.unattended)notice="VODKA "+w.p.Version+(ticketOnly?" verificado.":" actualizado con respaldo.");
            }
        }
    }
    /// <summary>
    /// Success closes the window after the helper starts; any failure deletes the work folder
    /// instead.
    /// </summary>
    private async void SelfUpdate()
    {
        if(!ownReady||busy||checking)return;
        if(!Confirm("¿Verificar e instalar la actualización firmada de GX? Se cerrará el launcher y se guardará una copia."))return;
        if(!Start("Comprobando firma GX",true))return;
        var work=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                ".gx-self-"+Guid.NewGuid().ToString("N"));
        bool launch=false;
        try{
            IdleMotors();
            var p=await Task.Run(delegate{return FetchSelf();});
            var version=new Version(p.Version);
            // A published version equal to or lower than OwnVersion, e.g. "2.0.0" against "2.0.0",
            // stops before any download.
            if(version<=new Version(OwnVersion))throw new IOException("Versión sin cambios.");

            Guard(work);Directory.CreateDirectory(work);
            var payload=Path.Combine(work,"new.exe");
            var helper=Path.Combine(work,"helper.exe");
            await Task.Run(delegate {
                Download(p.Url,payload,p.Digest,false,Transfer,stop.Token,false);
            });
            stop.Token.ThrowIfCancellationRequested();
            IdleMotors();
            var info=FileVersionInfo.GetVersionInfo(payload);
            // Major, minor and build must match the manifest; the revision is ignored. A two-part
            // version such as "4.5" has build -1, which no file build part equals, so it is
            // rejected.
            if(info.FileMajorPart!=version.Major||info.FileMinorPart!=version.Minor
                    ||info.FileBuildPart!=version.Build)
                throw new IOException("Versión interna diferente.");
            // The manifest records exactly the values already checked here, and it is written next
            // to the new executable in the work folder.
            var expectedManifest=new Dictionary<string,string>();
            expectedManifest.Add("version",p.Version);
            expectedManifest.Add("url",p.Url);
            expectedManifest.Add("sha256",p.Digest);
            expectedManifest.Add("signature",p.Signature);
            AtomicText(Path.Combine(work,"manifest.json"),
                new JavaScriptSerializer().Serialize(expectedManifest),false);
            // The helper is a copy of the running executable, started with the current process id
            // and its UTC start ticks.
            File.Copy(Application.ExecutablePath,helper);
            using (var now=Process.GetCurrentProcess()) {
                var start=new ProcessStartInfo(helper,"--gx-self-update "
                        +now.Id+" "+now.StartTime.ToUniversalTime().Ticks);
                start.WorkingDirectory=work;
                start.UseShellExecute=false;
                Process.Start(start);
            }
            launch=true;
        }catch(Exception e){Info(e.Message);}
        finally{Finish();if(launch){win.Close();}
            else{try{if(Directory.Exists(work))Directory.Delete(work,true);}catch{}}}
    }
    /// <summary>
    /// Measures the three shader caches off the UI thread; a newer call cancels the older one and
    /// makes its results void.
    /// </summary>
    private async void RefreshSizes()
    {
        if(measuring!=null)measuring.Cancel();
        var cts=new CancellationTokenSource();
        measuring=cts;
        // Each call takes a new scanId; a stale scan stops its loop and never publishes its
        // results.
        int id=++scanId;
        hasShaders=new bool[3];
        var found=new bool[3];
        sizes=new []{"Midiendo…","Midiendo…","Midiendo…"};
        Refresh();
        var dirs=Array.ConvertAll(keys,new Converter<string,string>(EngineDir));
        var results=new string[3];
        // The supported array is read once before the worker starts, so all three entries come
        // from the same array.
        var valid=supported;
        await Task.Run(delegate {
            for (int i=0;i<3;i++) {
                if (id!=scanId) return;
                try {
                    if(!valid[i]){
                        // Engines that are not supported show "No instalado" only when their
                        // version says so; any other state points to the diagnostic.
                        results[i]=versions[i]=="No instalado"?"No instalado":"Revisar diagnóstico";
                        continue;
                    }
                    long bytes;
                    Entries(dirs[i],cts.Token,out bytes,null);
                    found[i]=bytes>0;
                    results[i]=bytes==0?"Sin shaders":Volume(bytes);
                }catch{results[i]="Error de lectura";}
            }
        });
        // Results are published only by the newest scan; hasShaders and sizes are replaced
        // together.
        if(id==scanId) {
            hasShaders=found;
            sizes=results;
            Refresh();
        }
        // The field is cleared only if no later call has replaced it, so a newer token is not
        // lost.
        if(measuring==cts)
            measuring=null;
        cts.Dispose();
    }
    /// <summary>
    /// Lists the verified entries first, asks for confirmation, then deletes them with progress
    /// written to percent.
    /// </summary>
    private async void CleanShaders(string k)
    {
        if(!Start("Comprobando caché · "+k,true))return;
        try {
            long bytes=0;
            var d=EngineDir(k);
            var token=stop.Token;
            var list=await Task.Run(delegate {
                RequireEngine(k);
                return Entries(d,token,out bytes,null);
            });
            token.ThrowIfCancellationRequested();
            // An empty list ends the job with a notice and no prompt.
            if(list.Count==0) {
                notice="No hay shaders regenerables identificados en "+k+".";
                return;
            }
            if(!Confirm("¿Eliminar "+list.Count+" shaders verificados ("+Volume(bytes)+") de "+k+"?\n"+
                    Path.Combine(d,"cache","shaders")+"\nSi cancelas, se conservarán los pendientes."))
                return;
            stage="Borrando shaders · "+k;
            await Task.Run(delegate {
                // Clean receives the same list the user confirmed, so entries found after the
                // prompt are not deleted.
                Clean(d,list,token,x=>{percent=x;},IdleMotors);
            });
            notice="Caché revisada. Se eliminaron "+list.Count+" entradas de "+k+".";
        } catch (OperationCanceledException) {
            notice="Limpieza cancelada. Se volverá a medir la caché.";
        } catch(Exception error) {
            Info("Limpieza detenida. "+error.Message);
        } finally {
            Finish();
        }
    }
    /// <summary>
    /// Holds the engine key, the offline flag and the launcher so background delegates can run
    /// RequireEngine and Prepare.
    /// </summary>
    private sealed class LaunchCaller {
        public bool offline;
        public GXLauncher launcher;
        public string k;
        public void Verify() => launcher.RequireEngine(k);
        public ProcessStartInfo StartInfo()=>launcher.Prepare(k,offline);
    }
    /// <summary>
    /// Bundles the start info, log path, token and native value needed for Run after Prepare.
    /// </summary>
    private sealed class LaunchValue {
        public LaunchCaller state;
        public CancellationToken token;
        public ProcessStartInfo psi;
        public string log;
        public string native;
        /// <summary>
        /// The native value is passed to Run for every engine except VODKA, which gets null.
        /// </summary>
        public int Run()=>state.launcher.Run(psi,log,state.offline,token,
            state.k=="VODKA"?null:native);
    }
}
