// Stand-in for the engine executables (vodka.exe, vodka-launcher.exe, larp.exe, game_scarlett_master.exe); not the real engine.
// One program, copied under several names; it picks its behaviour from its own file name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// Attribute blobs are UTF-8, so these markers appear as plain ASCII in the exe (the launcher's PE check looks for them).
[assembly: AssemblyTitle("GX engine stand-in")]
[assembly: AssemblyDescription("Stand-in engine. Markers: prepare-shaders --pipelines --execute series-s series-x " +
    "LARP_DATA_DIR LARP_CACHE_DIR LARP_RESOLUTION LARP_DISPLAY_MODE LARP_VSYNC LARP_FRAME_RATE " +
    "LARP_UPSCALER_SCALE LARP_FRAME_GENERATION vodka-portable.txt")]
[assembly: AssemblyVersion("0.7.7.0")]

/// <summary>
/// Picks its behaviour from its own lower-cased file name, and any exception becomes exit code 1.
/// In the vodka prepare-shaders mode it writes fake shader files with a VSH1 header under the cache
/// folder, with names from SHA-256 hashes of each relative game file path and its index, and counts
/// files whose size already matches as cached. With --pipelines it also writes one text blob per
/// shader. The vodka run and larp run modes log the LARP_ environment variables, sorted by ordinal
/// name, to a session or play log and exit with the integer in LARP_STUB_EXIT, or 0. The launcher
/// mode only logs the "paths" entries of launcher-config.json beside the executable.
/// </summary>
static class Engine
{
    static int Main(string[] args)
    {
        string self = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
        try
        {
            switch (self)
            {
                case "vodka": return Vodka(args);
                case "vodka-launcher": return VodkaLauncher();
                case "larp": return Larp(args);
                case "game_scarlett_master":
                    Console.WriteLine("game_scarlett_master: stand-in game (not the real title), nothing to play.");
                    return 0;
                default:
                    Console.Error.WriteLine("engine stand-in: copy me as vodka.exe, vodka-launcher.exe, larp.exe or game_scarlett_master.exe (I am '" + self + "')");
                    return 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(self + ": error: " + ex.Message);
            return 1;
        }
    }

    // ---------- helpers ----------

    // The launcher may pass Windows style paths; accept them on Linux too.
    static string Fix(string p)
    {
        if (p == null) return null;
        if (!File.Exists(p) && !Directory.Exists(p) && Path.DirectorySeparatorChar == '/' && p.IndexOf('\\') >= 0)
            return p.Replace('\\', '/');
        return p;
    }

    static string Env(string name, string fallback)
    {
        string v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(v) ? fallback : v;
    }

    static List<KeyValuePair<string, string>> LarpVars()
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
        {
            string k = (string)e.Key;
            if (k.StartsWith("LARP_", StringComparison.Ordinal)) list.Add(new KeyValuePair<string, string>(k, (string)e.Value));
        }
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }

    static int StubExit()
    {
        int code;
        string v = Environment.GetEnvironmentVariable("LARP_STUB_EXIT");
        return (v != null && int.TryParse(v.Trim(), out code)) ? code : 0;
    }

    static byte[] Sha256(string s)
    {
        using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
    }

    static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    static string Quote(string[] args)
    {
        return string.Join(" ", args.Select(a => a.IndexOf(' ') >= 0 || a.Length == 0 ? "\"" + a + "\"" : a));
    }

    // ---------- vodka.exe ----------

    static int Vodka(string[] args)
    {
        if (args.Length >= 2 && args[0] == "prepare-shaders") return PrepareShaders(args);
        if (args.Length >= 2 && args[0] == "run") return VodkaRun(args);
        Console.Error.WriteLine("usage: vodka prepare-shaders <game dir> [--pipelines] [--prepare-mode M]");
        Console.Error.WriteLine("       vodka run <game exe> --execute [--console series-x|series-s]");
        return 1;
    }

    static int PrepareShaders(string[] args)
    {
        string game = Fix(args[1]);
        bool pipelines = args.Contains("--pipelines");
        if (!Directory.Exists(game))
        {
            Console.Error.WriteLine("prepare-shaders: game folder not found: " + args[1]);
            return 2;
        }
        string cache = Env("LARP_CACHE_DIR", Path.Combine(Environment.CurrentDirectory, "cache"));
        string pipeDir = Env("LARP_PIPELINE_CACHE_DIR", Path.Combine(cache, "pipelines"));
        string[] files = Directory.GetFiles(game, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        int n = Math.Max(1, files.Length);
        int cached = 0, translated = 0, piped = 0;
        Console.WriteLine("vodka stand-in: preparing " + n + " shaders for " + game);
        for (int i = 0; i < n; i++)
        {
            string src = files.Length > 0 ? files[i].Substring(game.Length).Replace('\\', '/') : "(empty)";
            string h = Hex(Sha256(src + "|" + i));
            string path = Path.Combine(cache, "shaders", h.Substring(0, 2), h.Substring(2));
            byte[] seed = Sha256("payload|" + h);
            int len = 32 + seed[0];
            if (File.Exists(path) && new FileInfo(path).Length == 16 + len)
                cached++;
            else
            {
                var data = new byte[16 + len];
                Encoding.ASCII.GetBytes("VSH1").CopyTo(data, 0);
                BitConverter.GetBytes(0u).CopyTo(data, 4);       // little endian on x64
                BitConverter.GetBytes((uint)len).CopyTo(data, 8);
                Encoding.ASCII.GetBytes("DXBC").CopyTo(data, 12);
                for (int j = 0; j < len; j++) data[16 + j] = seed[j % seed.Length];
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                translated++;
            }
            if (pipelines)
            {
                string p = Hex(Sha256("pipeline|" + src + "|" + i)).Substring(0, 32);
                string ppath = Path.Combine(pipeDir, "blobs", p.Substring(0, 2), p.Substring(2));
                Directory.CreateDirectory(Path.GetDirectoryName(ppath));
                File.WriteAllText(ppath, "VPL1 " + h + "\n", Encoding.ASCII);
                piped++;
            }
            Console.WriteLine("PROGRESS " + (i + 1) + "/" + n);
        }
        Console.WriteLine("prepared " + n + "/" + n + " shaders (" + cached + " cached, " + translated +
            " newly translated, " + piped + " pipelines, 0 skipped)");
        return 0;
    }

    static int VodkaRun(string[] args)
    {
        string exe = Fix(args[1]);
        if (!File.Exists(exe))
        {
            Console.Error.WriteLine("run: game executable not found: " + args[1]);
            return 3;
        }
        string console = "series-x";
        int ci = Array.IndexOf(args, "--console");
        if (ci >= 0 && ci + 1 < args.Length) console = args[ci + 1];
        string data = Path.Combine(Env("LARP_DATA_DIR", Path.Combine(Environment.CurrentDirectory, "data")), "7952987A");
        Directory.CreateDirectory(Path.Combine(data, "saves"));
        string ini = Path.Combine(data, "settings.ini");
        if (!File.Exists(ini)) File.WriteAllText(ini, "[picture]\r\nframe_warp = off\r\n", Encoding.ASCII);
        var vars = LarpVars();
        var line = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " console=" + console);
        Console.WriteLine("vodka stand-in: running " + exe + " as " + console);
        foreach (var kv in vars)
        {
            Console.WriteLine(kv.Key + "=" + kv.Value);
            line.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
        }
        File.AppendAllText(Path.Combine(data, "saves", "gx-session.txt"), line + Environment.NewLine);
        return StubExit();
    }

    // ---------- vodka-launcher.exe ----------

    static int VodkaLauncher()
    {
        string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        string cfg = Path.Combine(dir, "launcher-config.json");
        var log = new StringBuilder();
        log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " vodka-launcher stand-in started in " + dir);
        if (File.Exists(cfg))
        {
            var root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(cfg)) as IDictionary<string, object>;
            object paths;
            if (root != null && root.TryGetValue("paths", out paths) && paths is IDictionary<string, object>)
                foreach (var kv in (IDictionary<string, object>)paths)
                    log.AppendLine("paths." + kv.Key + " = " + kv.Value);
            else
                log.AppendLine("launcher-config.json has no \"paths\" object");
        }
        else
            log.AppendLine("no launcher-config.json (vodka-portable.txt mode not checked by the stand-in)");
        Console.Write(log);
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        File.AppendAllText(Path.Combine(dir, "logs", "vodka-launcher.log"), log.ToString());
        return 0;
    }

    // ---------- larp.exe ----------

    static int Larp(string[] args)
    {
        if (args.Length < 2 || args[0] != "run")
        {
            Console.Error.WriteLine("usage: larp run <game exe> --execute [--console series-s] [--stream-budget N] -- <game args>");
            return 1;
        }
        string exe = Fix(args[1]);
        if (!File.Exists(exe))
        {
            Console.Error.WriteLine("larp: game executable not found: " + args[1]);
            return 3;
        }
        var log = new StringBuilder();
        log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " larp stand-in");
        log.AppendLine("args: " + Quote(args));
        foreach (var kv in LarpVars()) log.AppendLine(kv.Key + "=" + kv.Value);
        string logs = Path.Combine(Environment.CurrentDirectory, "logs");
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "play.log"), log.ToString());
        Console.WriteLine("larp stand-in: loading " + exe);
        Console.WriteLine("larp stand-in: log written to " + Path.Combine(logs, "play.log"));
        Console.WriteLine("pipelines: every queued one is made, the title gets its input");
        return StubExit();
    }
}
