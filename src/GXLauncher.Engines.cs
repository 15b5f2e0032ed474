/*
 * Verifies installed engine folders by hashing their executables and comparing the results with
 * built-in reference digests. It then turns the active graphics profile into LARP_ environment
 * variables and command-line arguments on a ProcessStartInfo. Verified feeds RequireEngine,
 * Original and Diagnose, and Options is shared by LarpProcess and the VODKA branch of Prepare, so
 * the profile is checked again each time a start is built. Prepare guards the game and engine
 * paths first, and for non-VODKA engines it rewrites options.ini and game-dir.txt only when they
 * no longer match. Smaller helpers preview upscaler render sizes, apply presets, rewrite the VODKA
 * launcher-config.json paths and turn exit codes and log text into messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal partial class GXLauncher
{

    /// <summary>
    /// Tries ProductVersion, then FileVersion, and returns "Sin metadatos" when both are null or
    /// anything throws, including Guard. Callers compare against that exact string to detect
    /// missing metadata.
    /// </summary>
    static string Metadata(string f)
    { try { Guard(f); var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(f); return v.ProductVersion ?? v.FileVersion ?? "Sin metadatos"; } catch { return "Sin metadatos"; } }

    /// <summary>
    /// File.Exists short-circuits, so Hash runs only on files that are present. The comparison is
    /// ordinal and case-sensitive, so expected must match Hash's output exactly, including letter
    /// case.
    /// </summary>
    static bool Match(string file, string expected)
    {
        Guard(file);
        return File.Exists(file) && Hash(file) == expected;
    }

    /// <summary>
    /// True for the two listed versions and for any well-formed three-part version that Future
    /// accepts as newer than 0.6.3.
    /// </summary>
    static bool PortableVersion(string v)
    {
        return v == "0.6.2" || v == "0.6.3" || Future(v);
    }

    /// <summary>
    /// Maps an archive digest to a version string and ignores letter case, unlike VodkaPair.
    /// Returns null when no digest matches.
    /// </summary>
    static string VodkaZipVersion(string digest)
    {
        if (string.Equals(digest, Archive071, StringComparison.OrdinalIgnoreCase)) return "0.7.1";
        if (string.Equals(digest, Archive070, StringComparison.OrdinalIgnoreCase)) return "0.7.0";
        if (string.Equals(digest, Archive063, StringComparison.OrdinalIgnoreCase)) return "0.6.3";
        if (string.Equals(digest, Archive062, StringComparison.OrdinalIgnoreCase)) return "0.6.2";
        if (string.Equals(digest, knownZip[0], StringComparison.OrdinalIgnoreCase)) return "0.6.1";
        return null;
    }

    static bool VodkaPair(string engine, string launcher, out string version)
    {
        if (engine == Engine071 && launcher == Launcher071) { version = "0.7.1"; return true; }
        if (engine == Engine070 && launcher == Launcher070) { version = "0.7.0"; return true; }
        if (engine == Engine063 && launcher == Launcher063) { version = "0.6.3"; return true; }
        if (engine == VHash && launcher == VUI) { version = "0.6.1"; return true; }
        if (engine == Engine062 && launcher == Launcher062) { version = "0.6.2"; return true; }
        // When both hashes are known but come from different releases, for example Engine071 with
        // Launcher063, the label is "Versiones mezcladas". Any unknown hash gives "Sin validar".
        // Only the same-release pairs above return true.
        version = (engine == Engine071 || engine == Engine070 || engine == VHash || engine == Engine062 || engine == Engine063) && (launcher == Launcher071 || launcher == Launcher070 || launcher == VUI || launcher == Launcher062 || launcher == Launcher063) ? "Versiones mezcladas" : "Sin validar";
        return false;
    }

    static bool Verified(string k, string d, out string label)
    {
        // The label is overwritten at each stage, so a caller sees the furthest check that was
        // reached, starting from "No instalado".
        label = "No instalado"; Guard(d); if (!Directory.Exists(d)) return false;
        // VODKA keeps vodka.exe in the folder root, while every other key uses bin\larp.exe.
        var exe = k == "VODKA" ? Path.Combine(d, "vodka.exe") : Path.Combine(d, "bin", "larp.exe"); Guard(exe);
        if (!File.Exists(exe)) return false;
        var product = Metadata(exe);
        // The PE version is shown even if the later hash checks fail.
        label = product == "Sin metadatos" ? "Sin verificar" : "PE " + product;
        if (k == "VODKA")
        {
            var launcher = Path.Combine(d, "vodka-launcher.exe"); Guard(launcher);
            if (!File.Exists(launcher)) { label = "Falta el lanzador"; return false; }
            var engine = Hash(exe); var ui = Hash(launcher);
            if (VodkaPair(engine, ui, out label)) return true;
            // A mixed pair is a hard failure. Any other unknown pair is passed to Ticket together
            // with both hashes.
            if (label == "Versiones mezcladas") return false;
            return Ticket(d, engine, ui, out label);
        }
        // For non-VODKA keys, ReadEngine must report Valid, and its version becomes the label.
        var r = ReadEngine(d, k); if (!r.Valid) return false;
        label = r.Version;
        // Only version 1.3.1 with the key-specific engine hash can pass, and then only if
        // bin\launch.ps1 matches that key's digest. Any other version returns false but keeps the
        // version as the label.
        if (r.Version == "1.3.1" && r.Hash == (k == "AMD" ? AHash : NHash))
            return Match(Path.Combine(d, "bin", "launch.ps1"), k == "AMD"
                ? "BAABEC9017DC88FF0F4AD5DE0E7D8C9A524CCD528A1B15A2C244848198776A13"
                : "68B7D052CE263946BB8D9C91519370BECDB8CEA8F194897C040B0190DA96B68A");
        return false;
    }

    void RequireEngine(string k)
    {
        string current;
        // Throws unless the root is located, passes RootOK and the engine matches a reference.
        // current receives the verified label.
        if (!located || !RootOK(root) || !Verified(k, EngineDir(k), out current))
            throw new IOException("Versión no verificada. Usa mantenimiento original.");
        // For VODKA, a version recorded earlier in versions[0] must still equal the one just
        // verified. Modern and Preview read versions[0], so a change needs a restart.
        if (k == "VODKA" && supported[0] && versions[0] != current)
            throw new IOException("La versión cambió. Reinicia GALLERA PORTS para verificarla.");
        // Runs last, so a running engine is reported only after verification has passed.
        IdleMotors();
    }

    static void IdleMotors()
    {
        if (AnyMotorRunning()) throw new IOException("Cierra los motores y el juego antes de continuar.");
    }

    async void Background()
    {
        // The first pass waits 2.6 s. Later passes repeat every 390 000 ms (6.5 minutes) until the
        // form is disposed.
        await Task.Delay(2600);
        while (!IsDisposed)
        {
            if (!located || !RootOK(root))
                try { LoadRoot(SaveRoot()); Safe(() => { LoadCurrent(); }); }
                catch { safeSavedRoot = true; }
            // Once safeSavedRoot is true it stays true, and CheckSavedRoot is not called again.
            safeSavedRoot = safeSavedRoot ? true : CheckSavedRoot();
            await Task.Delay(390000);
        }
    }

    async void LoadRoot(string path)
    {
        var g = await PublishRoot(path);
        // UI work is posted after the await. LoadCurrent and the message run only if root still
        // equals path, so a stale result cannot overwrite a newer root.
        if (!IsDisposed) Post(() => { if (root == path) { LoadCurrent(); Show(g.Message); } });
    }

    void SyncVendorPrefs(string k)
    {
        // The dictionary lookup happens before the VODKA check, so the key must exist in extras
        // even for VODKA.
        var p = extras[k];
        if (k == "VODKA") return;
        // Copies the shared per-vendor fps, overlay and no-tearing fields into the profile for
        // this key. The VODKA profile is never touched.
        p.Fps = k == "NVIDIA" ? nvFps : amdFps; p.Overlay = k == "NVIDIA" ? nvOverlay : amdOverlay; p.NoTearing = k == "NVIDIA" ? nvNoTearing : amdNoTearing;
        // Resets xess to auto for non-VODKA keys, because Available offers xess only for VODKA.
        if (p.Upscaler == "xess") p.Upscaler = "auto";
    }
    string Lib(string folder, string file)
    { return Path.Combine(gpu == "VODKA" ? VodkaDir() : Path.Combine(EngineDir(gpu), "bin"), folder, file); }
    bool Has(string dir, string file)
    { return File.Exists(Lib(dir, file)); }
    string[] Available()
    {
        // auto and off are always offered. The other upscalers appear only when their DLLs exist
        // for the current gpu.
        var l = new System.Collections.Generic.List<string> { "auto", "off" };
        if (gpu != "AMD" && Has("dlss", "nvngx_dlss.dll")) l.Add("dlss");
        if (Has("fsr", "amd_fidelityfx_loader_dx12.dll") && Has("fsr", "amd_fidelityfx_upscaler_dx12.dll")) l.Add("fsr");
        if (gpu == "VODKA" && Has("xess", "libxess.dll")) l.Add("xess");
        return l.ToArray();
    }
    bool HasFG(string s)
    {
        // DLSS frame generation needs a non-AMD gpu and either RtxFG on the hardware string or
        // Advanced with an RTX card and Mfg enabled. VODKA also needs all six streamline DLLs,
        // while other engines need one DLL in the dlss folder.
        if (s == "dlss")
            return gpu != "AMD" && (RtxFG(hardware) || (Advanced && Rtx && Extra().Mfg))
                && (gpu == "VODKA"
                    ? Has("streamline", "sl.interposer.dll") && Has("streamline", "sl.dlss_g.dll") && Has("streamline", "nvngx_dlssg.dll")
                        && Has("streamline", "sl.common.dll") && Has("streamline", "sl.reflex.dll") && Has("streamline", "sl.pcl.dll")
                    : Has("dlss", "nvngx_dlssg.dll"));
        if (s == "fsr")
            return Has("fsr", "amd_fidelityfx_framegeneration_dx12.dll");
        // Any generator other than dlss, fsr or xess returns false. xess needs VODKA and both of
        // its DLLs.
        return s == "xess" && gpu == "VODKA" && Has("xess", "libxess_fg.dll") && Has("xess", "libxell.dll");
    }
    System.Collections.Generic.Dictionary<string, string> Options()
    {
        // Validation runs before any value is read, so an invalid profile throws here rather than
        // producing a partial map.
        var p = Extra(); ValidateExtra(); CheckGenerator(p);
        // && binds tighter than ||, so the test means: upscaler not available, or frame generation
        // on while the chosen generator lacks files.
        if (!Allowed(Available(), p.Upscaler) || p.FG != "off" && !HasFG(Generator(p)))
            throw new IOException("El perfil requiere componentes de " + ES(p.Upscaler) + " / " + ES(Generator(p)) + ". Revisa Componentes en VODKA original.");
        // A null value means "leave unset", because every caller skips null entries. For example,
        // Resolution "Auto" with Upscaler "auto" leaves LARP_RESOLUTION, LARP_UPSCALER and
        // LARP_UPSCALER_SCALE unset.
        var e = new System.Collections.Generic.Dictionary<string, string> {
            { "LARP_FRAME_RATE", p.Fps == "auto" ? null : p.Fps },
            { "LARP_NO_TEARING", p.NoTearing ? "1" : null },
            { "LARP_PERF_OVERLAY", p.Overlay ? "mini" : "0" },
            { "LARP_RESOLUTION", p.Resolution == "Auto" ? null : p.Resolution },
            { "LARP_DISPLAY_MODE", p.Display },
            { "LARP_UPSCALER", p.Upscaler == "auto" ? null : p.Upscaler },
            { "LARP_UPSCALER_SCALE", p.Upscaler == "auto" || p.Upscaler == "off" ? null : Effective(p) },
            { "LARP_FRAME_GENERATION", p.FG },
            { "LARP_FRAME_GENERATOR", p.FG != "off" ? Generator(p) : null }
        };
        if (Modern && p.VSync) e["LARP_VSYNC"] = "1";
        // Passes only the first character of FG, so "2x" becomes "2".
        if (Modern && Generator(p) == "xess" && p.FG != "off") e["LARP_XESS_FG"] = p.FG.Substring(0,1);
        if (Advanced && DlssFG(p) && p.Mfg) e["LARP_MFG_UNLOCKER"] = MfgPath();
        return e;
    }
    System.Diagnostics.ProcessStartInfo LarpProcess(string d)
    {
        var b = Path.Combine(d, "bin");
        var psi = new System.Diagnostics.ProcessStartInfo {
            FileName = Path.Combine(b, "larp.exe"), WorkingDirectory = d,
            UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true
        };
        // Only Profile "S" adds a console switch here. Any other profile runs without one.
        var a = "run \"" + GameExe() + "\" --execute" + (Extra().Profile == "S" ? " --console series-s" : "");
        var e = psi.EnvironmentVariables;
        var ours = new System.Collections.Generic.List<string>();
        // Inherited LARP_ variables are removed so that only values set below reach the engine.
        // The keys are collected first because removing entries during enumeration would throw.
        foreach (string k in e.Keys)
            if (k.StartsWith("LARP_", StringComparison.OrdinalIgnoreCase)) ours.Add(k);
        foreach (var k in ours) e.Remove(k);
        e["LARP_DLSS_PATH"] = Path.Combine(b, "dlss");
        e["LARP_FSR_PATH"] = Path.Combine(b, "fsr");
        e["LARP_DS_TRIGGERS"] = "1";
        e["LARP_PROMPTS"] = "auto";
        e["LARP_TRAINER"] = "1";
        if (File.Exists(Path.Combine(d, "options.ini")))
            foreach (var line in File.ReadAllLines(Path.Combine(d, "options.ini")))
            {
                // Only stream_budget and fsr_fg_version are read. The value stops at whitespace,
                // ';' or '#', so trailing comments are ignored, and "default" is skipped.
                var m = Regex.Match(line, @"^\s*(stream_budget|fsr_fg_version)\s*=\s*([^;#\s]+)", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                var v = m.Groups[2].Value.ToLowerInvariant(); if (v == "default") continue;
                // A budget must be 1 to 9 999 999 with no leading zero, otherwise the build
                // throws. fsr_fg_version applies only when gpu is AMD and looks like 1, 1.2 or
                // 1.2.3, otherwise it is silently dropped.
                if (m.Groups[1].Value.ToLowerInvariant() == "stream_budget")
                {
                    if (!Regex.IsMatch(v, @"^[1-9][0-9]{0,6}$")) throw new IOException("Presupuesto de memoria no válido.");
                    a += " --stream-budget " + v;
                }
                else if (gpu == "AMD" && Regex.IsMatch(v, @"^\d+(\.\d+){0,2}$")) e["LARP_FSR_FG_VERSION"] = v;
            }
        psi.Arguments = a + " -- -skipToIIS";
        // Profile values are applied after the fixed variables, so they override them. Null
        // entries leave earlier values in place.
        foreach (var kv in Options()) if (kv.Value != null) e[kv.Key] = kv.Value;
        // The data and cache directories are set last, so the profile cannot redirect them.
        e["LARP_DATA_DIR"] = Path.Combine(d, "data");
        e["LARP_CACHE_DIR"] = Path.Combine(d, "cache");
        e["LARP_PIPELINE_CACHE_DIR"] = Path.Combine(d, "cache", "pipelines");
        return psi;
    }

    System.Diagnostics.ProcessStartInfo Prepare(string k, bool shaders)
    {
        var d = EngineDir(k);
        Guard(GameExe()); if (!File.Exists(GameExe())) throw new IOException("Falta game_scarlett_master.exe en Game.");
        EnsureEngineFolders(d);
        // Every engine subpath is guarded before any folder or file is written or read.
        foreach (var r in new[] { "cache/shaders", "cache/pipelines", "data/7952987A", "logs/play.log", "logs/play.log.err", "user.ps1", "user.env", "options.ini", "game-dir.txt" })
            Guard(Path.Combine(d, r));
        if (k == "VODKA")
        {
            foreach (var r in new[] { "D3D12", "fsr", "dlss", "streamline", "xess" }) Guard(Path.Combine(d, r));
            // VODKA refuses to start, even for shader preparation, unless the Agility SDK file
            // matches the reference digest.
            if (!Match(VodkaSDK(), Agility))
                throw new IOException("Agility SDK ausente o distinto de 1.620.2. Verifica D3D12 en VODKA original → Runtimes.");
            if (Modern) NativeMarker();
            if (shaders)
            {
                var mode = ShaderArgs();
                var psi = VodkaProcess("prepare-shaders \"" + Path.Combine(root, "Game") + "\"" + mode);
                // Only balanced preparation on Ready71 receives the profile environment and
                // ApplyPlusPrefs, and LARP_MNK_BINDINGS is then removed again.
                if (Ready71 && mode == " --prepare-mode balanced")
                {
                    foreach (var kv in Options()) if (kv.Value != null) psi.EnvironmentVariables[kv.Key] = kv.Value;
                    ApplyPlusPrefs(psi); psi.EnvironmentVariables.Remove("LARP_MNK_BINDINGS");
                }
                return psi;
            }
            // Before V74, frame_warp "on" in settings.ini cannot be combined with frame
            // generation. From V74 onward, frame_warp "on" needs WarpReady instead.
            if (Ready71 && !V74(versions[0]) && Extra().FG != "off" && IniValue(ReadText(Path.Combine(VodkaSaveDir(), "settings.ini")), "frame_warp") == "on")
                    throw new IOException("Desactiva Frame Warp en VODKA + o la generación de fotogramas en Inicio antes de jugar.");
            if (Ready71 && V74(versions[0]) && IniValue(ReadText(Path.Combine(VodkaSaveDir(), "settings.ini")), "frame_warp") == "on" && !WarpReady())
                throw new IOException(WarpHint());
            // The profile letter is lowercased into the console switch, so "S" becomes "series-s"
            // and "X" becomes "series-x".
            var p = VodkaProcess("run \"" + GameExe() + "\" --execute --console series-" + Extra().Profile.ToLowerInvariant());
            foreach (var kv in Options()) if (kv.Value != null) p.EnvironmentVariables[kv.Key] = kv.Value;
            if (Ready7) ApplyPlusPrefs(p);
            if (Ready71 && nextDred) p.EnvironmentVariables["LARP_D3D12_DRED"] = "hw";
            return p;
        }
        var psi2 = LarpProcess(d);
        var ini = Path.Combine(d, "options.ini");
        var manifest = Path.Combine(d, "game-dir.txt");
        // The config is stale if options.ini is missing or has no line setting frame_rate to the
        // current Fps. It is also stale if game-dir.txt is missing or does not name root\Game.
        var stale = !File.Exists(ini) || !Regex.IsMatch(File.ReadAllText(ini), @"(?im)^\s*frame_rate\s*=\s*" + Extra().Fps + @"\s*$")
            || !File.Exists(manifest) || File.ReadAllText(manifest).Trim() != Path.Combine(root, "Game");
        // When nothing is stale, no file is touched.
        if (!stale) return psi2;
        // The preferences are backed up before options.ini and the manifest are rewritten.
        BackupLarpPrefs(d);
        SetConfigValue(Path.Combine(d, "options.ini"), "frame_rate", Extra().Fps);
        AtomicText(Path.Combine(d, "game-dir.txt"), Path.Combine(root, "Game"), true);
        return psi2;
    }
    void Folder(string k)
    {
        var d = EngineDir(k); Guard(d); if (!Directory.Exists(d)) throw new IOException("Motor ausente."); OpenUrl(d);
    }
    void Original(string k)
    {
        IdleMotors();
        // Non-VODKA engines only get guidance and their folder opened. Nothing is executed.
        if (k != "VODKA") { Info("En la carpeta del motor, usa configure.cmd para configurar o update-from-old-folder.cmd para migrar. Verifica el origen antes de ejecutar archivos."); Folder(k); return; }
        var p = Path.Combine(VodkaDir(), "vodka-launcher.exe"); string label;
        // An unverified VODKA folder is opened instead of started.
        if (!Verified("VODKA", VodkaDir(), out label)) { Info("Versión distinta de la referencia integrada. Verifica el paquete antes de usar vodka-launcher.exe desde su carpeta."); Folder(k); return; }
        // Portable versions get their paths rewritten first, and running engines are checked again
        // before the launcher starts.
        if (PortableVersion(label)) { NativePaths(); IdleMotors(); }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = p, WorkingDirectory = VodkaDir(), UseShellExecute = false });
    }
    void Log(string k, bool shader)
    {
        var l = Path.Combine(EngineDir(k), "logs");
        var f = Path.Combine(l, shader ? "GALLERA-shaders.log" : k == "VODKA" ? "GALLERA-vodka.log" : "gx-start.log");
        Guard(f);
        // For non-VODKA engines, play.log wins whenever it exists, even when the shader log was
        // asked for.
        if (k != "VODKA" && File.Exists(Path.Combine(l, "play.log"))) f = Path.Combine(l, "play.log");
        Guard(f);
        if (!File.Exists(f)) throw new IOException("Todavía no hay registro para este motor.");
        System.Diagnostics.Process.Start(Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + f + "\"");
    }
    void Diagnose(string k)
    {
        var d = EngineDir(k); string label; var present = Verified(k, d, out label);
        var exe = k == "VODKA" ? Path.Combine(d, "vodka.exe") : Path.Combine(d, "bin", "larp.exe");
        // The report combines the verification result, PE metadata, folder, hardware, screen and
        // game presence.
        var result = k + "    " + label + "   ·   " + (present ? "Coincide con la referencia" : "Sin validar") +
            "\nMetadatos PE: " + Metadata(exe) + "\n" + d + "\n" + hardware + "\n" + screen + "\n" + (File.Exists(GameExe()) ? "Juego localizado" : "Falta el juego");
        if (k == "VODKA")
        {
            result += "\nD3D12 1.620.2: " + (Match(VodkaSDK(), Agility) ? "SHA-256 correcto" : File.Exists(VodkaSDK()) ? "SHA-256 diferente" : "archivo ausente") +
                "\nSDL3 3.4.20: " + (Match(Path.Combine(d, "SDL3.dll"), SDL) ? "SHA-256 correcto" : "ausente o diferente") +
                "\n0x887E0003 indica un problema de inicialización de D3D12. Verifica Agility SDK y SDL3 desde Runtimes en VODKA original. Evita DLL sueltas.";
        }
        else result += "\n" + ReadEngine(d, k).Info + "\nEl registro del motor está en logs\\play.log.";
        if (k == "VODKA" && present)
        {
            var missing = NvMissing(d, true);
            result += missing.Count == 0 ? "\nDLSS y Streamline verificados." : "\nComponentes NVIDIA ausentes o distintos:\n" + string.Join("\n", missing.ConvertAll(x => x.Name));
        }
        // For an unverified VODKA folder, the actual hashes are printed so they can be compared
        // with a published release.
        if (k == "VODKA" && !present)
        {
            var launcher = Path.Combine(d, "vodka-launcher.exe"); Guard(launcher);
            result += "\nCompatibilidad directa de GALLERA: versiones integradas y publicaciones oficiales verificadas por GALLERA." +
                "\nSHA-256 de vodka.exe: " + (File.Exists(exe) ? Hash(exe) : "ausente") +
                "\nSHA-256 de vodka-launcher.exe: " + (File.Exists(launcher) ? Hash(launcher) : "ausente");
        }
        // The report is saved only for a located root with a verified, existing folder. It is
        // shown in every case.
        if (located && Directory.Exists(d) && present)
        {
            EnsureEngineFolders(d); AtomicText(Path.Combine(d, "logs", "GALLERA-diagnostico.txt"), result, false);
        }
            Info(result);
    }

    bool Modern { get { return gpu == "VODKA" && supported[0] && PortableVersion(versions[0]); } }
    bool Rtx
    {
        get
        {
            // Matches RTX followed by four digits starting with 2 to 5, such as "RTX 4070" or
            // "rtx3080". "RTX 1080" and "RTX 50" do not match.
            return System.Text.RegularExpressions.Regex.IsMatch(hardware ?? "", @"\bRTX\s*[2345]\d{3}\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
    static bool SavedResolution(string key,string size)
    { return Allowed(resolutions,size)||(key=="VODKA"&&Allowed(Modes062,size)); }
    static string OutputSize(GraphicsPrefs p)
    { return p.Resolution=="Auto"?(p.Profile=="S"?"1920x1080":"3840x2160"):p.Resolution; }
    static bool NativeSize(GraphicsPrefs p)
    { return Allowed(Modes062,p.Resolution)&&(p.Profile=="X"||Allowed(new[]{"1280x720","1280x800","1664x936","1680x1050","1920x1080","1920x1200","2560x1440"},OutputSize(p))); }
    bool Dlaa(GraphicsPrefs p) { return Modern&&Rtx&&p.Upscaler=="dlss"&&NativeSize(p); }
    /// <summary>
    /// "native" is downgraded to "quality" unless DLAA applies, so only DLAA keeps a
    /// full-resolution scale.
    /// </summary>
    string Effective(GraphicsPrefs p) { return p.Quality=="native"&&!Dlaa(p)?"quality":p.Quality; }
    static bool SavedQuality(string key,GraphicsPrefs p)
    { return Allowed(qualities,p.Quality)||(key=="VODKA"&&p.Quality=="native"&&p.Upscaler=="dlss"); }
    /// <summary>
    /// Rounds size*scale to the nearest multiple of unit, clamped between one unit and the largest
    /// multiple not above size. Example: 1920 at 0.58 with unit 16 gives 1113.6/16+0.5 = 70.1,
    /// floored to 70, so the result is 1120.
    /// </summary>
    static int Pixels(int size,float scale,int unit)
    {
        return unit*Math.Max(1,Math.Min(size/unit,(int)Math.Floor((double)size*scale/unit+.5)));
    }
    string Preview(GraphicsPrefs p)
    {
        if (!Modern||p.Upscaler=="off"||p.Upscaler=="auto") return "";
        var output=OutputSize(p).Split('x');
        var q=Effective(p);
        // native maps to 1, quality to 2/3, balanced to 0.58, and any other quality to 0.5.
        float scale=q=="native"?1:q=="quality"?.6666667f:q=="balanced"?.58f:.5f;
        int unit=q=="native"||(p.Upscaler=="dlss"&&versions[0]=="0.6.2")?1:16;
        // Example: profile S with Auto resolution and dlss at quality, unit 16, gives "1280×720 →
        // 1920×1080".
        return Pixels(int.Parse(output[0]),scale,unit)+"×"+Pixels(int.Parse(output[1]),scale,unit)+" → "+OutputSize(p).Replace('x','×');
    }
    /// <summary>
    /// True when fps divides hz, or for 59, 119 or 239 Hz when fps divides hz+1. So 59 Hz at 30 fps
    /// passes and 144 Hz at 60 fps fails, and fps of 0 or less is rejected.
    /// </summary>
    static bool Cadence(int hz,int fps)
    { return fps>0&&hz>1&&(hz%fps==0||((hz==59||hz==119||hz==239)&&(hz+1)%fps==0)); }
    static void Preset(GraphicsPrefs p,bool fluid)
    { p.Profile="S"; p.Fps="30"; p.Upscaler="dlss"; p.Generator="auto"; p.Mfg=false;
        p.Quality=fluid?"quality":"native"; p.FG=fluid?"2x":"off";
        // The native preset falls back to 2560x1440 when the current resolution fails NativeSize.
        if(!fluid && !NativeSize(p)) p.Resolution="2560x1440"; }
    async void ApplyNvidia(bool fluid)
    {
        if(!Prompt("GALLERA PORTS no altera archivos del juego ni NVIDIA. Fluida cambia solo el perfil de "+gpu+" a 30 FPS y generación de fotogramas; Nativa usa 30 Hz, DLSS Auto y FG desactivado. Los ajustes del juego se cambian dentro del juego.","Antes de continuar")) return;
        Lock(true);
        // The preset only changes the in-memory profile. sel=-1 and SyncVendorPrefs run before LoadCurrent
        // so the form shows the new values, and saving is left to Guardar.
        try { await Task.Run(()=>Preset(extras[gpu],fluid)); sel=-1; SyncVendorPrefs(gpu); LoadCurrent();
          Show("Perfil de "+gpu+" listo. Pulsa Guardar para aplicarlo y jugar."); }
        catch(Exception e) { Info(e.Message); } finally { Lock(false); }
    }
    string LocalBindings()
    {
        var a=Path.Combine(VodkaDir(),"bindings.ini");
        var b=Path.Combine(VodkaDir(),"data","bindings.ini");
        // Prefers the root bindings.ini and otherwise returns the data path, even if that file is
        // absent.
        Guard(a); Guard(b); return File.Exists(a)?a:b;
    }
    string MissingGraphics(GraphicsPrefs p)
    {
        var b=new System.Collections.Generic.List<string>();
        // Only fsr and xess are checked, and frame-generation files only for FG "2x". With nothing
        // missing, a generic compatibility message is returned.
        if (p.Upscaler=="fsr")
        {
            foreach (var x in new[]{"amd_fidelityfx_loader_dx12.dll", "amd_fidelityfx_upscaler_dx12.dll"})
                if (!Has("fsr",x)) b.Add(x);
            if(p.FG=="2x" && !Has("fsr","amd_fidelityfx_framegeneration_dx12.dll"))
                b.Add("amd_fidelityfx_framegeneration_dx12.dll");
        }
        if (p.Upscaler=="xess")
        {
            if (!Has("xess","libxess.dll")) b.Add("libxess.dll");
            if (p.FG=="2x") foreach (var x in new[]{"libxess_fg.dll","libxell.dll"})
                if (!Has("xess",x)) b.Add(x);
        }
        return b.Count==0?"Revisa la compatibilidad de "+ES(p.Upscaler)+" con tu GPU.":"Faltan componentes de "+ES(p.Upscaler)+": "+string.Join(", ",b)+".";
    }
    void NativeMarker()
    {
        var a=Path.Combine(VodkaDir(),"vodka-portable.txt"); Guard(a);
        // CreateNew makes an empty marker only when none exists.
        if (!File.Exists(a)) using (File.Open(a,FileMode.CreateNew,FileAccess.Write)) {}
    }
    void NativePaths()
    {
        var d=VodkaDir(); EnsureEngineFolders(d);
        var cfg=Path.Combine(d,"launcher-config.json");
        var marker=Path.Combine(d,"vodka-portable.txt");
        Guard(cfg);
        Guard(marker);
        var s=new System.Web.Script.Serialization.JavaScriptSerializer();
        bool existed=File.Exists(cfg);
        // A missing config starts from a minimal JSON with empty paths, which also counts as
        // changed.
        var json=existed?File.ReadAllText(cfg):"{\"paths\":{},\"language\":\"es\"}";
        var o=s.DeserializeObject(json) as System.Collections.Generic.Dictionary<string,object>;
        object p;
        // Any other shape throws before anything is written.
        if (o==null || !o.TryGetValue("paths",out p) || !(p is System.Collections.Generic.Dictionary<string,object>))
            throw new IOException("Configuración local de VODKA no reconocida. Se conserva el original.");
        var paths=(System.Collections.Generic.Dictionary<string,object>)p;
        bool changed=!existed; var bindings=LocalBindings();
        // bindings is set when that file exists and the stored entry is missing, empty, or names a
        // bindings.ini that no longer exists. Other custom paths are kept.
        if (File.Exists(bindings) && (!paths.TryGetValue("bindings",out p) || string.IsNullOrEmpty(p as string)
            || (!File.Exists(p as string) && Path.GetFileName(p as string)=="bindings.ini")))
        {
            paths["bindings"]=bindings; changed=true;
        }
        foreach (var kv in new System.Collections.Generic.Dictionary<string,string>{{"gameDir",Path.Combine(root,"Game")},{"larpExe",Path.Combine(d,"vodka.exe")},{"dataDir",Path.Combine(d,"data")},{"cacheDir",Path.Combine(d,"cache")}})
        {
            Guard(kv.Value);
            // All four paths are always assigned. A write happens only if any of them differed.
            if (!paths.TryGetValue(kv.Key,out p) || p as string!=kv.Value) changed=true;
            paths[kv.Key]=kv.Value;
        }
        if (changed)
        {
            if (existed)
            {
                // A uniquely named backup is taken before an existing config is overwritten.
                var backup=Path.Combine(d,"backups","rutas-"+Guid.NewGuid().ToString("N")+".json");
                Guard(backup);
                File.Copy(cfg,backup);
            }
            // The whole parsed object is serialized again, so keys not touched here are preserved.
            AtomicText(cfg,s.Serialize(o),false);
        }
        NativeMarker();
    }
    static string Failure(int code,string log)
    {
        // The code is shown as eight unsigned hex digits. For example, -2005008381 becomes
        // "0x887E0003", which hits the first branch.
        var value = "0x"+((uint)code).ToString("X8");
        // Code and log are searched together, so either can select a message. "out of video
        // memory" is tested before "out of memory", which it contains.
        var both = (value + " " + log).ToLowerInvariant();
        var text = "El motor se cerró con un error.";
        if (both.Contains("0x887e0003")) text = "Direct3D 12 (0x887E0003). Comprueba Agility SDK en Diagnóstico.";
        else if (both.Contains("out of video memory") || both.Contains("vram exhausted"))
            text = "Memoria de vídeo insuficiente. Reduce la resolución o prueba Estabilidad.";
        else if (both.Contains("out of memory") || both.Contains("0x8007000e") || both.Contains("bad_alloc"))
            text = "Memoria insuficiente. Cierra otras aplicaciones y revisa la memoria virtual.";
        else if (both.Contains("0x887a0005") || both.Contains("dxgi_error_device_removed"))
            text = "Direct3D perdió el dispositivo gráfico. Prueba Estabilidad. Si se repite, activa el diagnóstico de GPU en VODKA + para la próxima partida.";
        else if (both.Contains("0x887a0006")) text = "La GPU dejó de responder. Prueba Estabilidad y revisa el registro del controlador.";
        else if (both.Contains("0x887a0007")) text = "Fallo del dispositivo gráfico. Revisa el controlador y prueba Estabilidad.";
        else if (both.Contains("0x2219650") && both.Contains("0x80000003")) text="Fallo gráfico en VODKA. Si usas DLAA en Series S, prueba Calidad.";
        return text + "\nSalida " + code + " (" + value + ").";
    }
    static bool Future(string v)
    {
        Version x;
        // Requires exactly three numeric parts that round-trip through Version.ToString, so
        // "0.07.0" is rejected, and the version must be higher than 0.6.3.
        return Regex.IsMatch(v ?? "",@"\A\d{1,6}\.\d{1,6}\.\d{1,6}\z") && Version.TryParse(v,out x) && x.ToString()==v && Higher(v,"0.6.3");
    }
}
