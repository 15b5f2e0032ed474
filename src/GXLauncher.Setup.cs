/*
 * Install root discovery and memory (RootOK, ResolveRoot, PublishRoot, SaveRoot), the update
 * check against GitHub and the launcher portal (Check), the engine and tool installers
 * (UpdateWork, CompleteInstall, InstallNR, AuditShaders), and the signed-key check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal partial class GXLauncher
{
    sealed class RootNote { public string Message; }
    private sealed partial class UpdateWork
    {
        public void Download() { GXLauncher.Download(p.Url, zip, p.Digest, true, launcher.Transfer, token, false); }
        public void DownloadCached() { launcher.DownloadPart(p, zip, token); }
    }

    /// <summary>
    /// A root counts as valid only when Guard accepts it and Game\game_scarlett_master.exe exists
    /// beneath it; any exception, whether from Guard or from a null or malformed path, becomes
    /// false, so callers can treat this as a plain test.
    /// </summary>
    static bool RootOK(string r) { try { Guard(r); return !string.IsNullOrEmpty(r) && File.Exists(Path.Combine(r, "Game", "game_scarlett_master.exe")); } catch { return false; } }
    /// <summary>
    /// Trims trailing separators and, when the last segment is Game (any case) and its parent
    /// passes RootOK, returns the parent; otherwise the input comes back unchanged. For example,
    /// "D:\X\Game\" trims to "D:\X\Game" and yields "D:\X" if D:\X\Game\game_scarlett_master.exe
    /// exists. An empty or null path yields a null d and is returned as given.
    /// </summary>
    static string ResolveRoot(string path) { string t = (path ?? "").TrimEnd('\\', '/'), d = t == "" ? null : Path.GetDirectoryName(t); return d != null && string.Equals(Path.GetFileName(t), "Game", StringComparison.OrdinalIgnoreCase) && RootOK(d) ? d : path; }
    /// <summary>
    /// Per-user roaming AppData\GX PORTS\root.txt is where the chosen root is remembered between
    /// runs.
    /// </summary>
    static string RootFile() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GX PORTS", "root.txt"); }
    /// <summary>
    /// Writes only when a root is located and still valid, storing the full path through AtomicText
    /// after creating the GX PORTS folder. It then always reads the file back and returns the
    /// trimmed text, so callers see what is stored, and File.ReadAllText throws if nothing was ever
    /// saved.
    /// </summary>
    string SaveRoot() { string f = RootFile(); Guard(f); if (located && RootOK(root)) { Directory.CreateDirectory(Path.GetDirectoryName(f)); AtomicText(f, Path.GetFullPath(root), false); } return File.ReadAllText(f).Trim(); }
    /// <summary>
    /// A missing or unreadable file, or a stored path that fails RootOK, gives false.
    /// </summary>
    bool CheckSavedRoot() { try { return RootOK(File.ReadAllText(RootFile()).Trim()); } catch { return false; } }
    /// <summary>
    /// Any exception from the action ends up as its message in notice, replacing whatever notice
    /// held, instead of propagating to the UI event.
    /// </summary>
    void Safe(Action a) { try { a(); } catch (Exception e) { notice = e.Message; } }
    /// <summary>
    /// Refuses while another operation is busy; otherwise LoadPaths runs and the root is saved only
    /// if it ended up located. The task is already completed, and its Message is whatever notice
    /// holds after these steps.
    /// </summary>
    Task<RootNote> PublishRoot(string path)
    {
        if (busy) return Task.FromResult(new RootNote { Message = "Finaliza la operación antes de continuar." });
        LoadPaths(path); if (located) Safe(() => SaveRoot());
        return Task.FromResult(new RootNote { Message = notice });
    }

    /// <summary>
    /// Package i must be non-null; Check tests p == null before calling this. The file is keyed by
    /// the uppercased digest under root\GX-Descargas, so each release gets its own file and an
    /// existing one means that release was already fetched.
    /// </summary>
    string Preloaded(int i) { string f = Path.Combine(root, "GX-Descargas", packages[i].Digest.ToUpperInvariant() + ".zip"); Guard(f); return f; }

    /// <summary>
    /// For example, version 0.7.5, marked experimental, with a digest that IsSha rejects, gives
    /// "Publicada   0.7.5 · experimental · sin SHA-256"; a null package gives the
    /// no-compatible-release text.
    /// </summary>
    static string Published(Package p) { return p == null ? "Sin publicación compatible" : "Publicada   " + p.Version + (p.Experimental ? " · experimental" : "") + (IsSha(p.Digest) ? "" : " · sin SHA-256"); }
    /// <summary>
    /// Only WebException gets the GitHub-unavailable wrapper with Fail's detail; any other
    /// exception shows its raw message.
    /// </summary>
    static string Unavailable(Exception e) { return e is WebException ? "GitHub no disponible (" + Fail((WebException)e) + ")" : e.Message; }
    /// <summary>
    /// Fetches the three remote slots and the launcher's own status on a worker thread, then
    /// publishes them on the UI thread and may start one automatic action. Each slot source has its
    /// own try, so one failing source leaves the others' results intact.
    /// </summary>
    async void Check()
    {
        // Nothing runs while a check, scan or busy operation is active, or before a root is
        // located.
        if (checking || scanning || busy || !located) return;
        checking = true; Refresh();
        // Results go into local arrays and replace packages and remote only after the whole fetch
        // finishes, so the UI never sees a half-updated set.
        Package[] found = new Package[3]; string[] text = new string[3];
        try {
            // GitHub only accepts TLS 1.2 or later, so the protocol is forced before any request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            own = await Task.Run(delegate {
                try { found[0] = RecentVodka(); text[0] = Published(found[0]); } catch (Exception e) { text[0] = Unavailable(e); }
                // RecentLarp's two entries fill slots 1 and 2. On failure both texts get the same
                // message and both found slots stay null, which later reads as no release.
                try { Package[] l = RecentLarp(); found[1] = l[0]; found[2] = l[1]; text[1] = Published(l[0]); text[2] = Published(l[1]); } catch (Exception e) { text[1] = text[2] = Unavailable(e); }
                // An exception here leaves the await, but finally still clears checking.
                return RecentOwn();
            });
        } finally { checking = false; }
        // The window may have closed during the await, so no state is touched afterwards.
        if (win.IsDisposed) return;
        // ownReady depends on RecentOwn's exact wording, since it is derived from the prefix of
        // that status text.
        packages = found; remote = text; ownReady = own.StartsWith("Actualización disponible · v"); Refresh();
        Package v = packages[0];
        // Slot 0 updates itself only when the option is on, the package is stable, Ready(0) holds,
        // the engine folder exists, and this version was not tried before. lastAttempt is set
        // before RunPayload so a failing version is not retried on every check.
        if (vodkaAuto && StableVodka(v) && Ready(0) && Directory.Exists(VodkaDir()) && lastAttempt != v.Version) { lastAttempt = v.Version; RunPayload("VODKA", false, true); }
        else if (auto) for (int i = 1; i < 3; i++) {
            // n is a copy made for each iteration, so the delegate and the notice text do not
            // capture the loop's shared i.
            Package p = packages[i]; int n = i;
            // Start comes last in the chain, so the busy state is claimed only when every other
            // test passes; a refused Start just skips the slot.
            if (p == null || p.Experimental || !supported[i] || !Ready(i) || File.Exists(Preloaded(i)) || !Start("Descargando · " + keys[i], true)) continue;
            // The download lands in the CachedZip file and is moved to the Preloaded name only
            // once complete, so a Preloaded file always means a finished download. Cancellation
            // ends the whole loop; other errors only stop this slot; Finish pairs each successful
            // Start.
            try { CancellationToken token = stop.Token; string part = CachedZip(p.Digest), zip = Preloaded(n); await Task.Run(delegate { DownloadPart(p, part, token); File.Move(part, zip); }); notice = "LarpCity " + keys[n] + " " + p.Version + " descargado. Pulsa Actualizar para instalarlo."; }
            catch (OperationCanceledException) { notice = "Descarga cancelada."; return; }
            catch (Exception e) { notice = "LarpCity · descarga detenida. " + e.Message; }
            finally { Finish(); }
        }
    }

    /// <summary>
    /// Async void wrapper so a UI handler can start the manual path.
    /// </summary>
    async void CompleteInstallManually() { await CompleteInstall(true); }
    /// <summary>
    /// When manual, every unsupported slot is pending; when automatic, only unsupported slots whose
    /// engine is absent. Manual runs ask first. Pending slots install one after another; a failure
    /// is recorded in that slot's state and the next slot still runs, while cancellation stops them
    /// all.
    /// </summary>
    async Task CompleteInstall(bool manual)
    {
        var pend = new List<int>(); var names = new List<string>();
        // Any exception while probing the slots is shown through Info, and nothing starts.
        try { for (int i = 0; i < 3; i++) if (!supported[i] && (manual || EngineAbsent(i))) { pend.Add(i); names.Add(keys[i]); } } catch (Exception e) { Info(e.Message); return; }
        if (!located || pend.Count == 0) return;
        if (manual && !Confirm("¿Completar la instalación? Se descargarán y verificarán: " + string.Join(", ", names.ToArray()) + ".\nLas carpetas sin verificar se sustituyen conservando partidas y datos; la anterior se guarda en GX-Motor-Backups.")) return;
        if (!Start("Completar instalación", true)) return;
        // installAttempts compares roots case-insensitively, so repeating an attempt on the same
        // root adds nothing.
        installAttempts.Add(root); completingInstall = true; page = 0; int ok = 0;
        for (int i = 0; i < 3; i++) installStates[i] = pend.Contains(i) ? "Pendiente" : "Verificado";
        try {
            CancellationToken token = stop.Token;
            foreach (int n in pend) {
                token.ThrowIfCancellationRequested(); installStates[n] = "Descargando"; Refresh();
                try {
                    // Slot 0 uses VodkaInstallPackage and the other slots use BasePackage. The zip
                    // is cached by digest, and installStates changes from the worker thread while
                    // it downloads and then places the engine.
                    await Task.Run(delegate { Package p = n == 0 ? VodkaInstallPackage() : BasePackage(n); string zip = CachedZip(p.Digest); DownloadPart(p, zip, token); installStates[n] = "Instalando"; PlaceEngine(n, p, zip, manual, token); });
                    // A cancellation is rethrown to the outer catch; any other error only marks
                    // this slot, and ok counts the successes.
                    installStates[n] = "Instalado"; ok++;
                } catch (OperationCanceledException) { throw; }
                catch (Exception e) { installStates[n] = "Error · " + e.Message; }
            }
            notice = ok == pend.Count ? "Instalación completada." : "Instalación incompleta. Revisa Detalles avanzados.";
        } catch (OperationCanceledException) { notice = "Instalación cancelada. Puedes continuar después."; }
        finally { completingInstall = false; Finish(); }
        // Runs after Finish, and reloads the root only if at least one slot actually installed.
        if (ok > 0) LoadRoot(root);
    }

    /// <summary>
    /// Skips if the target already matches its expected hash. After confirmation it downloads and
    /// extracts into a fresh temporary folder inside the engine folder, then swaps the file in,
    /// keeping a backup, and checks the hash again; the temporary folder is removed at the end.
    /// </summary>
    async void InstallNR(string folder)
    {
        string dir = VodkaDir(), target = Path.Combine(dir, folder, NrFile);
        if (Match(target, NrHash(folder))) { notice = "DLSS 5 ya verificado en " + folder + "."; return; }
        if (!Confirm("¿Descargar DLSS 5 Neural Rendering (" + (SizeNR / 1000000.0).ToString("0.0") + " MB) desde GitHub e instalar " + folder + "\\" + NrFile + " en VODKA?\nGX comprobará el SHA-256" + (File.Exists(target) ? " y respaldará el archivo actual en backups." : ".")) || !Start("Descargando DLSS 5", true)) return;
        // The 12 hex characters taken from a new Guid name both the temporary folder and the
        // backup, so they can be matched. made records that this run created the folder, so
        // finally never deletes one that already existed.
        string id = Guid.NewGuid().ToString("N").Substring(0, 12), temp = Path.Combine(dir, ".nr-" + id); bool made = false;
        try {
            CancellationToken token = stop.Token; IdleMotors(); Guard(temp);
            if (Directory.Exists(temp)) throw new IOException("Carpeta temporal ocupada.");
            Directory.CreateDirectory(temp); made = true;
            string zip = Path.Combine(temp, "nr.zip"), dll = Path.Combine(temp, NrFile);
            await Task.Run(delegate {
                // The progress callback runs on the worker thread and writes percent and stage for
                // the UI.
                FetchNv(UrlNR, zip, SizeNR, ArchiveNR, token, n => { percent = Ratio(n, SizeNR); stage = "DLSS 5 · " + (n / 1000000.0).ToString("0.0") + " de " + (SizeNR / 1000000.0).ToString("0.0") + " MB"; });
                stage = "Verificando DLSS 5"; percent = -1; ExtractNR(zip, dll, folder, token);
            });
            // Last cancellation point: once download and extraction have passed, cancelable is
            // cleared before the file swap begins.
            token.ThrowIfCancellationRequested(); cancelable = false;
            await Task.Run(delegate {
                RequireEngine("VODKA"); Guard(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Replace keeps the previous file as backups\NR-<id>.dll; when there is no
                // previous file, the new one is simply moved into place.
                if (File.Exists(target)) { string b = Path.Combine(dir, "backups", "NR-" + id + ".dll"); Guard(b); Directory.CreateDirectory(Path.GetDirectoryName(b)); File.Replace(dll, target, b); } else File.Move(dll, target);
                // Hashing the placed file catches a swap that did not leave the expected bytes.
                CheckHash(target, NrHash(folder));
            });
            notice = "DLSS 5 instalado en " + folder + ". Actívalo en DLSS 5 / GPU +.";
        } catch (OperationCanceledException) { notice = "Descarga cancelada."; }
        catch (Exception e) { Info(e.Message); }
        finally { percent = -1; Finish(); if (made) try { Directory.Delete(temp, true); } catch { notice = "Revisa la carpeta temporal " + temp; } }
    }

    /// <summary>
    /// Rebuilds the official package for the installed version, extracts it under a temporary
    /// folder in root, and counts the shader-replace files that differ. After confirmation it swaps
    /// the official tree in, keeping the current one in backups.
    /// </summary>
    async void AuditShaders()
    {
        if (!Start("Verificando shaders · VODKA", true)) return;
        string dir = VodkaDir(), live = Path.Combine(dir, "shader-replace"), id = Guid.NewGuid().ToString("N").Substring(0, 12), temp = Path.Combine(root, ".gx73-" + id); bool made = false;
        try {
            CancellationToken token = stop.Token; IdleMotors(); Guard(temp); Guard(live);
            // The reference is tied to what is installed: the digest comes from the installed
            // folder's TicketDigest and the version from versions[0], with no remote lookup.
            string digest = TicketDigest(dir), version = versions[0];
            Package p = new Package { Variant = "VODKA", Version = version, Name = "vodka-win64.zip", Digest = digest, Url = "https://github.com/skuza-oss/vodka/releases/download/v" + version + "/vodka-win64.zip" };
            if (Directory.Exists(temp)) throw new IOException("Carpeta temporal ocupada.");
            Directory.CreateDirectory(temp); made = true;
            string reference = Path.Combine(temp, "vodka-win64", "shader-replace");
            int bad = await Task.Run(delegate {
                string zip = CachedZip(digest); DownloadPart(p, zip, token); ExtractPackage(zip, temp, token, new UpdateMeter(this, "VODKA"));
                // The package may or may not wrap its contents in a top-level vodka-win64 folder,
                // so both layouts are tried.
                if (!Directory.Exists(reference)) reference = Path.Combine(temp, "shader-replace");
                if (!Directory.Exists(reference)) throw new IOException("El paquete oficial no contiene shader-replace.");
                // The count is of files missing or differing from the reference, as the
                // confirmation text reports; 0 ends without changes.
                return CompareTrees(reference, live);
            });
            if (bad == 0) { notice = "Shaders de VODKA " + version + " verificados."; return; }
            if (!Confirm(bad + " archivos de shader-replace faltan o difieren del paquete oficial de VODKA " + version + ".\n¿Restaurarlos? La carpeta actual se guardará en backups.")) return;
            cancelable = false; string backup = Path.Combine(dir, "backups", "shader-replace-" + id);
            // The engine must still be present, and IdleMotors is passed to the swap; the old tree
            // goes to backups\shader-replace-<id>.
            await Task.Run(delegate { RequireEngine("VODKA"); Swap(live, reference, backup, IdleMotors); });
            notice = "Shaders restaurados. Respaldo: " + backup;
        } catch (OperationCanceledException) { notice = "Verificación cancelada."; }
        catch (Exception e) { Info(e.Message); }
        finally { Finish(); if (made) try { Directory.Delete(LocalTree(temp), true); } catch { notice = "Revisa la carpeta temporal " + temp; } }
    }

    /// <summary>
    /// Three checks, each failing with the same message: key, signature and file must be present;
    /// the key must be at least 2048 bits with its modulus appearing inside keyHex; and the file
    /// must carry a valid RSA PKCS#1 v1.5 SHA-256 signature.
    /// </summary>
    static void RequireSignedPublicKey(string keyHex, string publicKey, string file, byte[] signature)
    {
        Guard(file);
        if (string.IsNullOrWhiteSpace(publicKey) || signature == null || !File.Exists(file)) throw new IOException("Sin clave o firma válida.");
        using (RSA rsa = RSA.Create()) {
            // FromXmlString expects an RSAKeyValue XML document and throws CryptographicException
            // on malformed input, not the IOException used below.
            rsa.FromXmlString(publicKey);
            // BitConverter.ToString gives uppercase hex pairs joined by dashes; removing the
            // dashes leaves one uppercase run. It is matched as a substring of the uppercased
            // keyHex, so keyHex may hold more than the modulus.
            string modulus = BitConverter.ToString(rsa.ExportParameters(false).Modulus).Replace("-", "");
            if (rsa.KeySize < 2048 || (keyHex ?? "").ToUpperInvariant().IndexOf(modulus, StringComparison.Ordinal) < 0) throw new IOException("Sin clave o firma válida.");
            using (FileStream f = File.OpenRead(file))
                if (!rsa.VerifyData(f, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new IOException("Sin clave o firma válida.");
        }
    }
}
