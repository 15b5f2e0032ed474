// Drives the launcher's own (private) members by reflection, as the program itself joins them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Xunit;

static class Gx
{
    public static readonly Type Type = Type.GetType("GXLauncher, GXLauncher", true);
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static object New() { return Activator.CreateInstance(Type, true); }
    public static object Call(object o, string name, params object[] args)
    {
        MethodInfo m = Array.Find(Type.GetMethods(All), x => x.Name == name && x.GetParameters().Length == args.Length
            && Array.TrueForAll(x.GetParameters(), p => args[p.Position] == null || p.ParameterType.IsInstanceOfType(args[p.Position]) || p.ParameterType.IsByRef));
        try { return m.Invoke(o, args); } catch (TargetInvocationException e) { throw e.InnerException; }
    }
    public static object Get(object o, string name) { return Type.GetField(name, All).GetValue(o); }
    public static void Set(object o, string name, object v) { Type.GetField(name, All).SetValue(o, v); }
    public static object Make(string nested) { return Activator.CreateInstance(Type.GetNestedType(nested, All), true); }
    public static object Field(object o, string name) { return o.GetType().GetField(name, All).GetValue(o); }
    public static void Field(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }
    /// <summary>A launcher whose install root is a new temp folder holding the game executable.</summary>
    public static object Located(out string root)
    {
        root = Path.Combine(Path.GetTempPath(), "gx tests " + Guid.NewGuid().ToString("N").Substring(0, 8));
        Write(root, "Game/game_scarlett_master.exe", "game");
        object app = New(); Set(app, "root", root); Set(app, "located", true); return app;
    }
    public static string Write(string dir, string file, string text)
    { string p = Path.Combine(dir, file); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); return p; }
    public static void Draw(object app) { using (var bmp = new Bitmap(1440, 810)) using (var g = Graphics.FromImage(bmp)) Call(app, "Draw", g, 1440, 810); }
    public static IList Hits(object app) { return (IList)Get(app, "hits"); }
    public static void Fire(object app, string name)
    {
        IList hits = Hits(app);
        for (int i = 0; i < hits.Count; i++) if ((string)Field(hits[i], "name") == name) { Call(app, "Fire", i); return; }
        throw new Exception("No button " + name);
    }
}

public class WindowTests
{
    [Fact]
    public void SidebarSwitchesPagesAndDrawsEach()
    {
        object app = Gx.New();
        Gx.Draw(app);
        Assert.True(Gx.Hits(app).Count >= 5);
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
        int before = (int)id.GetValue(null);
        try {
            id.SetValue(null, 1);
            Assert.Equal("Home", lang.GetMethod("T").Invoke(null, new object[] { "Inicio" }));
            Assert.Equal("Downloading · 0.7.3", lang.GetMethod("Display").Invoke(null, new object[] { "Descargando · 0.7.3" }));
            id.SetValue(null, 2);
            Assert.Equal("Início", lang.GetMethod("T").Invoke(null, new object[] { "Inicio" }));
        } finally { id.SetValue(null, before); }
    }
}

public class InstallationTests
{
    [Fact]
    public void GameFolderResolvesToRootAndEnginesAreChecked()
    {
        string root; Gx.Located(out root);
        Assert.Equal(root, Gx.Call(null, "ResolveRoot411", Path.Combine(root, "Game")));
        Assert.True((bool)Gx.Call(null, "RootOK", root));
        Assert.False((bool)Gx.Call(null, "RootOK", Path.Combine(root, "Game")));
        // A LarpCity build that matches its own BUILD.txt is read, but only the pinned 1.3.1 engine passes.
        string exe = Gx.Write(root, "Larp-NVIDIA/bin/larp.exe", "engine");
        Gx.Write(root, "Larp-NVIDIA/BUILD.txt", "LarpCity v1.3.1 Windows NVIDIA\nlarp.exe SHA-256: " + Gx.Call(null, "Hash", exe));
        object[] args = { "NVIDIA", Path.Combine(root, "Larp-NVIDIA"), null };
        Assert.False((bool)Gx.Type.GetMethod("Verified", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
        Assert.Equal("1.3.1", args[2]);
    }

    [Fact]
    public void SettingsAreSavedPerEngineAndReadBack()
    {
        string root; object app = Gx.Located(out root);
        Directory.CreateDirectory(Path.Combine(root, "Larp-AMD"));
        Gx.Call(app, "LoadExtra");
        Gx.Call(app, "Select", "AMD");
        Gx.Call(app, "Change", MakeChange(p => { Gx.Field(p, "Fps", "60"); Gx.Field(p, "Profile", "S"); }));
        object again = Gx.New(); Gx.Set(again, "root", root); Gx.Set(again, "located", true);
        Gx.Call(again, "LoadPrefs"); Gx.Call(again, "LoadExtra");
        Assert.Equal("AMD", Gx.Get(again, "gpu"));
        Assert.Equal("60", Gx.Get(again, "amdFps"));
        Assert.Equal("S", Gx.Field(Gx.Call(again, "Extra"), "Profile"));
        Assert.True(File.Exists(Path.Combine(root, "Larp-AMD", "profiles", "gx-graphics.json")));
    }

    internal static Delegate MakeChange(Action<object> set)
    { return Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(Gx.Type.GetNestedType("GraphicsPrefs")), set.Target, set.Method); }
}
