/*
 * Downloads, unpacks and installs hashed graphics-library files, and holds in-process self-tests
 * for the launcher. FetchNv follows each redirect by hand, checks every hop with NvUrl, writes the
 * body to a new file capped at the expected size, and then checks length and hash. ExtractSl pulls
 * the "streamline" entries out of a hashed zip into a temp tree. CommitNv moves the verified temp
 * files into the game folder, keeps replaced files in a backup tree, and rolls back if a step
 * fails. The test routines use Assert and Deny, which add to the shared results list and stop at
 * the first failure; they also change instance fields (root, gpu, hardware, versions, supported),
 * so later assertions depend on the order of the earlier steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class GXLauncher
{
    /// <summary>
    /// Each loop pass makes one request. Six redirect responses in a row end the loop and throw.
    /// dest must not exist yet, because it is opened with FileMode.CreateNew.
    /// </summary>
    static void FetchNv(string url, string dest, long size, string hash, CancellationToken token, Action<long> report)
    {
        Guard(dest);
        Uri address = new Uri(url);
        // This sets the protocol for the whole process, so every later WebRequest in the process
        // is limited to TLS 1.2 as well.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        for (int n = 0; n < 6; n++)
        {
            token.ThrowIfCancellationRequested();
            // The check sits inside the loop, so every Location a redirect points to is validated,
            // not just the starting URL.
            if (!NvUrl(address)) throw new IOException("Origen de NVIDIA no autorizado.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            // Redirects are turned off so that 3xx responses come back to this loop and each hop
            // can be checked.
            request.AllowAutoRedirect = false;
            request.UserAgent = "IXNOMEX-Launcher/" + OwnVersion;
            // The 30 000 ms limit applies to getting the response and to each stream read or
            // write.
            request.Timeout = request.ReadWriteTimeout = 30000;
            // Cancelling calls Abort on the request, so a blocked GetResponse or Read ends with an
            // exception. The registration is disposed together with the response.
            using (CancellationTokenRegistration registration = token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int status = (int)response.StatusCode;
                // A 3xx response without a Location header does not redirect. It falls through to
                // the status check below and throws.
                if (status >= 300 && status < 400 && !string.IsNullOrEmpty(response.Headers["Location"]))
                {
                    address = new Uri(address, response.Headers["Location"]);
                    continue;
                }
                // ContentLength is -1 when the header is missing, so it is compared only when it
                // is known. The loop and CheckLength still enforce the real size.
                if (status != 200 || (response.ContentLength >= 0 && response.ContentLength != size))
                    throw new IOException("Respuesta inesperada para " + Path.GetFileName(dest) + ".");
                using (Stream source = response.GetResponseStream())
                using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[65536];
                    long total = 0; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        total += read;
                        // The running total is checked before the chunk is written, so the file
                        // never holds more than size bytes.
                        if (total > size) throw new IOException("Descarga de NVIDIA demasiado grande.");
                        output.Write(buffer, 0, read);
                        // report receives the running byte total, not the size of this chunk.
                        report(total);
                    }
                    // Catches a body that ends early, when total is below size.
                    CheckLength(total, size);
                }
                // The hash is taken after the output stream is closed, so every written byte is
                // included.
                CheckHash(dest, hash);
                return;
            }
        }
        throw new IOException("Demasiadas redirecciones al descargar desde NVIDIA.");
    }

    /// <summary>
    /// The zip stays open while its SlHash is checked, and the same stream is then read as an
    /// archive. Each item in NvFiles whose Folder is "streamline" is copied from its Source entry
    /// to item.At(temp) and hashed against item.Digest.
    /// </summary>
    static void ExtractSl(string zip, string temp, CancellationToken token)
    {
        Guard(zip);
        using (FileStream stream = File.OpenRead(zip))
        {
            CheckHash(zip, SlHash);
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (NvFile item in NvFiles)
                {
                    if (item.Folder != "streamline") continue;
                    token.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry = archive.GetEntry(item.Source);
                    // entry.Length is the uncompressed size. Empty entries and entries over 20 000
                    // 000 bytes are rejected before anything is written.
                    if (entry == null || entry.Length <= 0 || entry.Length > 20000000)
                        throw new IOException("Contenido de Streamline no reconocido.");
                    string selected = item.At(temp);
                    // The target path is checked with Guard before the file is created; CreateNew
                    // then throws if a file is already there.
                    Guard(selected);
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(selected, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        input.CopyTo(output);
                    CheckHash(selected, item.Digest);
                }
        }
    }

    /// <summary>
    /// Items in the "dlss" folder are installed only when dlss is set, and items in any other
    /// folder only when sl is set. backup must not exist yet. Every file that is placed pushes its
    /// own undo step, so a failure rolls back in reverse order.
    /// </summary>
    static void CommitNv(string dir, string temp, string backup, bool dlss, bool sl, Action idle)
    {
        Guard(dir); Guard(temp); Guard(backup);
        if (Directory.Exists(backup))
            throw new IOException("Respaldo ocupado.");
        Stack<Action> undo = new Stack<Action>();
        try
        {
            foreach (NvFile item in NvFiles)
            {
                bool selected = item.Folder == "dlss" ? dlss : sl;
                if (!selected) continue;
                string original = item.At(dir);
                string source = item.At(temp);
                string old = item.At(backup);
                Guard(source); Guard(original); Guard(old);
                // The temp copy is hashed again just before use, because it may have changed since
                // extraction.
                CheckHash(source, item.Digest);
                // A file that already matches the digest is skipped. It gets no backup, no undo
                // step and no idle() call.
                if (Match(original, item.Digest)) continue;
                idle();
                Directory.CreateDirectory(Path.GetDirectoryName(original));
                if (File.Exists(original))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(old));
                    // File.Replace moves source over original and moves the old original to old,
                    // so the temp copy is gone after this.
                    File.Replace(source, original, old);
                    // The undo step puts the backed-up file back and discards the new one.
                    undo.Push(delegate { File.Replace(old, original, null); });
                }
                else
                {
                    File.Move(source, original);
                    // A file that did not exist before is undone by moving it back into the temp
                    // tree.
                    undo.Push(delegate { File.Move(original, source); });
                }
                // If the placed file does not match, this throws after the undo step was pushed,
                // so the file is rolled back too.
                CheckHash(original, item.Digest);
            }
        }
        catch
        {
            // leftover records that at least one undo step failed. The remaining steps are still
            // tried.
            bool leftover = false;
            while (undo.Count > 0)
                try { undo.Pop()(); }
                catch { leftover = true; }
            if (leftover) throw new IOException("Revisa el respaldo de NVIDIA en " + backup);
            // After a complete rollback the original exception is rethrown unchanged.
            throw;
        }
    }

    /// <summary>
    /// Writes the low-load settings through Change: 30 fps, frame generation and upscaler off,
    /// quality preset. Profile "S" is forced only when Modern is true.
    /// </summary>
    void Stable()
    {
        Change(delegate (GraphicsPrefs x)
        {
            if (Modern) x.Profile = "S";
            x.Fps = "30"; x.FG = "off"; x.Upscaler = "off"; x.Quality = "quality";
        });
    }

    /// <summary>
    /// Returns false with no changes if the user declines the prompt; otherwise applies Stable and
    /// returns true.
    /// </summary>
    bool StabilityChoice(string issue)
    {
        if (!Confirm(issue + "\n¿Guardar 30 FPS con escalado del juego y sin generación y continuar?")) return false;
        Stable();
        return true;
    }

    /// <summary>
    /// A failure throws an Exception whose message is the test name, which aborts the run. A pass
    /// is appended to the static results list with the "OK  " prefix.
    /// </summary>
    static void Assert(bool ok, string name)
    {
        if (!ok) throw new Exception(name);
        results.Add("OK  " + name);
    }

    /// <summary>
    /// Passes only when the action throws; any exception type counts as a denial.
    /// </summary>
    static void Deny(Action a, string n)
    {
        bool denied = false;
        try { a(); } catch { denied = true; }
        Assert(denied, n);
    }

    /// <summary>
    /// file may contain "/" subfolders; the missing parent folders are created first. The full path
    /// is returned.
    /// </summary>
    static string Write(string dir, string file, string text)
    {
        string path = Path.Combine(dir, file);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Creates a zip with a single entry holding fixed text. Disposing the archive also closes the
    /// file stream it owns.
    /// </summary>
    static void Zip(string file, string name)
    {
        using (ZipArchive archive = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("GALLERA");
    }

    /// <summary>
    /// True when a public key is present, or else when OwnCheck's message mentions "clave".
    /// </summary>
    static bool OwnCheckWithoutKey()
    {
        return PublicKey().Length != 0 || OwnCheck().Contains("clave");
    }

    /// <summary>
    /// Builds a save path longer than 300 characters. The relative part alone is 16 + 132 + 137 +
    /// 13 characters plus three separators, which is 301. It then checks cancellation,
    /// interruption, copying and backup of that path.
    /// </summary>
    static void TestMigration(string temp)
    {
        string old = Path.Combine(temp, "AppData");
        string vodka = Path.Combine(temp, "vodka-win64");
        string local = Path.Combine(vodka, "data");
        Directory.CreateDirectory(old);
        Directory.CreateDirectory(local);
        string relative = Path.Combine("perfil de prueba", new string('a', 132), new string('b', 137), "partida ñ.sav");
        string source = Path.Combine(LocalTree(old), relative);
        string target = Path.Combine(LocalTree(local), relative);
        try
        {
            Write(LocalTree(old), relative, "contenido intacto");
            Write(old, "config.ini", "configuración");
            Assert(target.Length > 300, "Prueba con ruta de destino superior a 300 caracteres");
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                bool skipped = false;
                // The progress callback cancels on its first report, so the migration has to stop
                // with no partial copy.
                try { MigrateTree(old, local, cts.Token, new Action<int>(delegate { cts.Cancel(); }), delegate { }, null, ""); }
                catch (OperationCanceledException) { skipped = true; }
                // The vodka folder must hold only "data", so no staging folder may be left beside
                // it.
                Assert(skipped && !File.Exists(target) && File.Exists(source) && Directory.GetDirectories(vodka).Length == 1, "Cancelación sin copia parcial");
            }
            // The fifth callback throws to simulate a running engine; the migration must fail
            // before anything is committed.
            Deny(delegate { MigrateTree(old, local, CancellationToken.None, delegate { }, delegate { throw new IOException("Motor activo"); }, null, ""); }, "Motor activo antes de confirmar migración");
            Assert(!File.Exists(target) && File.Exists(source), "Origen conservado tras interrupción");
            int migrated = 0;
            // migrated receives the final count; 2 means the long save file and config.ini.
            MigrateTree(old, local, CancellationToken.None, delegate (int value) { migrated = value; }, delegate { }, null, "");
            Assert(migrated == 2 && File.ReadAllText(target) == "contenido intacto" && Hash(target) == Hash(source), "Migración de ruta larga, Unicode y espacios con SHA-256");
            // A second migration into a tree that already has saves must throw instead of
            // overwriting them.
            Deny(delegate { MigrateTree(old, local, CancellationToken.None, delegate { }, delegate { }, null, ""); }, "Protección de partidas existentes");
            string backup = Path.Combine(temp, ".gx-prueba", "u");
            Directory.CreateDirectory(backup);
            try
            {
                // Preserve copies the install's data into backup, so the long save should reappear
                // under backup/data.
                Preserve(vodka, backup, true, null);
                string preserved = Path.Combine(LocalTree(Path.Combine(backup, "data")), relative);
                Assert(preserved.Length > 300 && Hash(preserved) == Hash(target), "Actualizador compatible con partidas de más de 300 caracteres");
            }
            finally { Directory.Delete(LocalTree(backup), true); }
            Assert(File.Exists(source) && Hash(target) == Hash(source), "Ambas copias permanecen intactas");
        }
        finally { Directory.Delete(LocalTree(old), true); if (Directory.Exists(local)) Directory.Delete(LocalTree(local), true); }
    }

    /// <summary>
    /// Simulates VODKA 0.7.0 on an RTX 3070 Ti by setting fields directly and writing placeholder
    /// library files. Later steps change n and then call Options, so they depend on Extra returning
    /// the object that Options reads.
    /// </summary>
    void TestAdvancedProfiles(string temp)
    {
        root = temp; gpu = "VODKA"; supported[0] = true; versions[0] = "0.7.0"; hardware = "RTX 3070 Ti";
        Write(VodkaDir(), "dlss/nvngx_dlss.dll", "fixture");
        foreach (NvFile item in NvFiles) if (item.Folder == "streamline") Write(VodkaDir(), "streamline/" + item.Name, "test");
        GraphicsPrefs n = Extra();
        MaxSmoothness(n);
        Assert(Preview(n) == "1120×624 → 1920×1080" && n.Mfg && n.Profile == "S", "Perfil de la captura en RTX 3070 Ti");
        // Changing FG between save and load checks that loading overwrites the unsaved change.
        SavePortableProfiles(); n.FG = "off"; LoadPortableProfiles();
        n = Extra();
        Assert(n.FG == "3x" && n.Generator == "dlss" && n.Mfg && n.Fps == "60", "Persistencia del perfil 3×");
        // With no unlocker DLL present, Options must refuse this profile. With a placeholder DLL,
        // it must refuse because the check fails.
        Deny(delegate { Options(); }, "MFG ausente");
        string mfg = Write(VodkaDir(), "mfg/MFGUnlocker.dll", "no válido");
        Deny(delegate { Options(); }, "MFG modificado");
        // The check with a real DLL runs only when GX_TEST_MFG names a file; otherwise it is
        // skipped.
        string file = Environment.GetEnvironmentVariable("GX_TEST_MFG");
        if (!string.IsNullOrEmpty(file))
        {
            File.Copy(file, mfg, true);
            Dictionary<string, string> dlss = Options();
            Assert(dlss["LARP_FRAME_GENERATION"] == "3x" && dlss["LARP_FRAME_GENERATOR"] == "dlss" && dlss["LARP_FRAME_RATE"] == "60" && dlss["LARP_UPSCALER_SCALE"] == "balanced" && dlss["LARP_MFG_UNLOCKER"] == mfg, "RTX 3070 Ti con DLL 1.7.3 verificada y DLSS 3×");
        }
        n.Mfg = false;
        Deny(delegate { Options(); }, "RTX 30 sin MFG");
        hardware = "RTX 4070"; Deny(delegate { Options(); }, "RTX 40 sin MFG para 3×");
        hardware = "RTX 5070"; MaxSmoothness(n); n.FG = "4x"; n.Fps = "auto";
        Dictionary<string, string> rtx50 = Options();
        // An "auto" Fps must produce a null LARP_FRAME_RATE entry, not a missing key, and no
        // unlocker entry on RTX 50.
        Assert(rtx50["LARP_FRAME_GENERATION"] == "4x" && rtx50["LARP_FRAME_RATE"] == null && !rtx50.ContainsKey("LARP_MFG_UNLOCKER"), "RTX 50 nativa y límite Auto");
        n.Fps = "20"; n.Generator = "fsr"; Deny(delegate { Options(); }, "FSR no admite 4×");
        n.FG = "2x"; Write(VodkaDir(), "fsr/amd_fidelityfx_framegeneration_dx12.dll", "test");
        // Writing the FSR DLL lets 2× generation with FSR pass, while the upscaler stays "dlss".
        Assert(Options()["LARP_FRAME_GENERATOR"] == "fsr" && Options()["LARP_UPSCALER"] == "dlss" && Options()["LARP_FRAME_RATE"] == "20", "DLSS + FSR 2× a 20");
        n.Generator = "xess"; n.Mfg = true;
        foreach (string item in new[] { "libxess_fg.dll", "libxell.dll" }) Write(VodkaDir(), "xess/" + item, "test");
        Assert(Options()["LARP_XESS_FG"] == "2" && !Options().ContainsKey("LARP_MFG_UNLOCKER"), "XeSS independiente sin MFG");
        n.FG = "3x"; Deny(delegate { Options(); }, "XeSS 3× en NVIDIA");
        Assert(!SavedGeneration("AMD", n) && !SavedGeneration("NVIDIA", n) && !SavedFps("AMD", "20"), "LarpCity conserva límites");
    }

    /// <summary>
    /// Continues from the state the previous test left, including root, which is not reset here. It
    /// changes versions and hardware step by step, so each assertion depends on the lines before
    /// it.
    /// </summary>
    void TestSeriesProfiles(string temp)
    {
        gpu = "VODKA"; supported[0] = true; versions[0] = "0.6.2";
        hardware = "GPU: NVIDIA GeForce RTX 5070"; hz = 59;
        Write(VodkaDir(), "dlss/nvngx_dlss.dll", "prueba");
        GraphicsPrefs p = Extra();
        p.Resolution = "1920x1080"; Preset(p, false); p.VSync = true;
        Assert(Options()["LARP_UPSCALER_SCALE"] == "native" && Options()["LARP_VSYNC"] == "1" && Preview(p) == "1920×1080 → 1920×1080", "DLAA nativo y VSync en Series S");
        SavePortableProfiles(); p.Quality = "quality"; LoadPortableProfiles();
        p = Extra();
        Assert(p.Quality == "native" && p.VSync, "Perfil de DLAA y VSync persistente");
        // At 4K, Effective returns "quality" while the stored Quality stays "native", so switching
        // back restores DLAA.
        p.Resolution = "3840x2160"; Assert(Effective(p) == "quality" && p.Quality == "native", "4K Series S usa Calidad sin perder DLAA");
        p.Profile = "X"; Assert(Dlaa(p), "Salida 4K en Series X");
        p.Profile = "S"; p.Resolution = "3440x1440"; Assert(!Dlaa(p), "Resolución panorámica fuera de la lista Series S");
        Deny(delegate { Options(); }, "3440 × 1440 no se envía a VODKA 0.6.2");
        versions[0] = "0.7.0"; Assert(Options()["LARP_RESOLUTION"] == "3440x1440", "VODKA 0.7.0 panorámico");
        // Only the exact key is replaced; "first_person" shares the prefix but must keep "off".
        string camera = SetIniValue("[picture]\nfirst_person = off\nfirst_person_fov = 80\n", "first_person_fov", "95");
        Assert(IniValue(camera, "first_person_fov") == "95" && IniValue(camera, "first_person") == "off", "FOV conserva el modo de cámara");
        AtomicText(PlusPrefsFile(), "prepare=balanced\r\npad=native", false);
        ProcessStartInfo info = new ProcessStartInfo(); ApplyPlusPrefs(info);
        Assert(ShaderArgs() == " --prepare-mode balanced" && info.EnvironmentVariables["LARP_DS_SDL"] == "0", "Shaders y mando 0.7");
        hardware = "AMD Radeon RX 7800 XT"; Assert(Radeon7, "Detección AMD");
        hardware = "RTX 5070"; versions[0] = "0.6.2";
        Assert(SavedResolution("VODKA", "1664x936") && !SavedResolution("AMD", "1664x936"), "Resoluciones adicionales exclusivas de VODKA");
        Preset(p, false); Assert(p.Resolution == "2560x1440" && Dlaa(p), "Ajuste DLAA 1440p compatible");
        hardware = "AMD Radeon"; Assert(!Dlaa(p), "Sin DLAA si no se identifica una RTX");
        hardware = "GPU: NVIDIA GeForce RTX 5070"; versions[0] = "0.6.1"; Assert(!Dlaa(p) && !Options().ContainsKey("LARP_VSYNC") && Preview(p) == "", "Sin funciones 0.6.2 en 0.6.1");
        versions[0] = "0.6.2"; Preset(p, true); p.Resolution = "1920x1080";
        Assert(p.FG == "2x" && p.Fps == "30" && Preview(p) == "1280×720 → 1920×1080", "Fluidez y cálculo DLSS Calidad");
        // With a 59 Hz monitor, 60 and 30 fps pass and 40 fails; with a 75 Hz monitor, 60 fails.
        Assert(Cadence(59, 60) && Cadence(59, 30) && !Cadence(59, 40) && !Cadence(75, 60), "Cadencia de monitor");
        // The unchecked cast is needed because 0x887A0005 is larger than int.MaxValue and becomes
        // a negative int.
        Assert(Failure(1, "out of video memory").Contains("vídeo") && Failure(1, "bad_alloc").Contains("insuficiente") && Failure(1, "0x887E0003").Contains("Direct3D") && Failure(unchecked((int)0x887A0005), "").Contains("gráfico"), "Diagnóstico diferenciado y código hexadecimal");
        NativePaths(); string jsonPath = Path.Combine(VodkaDir(), "launcher-config.json");
        Assert(File.Exists(Path.Combine(VodkaDir(), "vodka-portable.txt")) && File.ReadAllText(jsonPath).Contains("cacheDir"), "Marcador y configuración nativa local");
        // Calling NativePaths twice must keep the unknown "otro" field and create only one
        // rutas-*.json backup, since the second call changes nothing.
        File.WriteAllText(jsonPath, "{\"paths\":{},\"language\":\"es\",\"otro\":42}"); NativePaths(); NativePaths();
        Assert(File.ReadAllText(jsonPath).Contains("\"otro\":42") && Directory.GetFiles(Path.Combine(VodkaDir(), "backups"), "rutas-*.json").Length == 1, "Conserva campos nativos y respalda solo los cambios");
        // With a broken JSON file, NativePaths must throw and leave the file byte-for-byte
        // untouched.
        File.WriteAllText(jsonPath, "{");
        Deny(delegate { NativePaths(); }, "JSON inválido rechazado");
        Assert(File.ReadAllText(jsonPath) == "{", "Sin sobrescribir JSON dañado");
        NativeMarker(); Assert(File.ReadAllText(jsonPath) == "{", "El arranque directo no depende del JSON de mantenimiento");
        File.Delete(jsonPath);
        string bindings = Write(VodkaDir(), "data/bindings.ini", "Enabled = true");
        NativePaths();
        Assert(VodkaProcess("run").EnvironmentVariables["LARP_MNK_BINDINGS"] == bindings && File.ReadAllText(jsonPath).Contains("bindings.ini"), "Teclado y ratón locales compartidos con mantenimiento");

        Assert(MissingGraphics(new GraphicsPrefs { Upscaler = "xess", FG = "2x" }).Contains("libxell.dll") && MissingGraphics(new GraphicsPrefs { Upscaler = "fsr" }).Contains("loader_dx12.dll"), "Diagnóstico de dependencias FSR y XeSS");
        string oldShaders = Path.Combine(temp, "sh-old"), newShaders = Path.Combine(temp, "sh-new");
        string cacheEntry = "cache/shaders/01/" + new string('a', 62);
        // The "a" entry gets header bytes that ReuseShaders accepts, while the "b" entry holds
        // plain text and must be skipped.
        Write(oldShaders, cacheEntry, "VSH1\0\0\0\0\u0004\0\0\0DXBC\0\0\0\0");
        Write(oldShaders, "cache/shaders/01/" + new string('b', 62), "no válido");
        Write(oldShaders, "cache/pipelines/test", "descartar");
        // The second call returns 0, so entries already copied are not duplicated; the pipelines
        // folder is never created.
        Assert(ReuseShaders(oldShaders, newShaders, null) == 1 && File.Exists(Path.Combine(newShaders, cacheEntry)) && !Directory.Exists(Path.Combine(newShaders, "cache", "pipelines")) && ReuseShaders(oldShaders, newShaders, null) == 0, "Recuperación selectiva de shaders sin duplicados ni pipelines");
        string packageVersion;
        Assert(VodkaPair(Engine071, Launcher071, out packageVersion) && packageVersion == "0.7.1" && !VodkaPair(Engine070, Launcher071, out packageVersion), "Pareja 0.7.1 y mezcla rechazada");
        // 4100 bytes is four full 1024-byte BLAKE3 chunks plus 4 bytes, so five chunks in all,
        // which exercises the tree merging.
        Assert(BitConverter.ToString(Blake3.Hash32(new byte[4100])).Replace("-", "").ToLowerInvariant() == "b32c285b60c6dcb9f78c3d7b5dcea398e7cd1719cd5eccd1e739a3cc00e8a926", "BLAKE3 de cinco bloques de datos frente a b3sum");
        string vshCache = "cache/shaders/00/" + new string('0', 62), vsh = Write(oldShaders, vshCache, "");
        File.WriteAllBytes(vsh, Convert.FromBase64String("VlNIMgAAAAAEAAAARFhCQwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAoEvFaWfmcBztON7tuJ0+IRhffYykJAakj0X3lLxRH7g=="));
        Assert(Entry(vsh) && ReuseShaders(oldShaders, newShaders, null) == 1 && Entry(Path.Combine(newShaders, vshCache)), "VSH2 verificado con resumen externo y migrado");
        // Flipping one bit at offset 20 must make Entry reject the file.
        byte[] damaged = File.ReadAllBytes(vsh); damaged[20] ^= 1; File.WriteAllBytes(vsh, damaged);
        Assert(!Entry(vsh), "VSH2 modificado rechazado");
        string pipeline = "cache/pipelines/blobs/01/" + new string('c', 30);
        Write(oldShaders, pipeline, "fixture"); Write(oldShaders, pipeline + ".tmp", "no copiar");
        Write(oldShaders, "cache/pipelines/created-pipelines.bin", "invalido");
        string manifest = "cache/pipelines/blobs/warm-manifest-v2-" + new string('0', 64) + ".bin";
        Write(oldShaders, manifest, "VICMAN02" + new string('\0', 32));
        // 2 counts the pipeline blob and the manifest. The .tmp file and created-pipelines.bin
        // must not be copied.
        Assert(ReusePipelines(oldShaders, newShaders, null) == 2 && File.Exists(Path.Combine(newShaders, pipeline)) && File.Exists(Path.Combine(newShaders, manifest)) && !File.Exists(Path.Combine(newShaders, pipeline + ".tmp")), "Caché gráfica y manifiesto v2 sin temporales ni cabeceras inválidas");
        Assert(ReusePipelines(oldShaders, newShaders, null) == 0 && File.Exists(Path.Combine(oldShaders, pipeline)), "La caché original se conserva y no se sobrescribe el destino");
        // A fresh instance keeps the parsed shader summary apart from the state used by the other
        // tests.
        GXLauncher shaderSummary = new GXLauncher();
        shaderSummary.ShaderLine("prepared 2/2 shaders (2 cached, 0 newly translated, 0 pipelines, 0 skipped)");
        Assert(shaderSummary.PreparationWarning() == "", "Preparación rápida sin pipelines permitida");
        shaderSummary.ShaderLine("[error] Shader preparation: 2 shader cache errors.");
        Assert(shaderSummary.PreparationWarning().Contains("caché"), "Detecta errores de escritura incluso con salida correcta");
        // Placeholder DLSS files do not match their hashes, so nothing may be reused and no dlss
        // folder may be created.
        Assert(!ReuseGroup(VodkaDir(), newShaders, "dlss", NvFiles) && !Directory.Exists(Path.Combine(newShaders, "dlss")), "No reutilizar DLSS sin hash correcto");
        Preset(p, false); p.Resolution = "2560x1440"; p.Overlay = true;
        screen = "Monitor 1   2560 × 1440   ·   59 Hz";
        RenderTests(temp);
    }
    /// <summary>
    /// Runs only when GX_TEST_075 names a package file. It installs that package into a new
    /// instance rooted under temp, and migrates from 0.7.1 only if GX_TEST_071 is also set.
    /// </summary>
    static void TestVodkaPackage(string temp)
    {
        string package = Environment.GetEnvironmentVariable("GX_TEST_075");
        if (string.IsNullOrEmpty(package)) return;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        GXLauncher sut = new GXLauncher();
        sut.root = Path.Combine(temp, "trial073", "portable");
        // A placeholder game executable is written so the tree looks like a real install; the last
        // assertion checks it was not touched.
        Write(sut.root, "Game/game_scarlett_master.exe", "fixture");
        Package stable = sut.VodkaPackage("0.7.5");
        Assert(StableVodka(stable) && stable.Version == "0.7.5", "Etiqueta y SHA-256 oficiales");
        sut.PlaceEngine(0, stable, package, false, CancellationToken.None);
        string registered; Assert(Verified("VODKA", sut.VodkaDir(), out registered) && registered == "0.7.5", "Instalación limpia y registro local 0.7.5");
        string oldPackage = Environment.GetEnvironmentVariable("GX_TEST_071");
        if (!string.IsNullOrEmpty(oldPackage))
        {
            string oldRoot = Path.Combine(temp, "trial073", "old"); Directory.CreateDirectory(oldRoot);
            CheckHash(oldPackage, Archive071); ExtractPackage(oldPackage, oldRoot, CancellationToken.None, null);
            // The extracted archive may wrap everything in a vodka-win64 folder; if so, that
            // folder becomes the install root.
            if (Directory.Exists(Path.Combine(oldRoot, "vodka-win64"))) oldRoot = Path.Combine(oldRoot, "vodka-win64");
            Assert(Verified("VODKA", oldRoot, out registered) && registered == "0.7.1", "Origen 0.7.1");
            Write(oldRoot, "data/7952987A/saves/gx-test", "slot"); Write(oldRoot, "data/7952987A/settings.ini", "[picture]");
            Preserve(oldRoot, sut.VodkaDir(), true, null);
            string backup = Path.Combine(temp, "trial073", "backup");
            // After the swap, oldRoot must hold the new engine with the save and settings carried
            // over, and backup must hold the 0.7.1 engine.
            SwapChecked(oldRoot, sut.VodkaDir(), backup, "0.7.5", IdleMotors);
            Assert(File.ReadAllText(Path.Combine(oldRoot, "data/7952987A/saves/gx-test")) == "slot" && File.ReadAllText(Path.Combine(oldRoot, "data/7952987A/settings.ini")) == "[picture]" && Verified("VODKA", backup, out registered) && registered == "0.7.1", "Migración 071 a 075 con partida, ajustes y motor anterior");
        }
        Assert(File.ReadAllText(Path.Combine(sut.root, "Game/game_scarlett_master.exe")) == "fixture", "Game de prueba intacta");
    }
}
