// Drives the launcher's own (private) members by reflection, as the program itself joins them.
using System;
using System.Drawing;
using System.Reflection;
using Xunit;

static class Gx
{
    public static readonly Type Type = Type.GetType("GXLauncher, GXLauncher", true);
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static object New() { return Activator.CreateInstance(Type, true); }
    public static object Call(object o, string name, params object[] args) { return Type.GetMethod(name, All).Invoke(o, args); }
    public static object Get(object o, string name) { return Type.GetField(name, All).GetValue(o); }
    public static void Set(object o, string name, object v) { Type.GetField(name, All).SetValue(o, v); }
}

public class WindowTests
{
    [Fact]
    public void HomePageDrawsNavigationAndEngineButtons()
    {
        object app = Gx.New();
        using (var bmp = new Bitmap(1440, 810)) using (var g = Graphics.FromImage(bmp)) Gx.Call(app, "Draw", g, 1440, 810);
        Assert.True(((System.Collections.ICollection)Gx.Get(app, "hits")).Count >= 5);
    }
}
