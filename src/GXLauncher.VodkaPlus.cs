/*
 * Turns saved preferences into launch environment variables, finds, copies or downloads a
 * hash-checked runtime library, and offers two editors for the same settings: a modal panel
 * (PlusPanel) and an inline quick row (DrawQuick with WriteQuick). Both editors read the settings.ini
 * profile under VodkaSaveDir() and the separate prefs file from PanelPrefsFile(). Before writing, they compare
 * what is on disk with what they first read. The quick row caches both texts in quickIni and
 * quickPrefs and reloads them only when the stamp kept in quickStamp changes; WriteQuick clears
 * that stamp after writing so the next ReadQuick reloads. TestVodkaPlus, TestUpgradeKeepsData and TestPlusPanel
 * drive these helpers with fixtures and Assert.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security;
using System.Threading;
using System.Drawing;
using System.Runtime;
using System.Xml.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

partial class GXLauncher
{
    /// <summary>
    /// Moves three prefs into the launch environment. The workers and rain variables are removed
    /// first, so a reused ProcessStartInfo cannot keep an earlier value. TestVodkaPlus relies on this:
    /// one instance runs through every worker value, then "subrender_workers=9\nrain_fix=on" with
    /// play false, and both variables are expected to be null.
    /// </summary>
    static void ApplyPanelPrefs(ProcessStartInfo ps, string prefs, bool play)
    {
        System.Collections.Specialized.StringDictionary e = ps.EnvironmentVariables;
        string w = IniValue(prefs, "subrender_workers");
        e.Remove("LARP_SUBRENDER_WORKERS");
        // "0" is what the quick row stores for Auto, so Auto, like any value outside WorkerSteps,
        // leaves the variable unset.
        if (w != "0" && Allowed(WorkerSteps, w)) e["LARP_SUBRENDER_WORKERS"] = w;
        e.Remove("LARP_RAIN_FIX");
        // Rain is only exported when play is true, even if prefs say on.
        if (play && IniValue(prefs, "rain_fix") == "on") e["LARP_RAIN_FIX"] = "1";
        if (IniValue(prefs, "heap_direct") == "on") e["LARP_HEAP_DIRECT"] = "1";
    }

    /// <summary>
    /// Canonical install location in a dlss subfolder. KeepLate and SetupLate write only here;
    /// FindLate and LateState also look in two other places.
    /// </summary>
    static string LatePath(string dir)
    {
        return Path.Combine(dir, "dlss", LateName);
    }

    /// <summary>
    /// Tries the canonical path, then streamline, then dir itself, and returns the first file that
    /// Match accepts against LateHash. It returns null when none matches, so a present file with a
    /// different hash counts as absent here; LateState separates that case.
    /// </summary>
    static string FindLate(string dir)
    {
        foreach (string p in new[] { LatePath(dir), Path.Combine(dir, "streamline", LateName), Path.Combine(dir, LateName) })
            if (Match(p, LateHash)) return p;
        return null;
    }

    /// <summary>
    /// Carries a verified runtime from one install folder to the canonical path of another. It does
    /// nothing when there is no verified source or when the target already exists, so an existing
    /// target is never overwritten. The copy is checked against LateHash afterwards.
    /// </summary>
    static void KeepLate(string from, string to)
    {
        string source = FindLate(from), target = LatePath(to);
        Guard(target);
        if (source == null || File.Exists(target)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(source, target);
        CheckHash(target, LateHash);
    }

    /// <summary>
    /// Downloads into a uniquely named temp file beside the target, verifies it, then swaps it in.
    /// An existing target goes through File.Replace, which leaves a randomly named backup;
    /// otherwise File.Move is used. The finally deletes the temp file whenever it is still there,
    /// for example after a failed download, a hash mismatch or a failed move.
    /// </summary>
    static void SetupLate(string dir)
    {
        string target = LatePath(dir);
        Guard(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Same directory as the target, so File.Replace and File.Move stay on one volume.
        string tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Guard(tmp);
        try
        {
            // This setting is process-wide and applies to later ServicePointManager connections
            // too, not only this download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Download(LateUrl, tmp, LateHash, true, null, default(CancellationToken), false);
            CheckHash(tmp, LateHash);
            IdleMotors(); Guard(target);
            if (File.Exists(target)) File.Replace(tmp, target, target + ".gx-" + Guid.NewGuid().ToString("N"));
            else File.Move(tmp, target);
            // Re-verified at its final path after the swap.
            CheckHash(target, LateHash);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// The upscaler must be one of the three listed values. Frame generation must be "off" or
    /// resolve to "dlss", where Generator "auto" takes the upscaler's value. Per TestVodkaPlus, Upscaler
    /// dlss with Generator auto passes for every FG, and Generator fsr or xess passes only when FG
    /// is "off". Null prefs return false.
    /// </summary>
    static bool ProfileWarp(GraphicsPrefs p)
    {
        if (p == null || !Allowed(new[] { "dlss", "fsr", "xess" }, p.Upscaler)) return false;
        return p.FG == "off" || (p.Generator == "auto" ? p.Upscaler : p.Generator) == "dlss";
    }

    /// <summary>
    /// Readiness for enabling warp: Rtx, an extras profile under "VODKA" that ProfileWarp
    /// accepts, and a hash-verified runtime in the install folder. Both editors check this before
    /// saving warp settings.
    /// </summary>
    bool WarpReady()
    {
        GraphicsPrefs p;
        return Rtx && extras.TryGetValue("VODKA", out p) && ProfileWarp(p)
            && FindLate(VodkaDir()) != null;
    }

    /// <summary>
    /// Shown on the panel, and used as the exception message when warp is requested but WarpReady
    /// fails. TestVodkaPlus checks the opening words for each of the three language ids.
    /// </summary>
    static string WarpHint()
    {
        return GXLang.S("Frame Warp requiere RTX, runtime 310.7 y escalador activo. Usa generación DLSS o desactiva la generación. Ajusta en VODKA +.",
            "Frame Warp needs RTX, runtime 310.7 and an active upscaler. Use DLSS generation or turn generation off. Configure in VODKA +.",
            "Frame Warp exige RTX, runtime 310.7 e escalonador ativo. Use geração DLSS ou desligue a geração. Ajuste em VODKA +.");
    }

    /// <summary>
    /// Four outcomes. A verified copy wins. Otherwise the first existing file, in FindLate's order,
    /// decides: a file version with major part above zero and below 310.7 reports an update, and
    /// anything else reports unverified. That includes missing version info and a 310.7 file whose
    /// hash differs. For example, 310.2 gives the update text. No file at all gives not installed.
    /// </summary>
    static string LateState(string dir)
    {
        if (FindLate(dir) != null) return GXLang.S("Instalado", "Installed", "Instalado");
        foreach (string p in new[] { LatePath(dir), Path.Combine(dir, "streamline", LateName), Path.Combine(dir, LateName) })
            if (File.Exists(p))
            {
                FileVersionInfo i = FileVersionInfo.GetVersionInfo(p);
                return i.FileMajorPart > 0 && new Version(i.FileMajorPart, i.FileMinorPart) < new Version(310, 7)
                    ? GXLang.T("Actualización disponible")
                    : GXLang.S("Sin verificar", "Unverified", "Não verificado");
            }
        return GXLang.S("No instalado", "Not installed", "Não instalado");
    }

    /// <summary>
    /// Modal panel over the same profile and prefs as the quick row. Both texts are read once when
    /// it opens (before, prefs) and compared again on Save. Controls are built by four local
    /// factory lambdas, and Save writes only the text that changed. probe, when given, is called
    /// once the dialog is shown, which is how TestPlusPanel drives the panel; a successful Save then
    /// closes the dialog.
    /// </summary>
    void PlusPanel(Form owner, Action<Form> probe = null)
    {
        string dir = VodkaDir(), ini = Path.Combine(VodkaSaveDir(), "settings.ini");
        string before = ReadText(ini), prefs = ReadText(PanelPrefsFile());
        using (Form dialog = new Form { Text = "IXNOMEX   /   VODKA " + versions[0], BackColor = bg, ForeColor = white,
            Font = new Font("Segoe UI", 10), ClientSize = new Size(566, 566), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
        {
            // Labels are sent to the back of the z-order, so toggles and combos that overlap them
            // stay clickable.
            Func<string, int, int, Label> Head = (text, top, height) =>
            {
                Label label = new Label { Text = text, Location = new Point(18, top), Size = new Size(530, height), ForeColor = Color.FromArgb(214, 213, 227) };
                dialog.Controls.Add(label); label.SendToBack();
                return label;
            };
            Func<string, int, bool, CheckBox> Toggle = (text, top, on) =>
            {
                CheckBox box = new CheckBox { Text = text, Location = new Point(18, top), AutoSize = true, Checked = on };
                dialog.Controls.Add(box);
                return box;
            };
            // Selects the item equal to current; a missing or unknown value selects fallback
            // instead. For example, an unset frame_warp_reach selects ReachSteps[2].
            Func<string[], string, int, int, ComboBox> Choice = (items, current, top, fallback) =>
            {
                ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(294, top), Width = 254, BackColor = bg, ForeColor = white };
                box.Items.AddRange(items);
                int index = Array.IndexOf(items, current);
                box.SelectedIndex = index < 0 ? fallback : index;
                dialog.Controls.Add(box);
                return box;
            };
            Func<string, int, int, Button> Button = (text, x, y) =>
            {
                Button button = new Button { Text = text, Location = new Point(x, y), Size = new Size(254, 40), FlatStyle = FlatStyle.Flat, ForeColor = white };
                dialog.Controls.Add(button);
                return button;
            };
            string oldRain = IniValue(before, "rain_fix");
            // An explicit "on" in the profile checks the box. An explicit "off" unchecks it
            // regardless of prefs. With neither, the prefs value decides. QuickRain uses the same
            // rule.
            CheckBox rain = Toggle("Rain Fix · " + GXLang.T("Experimental"), 10, oldRain == "on" || (oldRain != "off" && IniValue(prefs, "rain_fix") == "on"));
            Head(GXLang.S("Recupera la lluvia en modo libre. Respeta las misiones.", "Restores free-roam rain. Mission weather is unchanged.", "Restaura a chuva no modo livre. Mantém o clima das missões."), 43, 30);
            Head("Subrender Workers", 79, 27);
            ComboBox workers = Choice(WorkerSteps, IniValue(prefs, "subrender_workers"), 74, 0);
            Head(GXLang.S("En automático, VODKA elige los hilos de renderizado.", "Auto lets VODKA choose the rendering thread count.", "No automático, o VODKA escolhe o número de threads."), 109, 27);
            CheckBox heap = Toggle(GXLang.S("Carga directa a GPU · experimental", "Direct GPU upload · experimental", "Envio direto à GPU · experimental"), 135, IniValue(prefs, "heap_direct") == "on");
            Head("NVIDIA Reflex", 182, 27);
            string[] modes = { "default", "off", "on", "boost" };
            ComboBox reflex = Choice(modes, IniValue(before, "reflex"), 177, 0);
            // Reflex is selectable when Rtx is set or the hardware string matches the pattern
            // case-insensitively; a null hardware string counts as empty.
            reflex.Enabled = Rtx || System.Text.RegularExpressions.Regex.IsMatch(hardware ?? "", "NVIDIA", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            CheckBox warp = Toggle("NVIDIA Reflex 2 Frame Warp", 215, IniValue(before, "frame_warp") == "on");
            ComboBox reach = Choice(ReachSteps, IniValue(before, "frame_warp_reach"), 216, 2);
            // Only the display text gains a degree sign. Save reads ReachSteps by index, so the sign
            // never reaches the file.
            for (int i = 0; i < ReachSteps.Length; i++) reach.Items[i] = ReachSteps[i] + "°";
            Head(GXLang.S("Experimental. Alcance en grados. Por encima de 1.9° pueden aparecer bordes borrosos.", "Experimental. Reach in degrees. Above 1.9° the edges may blur.", "Experimental. Alcance em graus. Acima de 1.9° as bordas podem ficar borradas."), 253, 43);
            Head(WarpHint(), 300, 66);
            Label status = Head("", 370, 34);

            Button install = Button(GXLang.S("Instalar / actualizar runtime", "Install / update runtime", "Instalar / atualizar runtime"), 18, 405);
            // Guardar sets nextDred, which Prepare passes to VODKA's next game as LARP_D3D12_DRED.
            CheckBox dred = Toggle(GXLang.S("Diagnóstico de GPU · próxima partida", "GPU diagnostics · next game", "Diagnóstico da GPU · próxima partida"), 415, nextDred); dred.Left = 294;
            Button cancel = Button(GXLang.T("Cancelar"), 18, 510);
            Button save = Button(GXLang.T("Guardar"), 294, 510); save.BackColor = Color.FromArgb(119, 49, 192);
            Head(GXLang.S("Guardar aplica este panel por separado al próximo inicio.", "Save applies this panel separately on the next launch.", "Salvar aplica este painel separadamente na próxima inicialização."), 457, 46);

            Action refresh = null;
            // Recomputes enabled states and the status line. The warp box stays enabled when
            // already checked even without Rtx, so it can still be cleared. reach follows the box.
            refresh = delegate
            {
                bool lit = warp.Checked || ProfileWarp(Extra());
                warp.Enabled = Rtx || warp.Checked;
                reach.Enabled = warp.Checked; reach.BackColor = bg; reach.ForeColor = warp.Checked ? white : Color.FromArgb(132, 128, 154);
                install.Enabled = !checking;
                // Status joins LateState with the hero image size.
                status.Text = LateState(dir) + "   ·   " + hero.Width + " x " + hero.Height;
                status.ForeColor = lit ? lilac : Color.FromArgb(214, 213, 227);
            };
            bool busy = false;
            dialog.FormClosing += delegate(object sender, FormClosingEventArgs args) { if (busy) args.Cancel = true; };
            warp.CheckedChanged += delegate { refresh(); };
            refresh(); install.Click += delegate
            {
                if (busy || !ChooseExe(dialog)) return;
                try { dialog.Close(); Enqueue(Tip, new TaskCompletionSource<bool>(), false); }
                catch (Exception ex) { Tip("⚠ " + Short(ex.Message)); }
            };
            cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; };
            save.Click += delegate
            {
                try
                {
                    if (busy) return;
                    // An empty task means nothing is written; Save then only closes the dialog.
                    string task = workers.Enabled ? "VODKA" : "";
                    string fix = IniValue(before, "rain_fix");
                    // Keeps the exact original text when reflex, frame_warp, frame_warp_reach and
                    // rain_fix all equal what was read, so an untouched panel writes nothing.
                    // Otherwise all four keys are passed through SetIniValue, even if only the reach changed.
                    string profile = task == "" ? "" : (IniValue(before, "reflex") == modes[reflex.SelectedIndex] && IniValue(before, "frame_warp") == (warp.Checked ? "on" : "off") && IniValue(before, "frame_warp_reach") == ReachSteps[reach.SelectedIndex] && fix == (rain.Checked ? "on" : "off") ? before : SetIniValue(SetIniValue(SetIniValue(SetIniValue(before, "reflex", modes[reflex.SelectedIndex]), "frame_warp", warp.Checked ? "on" : "off"), "frame_warp_reach", ReachSteps[reach.SelectedIndex]), "rain_fix", rain.Checked ? "on" : "off"));
                    // The rain box writes its state into prefs, as into the profile above, so the
                    // profile's old value no longer wins. SetPrefOn then receives the plain
                    // checkbox state for rain_fix.
                    string preferences = !workers.Enabled ? ""
                        : SetPrefOn(SetQuickPref(SetQuickPref(SetQuickPref(prefs, "rain_fix", rain.Checked ? "on" : "off"), "heap_direct", heap.Checked ? "on" : "off"), "subrender_workers", WorkerSteps[workers.SelectedIndex]), "rain_fix", rain.Checked);
                    // Retries IO and access errors every 100 ms for up to 5 seconds. The warp and
                    // changed-settings checks below also throw IOException, so they are retried as
                    // well. When the deadline passes, its own message reaches notice through the
                    // outer catch.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                    for (; ; )
                    {
                        if (DateTime.UtcNow >= deadline) throw new IOException(GXLang.T("Cierra y reabre VODKA, y vuelve a intentarlo."));
                        try
                        {
                            long generation;
                            string current;
                            // Each file is reread fresh along with a generation value, which is
                            // handed back to AtomicText with the corresponding write.
                            string content = ReadUnchanged(ini, out generation);
                            current = RefuseDamaged(content, generation);
                            long prefGeneration;
                            string prefCurrent = ReadUnchanged(PanelPrefsFile(), out prefGeneration);
                            RequireSameText(prefs, prefCurrent);
                            if (task != "" && warp.Checked && !WarpReady()) throw new IOException(WarpHint());
                            // The disk text is accepted if it is still the original or already
                            // equals the new profile, so a retry after the profile write succeeded
                            // but the prefs write failed goes on.
                            if (task != "" && current != before && current != profile) throw new IOException(GXLang.S("Los ajustes cambiaron. Vuelve a abrir VODKA +.", "Settings changed. Reopen VODKA +.", "As configurações mudaram. Reabra o VODKA +."));
                            // The profile is written before prefs, and each only when it differs
                            // from disk.
                            if (task != "" && profile != current) AtomicText(ini, profile, false, generation);
                            if (task != "" && preferences != prefCurrent) AtomicText(PanelPrefsFile(), preferences, false, prefGeneration);
                            nextDred = dred.Checked;
                            if (probe != null) { dialog.Close(); return; }
                            notice = ""; dialog.DialogResult = DialogResult.OK; dialog.Close();
                            break;
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // With no task, the first IO error closes the dialog as OK and shows
                            // the message as notice instead of retrying.
                            if (task == "") { notice = Short(ex.Message); Refresh(); dialog.DialogResult = DialogResult.OK; dialog.Close(); break; }
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex) { notice = Short(ex.Message); Refresh(); }
            };
            if (probe != null) dialog.Shown += delegate { probe(dialog); };
            dialog.ShowDialog(owner);
        }
    }

    /// <summary>
    /// The hash is taken over the whole 192-byte buffer while the 16-byte header sits at offset 32,
    /// so it covers 32 zero bytes followed by the 160-byte body. The body is then moved to offset 0
    /// and the 32-byte hash written after it. TestUpgradeKeepsData expects Entry to accept the result, and
    /// to reject it once byte 25 of the body changes.
    /// </summary>
    static string WriteDigestFixture(string dir)
    {
        string shader = Write(dir, "cache/shaders/00/" + new string('0', 62), "");
        byte[] bytes = new byte[192];
        Array.Copy(Encoding.ASCII.GetBytes("VSH5\0\0\0\0\x04\0\0\0DXBC"), 0, bytes, 32, 16);
        byte[] hash = Blake3.Hash32(bytes);
        Array.Copy(bytes, 32, bytes, 0, 160);
        Array.Copy(hash, 0, bytes, 160, 32);
        File.WriteAllBytes(shader, bytes);
        return shader;
    }

    /// <summary>
    /// Runs the panel once per language id, on Win32NT only. Ordered by Top, the probe sees the
    /// warp box as ordinary[2] and the reflex and reach combos as choices[1] and [2]. It records
    /// whether all three start disabled, checks rain, picks workers index 2 and clicks Save. The
    /// asserts then expect that state, subrender_workers "6" in prefs and rain_fix on in
    /// settings.ini. GXLang.Id is restored in finally.
    /// </summary>
    static void TestPlusPanel(string temp)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        int previous = GXLang.Id;
        try
        {
            for (int language = 0; language < 3; language++)
            {
                GXLang.Id = language;
                GXLauncher window = new GXLauncher();
                window.root = Path.Combine(temp, "dialog" + language);
                window.hardware = "AMD Radeon RX 7900"; window.versions[0] = "0.7.5"; window.supported[0] = true;
                Directory.CreateDirectory(window.root); bool disabled = false;
                using (Form owner = new Form())
                    window.PlusPanel(owner, delegate(Form dialog)
                    {
                        CheckBox[] ordinary = dialog.Controls.OfType<CheckBox>().OrderBy(c => c.Top).ToArray();
                        ComboBox[] choices = dialog.Controls.OfType<ComboBox>().OrderBy(c => c.Top).ToArray();
                        disabled = !ordinary[2].Enabled && !choices[1].Enabled && !choices[2].Enabled;
                        ordinary[0].Checked = true; choices[0].SelectedIndex = 2;
                        dialog.Controls.OfType<Button>().First(b => b.Text == GXLang.T("Guardar")).PerformClick();
                    });
                Assert(disabled && IniValue(ReadText(window.PanelPrefsFile()), "subrender_workers") == "6"
                    && IniValue(ReadText(Path.Combine(window.VodkaSaveDir(), "settings.ini")), "rain_fix") == "on", "Panel Windows " + language);
                window.hero.Dispose();
            }
        }
        finally { GXLang.Id = previous; }
    }

    /// <summary>
    /// Always checks Entry on the WriteDigestFixture file before and after one bit flips. The install part
    /// runs only when both environment variables are non-empty. It installs each package into its
    /// own root with PlaceEngine and confirms its version with Verified. It then seeds the old folder
    /// with a profile, a pipeline blob and a shader fixture, runs Preserve and SwapChecked, and
    /// asserts that the caches, the profile, its copy under previous73 and the game file survive.
    /// </summary>
    static void TestUpgradeKeepsData(string temp)
    {
        string generated = WriteDigestFixture(temp);
        Assert(Entry(generated), "VSH5 BLAKE3");
        byte[] changed = File.ReadAllBytes(generated); changed[25] ^= 1;
        File.WriteAllBytes(generated, changed);
        Assert(!Entry(generated), "VSH5 alterado");
        string legacy = Environment.GetEnvironmentVariable("GX_TEST_073");
        string current = Environment.GetEnvironmentVariable("GX_TEST_075");
        if (String.IsNullOrEmpty(legacy) || String.IsNullOrEmpty(current)) return;
        GXLauncher older = new GXLauncher { root = Path.Combine(temp, "from73") };
        GXLauncher newer = new GXLauncher { root = Path.Combine(temp, "to75") };
        foreach (GXLauncher item in new[] { older, newer })
        {
            Write(item.root, "Game/game_scarlett_master.exe", "fixture");
            string version = item == older ? "0.7.3" : "0.7.5";
            Package selected = new Package { Version = version, Variant = "VODKA", Name = "vodka-win64.zip",
                Url = "https://github.com/jalnolin-oss/vodka/releases/download/v" + version + "/vodka-win64.zip",
                Digest = item == older ? "6FC2091E7F894448AE57934873C2848472AA63996B9678FF5EB25769FBB61047"
                : "7470B853D01D175240AA90221274B3F174489D6C28A905CFE10DA053B3536607" };
            item.PlaceEngine(0, selected, item == older ? legacy : current, false, CancellationToken.None);
            string installed; Assert(Verified("VODKA", item.VodkaDir(), out installed) && installed == version, "ZIP " + version);
        }
        string activeOld = older.VodkaDir(), activeNew = newer.VodkaDir();
        string previous = Path.Combine(temp, "previous73");
        string profile = "data/7952987A/settings.ini", blob = "cache/pipelines/blobs/01/" + new string('a', 30);
        Write(activeOld, profile, "[picture]\r\nreflex = boost"); Write(activeOld, blob, "pso"); WriteDigestFixture(activeOld);
        Preserve(activeOld, activeNew, true, null); SwapChecked(activeOld, activeNew, previous, "0.7.5", IdleMotors);
        Assert(Entry(Path.Combine(activeOld, "cache/shaders/00/" + new string('0', 62))) && File.ReadAllText(Path.Combine(activeOld, blob)) == "pso", "Caché VSH5 y PSO");
        Assert(IniValue(ReadText(Path.Combine(activeOld, profile)), "reflex") == "boost" && File.Exists(Path.Combine(previous, profile)) && File.ReadAllText(older.GameExe()) == "fixture", "Perfil, respaldo y Game");
    }

    /// <summary>
    /// Checks version gating, the runtime URL check, SetIniValue, ApplyPanelPrefs, ProfileWarp and hint
    /// languages. The INI loop patches each ReachSteps value into one text in turn and confirms the
    /// other keys stay intact.
    /// </summary>
    static void TestVodkaPlus()
    {
        Assert(Higher(OwnVersion, "4.2.1"), "4.2.1 → 4.4.1");
        Assert(GitHubAssetUrl(LateUrl) && !GitHubAssetUrl(LateUrl + "x"), "Origen exacto de Latewarp");
        Assert(!V74("0.7.3") && V74("0.7.4") && V74("0.7.5"), "Compatibilidad 074/075");
        Assert(NrFolder("RTX 5070", "0.7.5") == "dlss" && NrFolder("RTX 3080", "0.7.4") == "dlss-nr-compat", "NR 074/075");
        Assert(!Allowed(NrScales("0.7.3"), "25%") && Allowed(NrScales("0.7.5"), "25%") && NrScaleText("neural_rendering_scale = 0.25") == "25%", "Escala neuronal");
        string generated = "[picture]\r\nother = keep\r\nframe_warp = off\r\n";
        foreach (string key in new[] { "frame_warp", "reflex", "rain_fix" }) generated = SetIniValue(generated, key, "on");
        foreach (string value in ReachSteps)
        {
            generated = SetIniValue(generated, "frame_warp_reach", value);
            Assert(IniValue(generated, "frame_warp_reach") == value && IniValue(generated, "other") == "keep"
                && IniValue(generated, "rain_fix") == "on" && IniValue(generated, "frame_warp") == "on", "INI " + value);
        }
        ProcessStartInfo environment = new ProcessStartInfo();
        foreach (string worker in WorkerSteps)
        {
            ApplyPanelPrefs(environment, "subrender_workers=" + worker + "\nrain_fix=on", true);
            Assert(environment.EnvironmentVariables["LARP_SUBRENDER_WORKERS"] == (worker == "0" ? null : worker)
                && environment.EnvironmentVariables["LARP_RAIN_FIX"] == "1", "Workers " + worker);
        }
        ApplyPanelPrefs(environment, "subrender_workers=9\nrain_fix=on", false);
        Assert(environment.EnvironmentVariables["LARP_SUBRENDER_WORKERS"] == null
            && environment.EnvironmentVariables["LARP_RAIN_FIX"] == null, "Preparación sin lluvia");
        foreach (string fg in multipliers)
        {
            GraphicsPrefs p = new GraphicsPrefs { Upscaler = "dlss", FG = fg, Generator = "auto" };
            Assert(ProfileWarp(p), "Warp DLSS " + fg); p.Generator = "fsr";
            Assert(ProfileWarp(p) == (fg == "off"), "Warp FSR " + fg); p.Generator = "xess";
            Assert(ProfileWarp(p) == (fg == "off"), "Warp XeSS " + fg);
        }
        int language = GXLang.Id;
        for (int i = 0; i < 3; i++) { GXLang.Id = i; Assert(WarpHint().StartsWith(new[] { "Frame Warp requiere", "Frame Warp needs", "Frame Warp exige" }[i]), "Idioma " + i); }
        GXLang.Id = language;
    }

    /// <summary>
    /// Change stamp from write-time ticks and length, or "-" when the file is absent. A rewrite
    /// with the same length and the same timestamp yields the same stamp.
    /// </summary>
    static string StampRTX(string file)
    {
        Guard(file);
        FileInfo info = new FileInfo(file);
        return info.Exists ? info.LastWriteTimeUtc.Ticks + "/" + info.Length : "-";
    }

    /// <summary>
    /// An unknown reach falls back to "1.9". Unknown workers, and "0", display as "Auto".
    /// </summary>
    void DecodeQuick()
    {
        warpOn = IniValue(quickIni, "frame_warp") == "on";
        reachValue = IniValue(quickIni, "frame_warp_reach"); if (!Allowed(ReachSteps, reachValue)) reachValue = "1.9";
        rainOn = QuickRain();
        workersValue = IniValue(quickPrefs, "subrender_workers");
        if (!Allowed(WorkerSteps, workersValue) || workersValue == "0") workersValue = "Auto";
    }

    /// <summary>
    /// The first failing condition picks the text: runtime missing, then profile not suitable for
    /// warp, then the active state with its reach.
    /// </summary>
    string QuickHint()
    {
        if (!quickInstalled) return GXLang.S("Instala el runtime para usar Reflex 2 Frame Warp.", "Install the runtime to use Reflex 2 Frame Warp.", "Instale o runtime para usar o Reflex 2 Frame Warp.");
        if (!ProfileWarp(Extra())) return GXLang.S("Frame Warp requiere un escalador activo y generación DLSS o desactivada.", "Frame Warp needs active upscaling and DLSS generation or generation off.", "Frame Warp exige escalonador ativo e geração DLSS ou desativada.");
        if (warpOn) return GXLang.S("Reflex 2 y Frame Warp activos  ·  Alcance ", "Reflex 2 and Frame Warp active  ·  Reach ", "Reflex 2 e Frame Warp ativos  ·  Alcance ") + reachValue + "°";
        return GXLang.S("Reflex 2 y Frame Warp están vinculados. Actívalos para ajustar el alcance.", "Reflex 2 and Frame Warp are linked. Enable them to adjust reach.", "Reflex 2 e Frame Warp estão vinculados. Ative para ajustar o alcance.");
    }

    void ReadQuick()
    {
        string dir = VodkaDir();
        // The key joins the folder, the language id and the stamps of the profile, the prefs and
        // all three runtime locations. Any edit, install or language switch therefore forces a
        // reload; otherwise the method returns without reading.
        string key = dir + "|" + GXLang.Id + "|" + string.Join("|", new[] { QuickPath(), PanelPrefsFile(), LatePath(dir), Path.Combine(dir, "streamline", LateName), Path.Combine(dir, LateName) }.Select(StampRTX));
        if (quickStamp == key) return;
        quickIni = ReadText(QuickPath());
        quickPrefs = ReadText(PanelPrefsFile());
        quickInstalled = FindLate(dir) != null;
        // Maps runtime state to a button label: verified is installed, an older version is update,
        // unverified is repair, and anything else is install. Each LateState call searches again.
        quickRuntime = quickInstalled ? GXLang.S("Runtime instalado", "Runtime installed", "Runtime instalado")
            : LateState(dir) == GXLang.T("Actualización disponible") ? GXLang.S("Actualizar runtime", "Update runtime", "Atualizar runtime")
            : LateState(dir) == GXLang.S("Sin verificar", "Unverified", "Não verificado") ? GXLang.S("Reparar runtime", "Repair runtime", "Reparar runtime")
            : GXLang.S("Instalar runtime", "Install runtime", "Instalar runtime");
        DecodeQuick(); quickLanguage = GXLang.Id; quickStamp = key;
    }

    static string SetQuickPref(string prefs, string key, string value)
    {
        // Removes every line defining key (case-insensitive, any spacing around "="), then appends
        // key=value with CRLF. Example: "rain_fix = on\r\nx=1" with value off becomes
        // "x=1\r\nrain_fix=off\r\n". Empty prefs gain a leading CRLF.
        return System.Text.RegularExpressions.Regex.Replace(prefs, @"(?im)^[ \t]*" + System.Text.RegularExpressions.Regex.Escape(key) + @"[ \t]*=[^\r\n]*(?:\r?\n|$)", "").TrimEnd('\r', '\n') + "\r\n" + key + "=" + value + "\r\n";
    }

    bool QuickRain()
    {
        string s = IniValue(quickIni, "rain_fix");
        return s == "on" || (s != "off" && IniValue(quickPrefs, "rain_fix") == "on");
    }

    /// <summary>
    /// Quick writes need gpu "VODKA", a located game, supported[0], V74 passing on versions[0], and
    /// Rtx.
    /// </summary>
    bool QuickRTX { get { return gpu == "VODKA" && located && supported[0] && V74(versions[0]) && Rtx; } }

    /// <summary>
    /// Returns silently while not eligible or busy. It throws when the disk no longer matches the
    /// cache, when the key or value is outside the allowed set, or when warp readiness fails.
    /// Workers change prefs only, rain changes both files, and frame_warp and reach change the
    /// profile only.
    /// </summary>
    void WriteQuick(string key, string value)
    {
        if (!QuickRTX || busy || scanning || checking) return;
        IdleMotors();
        string file = QuickPath(), before = ReadText(file), beforePrefs = ReadText(PanelPrefsFile());
        if (before != quickIni || beforePrefs != quickPrefs) throw new IOException(GXLang.T("Los ajustes cambiaron. Vuelve a abrir VODKA +."));
        bool workers = key == "subrender_workers", rain = key == "rain_fix", reachKey = key == "frame_warp_reach";
        // Workers and reach must be list members. Any other key must be rain_fix or frame_warp,
        // with value on or off.
        if (workers ? !Allowed(WorkerSteps, value) : reachKey ? !Allowed(ReachSteps, value) : (!rain && key != "frame_warp") || (value != "off" && value != "on")) throw new ArgumentException(key);
        // Turning warp off is never blocked; turning it on or changing reach requires WarpReady.
        if ((reachKey || (key == "frame_warp" && value == "on")) && !WarpReady()) throw new IOException(WarpHint());
        string profile = workers ? before : SetIniValue(before, key, value), preferences = workers || rain ? SetQuickPref(beforePrefs, key, value) : beforePrefs;
        // The old profile is copied to a .gx-backup beside it before being overwritten, unless it
        // was empty.
        if (profile != before) { Directory.CreateDirectory(VodkaSaveDir()); if (before != "") AtomicText(file + ".gx-backup", before, false); AtomicText(file, profile, false); }
        try { if (preferences != beforePrefs) AtomicText(PanelPrefsFile(), preferences, false); }
        catch { if (profile != before) AtomicText(file, before, false); throw; }
        // Clearing quickStamp forces a reload even when the stamps did not change, for example
        // after a rewrite of the same length within one timestamp tick.
        quickStamp = null; ReadQuick(); notice = ""; Refresh();
    }

    /// <summary>
    /// A runtime that is not verified is installed after ChooseExe, as the panel's button does.
    /// Redraws only when the stamp changed. On a read error it clears the stamp and redraws, so
    /// DrawQuick retries and shows its error state.
    /// </summary>
    async void RuntimeQuick()
    {
        if (!QuickRTX || busy || scanning) return;
        string keyBefore = quickStamp;
        try { ReadQuick(); if (!quickInstalled && ChooseExe(win)) { TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(); Enqueue(Tip, done, false); await done.Task; } if (keyBefore != quickStamp || quickStamp == null) Refresh(); return; }
        catch { quickStamp = null; Refresh(); }
    }

    /// <summary>
    /// Same rule as RuntimeQuick, with the redraw check made after the catch as well.
    /// </summary>
    void ResumeQuick()
    {
        if (!QuickRTX || busy || scanning) return;
        string keyBefore = quickStamp;
        try { ReadQuick(); }
        catch { quickStamp = null; }
        if (keyBefore != quickStamp || quickStamp == null) Refresh();
    }

    /// <summary>
    /// Reloads only when not busy or scanning and the stamp is cleared or the language changed. A
    /// read failure resets both texts to empty, marks the runtime as not installed, labels it read
    /// error and disables every action.
    /// </summary>
    void DrawQuick(GraphicsPrefs p, bool ok)
    {
        bool interactive = ok && !busy && !scanning && !checking;
        try { if (!busy && !scanning && (quickStamp == null || quickLanguage != GXLang.Id)) ReadQuick(); }
        catch (Exception)
        { quickStamp = null; interactive = false; quickIni = quickPrefs = ""; DecodeQuick(); quickInstalled = false; quickRuntime = GXLang.S("Error de lectura", "Read error", "Erro de leitura"); }
        T("VODKA +", 732, 460, 148, 40, 18, lilac, true, false, false);
        bool warp = warpOn, lit = quickInstalled && ProfileWarp(p);
        // Reflex 2 and Frame Warp share one action that toggles frame_warp. It stays available
        // while warp is on, so warp can be switched off, and otherwise only when the runtime and
        // the profile allow warp. warp is captured at draw time.
        Action binding = interactive && (warp || lit) ? (Action)delegate { WriteQuick("frame_warp", warp ? "off" : "on"); } : null;
        Button("Rain Fix", 731, 508, 137, 42, interactive ? (Action)delegate { WriteQuick("rain_fix", rainOn ? "off" : "on"); } : null, rainOn, 14, 3);
        Button("Reflex 2", 876, 508, 134, 42, binding, warp, 14, 3);
        Button("Frame Warp", 1018, 508, 160, 42, binding, warp, 14, 3);
        string warpReach = this.reachValue;
        // Reach is offered only when warp is on and allowed. The degree sign is trimmed from the
        // picked item before it is written.
        Button(GXLang.S("Alcance Frame Warp", "Frame Warp Reach", "Alcance Frame Warp") + " · " + warpReach + "° ▾", 1186, 508, 214, 42,
            interactive && lit && warp ? (Action)delegate { Menu(ReachSteps.Select(x => x + "°").ToArray(), delegate(string v) { WriteQuick("frame_warp_reach", v.TrimEnd('°')); }, 1186, 550, false, true); } : null, false, 14, 0);
        string quickWorkers = this.workersValue;
        Button("Reflex 2 · " + quickRuntime, 731, 558, 218, 40, interactive ? RuntimeQuick : (Action)null, quickInstalled, 14, 0);
        // Auto is written as "0", which DecodeQuick shows as Auto and ApplyPanelPrefs leaves unset.
        Button("Subrender Workers · " + quickWorkers + " ▾", 957, 558, 227, 40,
            interactive ? (Action)delegate { Menu(new[] { "Auto", "5", "6", "7", "8" }, delegate(string v) { WriteQuick("subrender_workers", v == "Auto" ? "0" : v); }, 957, 598, false, true); } : null, false, 14, 0);
    }

    /// <summary>
    /// Same gating as QuickRTX, but for versions[0] exactly "0.7.6" and without the V74 and Rtx
    /// checks.
    /// </summary>
    bool Fit076 { get { return gpu == "VODKA" && located && supported[0] && versions[0] == "0.7.6"; } }
    /// <summary>
    /// Reads the pointer stored at obj, then the pointer slot * IntPtr.Size bytes into the block it
    /// points to. For example, slot 3 in a 64-bit process reads offset 24.
    /// </summary>
    static IntPtr Slot076(IntPtr obj, int slot) { return Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size); }

    /// <summary>
    /// The same settings.ini that PlusPanel edits, so both editors share one profile.
    /// </summary>
    string QuickPath() { return Path.Combine(VodkaSaveDir(), "settings.ini"); }
}
