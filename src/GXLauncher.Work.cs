/*
 * The launcher's start (Main) and the engine work that the other pieces call: path guarding,
 * shader cache entries (Entry, Entries, Clean), engine output parsing (ShaderLine, LarpLine,
 * ParseProgress, PreparationWarning), building and running an engine process (VodkaProcess, Run and
 * the Launch steps), carrying data into a staged engine folder (Preserve, Copy, Verify), package
 * inspection, profile validation and the generation-checked writes of the VODKA + panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class GXLauncher
{
    /// <summary>
    /// No arguments open the launcher on its home page. "--gx-self-update pid ticks" runs the
    /// self-update helper and "--self-test" runs SelfTest and returns its exit code.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--gx-self-update") { RunSelfHelper(args); return 0; }
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        try { SetProcessDPIAware(); } catch (Exception) { }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        GXLauncher app = new GXLauncher(); app.win = new Window(app); app.DetectGpuAsync();
        Application.Run(app.win); return 0;
    }

    /// <summary>Refuses a path that Windows could not open without the long-path prefix (MAX_PATH).</summary>
    static void Guard(string path)
    {
        if (!string.IsNullOrEmpty(path) && Path.GetFullPath(path).Length >= 260) throw new PathTooLongException("Ruta demasiado larga: " + path);
    }
    string GameExe() { return Path.Combine(root, "Game", "game_scarlett_master.exe"); }
    string VodkaSDK() { return Path.Combine(VodkaDir(), "D3D12", "D3D12Core.dll"); }

    /// <summary>
    /// A cache entry lives in cache/shaders/xx/ with a 62-digit name. VSH1 entries are a 16-byte
    /// header ending in DXBC followed by the length stored at byte 8; later formats end in a
    /// Blake3 tree digest over the entry id and the body.
    /// </summary>
    static bool Entry(string file)
    {
        try {
            if (!Regex.IsMatch(Path.GetFileName(Path.GetDirectoryName(file)) + Path.GetFileName(file), @"\A[0-9a-f]{64}\z")) return false;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file))) {
                byte[] head = reader.ReadBytes(16);
                if (head.Length < 16 || Encoding.ASCII.GetString(head, 0, 3) != "VSH" || Encoding.ASCII.GetString(head, 12, 4) != "DXBC") return false;
                if (head[3] == (byte)'1') return reader.BaseStream.Length == 16 + BitConverter.ToUInt32(head, 8);
                return Blake3.Check(file, reader);
            }
        } catch (Exception) { return false; }
    }
    /// <summary>Lists the valid entries under dir\cache\shaders and adds up their bytes.</summary>
    static List<string> Entries(string dir, CancellationToken token, out long bytes, UpdateMeter meter)
    {
        List<string> list = new List<string>(); bytes = 0;
        string cache = Path.Combine(dir, "cache", "shaders"); Guard(cache);
        if (!Directory.Exists(cache)) return list;
        foreach (string folder in Directory.GetDirectories(cache))
            foreach (string file in Directory.GetFiles(folder)) {
                token.ThrowIfCancellationRequested();
                if (!Entry(file)) continue;
                list.Add(file); bytes += new FileInfo(file).Length;
                if (meter != null) meter.Count(list.Count, 0, bytes, 0, false);
            }
        return list;
    }
    /// <summary>
    /// Deletes the listed entries, which must lie in dir\cache\shaders; each file is opened
    /// exclusively first, so a file in use stops the job. progress receives the percentage done.
    /// </summary>
    static void Clean(string dir, List<string> list, CancellationToken token, Action<int> progress, Action idle)
    {
        token.ThrowIfCancellationRequested();
        string cache = Path.Combine(dir, "cache", "shaders"); Guard(cache);
        if (!Directory.Exists(cache) || Reparse(cache)) throw new IOException("No se encontró la caché de shaders del motor.");
        foreach (string file in list) if (!Within(Path.GetDirectoryName(file), cache)) throw new IOException("Archivo fuera de la caché de shaders: " + file);
        idle();
        for (int i = 0; i < list.Count; i++) {
            token.ThrowIfCancellationRequested();
            if (File.Exists(list[i])) { using (File.Open(list[i], FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } File.Delete(list[i]); }
            progress(Ratio(i + 1, list.Count));
        }
        progress(100);
    }

    /// <summary>"PROGRESS done/total" gives the whole percentage; anything else gives -1.</summary>
    static int ParseProgress(string line)
    {
        Match m = Regex.Match(line ?? "", @"\APROGRESS (\d{1,9})/(\d{1,9})\z"); if (!m.Success) return -1;
        long done = long.Parse(m.Groups[1].Value), total = long.Parse(m.Groups[2].Value);
        return total <= 0 || done > total ? -1 : (int)(done * 100 / total);
    }
    void Output(string line) { recentOutput = (recentOutput + "\n" + line); if (recentOutput.Length > 8000) recentOutput = recentOutput.Substring(recentOutput.Length - 8000); int p = ParseProgress(line); if (p >= 0) percent = p; }
    /// <summary>Reads one line of VODKA's output: progress, the preparation summary and cache errors.</summary>
    void ShaderLine(string line)
    {
        Output(line);
        Match m = Regex.Match(line, @"prepared\s+(\d+)/(\d+)\s+shaders\s*\((\d+) cached, (\d+) newly translated, (\d+) pipelines, (\d+) skipped\)");
        if (m.Success) {
            summary = "Shaders preparados: " + m.Groups[1].Value + " de " + m.Groups[2].Value + " · " + m.Groups[3].Value + " en caché · " + m.Groups[4].Value + " nuevos · " + m.Groups[5].Value + " pipelines · " + m.Groups[6].Value + " omitidos";
            zeroShaders = m.Groups[2].Value == "0"; zeroPipelines = m.Groups[5].Value == "0";
        }
        if (Regex.IsMatch(line, @"shader cache error", RegexOptions.IgnoreCase)) cacheFailed = true;
        if (Regex.IsMatch(line, @"\[error\].*pipeline", RegexOptions.IgnoreCase)) pipelineFailed = true;
    }
    /// <summary>Reads one line of LarpCity's output; it reports no percentage of its own.</summary>
    void LarpLine(string line)
    {
        Output(line);
        if (Regex.IsMatch(line, @"every queued one is made", RegexOptions.IgnoreCase)) summary = "Cola inicial de pipelines completada.";
    }
    string PreparationWarning()
    {
        return cacheFailed ? "VODKA informó errores al escribir la caché de shaders." : pipelineFailed ? "VODKA informó errores al preparar pipelines." : zeroShaders ? "VODKA no preparó ningún shader." : "";
    }

    /// <summary>
    /// vodka.exe with the given arguments, run from its own folder with its data, cache and library
    /// folders, the VODKA + preferences and the performance options.
    /// </summary>
    ProcessStartInfo VodkaProcess(string arguments)
    {
        string d = VodkaDir();
        ProcessStartInfo psi = new ProcessStartInfo { FileName = Path.Combine(d, "vodka.exe"), Arguments = arguments, WorkingDirectory = d,
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        List<string> inherited = new List<string>();
        foreach (string k in psi.EnvironmentVariables.Keys) if (k.StartsWith("LARP_", StringComparison.OrdinalIgnoreCase)) inherited.Add(k);
        foreach (string k in inherited) psi.EnvironmentVariables.Remove(k);
        psi.EnvironmentVariables["LARP_DLSS_PATH"] = Path.Combine(d, "dlss");
        psi.EnvironmentVariables["LARP_STREAMLINE_DIR"] = Path.Combine(d, "streamline");
        psi.EnvironmentVariables["LARP_FSR_PATH"] = Path.Combine(d, "fsr");
        if (File.Exists(LocalBindings())) psi.EnvironmentVariables["LARP_MNK_BINDINGS"] = LocalBindings();
        ApplyPanelPrefs(psi, ReadText(PanelPrefsFile()), arguments.StartsWith("run"));
        SetPerf(psi, versions[0], ReadText(PerfFile()));
        psi.EnvironmentVariables["LARP_DATA_DIR"] = Path.Combine(d, "data");
        psi.EnvironmentVariables["LARP_CACHE_DIR"] = Path.Combine(d, "cache");
        psi.EnvironmentVariables["LARP_PIPELINE_CACHE_DIR"] = Path.Combine(d, "cache", "pipelines");
        return psi;
    }
    void PrepareMotor(string k, bool offline) { new LaunchCaller { k = k, offline = offline, launcher = this }.Verify(); }
    ProcessStartInfo MotorStartInfo(string k, bool offline) { return new LaunchCaller { k = k, offline = offline, launcher = this }.StartInfo(); }
    int RunMotor(string k, bool offline, ProcessStartInfo psi, string log, string native, CancellationToken token)
    { return new LaunchValue { state = new LaunchCaller { k = k, offline = offline, launcher = this }, psi = psi, log = log, native = native, token = token }.Run(); }
    /// <summary>
    /// Starts the engine, copies its output into log line by line and waits for it; a cancellation
    /// ends the process. For LarpCity, native is its play.log, set aside first so that only a new
    /// one counts.
    /// </summary>
    int Run(ProcessStartInfo psi, string log, bool offline, CancellationToken token, string native)
    {
        Guard(log); summary = recentOutput = ""; cacheFailed = pipelineFailed = zeroPipelines = zeroShaders = false; percent = -1;
        if (native != null && File.Exists(native)) { Guard(native + ".prev"); File.Copy(native, native + ".prev", true); File.Delete(native); }
        object gate = new object();
        using (StreamWriter writer = new StreamWriter(log, false, new UTF8Encoding(false)))
        using (Process p = new Process { StartInfo = psi }) {
            DataReceivedEventHandler read = delegate (object s, DataReceivedEventArgs e) {
                if (e.Data == null) return;
                lock (gate) { writer.WriteLine(e.Data); if (native == null) ShaderLine(e.Data); else LarpLine(e.Data); }
            };
            p.OutputDataReceived += read; p.ErrorDataReceived += read;
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            using (token.Register(delegate { try { p.Kill(); } catch (Exception) { } })) p.WaitForExit();
            token.ThrowIfCancellationRequested();
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Carries the old engine folder's data, profiles, verified shader and pipeline caches and, for
    /// VODKA, its verified NVIDIA components into the staged folder; returns a line for the report.
    /// </summary>
    static string Preserve(string from, string to, bool vodka, UpdateMeter meter)
    {
        // The caches go first, so the meter ends on the data copy that the user waits on.
        int shaders = ReuseShaders(from, to, meter), pipelines = ReusePipelines(from, to, meter);
        foreach (string part in new[] { "data", "profiles" }) {
            string source = Path.Combine(from, part), target = Path.Combine(to, part);
            if (Directory.Exists(source) && Directory.GetFileSystemEntries(source).Length > 0)
                MigrateTree(source, target, CancellationToken.None, delegate { }, delegate { }, meter, part == "data" ? "partidas y datos" : "perfiles");
        }
        if (vodka) {
            foreach (string folder in new[] { "dlss", "streamline" }) ReuseGroup(from, to, folder, NvFiles);
            string version; Verified("VODKA", to, out version); KeepNR(from, to, version); KeepLate(from, to);
        }
        return shaders + pipelines == 0 ? "" : "\nCaché conservada: " + shaders + " shaders y " + pipelines + " archivos de pipelines.";
    }
    static void Copy(string from, string to, CancellationToken token) { MigrateTree(from, to, token, delegate { }, IdleMotors); }
    static void Verify(string from, string to, CancellationToken token)
    { token.ThrowIfCancellationRequested(); if (CompareTrees(from, to) != 0) throw new IOException("La copia de los datos de VODKA no coincide con el original."); }
    /// <summary>Copies VODKA's per-user data from AppData into the portable folder under root.</summary>
    static void Migrate(string root)
    { Copy(Path.Combine(LegacyVodka(), "data"), Path.Combine(root, "vodka-win64", "data"), CancellationToken.None); }

    /// <summary>
    /// Checks that an unpacked package holds its engine executables and, for LarpCity, that
    /// BUILD.txt names the expected version; returns that version.
    /// </summary>
    static string Inspect(string k, string dir, string version)
    {
        string exe = k == "VODKA" ? Path.Combine(dir, "vodka.exe") : Path.Combine(dir, "bin", "larp.exe"); Guard(exe);
        if (!File.Exists(exe) || k == "VODKA" && !File.Exists(Path.Combine(dir, "vodka-launcher.exe"))) throw new IOException("El paquete no contiene los ejecutables del motor.");
        if (k != "VODKA") { Engine e = ReadEngine(dir, k); if (!e.Valid || e.Version != version) throw new IOException("El paquete no corresponde a " + version + ". " + e.Info); }
        return version;
    }
    /// <summary>Refuses a profile of the current engine that the saved-profile rules would not accept.</summary>
    void ValidateExtra()
    {
        GraphicsPrefs g = Extra();
        if (!SavedFps(gpu, g.Fps) || !(Modern ? Allowed(ModesGX, g.Resolution) : SavedResolution(gpu, g.Resolution)) || !Allowed(displays, g.Display) || !SavedQuality(gpu, g) || !SavedGeneration(gpu, g) || !Allowed(Upscalers(), g.Upscaler) || g.Profile != "X" && g.Profile != "S")
            throw new IOException("Perfil gráfico no válido para " + gpu + ". Revisa la configuración en Inicio.");
    }
    /// <summary>Writes the three engines' graphics preferences to file.</summary>
    void Save(string file) { AtomicText(file, new JavaScriptSerializer().Serialize(extras), false); }

    async void SetupNvidia()
    {
        if (!Start("Preparando DLSS y 2×", true)) return;
        try { if (await InstallNv(true, false)) Change(DlssTwoXPreset); }
        catch (OperationCanceledException) { notice = "Descarga cancelada."; }
        catch (Exception e) { Info(e.Message); }
        finally { Finish(); }
    }

    /// <summary>A file's write time and length, or -1 when it is absent.</summary>
    static long FileGeneration(string path) { FileInfo f = new FileInfo(path); return f.Exists ? f.LastWriteTimeUtc.Ticks + f.Length : -1; }
    static string ReadUnchanged(string path, out long generation)
    {
        Guard(path); generation = FileGeneration(path); string text = ReadText(path);
        if (FileGeneration(path) != generation) throw new IOException("El archivo cambió durante la lectura: " + Path.GetFileName(path));
        return text;
    }
    /// <summary>Refuses a settings text that holds NUL characters, as a damaged file does.</summary>
    static string RefuseDamaged(string content, long generation)
    { if (content.IndexOf('\0') >= 0) throw new IOException("settings.ini dañado (" + generation + "). Restaura una copia en VODKA +."); return content; }
    static void RequireSameText(string expected, string current)
    { if (expected != current) throw new IOException(GXLang.S("Los ajustes cambiaron. Vuelve a abrir VODKA +.", "Settings changed. Reopen VODKA +.", "As configurações mudaram. Reabra o VODKA +.")); }
    static string SetPrefOn(string text, string key, bool on) { return on && IniValue(text, key) == "" ? SetQuickPref(text, key, "on") : text; }
    /// <summary>Writes only while the file is still at the generation it was read at.</summary>
    void AtomicText(string file, string text, bool bom, long generation)
    { if (FileGeneration(file) != generation) throw new IOException("El archivo cambió: " + Path.GetFileName(file)); AtomicText(file, text, bom); }
}
