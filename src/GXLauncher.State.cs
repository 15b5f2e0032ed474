/*
 * Shared launcher state that the other pieces of GXLauncher read and write: the located root and
 * its engines, the selected GPU key and its preferences, the drawn hit boxes, the progress
 * reading and the cached VODKA + values. The constructor loads the hero image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class GXLauncher
{
    /// <summary>
    /// gpu holds the selected key, such as NVIDIA, AMD or VODKA as the tests use it.
    /// </summary>
    string root = "", gpu = "NVIDIA", hardware = "GPU no identificada", profile = "X";
    string nvFps = "30", amdFps = "30", own = "No verificado", game = "Sin detectar", screen = "Monitor";
    bool nvNoTearing = true, amdNoTearing = true, vodkaAuto, safeSavedRoot;
    /// <summary>
    /// Each three-entry array is indexed by slot: 0 is the engine in VodkaDir, and 1 and 2 are the
    /// two entries from RecentLarp.
    /// </summary>
    string[] versions = { "Sin instalación", "Sin instalación", "Sin instalación" };
    /// <summary>
    /// A false supported entry marks a slot that CompleteInstall treats as needing installation.
    /// </summary>
    bool[] supported = new bool[3], hasShaders = new bool[3];
    string[] remote = { "", "", "" }, sizes = { "—", "—", "—" }, installStates = { "", "", "" };
    Package[] packages = new Package[3];
    Dictionary<string, GraphicsPrefs> extras = new Dictionary<string, GraphicsPrefs>();
    /// <summary>
    /// Version last handed to the automatic slot 0 update, so the same release is not retried on
    /// every check.
    /// </summary>
    string lastAttempt = "";
    HashSet<string> installAttempts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly object discoveryLock = new object();
    List<HitBox> hits = new List<HitBox>();
    /// <summary>
    /// -1 means no item hovered, focused or selected.
    /// </summary>
    int hover = -1, focus = -1, sel = -1;
    float scale = 1;
    string notice = "", stage = "", summary = "", recentOutput = "";
    /// <summary>
    /// Volatile because worker threads write it (for example, InstallNR's progress callback) while
    /// the UI reads it; -1 means no ratio.
    /// </summary>
    volatile int percent = -1;
    Stopwatch watch = new Stopwatch();
    string quickIni = "", quickPrefs = "", quickRuntime = "", reachValue = "1.9", workersValue = "Auto";
    int quickLanguage = -1;

    GXLauncher()
    {
        // Every instance needs the embedded GXHero resource, including the extra instances the
        // tests create.
        using (var s = typeof(GXLauncher).Assembly.GetManifestResourceStream("GXHero")) hero = new Bitmap(s);
    }

    private sealed partial class PayloadWork
    {
        public UpdateWork work;
        public string src, version, old, recovered, unpack;
    }

    private sealed partial class UpdateWork
    {
        public string k, zip, dest; public bool unattended; public int i; public Package p;
        public GXLauncher launcher; public CancellationToken token; public UpdateMeter meter;
    }

    /// <summary>
    /// Sequential Unicode layout with a fixed 128-character name, so it marshals to the native
    /// adapter descriptor the Desc076 delegate fills; field order and sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Adapter076
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
        public uint Vendor, Device, SubSys, Revision;
        public UIntPtr DedicatedVideo, DedicatedSystem, SharedSystem;
        public uint LuidLow; public int LuidHigh;
        public uint Flags;
    }
    /// <summary>
    /// Both delegates wrap native stdcall entry points called through raw pointers and return an
    /// int status code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Enumerate076(IntPtr factory, uint index, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Desc076(IntPtr adapter, out Adapter076 desc);
}
