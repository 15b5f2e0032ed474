/*
 * Copies per-user VODKA data into the portable install, rewrites the original launcher's path
 * settings, and installs a graphics runtime and upscaling files, each behind a confirmation
 * dialog. MigratePaths runs MigrateAsync, then either prepares native paths or edits
 * launcher-config.json after backing it up. The two installers stage a download or a local package
 * in a temporary folder named with a random id, verify and extract it there, then move the result
 * into place with a backup. They share the fields stage, percent, cancelable and notice and the
 * stop token with the progress display, and their finally blocks reset cancelable and delete the
 * temporary folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class GXLauncher
    {
        /// <summary>
        /// Aborts by throwing IOException; once migrationSeen is set, the mixed-data question is
        /// not asked again and existing local data is kept.
        /// </summary>
        private async Task MigrateAsync()
        {
            string dir = VodkaDir();
            Guard(dir);
            // Stops when the install is missing or Reparse flags it, before any path under it is
            // read.
            if (!Directory.Exists(dir) || Reparse(dir)) throw new IOException("VODKA no está instalado o está enlazado.");
            string old = Path.Combine(LegacyVodka(), "data");
            string local = Path.Combine(dir, "data");
            if (Directory.Exists(local) && Reparse(local)) throw new IOException("Directorio de datos enlazado.");
            Guard(local);
            Guard(old);
            // When both folders exist and local data is non-empty, nothing is copied; the user
            // only confirms keeping the two sets apart.
            if (Directory.Exists(old) && Directory.Exists(local) && Directory.GetFileSystemEntries(local).Length > 0 && !migrationSeen)
            {
                if (!Confirm("Hay datos locales y en AppData. Se mantendrán separados. ¿Usar los locales sin mezclar partidas?")) throw new IOException("Operación cancelada.");
                migrationSeen = true;
            }
            // Copying happens only when AppData data exists and the local folder is absent or
            // empty, so existing local saves are not overwritten here.
            if (Directory.Exists(old) && !(Directory.Exists(local) && Directory.GetFileSystemEntries(local).Length > 0))
            {
                if (MessageBox.Show(win, GXLang.Display("Hay datos de VODKA en AppData. ¿Copiar las partidas y configuraciones a la carpeta portable? No se borrará nada. La caché se regenerará."), GXLang.T("Migración portable"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) throw new IOException("Migración cancelada. No se iniciará con una carpeta de partidas vacía sin confirmación.");
                var token = stop.Token;
                // The previous cancelable value is saved for the finally block, which restores it
                // but leaves it false once cancellation was requested.
                bool wasCancelable = cancelable;
                cancelable = true;
                stage = "Copiando y verificando datos de VODKA";
                // Copy and then Verify run off the UI thread with the shared token; migrationSeen
                // and the stage text change only if both return without throwing.
                try { await Task.Run(delegate { Copy(old, local, token); Verify(old, local, token); }); migrationSeen = true; stage = "Verificando VODKA"; }
                finally { cancelable = wasCancelable && !token.IsCancellationRequested; }
            }
            EnsureEngineFolders(dir);
        }
        /// <summary>
        /// Returns true when the DLL already matches Agility or the install succeeds, and false
        /// when the user declines; other failures are rethrown as IOException, unless cancellation
        /// was requested, in which case the cancellation exception propagates instead.
        /// </summary>
        private async Task<bool> InstallDirectX(CancellationToken token, bool firstInstall)
        {
            string dll = VodkaSDK();
            if (await Task.Run(delegate { return Match(dll, Agility); })) return true;
            token.ThrowIfCancellationRequested();
            string vod = VodkaDir();
            string target = Path.Combine(vod, "D3D12");
            // One 12-character random id names both the temporary and the backup folder, so each
            // run gets distinct folders and its backup can be matched to it.
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            string backup = Path.Combine(vod, "backups", "D3D12-" + id);
            string temp = Path.Combine(vod, ".sdk-" + id);
            string unpack = Path.Combine(temp, "D3D12");
            string local = Path.Combine(root, SdkPackage);
            // A package file under root switches to offline mode, which skips the download.
            bool offline = File.Exists(local); bool had = Directory.Exists(target);
            string doubt = File.Exists(dll) ? "La DLL de Direct3D no coincide con la versión requerida." : "Falta D3D12Core.dll en la carpeta de VODKA.";
            // On a first install with no existing folder the prompt is skipped; otherwise
            // declining sets notice and returns false before any file is touched.
            if (!firstInstall || had)
                if (!Confirm(doubt + "\n\n¿Instalar Microsoft Direct3D 12 Agility SDK 1.620.2 x64 " + (offline ? "desde el paquete local verificado por SHA-256?" : "desde NuGet de Microsoft (35 MB)?") + "\nSolo se instala en vodka-win64\\D3D12. Se comprobará el SHA-256." + (had ? "\nSe respaldará la carpeta anterior en " + backup : "") + "\n\nSi aceptas, GALLERA continuará con la operación solicitada.")) { notice = "Instalación de Direct3D cancelada. Puedes usar VODKA original → Runtimes."; return false; }
            bool wasCancelable = cancelable, madeTemp = false;
            try
            {
                // An existing temp folder aborts the run instead of being reused; madeTemp tells
                // the finally block that it created the folder and must delete it.
                IdleMotors(); Guard(temp); if (Directory.Exists(temp)) throw new IOException("Carpeta temporal ocupada."); Directory.CreateDirectory(temp); madeTemp = true; cancelable = true;
                string file = offline ? local : Path.Combine(temp, "sdk.nupkg");
                // The callback gets bytes received and the total; for example, n = 12,500,000
                // shows "12.5 de 35 MB".
                if (!offline) { stage = "Descargando Direct3D 12"; await Task.Run(delegate { GetSdk(file, token, (n, total) => { percent = Ratio(n, total); stage = "Direct3D 12 · " + (n / 1000000.0).ToString("0.0") + " de 35 MB"; }); }); }
                stage = "Verificando Direct3D 12"; percent = -1; await Task.Run(delegate { ExtractSdk(file, unpack, token); });
                // From here the operation can no longer be cancelled, so the checks and the swap
                // below are not interrupted by the token.
                token.ThrowIfCancellationRequested(); cancelable = false; RequireEngine("VODKA");
                // Rechecks that the target's existence still matches what was seen before the
                // prompt and that the backup name is unused; any change since then aborts.
                if (Directory.Exists(target) != had || Directory.Exists(backup)) throw new IOException("La carpeta de Direct3D cambió. Vuelve a intentarlo.");
                Swap(target, unpack, backup, delegate { IdleMotors(); }); stage = "Direct3D 12 instalado · Verificando VODKA"; return true;
            }
            catch (Exception e) { token.ThrowIfCancellationRequested(); throw new IOException("No se pudo completar la instalación de Direct3D. " + e.Message + "\nUsa Herramientas → Detalles avanzados → VODKA original → Runtimes, o consulta LEEME.txt.", e); }
            finally { percent = -1; cancelable = wasCancelable && !token.IsCancellationRequested; if (madeTemp) try { Guard(temp); Directory.Delete(temp, true); } catch { notice = "Revisa " + temp; } }
        }
        /// <summary>
        /// Runs only when Start succeeds; every error becomes an Info message and Finish then
        /// always runs.
        /// </summary>
        private async void MigratePaths()
        {
            if (!Start("Configurando rutas · VODKA", false)) return;
            try
            {
                IdleMotors(); await MigrateAsync(); RequireEngine("VODKA");
                // For a version that PortableVersion accepts, only native paths are prepared and
                // the AppData JSON is left as it is.
                if (PortableVersion(versions[0])) { NativePaths(); Info("Rutas locales preparadas en vodka-win64. Se conserva la configuración de AppData."); return; }
                string cj = Path.Combine(LegacyVodka(), "launcher-config.json"); Guard(cj);
                if (!File.Exists(cj)) throw new IOException("No se encontró launcher-config.json de VODKA en AppData. Abre el launcher original y configura sus rutas manualmente.");
                if (Reparse(cj)) throw new IOException("Configuración enlazada.");
                if (MessageBox.Show(win, GXLang.Display("¿Actualizar las rutas del launcher original de VODKA para esta instalación? Se guardará una copia del JSON anterior. La interfaz original puede seguir escribiendo su propio JSON en AppData."), GXLang.T("Rutas VODKA"), MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                // The JSON must parse to an object holding a "paths" object; anything else is
                // rejected before any write.
                JavaScriptSerializer j = new JavaScriptSerializer(); var data = j.DeserializeObject(File.ReadAllText(cj)) as Dictionary<string, object>; object pv; if (data == null || !data.TryGetValue("paths", out pv) || !(pv is Dictionary<string, object>)) throw new IOException("Formato JSON no reconocido.");
                // Only these four keys are replaced; every other entry is written back as it was
                // read.
                var p = (Dictionary<string, object>)pv; p["gameDir"] = Path.Combine(root, "Game"); p["larpExe"] = Path.Combine(VodkaDir(), "vodka.exe"); p["dataDir"] = Path.Combine(VodkaDir(), "data"); p["cacheDir"] = Path.Combine(VodkaDir(), "cache");
                // The backup copy runs before AtomicText, so if the copy throws, the original JSON
                // is not written.
                File.Copy(cj, Path.Combine(VodkaDir(), "backups", "launcher-config-" + Guid.NewGuid().ToString("N") + ".json")); AtomicText(cj, j.Serialize(data), false); MessageBox.Show(win, GXLang.Display("Rutas guardadas. Verifica en el launcher original. Al mover la instalación, vuelve a usar este botón."), "GALLERA PORTS");
            }
            catch (Exception e) { Info(e.Message); } finally { Finish(); }
        }
        private async Task<bool> InstallNv(bool fg, bool playing)
        {
            CancellationToken token = stop.Token; string dir = VodkaDir();
            // When RtxFG rejects the hardware and the Advanced, Rtx and Mfg override is not fully
            // set, outside play the user is told and false is returned, while during play
            // StabilityChoice decides the result.
            if (fg && !RtxFG(hardware) && (!Advanced || !Rtx || !Extra().Mfg)) { if (!playing) { Info("GALLERA aún no detecta una RTX 40 o 50 para generación 2×."); return false; } return StabilityChoice("GALLERA aún no confirma una RTX 40 o 50 para generación 2×."); }
            stage = "Comprobando componentes de NVIDIA";
            List<NvFile> miss = await Task.Run(delegate { return NvMissing(dir, fg); });
            token.ThrowIfCancellationRequested();
            if (miss.Count == 0) return true;
            bool dlss = miss.Exists(delegate(NvFile p) { return p.Folder == "dlss"; }), sl = miss.Exists(delegate(NvFile p) { return p.Folder == "streamline"; });
            // Sums fixed byte counts for each missing group and uses the sum for both the prompt
            // and progress; with both groups it is 26,620 + 58,956,912 + 276,016,170 = 335,999,702
            // bytes, shown as 336.0 MB.
            long total = (dlss ? 26620 + 58956912 : 0) + (sl ? 276016170 : 0);
            string q = "Faltan archivos o su SHA-256 difiere del de VODKA:\n" + string.Join("\n", miss.ConvertAll<string>(delegate(NvFile p) { return p.Folder + "\\" + p.Name; }).ToArray()) + "\n\n¿Descargar de NVIDIA e instalar " + (dlss ? "DLSS 310.9.16" : "") + (dlss && sl ? " y " : "") + (sl ? "Streamline 2.14.16" : "") + " (" + (total / 1000000.0).ToString("0.0") + " MB)?\nGX verificará los archivos y respaldará los sustituidos dentro de VODKA." + (playing ? "\n\nSí = reparar y jugar.\nNo = guardar 30 FPS con escalado del juego y sin generación y jugar.\nCancelar = mantener el perfil y volver." : "");
            // The default button is Cancel during play and No otherwise, so pressing Enter does
            // not start a download.
            DialogResult ask = MessageBox.Show(win, GXLang.Display(q), GXLang.T("Componentes de VODKA"), playing ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.Question, playing ? MessageBoxDefaultButton.Button3 : MessageBoxDefaultButton.Button2);
            // No during play saves the stable profile through Stable and returns true, as if the
            // repair had been done.
            if (playing && ask == DialogResult.No) { Stable(); return true; }
            if (ask != DialogResult.Yes) { notice = "Operación cancelada. Perfil conservado."; return false; }
            string id = Guid.NewGuid().ToString("N").Substring(0, 12), temp = Path.Combine(dir, ".nv-" + id), backup = Path.Combine(dir, "backups", "NVIDIA-" + id); Guard(temp); if (Directory.Exists(temp)) throw new IOException("Carpeta temporal ocupada."); Directory.CreateDirectory(temp);
            // From here the finally block deletes temp whatever happens, and sets notice if that
            // deletion fails.
            try
            {
                cancelable = true;
                await Task.Run(delegate
                {
                    long done = 0;
                    // done counts the bytes of files already fetched, so progress keeps adding up
                    // across files; for example, after the 26,620-byte file, n = 1,000,000 reports
                    // 1,026,620 bytes.
                    Action<long> progress = delegate (long n) { percent = Ratio(done + n, total); stage = "NVIDIA · " + ((done + n) / 1000000.0).ToString("0.0") + " de " + (total / 1000000.0).ToString("0.0") + " MB"; };
                    if (dlss)
                    {
                        Directory.CreateDirectory(Path.Combine(temp, "dlss"));
                        // Each file's expected size is chosen by extension, the larger count for
                        // .dll names and the smaller for others, and done grows by that size after
                        // each fetch.
                        foreach (NvFile f in NvFiles) if (f.Folder == "dlss") { long size = f.Name.EndsWith(".dll") ? 58956912 : 26620; FetchNv(DlssBase + f.Source, f.At(temp), size, f.Digest, token, progress); done += size; }
                    }
                    if (sl)
                    {
                        Directory.CreateDirectory(Path.Combine(temp, "streamline"));
                        string z = Path.Combine(temp, "streamline.zip");
                        FetchNv(SlUrl, z, 276016170, SlHash, token, progress);
                        stage = "Verificando NVIDIA Streamline"; percent = -1;
                        // The archive is extracted inside temp, so nothing reaches the install
                        // before CommitNv.
                        ExtractSl(z, temp, token);
                    }
                });
                // All downloads are finished here; cancellation is switched off before CommitNv
                // moves the files into the install with a backup.
                token.ThrowIfCancellationRequested(); cancelable = false; percent = -1; stage = "Instalando componentes de NVIDIA";
                await Task.Run(delegate { RequireEngine("VODKA"); CommitNv(dir, temp, backup, dlss, sl, delegate { IdleMotors(); }); });
                notice = "Componentes de NVIDIA verificados."; return true;
            }
            catch (Exception e) { token.ThrowIfCancellationRequested(); throw new IOException(e.Message + "\nPuedes usar Perfil estabilidad o verificar los componentes en VODKA original → Runtimes.", e); }
            finally { cancelable = false; percent = -1; try { Guard(temp); Directory.Delete(temp, true); } catch { notice = "Revisa la carpeta temporal " + temp; } }
        }
    }
