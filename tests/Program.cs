// Drives the launcher's own (private) members by reflection, as the program itself joins them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

/// <summary>
/// Reflection helpers shared by every test class. They reach the launcher's private members by
/// name, build its nested types and answer its modal dialogs, so that tests call internal steps in
/// the same order the program does.
/// </summary>
static class Gx
{
    /// <summary>
    /// Throws when the type loads if the launcher assembly cannot be found, because throwOnError is
    /// true, so every test fails at its first use of Gx instead of on a null type.
    /// </summary>
    public static readonly Type Type = Type.GetType("GXLauncher, GALLERA PORTS Launcher", true);
    /// <summary>
    /// Includes NonPublic with both Instance and Static, so the same lookups find private fields
    /// and methods whether or not a target object is passed.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// The second argument allows a non-public parameterless constructor; the result has no root
    /// set until Set or Located supplies one.
    /// </summary>
    public static object New() { return Activator.CreateInstance(Type, true); }
    public static object Call(object o, string name, params object[] args)
    {
        // Picks the first method whose name and parameter count match and whose parameters each
        // accept the argument given. A null argument fits any parameter, and a by-ref parameter
        // fits any value, so overloads that differ only in such parameters resolve in GetMethods
        // order. Out values land in this args array and are not returned, which is why Verified
        // and the Entries call invoke their methods directly.
        MethodInfo m = Array.Find(Type.GetMethods(All), x => x.Name == name && x.GetParameters().Length == args.Length
            && Array.TrueForAll(x.GetParameters(), p => args[p.Position] == null || p.ParameterType.IsInstanceOfType(args[p.Position]) || p.ParameterType.IsByRef));
        // Rethrows the inner exception so Assert.ThrowsAny<IOException> and message checks see the
        // launcher's own exception, not the reflection wrapper.
        try { return m.Invoke(o, args); } catch (TargetInvocationException e) { throw e.InnerException; }
    }
    /// <summary>
    /// Get and Set look fields up on the launcher type itself; the Field overloads below use the
    /// runtime type of any object, so they also reach fields of nested helper objects.
    /// </summary>
    public static object Get(object o, string name) { return Type.GetField(name, All).GetValue(o); }
    public static void Set(object o, string name, object v) { Type.GetField(name, All).SetValue(o, v); }
    /// <summary>
    /// Finds a constructor of the nested type that matches the given arguments, non-public ones
    /// included, for example UpdateMeter built from a launcher and an engine key.
    /// </summary>
    public static object Make(string nested, params object[] args) { return Activator.CreateInstance(Type.GetNestedType(nested, All), All, null, args, null); }
    /// <summary>
    /// Used for nested objects such as hit entries, preference records and update jobs, whose
    /// fields the launcher type does not declare.
    /// </summary>
    public static object Field(object o, string name) { return o.GetType().GetField(name, All).GetValue(o); }
    public static void Field(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }
    /// <summary>A launcher whose install root is a new temp folder holding the game executable.</summary>
    public static object Located(out string root)
    {
        // Each call gets its own folder from eight hex characters of a new GUID, so tests do not
        // share installs, saves or settings files.
        root = Path.Combine(Path.GetTempPath(), "gx tests " + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Only the game executable under Game/ is written; the install tests show RootOK accepts
        // this root and rejects its Game subfolder.
        Write(root, "Game/game_scarlett_master.exe", "game");
        // Setting root and located directly puts the launcher straight into an installed state.
        object app = New(); Set(app, "root", root); Set(app, "located", true); return app;
    }
    public static string Write(string dir, string file, string text)
    { string p = Path.Combine(dir, file); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); return p; }
    /// <summary>The engine check that the scan and the installers run; label gets the version it reached.</summary>
    public static bool Verified(string k, string dir, out string label)
    {
        // The array is kept so that the out parameter written into args[2] can be read back after
        // Invoke.
        object[] args = { k, dir, null };
        bool ok = (bool)Type.GetMethod("Verified", All).Invoke(null, args); label = (string)args[2]; return ok;
    }
    /// <summary>
    /// Draw fills the hit list for the current page, so tests draw again after each page change
    /// before looking up the next button.
    /// </summary>
    public static void Draw(object app) { using (var bmp = new Bitmap(1440, 810)) using (var g = Graphics.FromImage(bmp)) Call(app, "Draw", g, 1440, 810); }
    public static IList Hits(object app) { return (IList)Get(app, "hits"); }
    public static void Fire(object app, string name)
    {
        IList hits = Hits(app);
        // Fires the first hit whose name field equals the label, passing its index; if no hit
        // matches, the loop ends and an exception names the missing button.
        for (int i = 0; i < hits.Count; i++) if ((string)Field(hits[i], "name") == name) { Call(app, "Fire", i); return; }
        throw new Exception("No button " + name);
    }
    /// <summary>
    /// Runs act while a timer answers each dialog it opens as the user would: a folder dialog picks
    /// folder and OK, a message box Yes. Returns how many dialogs were answered.
    /// </summary>
    public static int Answering(Action act, string folder = null)
    {
        // Counts answers per form per tick, so a dialog still open on a later tick is counted
        // again.
        int answered = 0;
        // A WinForms timer ticks only while a message loop runs, so it fires inside the modal
        // loops that act opens and not after act returns.
        using (var timer = new System.Windows.Forms.Timer { Interval = 300 }) {
            timer.Tick += delegate {
                // Copies OpenForms first, because setting DialogResult closes a modal form and
                // changes the live collection during the loop.
                foreach (System.Windows.Forms.Form f in new ArrayList(System.Windows.Forms.Application.OpenForms)) {
                    // A form with a private instance field named owner is taken to be a folder
                    // dialog, and that field is cast to FolderBrowserDialog to set its path.
                    FieldInfo owner = f.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (owner != null) ((System.Windows.Forms.FolderBrowserDialog)owner.GetValue(f)).SelectedPath = folder;
                    // Setting DialogResult on a modal form ends its loop: folder dialogs get OK
                    // with the chosen path, and every other form gets Yes.
                    f.DialogResult = owner != null ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Yes; answered++;
                }
            };
            // The timer starts before act so it is running when the first dialog opens; leaving
            // the using block disposes it, and no more ticks come.
            timer.Start(); act();
        }
        return answered;
    }
}

/// <summary>
/// Checks the drawn window's navigation and the language tables without an install folder.
/// </summary>
public class WindowTests
{
    [Fact]
    public void SidebarSwitchesPagesAndDrawsEach()
    {
        // A launcher with no root still draws and lists its sidebar buttons.
        object app = Gx.New();
        Gx.Draw(app);
        Assert.True(Gx.Hits(app).Count >= 5);
        // Page indexes by these asserts: 0 start, 1 updates, 2 tools, 3 advanced details; "Volver
        // a shaders" goes from 3 back to 2.
        Gx.Fire(app, "Actualizaciones"); Assert.Equal(1, Gx.Get(app, "page"));
        Gx.Draw(app); Gx.Fire(app, "Herramientas"); Assert.Equal(2, Gx.Get(app, "page"));
        Gx.Draw(app); Gx.Fire(app, "Detalles avanzados"); Assert.Equal(3, Gx.Get(app, "page"));
        Gx.Draw(app); Gx.Fire(app, "Volver a shaders"); Assert.Equal(2, Gx.Get(app, "page"));
        Gx.Draw(app); Gx.Fire(app, "Inicio"); Assert.Equal(0, Gx.Get(app, "page"));
    }

    [Fact]
    public void LanguageTranslatesLabelsAndMessages()
    {
        Type lang = Gx.Type.GetNestedType("GXLang", BindingFlags.NonPublic | BindingFlags.Public);
        FieldInfo id = lang.GetField("Id");
        // The language Id is static and Change also saves it, so the old value is read first and
        // restored through Change in finally, leaving both memory and the saved file as before.
        int before = (int)id.GetValue(null);
        try {
            id.SetValue(null, 1);
            Assert.Equal("Home", lang.GetMethod("T").Invoke(null, new object[] { "Inicio" }));
            // Display translates the label before the separator and keeps the version text after
            // it unchanged.
            Assert.Equal("Downloading · 0.7.3", lang.GetMethod("Display").Invoke(null, new object[] { "Descargando · 0.7.3" }));
            id.SetValue(null, 2);
            Assert.Equal("Início", lang.GetMethod("T").Invoke(null, new object[] { "Inicio" }));
            // The chosen language is saved for the next start.
            lang.GetMethod("Change").Invoke(null, new object[] { 1 });
            // Load is private and static; it returns the value that Change saved, here 1.
            Assert.Equal(1, lang.GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        } finally { lang.GetMethod("Change").Invoke(null, new object[] { before }); }
    }
}

/// <summary>
/// Covers root detection, engine verification, saved graphics settings and carrying data into a new
/// engine folder.
/// </summary>
public class InstallationTests
{
    [Fact]
    public void GameFolderResolvesToRootAndEnginesAreChecked()
    {
        string root; Gx.Located(out root);
        // ResolveRoot maps the Game subfolder to the install root that holds it.
        Assert.Equal(root, Gx.Call(null, "ResolveRoot", Path.Combine(root, "Game")));
        Assert.True((bool)Gx.Call(null, "RootOK", root));
        Assert.False((bool)Gx.Call(null, "RootOK", Path.Combine(root, "Game")));
        // A LarpCity build that matches its own BUILD.txt is read, but only the pinned 1.3.1 engine passes.
        string exe = Gx.Write(root, "Larp-NVIDIA/bin/larp.exe", "engine");
        // The BUILD.txt hash line is built from Hash of the written exe, so the digest matches and
        // only the version rule can make the check fail.
        Gx.Write(root, "Larp-NVIDIA/BUILD.txt", "LarpCity v1.3.1 Windows NVIDIA\nlarp.exe SHA-256: " + Gx.Call(null, "Hash", exe));
        string label;
        Assert.False(Gx.Verified("NVIDIA", Path.Combine(root, "Larp-NVIDIA"), out label));
        // The label reports the version read even though the check fails.
        Assert.Equal("1.3.1", label);
    }

    [Fact]
    public void SettingsAreSavedPerEngineAndReadBack()
    {
        string root; object app = Gx.Located(out root);
        // An empty Larp-AMD folder is created before LoadExtra and Select, so the AMD engine has a
        // folder for its profile file.
        Directory.CreateDirectory(Path.Combine(root, "Larp-AMD"));
        Gx.Call(app, "LoadExtra");
        Gx.Call(app, "Select", "AMD");
        // Change passes a GraphicsPrefs record to the delegate and saves the result; here the AMD
        // frame rate becomes "60" and the profile "S".
        Gx.Call(app, "Change", MakeChange(p => { Gx.Field(p, "Fps", "60"); Gx.Field(p, "Profile", "S"); }));
        // A second launcher on the same root shares no memory with the first, so the values below
        // can only come from saved files.
        object again = Gx.New(); Gx.Set(again, "root", root); Gx.Set(again, "located", true);
        Gx.Call(again, "LoadPrefs"); Gx.Call(again, "LoadExtra");
        Assert.Equal("AMD", Gx.Get(again, "gpu"));
        // The frame rate set through Change is read back into amdFps after LoadExtra.
        Assert.Equal("60", Gx.Get(again, "amdFps"));
        Assert.Equal("S", Gx.Field(Gx.Call(again, "Extra"), "Profile"));
        Assert.True(File.Exists(Path.Combine(root, "Larp-AMD", "profiles", "gx-graphics.json")));
    }

    [Fact]
    public void CarriedDataIsWhatTheMeterEndsOn()
    {
        string root; object app = Gx.Located(out root);
        string from = Path.Combine(root, "Larp-AMD"), to = Path.Combine(root, "nuevo");
        Gx.Write(from, "data/a", "uno"); Gx.Write(from, "data/b", "dos"); Directory.CreateDirectory(to);
        // A folder with a two-character name plus a 62-character file name gives a shader cache
        // entry whose Vsh1 content is accepted, which Preserve reports as one shader.
        Gx.Write(from, "cache/shaders/ab/" + new string('c', 62), ToolsTests.Vsh1);
        // The meter writes its progress into the launcher's reading field, which the asserts below
        // read.
        object meter = Gx.Make("UpdateMeter", app, "AMD");
        Assert.Contains("1 shaders", (string)Gx.Call(null, "Preserve", from, to, false, meter));
        object reading = Gx.Get(app, "reading");
        Assert.StartsWith("Copiando partidas y datos", (string)Gx.Field(reading, "Title"));
        Assert.Equal(100, Gx.Field(reading, "Percent"));
        // The detail counts the two data files, a and b, as 2 of 2 files, and the final percent is
        // 100.
        Assert.Contains("2 de 2 archivos", (string)Gx.Field(reading, "Detail"));
    }

    /// <summary>
    /// The lambda's compiled method takes an object, and CreateDelegate binds it to the
    /// Action&lt;GraphicsPrefs&gt; that Change expects, keeping the closure target so the field
    /// setters run on the record passed in.
    /// </summary>
    internal static Delegate MakeChange(Action<object> set)
    { return Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(Gx.Type.GetNestedType("GraphicsPrefs")), set.Target, set.Method); }
}

/// <summary>
/// Covers shader cache measuring and cleaning, save backups, the VODKA extra-settings panel and the
/// self-test switch.
/// </summary>
public class ToolsTests
{
    /// <summary>
    /// Twenty characters, all below 128, so File.WriteAllText writes them as 20 bytes; the size
    /// checks below rely on this count.
    /// </summary>
    internal const string Vsh1 = "VSH1\0\0\0\0\x04\0\0\0DXBC\0\0\0\0";

    [Fact]
    public void ShaderSizesCountOnlyVerifiedEntries()
    {
        string root; object app = Gx.Located(out root);
        Gx.Write(root, "Larp-AMD/cache/shaders/ab/" + new string('c', 62), Vsh1);
        // A second entry with other content, which the size count must leave out.
        Gx.Write(root, "Larp-AMD/cache/shaders/ab/" + new string('d', 62), "otro");
        // Engine slots follow the order VODKA, NVIDIA, AMD, so only the AMD slot at index 2 is
        // measured.
        Gx.Set(app, "supported", new[] { false, false, true });
        Gx.Call(app, "RefreshSizes");
        // RefreshSizes measures in the background; measuring is polled until null for at most 100
        // × 50 ms, that is five seconds.
        for (int i = 0; i < 100 && Gx.Get(app, "measuring") != null; i++) Thread.Sleep(50);
        // Only the 20-byte Vsh1 entry counts; the 4-byte "otro" file adds nothing.
        Assert.Equal("20 B", ((string[])Gx.Get(app, "sizes"))[2]);
        Assert.Equal(new[] { false, false, true }, (bool[])Gx.Get(app, "hasShaders"));
    }

    [Fact]
    public void CleaningDeletesListedEntriesAndKeepsSaves()
    {
        string root; Gx.Located(out root); string dir = Path.Combine(root, "Larp-AMD");
        string entry = Gx.Write(dir, "cache/shaders/ab/" + new string('c', 62), Vsh1), save = Gx.Write(dir, "data/save.dat", "partida");
        // The by-ref and out arguments are written back into this array, so Entries is invoked
        // directly rather than through Gx.Call.
        long bytes = 0; object[] args = { dir, CancellationToken.None, bytes, null };
        var list = (List<string>)Gx.Type.GetMethod("Entries", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        int last = 0;
        // The progress callback keeps the last value reported, which must reach 100 once the
        // listed entries are deleted.
        Gx.Call(null, "Clean", dir, list, CancellationToken.None, (Action<int>)(p => last = p), (Action)delegate { });
        Assert.Equal(100, last); Assert.False(File.Exists(entry)); Assert.True(File.Exists(save));
        // A path outside the engine's shader cache is refused.
        Assert.ThrowsAny<Exception>(() => Gx.Call(null, "Clean", dir, new List<string> { save }, CancellationToken.None, (Action<int>)(p => { }), (Action)delegate { }));
    }

    [Fact]
    public void SaveBackupIsRestoredAndTheReplacedSavesKept()
    {
        string root; object app = Gx.Located(out root);
        // The slot file is written under the folder that VodkaSaveDir returns, the same folder
        // that BackupSaves copies.
        string slot = Gx.Write((string)Gx.Call(app, "VodkaSaveDir"), "saves/slot.dat", "GX7");
        string copy = (string)Gx.Call(app, "BackupSaves");
        Assert.StartsWith(Path.Combine(root, "GX-Partidas", "Vodka-"), copy);
        // The slot is changed after the backup, so a restore shows as the content going back to
        // "GX7".
        File.WriteAllText(slot, "later");
        // The user picks the backup in the folder dialog and answers yes.
        Gx.Answering(() => Gx.Call(app, "RestoreSaves"), copy);
        Assert.Equal("GX7", File.ReadAllText(slot));
        // The content that the restore replaced, "later", must remain in some folder under
        // GX-Partidas.
        Assert.Contains(Directory.GetDirectories(Path.Combine(root, "GX-Partidas")), d => File.Exists(Path.Combine(d, "saves", "slot.dat")) && File.ReadAllText(Path.Combine(d, "saves", "slot.dat")) == "later");
    }

    [Fact]
    public void GpuDiagnosisIsSetForTheNextGameFromTheVodkaPlusPanel()
    {
        string root; object app = Gx.Located(out root);
        // The settings file starts with rain_fix off, so the first pass can show the switch being
        // turned on.
        string ini = Gx.Write((string)Gx.Call(app, "VodkaSaveDir"), "settings.ini", "[picture]\r\nrain_fix = off\r\n");
        // A profile that allows Frame Warp, with warp left off and no runtime: saving other settings needs no warp.
        Gx.Set(app, "gpu", "VODKA"); Gx.Field(Gx.Call(app, "Extra"), "Upscaler", "dlss");
        // The second pass sees what the first pass saved: at first the diagnosis box is unchecked,
        // so shown is false when tick is true; after it was saved as checked, shown is true when
        // tick is false.
        foreach (bool tick in new[] { true, false }) {
            bool shown = false; int calls = 0;
            // Toggles by height: rain first, the GPU diagnosis last; the first list is the workers; Guardar is the right-hand button at the bottom.
            Gx.Call(app, "PlusPanel", new System.Windows.Forms.Form(), (Action<System.Windows.Forms.Form>)(dialog => {
                if (calls++ > 0) return;
                var boxes = dialog.Controls.OfType<System.Windows.Forms.CheckBox>().OrderBy(c => c.Top).ToArray();
                shown = boxes.Last().Checked; boxes.Last().Checked = tick; boxes[0].Checked = tick;
                // Choosing index 2 in the topmost list is what the prefs file records as
                // subrender_workers=6.
                dialog.Controls.OfType<System.Windows.Forms.ComboBox>().OrderBy(c => c.Top).First().SelectedIndex = 2;
                // The save button is found by its exact position (294, 510) and is required to be
                // the only button there.
                dialog.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Left == 294 && b.Top == 510).PerformClick();
                dialog.Close();
            }));
            Assert.Equal(1, calls);
            Assert.Equal(!tick, shown);
            // The diagnosis choice sets nextDred on the launcher, so it applies to the next game.
            Assert.Equal(tick, Gx.Get(app, "nextDred"));
            string rain = tick ? "on" : "off", prefs = File.ReadAllText((string)Gx.Call(app, "PanelPrefsFile"));
            Assert.Contains("rain_fix = " + rain, File.ReadAllText(ini));
            // The rain switch is written to both files: with spaces in the game's settings.ini and
            // without spaces in the panel's own prefs file.
            Assert.Contains("rain_fix=" + rain, prefs); Assert.Contains("subrender_workers=6", prefs);
        }
    }

    [Fact]
    public void SelfTestSwitchWritesItsReport()
    {
        // The report is expected next to the launcher assembly.
        string exe = Gx.Type.Assembly.Location, report = Path.Combine(Path.GetDirectoryName(exe), "GX_SELFTEST.txt");
        // Deleting any earlier report makes sure the lines read below come from this run.
        File.Delete(report);
        // Runs the launcher assembly under mono with --self-test and waits up to 300000 ms, five
        // minutes, for it to exit.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --self-test") { UseShellExecute = false }))
            Assert.True(p.WaitForExit(300000));
        // Under Mono the self-test stops at its Windows-only long-path check, and only there.
        string[] errors = Array.FindAll(File.ReadAllLines(report), l => l.StartsWith("ERROR"));
        // Assert.Single requires exactly one ERROR line, and it must carry this message.
        Assert.Equal("ERROR System.Exception: Ruta larga rechazada", Assert.Single(errors));
    }
}

/// <summary>
/// Covers the launcher's own update check and the helper process that swaps the installed
/// executable.
/// </summary>
public class UpdateTests
{
    [Fact]
    public void SelfUpdateCheckFindsTheSignedReleaseAndRefusesAChangedManifest()
    {
        // The stand-in portal serves a 4.5.0 manifest signed with the key of res/GXUpdatePublicKey.xml.
        Assert.Equal("Actualización disponible · v4.5.0 · firma válida", Gx.Call(null, "OwnCheck"));
        var manifest = (Dictionary<string, object>)Gx.Call(null, "Fetch", "https://launcher-portal.example/api/launcher/updates");
        // Changing one field after fetching means the signature no longer matches the manifest,
        // and ParseSelf must refuse it with this message.
        manifest["version"] = "4.5.1";
        Assert.Equal("Firma GALLERA no válida.", Assert.ThrowsAny<Exception>(() => Gx.Call(null, "ParseSelf", manifest)).Message);
    }

    [Fact]
    public void HelperReplacesTheLauncherAndKeepsTheOldOne()
    {
        // The GUID appears in every path and in the helper folder name, so the pkill -f pattern
        // below matches only processes started by this test.
        string id = Guid.NewGuid().ToString("N"), dir = Path.Combine(Path.GetTempPath(), "gx self " + id), install = Path.Combine(dir, "launcher");
        string launcher = Path.Combine(install, "GALLERA PORTS Launcher.exe"), helper = Path.Combine(install, ".gx-self-" + id);
        Directory.CreateDirectory(helper);
        // The launcher assembly is copied both as the installed launcher and as helper.exe, and
        // the helper runs from the copy.
        File.Copy(Gx.Type.Assembly.Location, launcher); File.Copy(launcher, Path.Combine(helper, "helper.exe"));
        // The new executable and the signed manifest come from the GX_STUB_OUT release folders and
        // are placed where the helper reads them.
        File.Copy(Path.Combine(OnlineTests.Out, "releases", "ixnomex.example", "gx", "GALLERA-PORTS-Launcher-4.5.0.exe"), Path.Combine(helper, "new.exe"));
        File.Copy(Path.Combine(OnlineTests.Out, "releases", "launcher-portal.example", "updates.json"), Path.Combine(helper, "manifest.json"));
        string next = (string)Gx.Call(null, "Hash", Path.Combine(helper, "new.exe")), old = (string)Gx.Call(null, "Hash", launcher);
        // Starts and waits for a process that exits at once, then uses its id, so the helper is
        // given the id of a process that has already exited.
        int gone; using (Process p = Process.Start("true")) { p.WaitForExit(); gone = p.Id; }
        // The helper is started as SelfUpdate starts it, for a launcher that has already exited.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(helper, "helper.exe") + "\" --gx-self-update " + gone + " 0") { UseShellExecute = false })) {
            string backups = Path.Combine(dir, "GALLERA-Launcher-Backups");
            try {
                // Polls for up to 600 × 100 ms, one minute, until the installed file's hash equals
                // the new executable's.
                for (int i = 0; i < 600 && (string)Gx.Call(null, "Hash", launcher) != next; i++) Thread.Sleep(100);
                Assert.Equal(next, Gx.Call(null, "Hash", launcher));
                // Exactly one backup named with 4.4.1 must exist, and it must hold the bytes of
                // the replaced launcher.
                Assert.Equal(old, Gx.Call(null, "Hash", Assert.Single(Directory.GetFiles(backups, "GALLERA-4.4.1-*.exe"))));
            } finally { using (Process.Start("pkill", "-f " + id)) { } }
        }
    }
}

/// <summary>
/// Checks that the two automatic-update switches reach GXUpdates.ini and are parsed back.
/// </summary>
public class AutoUpdateTests
{
    [Fact]
    public void AutoTogglesAreSavedAndReadBack()
    {
        string root; object app = Gx.Located(out root);
        Gx.Set(app, "auto", true); Gx.Set(app, "vodkaAuto", true);
        Gx.Call(app, "ToggleAuto");
        // By these asserts, the file names the VODKA mode, and "+larp" is added only while auto is
        // on; auto starts true, so after ToggleAuto no suffix is written.
        Assert.Equal("vodka-auto", File.ReadAllText(Path.Combine(root, "GXUpdates.ini")));
        Gx.Call(app, "ChangeVodkaAuto");
        Assert.Equal("vodka-manual", File.ReadAllText(Path.Combine(root, "GXUpdates.ini")));
        // Parsing sets each switch from its own part, so "vodka-manual+larp" turns vodkaAuto off
        // and auto on.
        Gx.Call(app, "LoadMode", "vodka-manual+larp");
        Assert.False((bool)Gx.Get(app, "vodkaAuto")); Assert.True((bool)Gx.Get(app, "auto"));
    }
}

/// <summary>
/// Checks that fitting VODKA 0.7.6 settings to a given amount of video memory rewrites settings.ini
/// and keeps a backup.
/// </summary>
public class MemoryTests
{
    [Fact]
    public void TrimmedSettingsAreWrittenWithBackups()
    {
        string root; object app = Gx.Located(out root);
        // Index 0 is the VODKA slot; marking it supported at 0.7.6 is what the 076 methods below
        // read.
        Gx.Set(app, "gpu", "VODKA"); ((bool[])Gx.Get(app, "supported"))[0] = true; ((string[])Gx.Get(app, "versions"))[0] = "0.7.6";
        string ini = Gx.Write((string)Gx.Call(app, "VodkaSaveDir"), "settings.ini", "[picture]\r\nneural_rendering = on\r\nframe_warp = on\r\nray_reconstruction = on\r\n");
        object prefs = Gx.Call(app, "Extra"); Gx.Field(prefs, "Resolution", "2560x1440"); Gx.Field(prefs, "Upscaler", "dlss"); Gx.Field(prefs, "FG", "2x");
        // ReadFit076 reads the current settings from the ini and the extra prefs; Video076
        // describes the card that Trim076 fits them to.
        object before = Gx.Call(app, "ReadFit076"), video = Gx.Make("Video076");
        // Bytes is 8589934592, which is 8 × 1024³, or 8 GiB; the u and UL suffixes match the field
        // types, because FieldInfo.SetValue does not convert between numeric types.
        Gx.Field(video, "Vendor", 0x10DEu); Gx.Field(video, "Bytes", 8589934592UL);
        object after = Gx.Call(null, "Trim076", before, video);
        // FitChanges076 describes the difference between the two settings sets; turning DLSS 5 off
        // must be among the changes.
        Assert.Contains("DLSS 5 → OFF", (string)Gx.Call(null, "FitChanges076", before, after));
        // Writing the fitted settings changes neural_rendering in the ini and keeps a
        // .gx-vram-backup copy next to it.
        Gx.Call(app, "WriteFit076", before, after, false);
        Assert.Equal("off", Gx.Call(null, "IniValue", File.ReadAllText(ini), "neural_rendering"));
        Assert.True(File.Exists(ini + ".gx-vram-backup"));
    }
}

/// <summary>
/// Pure rule checks on versions, download URLs, length, hash and range data, zip entries, folder
/// swaps and ini edits.
/// </summary>
public class RuleTests
{
    [Fact]
    public void VersionsCompareWithCandidatesBeforeReleases()
    {
        // A leading "v" is accepted, and 1.3.2 is higher than 1.3.1.
        Assert.True((int)Gx.Call(null, "CompareVersions", "v1.3.2", "1.3.1") > 0);
        // A release candidate sorts below the release with the same numbers.
        Assert.True((int)Gx.Call(null, "CompareVersions", "1.3.1-rc.2", "1.3.1") < 0);
        // The "-amd" suffix does not change the order, so this compares equal.
        Assert.Equal(0, Gx.Call(null, "CompareVersions", "1.3.1-amd", "1.3.1"));
        // A two-part version throws instead of comparing.
        Assert.ThrowsAny<Exception>(() => Gx.Call(null, "CompareVersions", "1.3", "1.3.1"));
        // Higher returns false instead of throwing when one side cannot be parsed.
        Assert.False((bool)Gx.Call(null, "Higher", "1.3.2", "?"));
        Assert.False((bool)Gx.Call(null, "Future", "0.07.0"));
    }

    [Fact]
    public void DownloadUrlsMustBeHttpsReleaseAssets()
    {
        Assert.True((bool)Gx.Call(null, "GitHubAssetUrl", "https://github.com/larpcity/larp/releases/download/v1.3.2/a.zip"));
        // A query string, a port or another repository owner each makes the URL unacceptable.
        Assert.False((bool)Gx.Call(null, "GitHubAssetUrl", "https://github.com/larpcity/larp/releases/download/v1.3.2/a.zip?x=1"));
        Assert.False((bool)Gx.Call(null, "GitHubAssetUrl", "https://github.com:8443/larpcity/larp/releases/download/v1.3.2/a.zip"));
        Assert.False((bool)Gx.Call(null, "GitHubAssetUrl", "https://github.com/other/larp/releases/download/v1.3.2/a.zip"));
        Assert.True((bool)Gx.Call(null, "OwnAssetUrl", "https://ixnomex.example/gx/new.exe"));
        // Own assets must use https; the same path over http is refused.
        Assert.False((bool)Gx.Call(null, "OwnAssetUrl", "http://ixnomex.example/gx/new.exe"));
    }

    [Fact]
    public void LengthHashAndRangeChecksRefuseIncompleteData()
    {
        // By these three calls, a length that differs from the expected one throws; with -1
        // expected, 500 passes but 0 still throws.
        Assert.ThrowsAny<Exception>(() => Gx.Call(null, "CheckLength", 500L, 600L));
        Assert.ThrowsAny<Exception>(() => Gx.Call(null, "CheckLength", 0L, -1L));
        Gx.Call(null, "CheckLength", 500L, -1L);
        string file = Path.GetTempFileName(); File.WriteAllText(file, "abc");
        // An all-zero digest does not match the three bytes written, and the failure is an
        // IOException.
        Assert.ThrowsAny<IOException>(() => Gx.Call(null, "CheckHash", file, new string('0', 64)));
        // The digest the file must have for CheckHash to return without throwing.
        Gx.Call(null, "CheckHash", file, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
        // A range that starts at the requested offset, 512, returns the total after the slash,
        // 1024.
        Assert.Equal(1024L, Gx.Call(null, "RangeTotal", "bytes 512-1023/1024", 512L, 512L));
        // A range reply checked against a -1 expected value fails with IOException.
        Assert.ThrowsAny<IOException>(() => Gx.Call(null, "RangeTotal", "bytes 0-511/1024", 0L, -1L));
    }

    [Fact]
    public void ZipExtractionRefusesEscapingAndDuplicateEntries()
    {
        string dir = Path.Combine(Path.GetTempPath(), "gx zip " + Guid.NewGuid().ToString("N")), zip = dir + ".zip"; Directory.CreateDirectory(dir);
        // Three bad archives in turn: an entry that climbs out of the target, the reserved device
        // name nul, and two names that differ only in case.
        foreach (string[] names in new[] { new[] { "../escape.txt" }, new[] { "nul.txt" }, new[] { "a.txt", "A.TXT" } }) {
            // File.Create overwrites the zip each time, so each archive holds only its own names.
            using (var z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create)) foreach (string n in names) z.CreateEntry(n);
            Assert.ThrowsAny<Exception>(() => Gx.Call(null, "ExtractPackage", zip, dir, CancellationToken.None, null));
        }
        // The escaping entry must not have been written next to the target folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "escape.txt")));
        using (var z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create)) using (var w = new StreamWriter(z.CreateEntry("Larp/bin/x.txt").Open())) w.Write("x");
        // A fresh target folder is used, so files from the refused archives cannot affect the
        // valid extraction.
        string ok = dir + " ok"; Directory.CreateDirectory(ok);
        Gx.Call(null, "ExtractPackage", zip, ok, CancellationToken.None, null);
        Assert.Equal("x", File.ReadAllText(Path.Combine(ok, "Larp", "bin", "x.txt")));
    }

    [Fact]
    public void SwapRestoresTheOldFolderWhenTheMoveFails()
    {
        string dir = Path.Combine(Path.GetTempPath(), "gx swap " + Guid.NewGuid().ToString("N"));
        string dest = Path.Combine(dir, "dest"), stage = Path.Combine(dir, "stage"), old = Path.Combine(dir, "old");
        Gx.Write(dest, "a.dll", "old"); Gx.Write(stage, "b.dll", "new");
        // The delegate runs inside Swap; when it throws, the IOException reaches the caller and
        // Swap must undo its own moves.
        Assert.ThrowsAny<IOException>(() => Gx.Call(null, "Swap", dest, stage, old, (Action)delegate { throw new IOException("motor activo"); }));
        // After the failure, dest again holds the old file and no old folder is left behind.
        Assert.True(File.Exists(Path.Combine(dest, "a.dll"))); Assert.False(Directory.Exists(old));
        Gx.Call(null, "Swap", dest, stage, old, (Action)delegate { });
        // On success, dest holds the staged file and the previous contents are kept under old.
        Assert.True(File.Exists(Path.Combine(dest, "b.dll"))); Assert.True(File.Exists(Path.Combine(old, "a.dll")));
    }

    [Fact]
    public void IniPatchingReplacesOneKeyAndKeepsTheRest()
    {
        // Only frame_warp changes; the other key in the same section keeps its value.
        string text = (string)Gx.Call(null, "SetIniValue", "[picture]\r\nother = keep\r\nframe_warp = off\r\n", "frame_warp", "on");
        Assert.Equal("on", Gx.Call(null, "IniValue", text, "frame_warp")); Assert.Equal("keep", Gx.Call(null, "IniValue", text, "other"));
        // Setting the value "default" makes IniValue return an empty string for that key.
        Assert.Equal("", Gx.Call(null, "IniValue", (string)Gx.Call(null, "SetIniValue", text, "frame_warp", "default"), "frame_warp"));
        string ini = Path.GetTempFileName(); File.WriteAllText(ini, "# keep\r\nframe_rate=40\r\nframe_rate=30\r\n");
        Gx.Call(null, "SetConfigValue", ini, "frame_rate", "60");
        // The duplicate frame_rate lines become one line with the new value, written without
        // spaces, and the comment line is kept.
        Assert.Equal("# keep\r\nframe_rate=60\r\n", File.ReadAllText(ini));
    }
}

public class OnlineTests
{
    /// <summary>
    /// Folder of prepared release files, read from the environment; tests build release paths under
    /// it.
    /// </summary>
    internal static readonly string Out = Environment.GetEnvironmentVariable("GX_STUB_OUT");

    /// <summary>The steps of RunPayload for one engine: download, verify and install with a backup.</summary>
    internal static object Payload(object app, string k, object package, string zip)
    {
        // UpdateWork holds one engine's download state, and PayloadWork the verify and install
        // steps that run on it.
        object work = Gx.Make("UpdateWork"), job = Gx.Make("PayloadWork");
        // The slot index follows the engine order VODKA, NVIDIA, AMD used by the launcher's
        // per-engine arrays.
        int i = Array.IndexOf(new[] { "VODKA", "NVIDIA", "AMD" }, k);
        Gx.Field(work, "k", k); Gx.Field(work, "i", i); Gx.Field(work, "p", package); Gx.Field(work, "launcher", app);
        Gx.Field(work, "token", CancellationToken.None); Gx.Field(work, "dest", Gx.Call(app, "EngineDir", k));
        Gx.Field(work, "meter", Gx.Make("UpdateMeter", app, k));
        // With no local zip, the package digest picks the cache file and DownloadCached fills it
        // before verifying.
        Gx.Field(work, "zip", zip ?? Gx.Call(app, "CachedZip", Gx.Field(package, "Digest")));
        if (zip == null) work.GetType().GetMethod("DownloadCached").Invoke(work, null);
        // Each engine gets its own unpack and old folders under the root, so runs for different
        // engines do not collide.
        string temp = Path.Combine((string)Gx.Get(app, "root"), ".gx-test" + k);
        Gx.Field(job, "work", work); Gx.Field(job, "unpack", Path.Combine(temp, "u")); Directory.CreateDirectory(Path.Combine(temp, "u"));
        Gx.Field(job, "old", Path.Combine(temp, "old"));
        // Verify must run before Install; Install moves the unpacked build into dest and keeps the
        // replaced one under old.
        job.GetType().GetMethod("Verify").Invoke(job, null); job.GetType().GetMethod("Install").Invoke(job, null);
        // The job's version field is set by these steps and is returned for the asserts.
        return Gx.Field(job, "version");
    }

    [Fact]
    public void UpdateCheckListsTheReleasesAndVodkaInstallsVerified()
    {
        string root; object app = Gx.Located(out root);
        // RecentVodka returns one release, and RecentLarp returns a list whose first item is the
        // newest.
        object vodka = Gx.Call(app, "RecentVodka"), larp = ((Array)Gx.Call(app, "RecentLarp")).GetValue(0);
        Assert.Equal("0.7.7", Gx.Field(vodka, "Version")); Assert.Equal("1.3.2", Gx.Field(larp, "Version"));
        Assert.True((bool)Gx.Call(null, "StableVodka", vodka));
        // The whole path, download, verify and install, must end with version 0.7.7.
        Assert.Equal("0.7.7", Payload(app, "VODKA", vodka, null));
        string label;
        // After installing, the engine check passes on the VODKA folder and reports the same
        // version.
        Assert.True(Gx.Verified("VODKA", (string)Gx.Call(app, "VodkaDir"), out label));
        Assert.Equal("0.7.7", label);
    }

    [Fact]
    public void LocalLarpZipInstallsButStaysUnverified()
    {
        string root; object app = Gx.Located(out root);
        object larp = ((Array)Gx.Call(app, "RecentLarp")).GetValue(0);
        string zip = Path.Combine(Out, "releases", "larpcity", "larp", "v1.3.2", "larp-v1.3.2-windows-nvidia-full.zip");
        // A save is written before installing, so the install can be seen to keep the data folder.
        Gx.Write(root, "Larp-NVIDIA/data/save.dat", "partida");
        Assert.Equal("1.3.2", Payload(app, "NVIDIA", larp, zip));
        Assert.Equal("partida", File.ReadAllText(Path.Combine(root, "Larp-NVIDIA", "data", "save.dat")));
        Assert.True(File.Exists(Path.Combine(root, "Larp-NVIDIA", "bin", "larp.exe")));
        string label;
        // The installed build is not accepted by the engine check.
        Assert.False(Gx.Verified("NVIDIA", Path.Combine(root, "Larp-NVIDIA"), out label));
    }
}

public class PlayTests
{
    [Fact]
    public void LarpCityStandInRunsWithTheProfileAndItsLogIsRead()
    {
        string root; object app = Gx.Located(out root);
        string zip = Path.Combine(OnlineTests.Out, "releases", "larpcity", "larp", "v1.3.2", "larp-v1.3.2-windows-nvidia-full.zip");
        // Extracting the release zip gives a Larp folder, which is renamed to the NVIDIA engine
        // folder.
        Gx.Call(null, "ExtractPackage", zip, root, CancellationToken.None, null);
        Directory.Move(Path.Combine(root, "Larp"), Path.Combine(root, "Larp-NVIDIA"));
        Gx.Call(app, "LoadExtra"); Gx.Call(app, "Select", "NVIDIA");
        // A frame rate of 60 is saved for NVIDIA, and the asserts below find it in the
        // environment, the play log and options.ini.
        Gx.Call(app, "Change", InstallationTests.MakeChange(p => Gx.Field(p, "Fps", "60")));
        // The pinned-digest check refuses this build before anything is started ...
        Assert.ThrowsAny<IOException>(() => Gx.Call(app, "PrepareMotor", "NVIDIA", false));
        // ... while the rest of the path builds the start and runs the stand-in engine.
        var psi = (ProcessStartInfo)Gx.Call(app, "MotorStartInfo", "NVIDIA", false);
        // The saved frame rate reaches the engine as the LARP_FRAME_RATE environment variable.
        Assert.Equal("60", psi.EnvironmentVariables["LARP_FRAME_RATE"]);
        string logs = Path.Combine(root, "Larp-NVIDIA", "logs");
        // RunMotor starts the process from psi, writes the start and play logs to the given paths,
        // and returns the exit code.
        int code = (int)Gx.Call(app, "RunMotor", "NVIDIA", false, psi, Path.Combine(logs, "gx-start.log"), Path.Combine(logs, "play.log"), CancellationToken.None);
        Assert.Equal(0, code);
        Assert.Contains("LARP_FRAME_RATE=60", File.ReadAllText(Path.Combine(logs, "play.log")));
        // The summary is filled from the play log after the run.
        Assert.Contains("Cola inicial", (string)Gx.Get(app, "summary"));
        Assert.Contains("frame_rate=60", File.ReadAllText(Path.Combine(root, "Larp-NVIDIA", "options.ini")));
    }
}

public class DiagnosisTests
{
    [Fact]
    public void DiagnosisIsSavedAndShownAndShaderCreationNeedsTheSdk()
    {
        string root; object app = Gx.Located(out root);
        // Installs VODKA first, so that Diagnose has a verified folder to report on.
        OnlineTests.Payload(app, "VODKA", Gx.Call(app, "RecentVodka"), null);
        // Diagnose opens exactly one dialog, which is answered Yes.
        Assert.Equal(1, Gx.Answering(() => Gx.Call(app, "Diagnose", "VODKA")));
        // The report is saved under vodka-win64/logs and records the version match and the missing
        // D3D12 file.
        string report = File.ReadAllText(Path.Combine(root, "vodka-win64", "logs", "GALLERA-diagnostico.txt"));
        Assert.Contains("0.7.7   ·   Coincide con la referencia", report);
        Assert.Contains("D3D12 1.620.2: archivo ausente", report);
        // Creating shaders needs the pinned Agility SDK, which this stand-in build lacks.
        Assert.Contains("Agility SDK", Assert.ThrowsAny<IOException>(() => Gx.Call(app, "MotorStartInfo", "VODKA", true)).Message);
    }
}
