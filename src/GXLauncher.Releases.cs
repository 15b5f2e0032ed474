/*
 * Finds the newest engine builds for two GPU slots and the companion tool's stable release through
 * the GitHub releases API. Downloads follow a bounded chain of redirects to allowed hosts, with
 * length and SHA-256 checks, and ZIPs are extracted entry by entry with path and type filtering.
 * For self-update, ParseSelf verifies an RSA signature over a canonical text. RunSelfHelper runs
 * from a helper folder, waits for the old process, swaps the executable with File.Replace and
 * restores the backup if the new one fails to start. Release lookups are cached for 45 seconds in
 * instance fields, and staging helpers swap folders and copy verified shader files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;
using Microsoft.Win32;

internal partial class GXLauncher {
    /// <summary>
    /// Returns a two-slot array: index 0 holds the NVIDIA build and index 1 the AMD build. A slot
    /// stays null when none of the first 30 releases returned has a matching asset. Drafts, tags
    /// rejected by VersionParts and releases without an asset list are skipped.
    /// </summary>
    private static Package[] GetPackages() {
        var chosen = new Package[2];
        var releases = Fetch("https://api.github.com/repos/larpcity/larp/releases?per_page=30") as object[];
        if (releases == null) throw new Exception("Respuesta GitHub no reconocida.");
        foreach (object releaseObj in releases) {
            var release = releaseObj as Dictionary<string, object>;
            if (release == null) continue;
            object draft;
            if (release.TryGetValue("draft", out draft) && draft is bool && (bool)draft) continue;
            string t = Field(release, "tag_name");
            int[] parts;
            if (!VersionParts(t, out parts)) continue;
            object rawAssets;
            if (!release.TryGetValue("assets", out rawAssets)) continue;
            var assets = rawAssets as object[];
            if (assets == null) continue;
            // A missing or non-boolean prerelease value counts as a stable release.
            bool prerelease = release.TryGetValue("prerelease", out draft) && draft is bool && (bool)draft;
            foreach (object a in assets) {
                var asset = a as Dictionary<string, object>;
                string n = Field(asset, "name");
                string u = Field(asset, "browser_download_url");
                string digest = Field(asset, "digest");
                string an = n.ToLowerInvariant();
                string variant;
                // The asset's download URL must be exactly the repository's download path for this
                // tag and name, compared case-insensitively, so an asset served from another
                // release or repository is ignored.
                if (!an.Contains("windows") || !an.EndsWith("-full.zip") || !an.StartsWith("larp-v") ||
                    !GitHubAssetUrl(u) || !u.Equals("https://github.com/larpcity/larp/releases/download/" + t + "/" + n,
                        StringComparison.OrdinalIgnoreCase)) continue;
                // An amd marker in the name or the tag selects slot 1. Otherwise an nvidia marker,
                // or a plain name such as larp-v1.2.3-windows-full.zip, selects slot 0, and
                // anything else gives -1.
                int idx = an.Contains("amd") || t.ToLowerInvariant().Contains("amd") ? 1 : an.Contains("nvidia") ||
                    Regex.IsMatch(an, "^larp-v[0-9].*-windows-full\\.zip$") ? 0 : -1;
                if (idx < 0) continue;
                variant = idx == 0 ? "NVIDIA" : "AMD";
                // Drops contradictory markers. For example, tag v1.0.0-amd with a name containing
                // nvidia lands in slot 1 through the tag but is then skipped.
                if (idx == 0 && an.Contains("amd") || idx == 1 && an.Contains("nvidia")) continue;
                // Captures the version inside the name. For larp-v1.2.3-rc.1-windows-amd-full.zip,
                // group 1 is 1.2.3-rc.1, and an -amd part may sit before or after the rc suffix.
                var match = Regex.Match(an,
                    "^larp-v(\\d+\\.\\d+\\.\\d+(?:-amd)?(?:-rc\\.\\d+)?(?:-amd)?)-windows(?:-nvidia|-amd)?-full\\.zip$");
                if (!match.Success) continue;
                string assetVersion = match.Groups[1].Value;
                // The embedded version must equal the tag, so an asset copied into another release
                // is skipped. A comparison that throws also counts as a mismatch.
                try { if (CompareVersions(assetVersion, t) != 0) continue; } catch { continue; }
                // Within a slot the highest tag wins, whatever order the API returns. Digest keeps
                // only the hex after a sha256: prefix and is otherwise empty. Experimental is set
                // for prereleases or when the fourth part from VersionParts is not int.MaxValue.
                if (chosen[idx] == null || CompareVersions(t, chosen[idx].Version) > 0)
                    chosen[idx] = new Package {
                        Variant = variant,
                        Version = t.TrimStart('v', 'V'),
                        Url = u,
                        Digest = digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest.Substring(7) : "",
                        Name = n,
                        Experimental = prerelease || parts[3] != int.MaxValue
                    };
            }
        }
        return chosen;
    }

    /// <summary>
    /// Reads the latest release when requested is null, otherwise tags/v plus the given version. It
    /// throws unless draft and prerelease are both present and false, and the tag is a plain
    /// three-part number. It returns the first vodka-win64.zip asset found at the exact download
    /// URL for that tag.
    /// </summary>
    private Package VodkaPackage(string requested = null) {
        var obj = Fetch("https://api.github.com/repos/skuza-oss/vodka/releases/" + (requested == null ? "latest" : "tags/v" + requested)) as Dictionary<string, object>;
        if (obj == null || !obj.ContainsKey("draft") || !obj.ContainsKey("prerelease") || !object.Equals(obj["draft"], false)
            || !object.Equals(obj["prerelease"], false)) throw new IOException("VODKA requiere una publicación estable.");
        string tag = Field(obj, "tag_name");
        if (!Regex.IsMatch(tag ?? "", @"\Av?\d+\.\d+\.\d+\z")) throw new IOException("Etiqueta no válida.");
        string version = tag.TrimStart('v');
        Version parsed;
        if (!Version.TryParse(version, out parsed) || !Regex.IsMatch(version, @"^\d+\.\d+\.\d+$"))
            throw new Exception("Versión de VODKA no comparable");
        object raw;
        if (!obj.TryGetValue("assets", out raw) || !(raw is object[])) throw new Exception("Sin archivos publicados");
        foreach (object item in (object[])raw) {
            var asset = item as Dictionary<string, object>;
            string name = Field(asset, "name"), url = Field(asset, "browser_download_url"), digest = Field(asset, "digest");
            if (string.Equals(name, "vodka-win64.zip", StringComparison.OrdinalIgnoreCase) && GitHubAssetUrl(url) &&
                url.Equals("https://github.com/skuza-oss/vodka/releases/download/" + Field(obj, "tag_name") + "/" + name, StringComparison.OrdinalIgnoreCase))
                return new Package {
                    Variant = "VODKA", Version = version, Name = name, Url = url,
                    Digest = digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest.Substring(7) : ""
                };
        }
        throw new Exception("ZIP portable no identificado");
    }

    /// <summary>
    /// Throws IOException on a hash mismatch. Download relies on that exception type to decide
    /// whether to delete a resumed file.
    /// </summary>
    private static void CheckHash(string file, string sha) {
        if (!string.Equals(Hash(file), sha, StringComparison.OrdinalIgnoreCase)) throw new IOException("SHA-256 incorrecto. No se instalará.");
    }

    /// <summary>
    /// total is the number of bytes written and size is the expected length. A negative size means
    /// the length is unknown, so only a non-empty result is required. Example: (500, -1) passes,
    /// while (500, 600) and (0, -1) throw.
    /// </summary>
    private static void CheckLength(long total, long size) {
        if (total <= 0 || (size >= 0 && total != size)) throw new IOException("Descarga incompleta.");
    }

    /// <summary>
    /// The motor flag selects the host policy: GitHub asset hosts for engine packages, otherwise
    /// only ixnomex.example. Redirects are followed by hand so each hop's host is checked. With
    /// resume, a partial file is continued through a Range request.
    /// </summary>
    private static void Download(string url, string file, string sha, bool motor, Action<long,long> progress = null,
        CancellationToken token = default(CancellationToken), bool resume = false) {
        if (!IsSha(sha) || !(motor ? GitHubAssetUrl(url) : OwnAssetUrl(url))) throw new Exception("Origen o SHA-256 no verificable.");
        var uri = new Uri(url);
        var trusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "github.com", "release-assets.githubusercontent.com",
            "objects.githubusercontent.com", "github-releases.githubusercontent.com" };
        // At most six requests are made. The continue after a 3xx response moves to the next hop,
        // and running out of tries ends at the error below.
        for (int redirect = 0; redirect < 6; redirect++) {
            token.ThrowIfCancellationRequested();
            if (!SafeUri(uri) || !(motor ? trusted.Contains(uri.Host) : uri.Host == "ixnomex.example")) throw new Exception("Redirección fuera de los dominios permitidos.");
            var web = (HttpWebRequest)WebRequest.Create(uri);
            long existing = resume && File.Exists(file) ? new FileInfo(file).Length : 0;
            // A byte count at or above MaxDownload is not offered as a range, so the server sends
            // the whole file.
            if (existing > 0 && existing < MaxDownload) web.AddRange(existing);
            // Auto-redirect is off so that each Location is checked against the allowed hosts on
            // the next pass. Both timeouts are 30 seconds.
            web.AllowAutoRedirect = false; web.UserAgent = "IXNOMEX-Launcher/" + OwnVersion; web.Timeout = 30000; web.ReadWriteTimeout = 30000;
            using (var response = (HttpWebResponse)web.GetResponse()) {
                int code = (int)response.StatusCode;
                if (code >= 300 && code < 400) { string next = response.Headers["Location"]; if (string.IsNullOrWhiteSpace(next)) throw new Exception("Redirección inválida."); uri = new Uri(uri, next); continue; }
                // A 206 response counts as partial only when a range was requested. Its total then
                // comes from RangeTotal, given Content-Range, the existing length and ContentLength.
                bool partial = resume && existing > 0 && code == 206; long total = response.ContentLength;
                if (partial) total = RangeTotal(response.Headers["Content-Range"], existing, total);
                if ((!partial && code != 200) || total > MaxDownload) throw new Exception("Respuesta de descarga no válida.");
                // A partial response appends to the file. A full response with resume truncates a
                // stale file, while without resume CreateNew throws if the file already exists.
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(file, partial ? FileMode.Append : (resume ? FileMode.Create : FileMode.CreateNew), FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[65536];
                    // n starts at the bytes already on disk, so progress and the length check
                    // cover the whole file.
                    long n = partial ? existing : 0, announced = n; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested();
                        // The test is written as read > MaxDownload - n so that it cannot overflow
                        // when n is large.
                        if (read > MaxDownload - n) throw new Exception("Descarga superior a 4 GiB.");
                        output.Write(buffer, 0, read); n += read;
                        // Progress is reported once per 1048576 bytes and again when n reaches
                        // total. For example, a 2.5 MiB file reports at 1, 2 and 2.5 MiB.
                        if (progress != null && (n - announced >= 1048576 || n == total)) { progress(n, total); announced = n; }
                    }
                    // A connection that closes early ends the read loop normally and is caught
                    // here as an incomplete download.
                    CheckLength(n, total);
                }
                token.ThrowIfCancellationRequested();
                // The hash is checked after the stream closes. On a mismatch a resumed file is
                // deleted so the next attempt starts from zero, while a non-resumed file is left
                // on disk.
                try { CheckHash(file, sha); }
                catch (IOException) { if (resume) File.Delete(file); throw; }
                return;
            }
        }
        throw new Exception("Demasiadas redirecciones.");
    }

    // ---------------- Launcher self-update ----------------

    private static string PublicKey() {
        // Reads the embedded public key and returns "" when the resource is absent. Callers treat
        // a blank key as missing.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GXUpdatePublicKey")) {
            if (stream == null) return "";
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
        }
    }

    /// <summary>
    /// Builds the exact bytes the signature covers: a fixed header, then version, URL and
    /// lowercased digest, each followed by a newline. Because of the lowercasing, uppercase hex
    /// verifies the same way; any other change to these fields breaks verification.
    /// </summary>
    private static byte[] SignedBytes(SelfPackage p) {
        return Encoding.UTF8.GetBytes("IXNOMEX-LAUNCHER-V1\n" + p.Version + "\n" + p.Url + "\n" +
            p.Digest.ToLowerInvariant() + "\n");
    }

    /// <summary>
    /// Accepts the manifest only if the version has exactly three numeric parts, the digest passes
    /// IsSha, the URL passes OwnAssetUrl, and the SHA-256 RSA signature verifies with a key of at
    /// least 2048 bits. A signature that is not valid Base64 throws from Convert.FromBase64String.
    /// </summary>
    private static SelfPackage ParseSelf(Dictionary<string, object> d) {
        var p = new SelfPackage { Version = Field(d, "version"), Url = Field(d, "url"), Digest = Field(d, "sha256"), Signature = Field(d, "signature") };
        Version parsed;
        if (!Version.TryParse(p.Version, out parsed) || !Regex.IsMatch(p.Version, @"\A\d+\.\d+\.\d+\z") ||
            !IsSha(p.Digest) || !OwnAssetUrl(p.Url)) throw new Exception("Manifiesto GALLERA no válido.");
        string key = PublicKey();
        if (string.IsNullOrWhiteSpace(key)) throw new Exception("Falta la clave pública GALLERA de actualizaciones.");
        // Provider type 24 is the RSA-AES provider, which supports SHA-256. With PersistKeyInCsp
        // set to false, the imported key is not kept in a key container.
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            if (rsa.KeySize < 2048 || !rsa.VerifyData(SignedBytes(p), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(p.Signature)))
                throw new Exception("Firma GALLERA no válida.");
        }
        return p;
    }

    private static SelfPackage FetchSelf() {
        var obj = Fetch(OwnEndpoint) as Dictionary<string, object>;
        return ParseSelf(obj);
    }

    /// <summary>
    /// Returns a status line instead of throwing. Network failures are formatted by Fail, and any
    /// other exception yields its message.
    /// </summary>
    private static string OwnCheck() {
        try {
            if (string.IsNullOrWhiteSpace(PublicKey())) return "Preparado: falta la clave pública GALLERA.";
            var p = FetchSelf();
            return new Version(p.Version) > new Version(OwnVersion)
                ? "Actualización disponible · v" + p.Version + " · firma válida"
                : "Sin versión superior · " + p.Version;
        } catch (WebException e) { return "Servicio GALLERA no disponible (" + Fail(e) + ")"; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Runs from a helper folder next to the installed launcher. Its arguments are
    /// --gx-self-update, the old process id and that process's start time in UTC ticks. Every error
    /// ends in a warning box instead of propagating.
    /// </summary>
    private static void RunSelfHelper(string[] args) {
        try {
            if (args.Length != 3 || args[0] != "--gx-self-update") throw new Exception("Modo de actualización no válido.");
            int pid; long started;
            if (!int.TryParse(args[1], out pid) || !long.TryParse(args[2], out started)) throw new Exception("Proceso no válido.");
            string helper = Path.GetDirectoryName(Application.ExecutablePath);
            string parent = Path.GetDirectoryName(helper);
            // The helper must be helper.exe in a directory named .gx-self- followed by 32
            // lowercase hex digits, and that directory must not be a reparse point.
            if (!Regex.IsMatch(Path.GetFileName(helper), @"\A\.gx-self-[0-9a-f]{32}\z") ||
                Path.GetFileName(Application.ExecutablePath) != "helper.exe" || Reparse(helper)) throw new Exception("Carpeta auxiliar no válida.");
            Guard(helper);
            string target = Path.Combine(parent, "GALLERA PORTS Launcher.exe");
            string download = Path.Combine(helper, "new.exe"), manifestFile = Path.Combine(helper, "manifest.json");
            if (Reparse(target) || Reparse(download) || Reparse(manifestFile)) throw new Exception("Archivos enlazados no admitidos.");
            var p = ParseSelf(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(manifestFile)) as Dictionary<string, object>);
            // The update must be a higher version, and new.exe must match the signed digest. The
            // installed launcher must also hash the same as this helper, which ties the helper to
            // the exact file it replaces.
            if (new Version(p.Version) <= new Version(OwnVersion) || !string.Equals(Hash(download), p.Digest, StringComparison.OrdinalIgnoreCase) || Hash(target) != Hash(Application.ExecutablePath))
                throw new Exception("Verificación auxiliar incorrecta.");
            Process oldProcess = null;
            // A process that no longer exists makes GetProcessById throw ArgumentException, which
            // is treated as already exited.
            try { oldProcess = Process.GetProcessById(pid); } catch (ArgumentException) { }
            if (oldProcess != null)
                using (oldProcess) {
                    if (!oldProcess.HasExited) {
                        // Checking the start time and executable path rejects a recycled process
                        // id that now belongs to another program. A matching process gets 30
                        // seconds to exit.
                        if (oldProcess.StartTime.ToUniversalTime().Ticks != started || !string.Equals(oldProcess.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Proceso de origen no coincide.");
                        if (!oldProcess.WaitForExit(30000)) throw new Exception("Cierra el launcher original.");
                    }
                }
            string oldDir = BackupFolder(parent, "GALLERA-Launcher-Backups");
            Directory.CreateDirectory(oldDir);
            string oldFile = Path.Combine(oldDir, "GALLERA-" + OwnVersion + "-" + Guid.NewGuid().ToString("N") + ".exe");
            IdleMotors();
            // The hashes are checked again because either file could change during the wait.
            if (!string.Equals(Hash(download), p.Digest, StringComparison.OrdinalIgnoreCase) || Hash(target) != Hash(Application.ExecutablePath)) throw new Exception("Archivos modificados durante la espera.");
            // Moves new.exe over the target and the previous target into the uniquely named backup
            // in one call. The true argument ignores metadata merge errors.
            File.Replace(download, target, oldFile, true);
            try {
                CheckHash(target, p.Digest);
                using (Process launched = Process.Start(new ProcessStartInfo {
                    FileName = target, WorkingDirectory = parent, UseShellExecute = false })) {
                    if (launched == null) throw new IOException("No se pudo iniciar el proceso.");
                }
            } catch (Exception first) {
                try {
                    // Rolls back only if the backup still hashes to this helper, meaning it is the
                    // replaced launcher. The failing executable is kept as failed.exe in the
                    // helper folder.
                    Guard(oldFile); Guard(target); CheckHash(oldFile, Hash(Application.ExecutablePath));
                    File.Replace(oldFile, target, Path.Combine(helper, "failed.exe"), true);
                } catch (Exception inner) { throw new IOException(GXLang.T("No se pudo iniciar la actualización. Respaldo en") + " " + oldFile + "\n" + inner.Message); }
                throw new IOException(GXLang.T("Restaurado el ejecutable anterior.") + "\n" + first.Message);
            }
            try { File.Delete(manifestFile); } catch { }
            MessageBox.Show(GXLang.Display("GALLERA PORTS actualizado a v" + p.Version + ".\nRespaldo: " + oldFile), "GALLERA PORTS");
        } catch (Exception e) { MessageBox.Show(GXLang.Display(e.Message), GXLang.T("Actualización GALLERA no completada"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Extracts each entry under dest and caps total uncompressed size at MaxDownload, using both
    /// declared lengths and bytes actually read. When a meter is given, a first pass adds up file
    /// counts and declared sizes for progress.
    /// </summary>
    private static void ExtractPackage(string zip, string dest, CancellationToken token = default(CancellationToken),
        UpdateMeter meter = null) {
        long totalBytes = 0; var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var input = File.OpenRead(zip))
        using (var archive = new ZipArchive(input, ZipArchiveMode.Read, false)) {
            if (archive.Entries.Count > 100000) throw new Exception("El ZIP contiene demasiadas entradas.");
            long limitBytes = 0, total = 0, totalFiles = 0;
            if (meter != null) {
                meter.Begin("Extrayendo paquete", "");
                foreach (var sample in archive.Entries) {
                    // Adds sizes without overflow by comparing each one against the room left.
                    // This limit applies only when a meter is present.
                    if (sample.Length < 0 || sample.Length > MaxDownload - limitBytes) throw new IOException("ZIP demasiado grande.");
                    limitBytes += sample.Length;
                    if (!sample.FullName.Replace('\\', '/').EndsWith("/")) totalFiles++;
                }
            }
            foreach (var entry in archive.Entries) {
                token.ThrowIfCancellationRequested();
                // The high 16 bits hold a Unix mode. Type bits 0x4000 and 0x8000 mean a directory
                // and a regular file, and 0 means there is no mode; anything else, such as a
                // symlink, is refused. Bit 0x400 is the Windows reparse-point attribute.
                int attributes = entry.ExternalAttributes, kind = ((attributes >> 16) & 0xF000);
                if ((attributes & 0x400) != 0 || (kind != 0 && kind != 0x4000 && kind != 0x8000)) throw new IOException("Enlace o entrada especial en ZIP.");
                string safe = entry.FullName.Replace('\\', '/'), path = safe.TrimEnd('/');
                if (String.IsNullOrEmpty(path) || safe.StartsWith("/", StringComparison.Ordinal)) throw new Exception("Ruta ZIP no admitida.");
                string[] segments = path.Split('/');
                foreach (string part in segments) {
                    // Rejects segments that Windows would reinterpret: a colon, . and .., trailing
                    // dots or spaces that Windows strips, and device names such as NUL or
                    // com1.txt, including the superscript-digit forms.
                    if (String.IsNullOrEmpty(part) || part.Contains(":") || part == "." || part == ".." || part.EndsWith(".") ||
                        part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                        Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)", RegexOptions.IgnoreCase)) throw new Exception("Nombre ZIP no admitido: " + part);
                }
                string destination = Path.GetFullPath(Path.Combine(dest, String.Join(Path.DirectorySeparatorChar.ToString(), segments)));
                Guard(destination);
                bool directory = safe.EndsWith("/", StringComparison.Ordinal);
                // written compares case-insensitively, so a/B.txt and A/b.txt count as duplicates,
                // matching how Windows treats paths.
                if (!Within(destination, dest) || !written.Add(destination)) throw new Exception("Ruta ZIP duplicada o fuera del destino.");
                if (directory) {
                    if (entry.Length != 0) throw new Exception("Directorio ZIP no válido.");
                    Directory.CreateDirectory(destination); continue;
                }
                if (entry.Length < 0 || entry.Length > MaxDownload - totalBytes) throw new Exception("El ZIP supera el límite de extracción de 4 GiB.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // CreateNew fails on an existing file instead of overwriting it.
                using (var source = entry.Open())
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[65536]; long copied = 0; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                        token.ThrowIfCancellationRequested();
                        // Stops an entry that decompresses to more than its declared length before
                        // the excess is written.
                        if (read > entry.Length - copied || read > MaxDownload - totalBytes) throw new Exception("Longitud ZIP incorrecta.");
                        output.Write(buffer, 0, read); copied += read; totalBytes += read;
                        if (meter != null) meter.Count(total, totalFiles, totalBytes, limitBytes);
                    }
                    if (copied != entry.Length) throw new Exception("Archivo ZIP incompleto.");
                    if (meter != null) meter.Count(++total, totalFiles, totalBytes, limitBytes);
                }
            }
        }
    }

    private string AutoPath() { return Path.Combine(root, "GXUpdates.ini"); }
    /// <summary>
    /// Turning auto on needs confirmation; turning it off does not. The file is written before the
    /// field changes, so a failed write leaves auto as it was.
    /// </summary>
    private void ToggleAuto() {
        if (!auto && !Confirm("¿Descargar versiones estables de LarpCity con SHA-256 publicado? Se guardan en backups del motor. La instalación requiere tu confirmación.")) return;
        AtomicText(AutoPath(), ModeText(vodkaAuto, !auto)); auto = !auto;
    }

    /// <summary>
    /// Any version pair that CompareVersions cannot compare counts as not higher.
    /// </summary>
    private static bool Higher(string remoteVersion, string local) {
        try { return CompareVersions(remoteVersion, local) > 0; } catch { return false; }
    }
    /// <summary>
    /// The remote version is compared only when supported[i] is true. An unsupported slot is ready
    /// as soon as a valid digest exists and no scan or check is running.
    /// </summary>
    private bool Ready(int i) { var p = packages[i]; return !scanning && !checking && located && p != null && IsSha(p.Digest) && (!supported[i] || Higher(p.Version, versions[i])); }

    /// <summary>
    /// Only the two success strings are cached, for 45 seconds under discoveryLock, so error
    /// results are retried on the next call.
    /// </summary>
    private string RecentOwn() {
        lock (discoveryLock) {
            if (recentOwn != null && DateTime.UtcNow - lastOwn < TimeSpan.FromSeconds(45)) return recentOwn;
            string result = OwnCheck();
            if (result.StartsWith("Actualización disponible") || result.StartsWith("Sin versión superior")) { recentOwn = result; lastOwn = DateTime.UtcNow; }
            return result;
        }
    }
    /// <summary>
    /// Caches the release for 45 seconds only when StableVodka accepts it.
    /// </summary>
    private Package RecentVodka() {
        if (recentVodka != null && DateTime.UtcNow - lastVodka < TimeSpan.FromSeconds(45)) return recentVodka;
        var p = VodkaPackage();
        if (StableVodka(p)) { recentVodka = p; lastVodka = DateTime.UtcNow; }
        return p;
    }
    /// <summary>
    /// Caches the pair only when both slots were found, so a lookup that misses either variant is
    /// repeated on each call.
    /// </summary>
    private Package[] RecentLarp() {
        if (recentLarp != null && DateTime.UtcNow - lastLarp < TimeSpan.FromSeconds(45)) return recentLarp;
        var packages = GetPackages();
        if (packages[0] != null && packages[1] != null) { recentLarp = packages; lastLarp = DateTime.UtcNow; }
        return packages;
    }

    /// <summary>
    /// The rate divides by elapsed seconds floored at 0.01, which avoids dividing by zero. For
    /// example, 5 MiB after 2 s shows 2.5 MiB/s.
    /// </summary>
    private void Transfer(long n, long total) {
        reading = new WorkReading("Descargando paquete", Volume(n) + (total > 0 ? " de " + Volume(total) : "") + "  ·  " +
            Volume((long)(n / Math.Max(0.01, watch.Elapsed.TotalSeconds))) + "/s", Ratio(n, total));
    }
    /// <summary>
    /// Moves any existing dest to old, runs beforeMove, then moves stage into place. If a later
    /// step throws after dest was moved and nothing replaced it, old is moved back and the
    /// exception continues.
    /// </summary>
    private static void Swap(string dest, string stage, string old, Action beforeMove) {
        Guard(dest); Guard(stage); Guard(old);
        bool had = false;
        try {
            if (Directory.Exists(dest)) {
                Directory.CreateDirectory(Path.GetDirectoryName(old));
                Directory.Move(dest, old); had = true;
            }
            beforeMove();
            Directory.Move(stage, dest);
        } catch { if (had && !Directory.Exists(dest)) Directory.Move(old, dest); throw; }
    }

    /// <summary>
    /// Copies one folder group only if each source matches its digest, no target file exists and a
    /// named target folder is missing or empty. Otherwise it returns false without copying
    /// anything. Each copy is hashed after it is written.
    /// </summary>
    private static bool ReuseGroup(string from, string to, string folder, IEnumerable<NvFile> files) {
        var copies = new List<NvFile>();
        foreach (var file in files) if (file.Folder == folder) {
            if (!Match(file.At(from), file.Digest)) return false;
            Guard(file.At(to));
            if (File.Exists(file.At(to))) return false;
            copies.Add(file);
        }
        string destination = Path.Combine(to, folder); Guard(destination);
        // An empty folder name means the root, which does not need to be empty. A group with no
        // files returns false.
        if (copies.Count == 0 || (folder != "" && Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length != 0)) return false;
        Directory.CreateDirectory(destination);
        foreach (var file in copies) { string target = file.At(to); Guard(target);
            File.Copy(file.At(from), target); CheckHash(target, file.Digest); }
        return true;
    }

    /// <summary>
    /// Each file is copied to to/cache/shaders/&lt;its parent folder name&gt;/&lt;its name&gt;; for
    /// example, .../ab/f.bin becomes cache/shaders/ab/f.bin. Existing targets are skipped, and a
    /// copy that fails Entry throws. Returns the number of files copied.
    /// </summary>
    private static int ReuseShaders(string from, string to, UpdateMeter meter = null) {
        if (meter != null) meter.Begin("Revisando shaders", "");
        long bytes;
        var files = Entries(from, CancellationToken.None, out bytes, meter);
        int copied = 0;
        long copiedBytes = 0;
        if (meter != null) meter.Begin("Copiando shaders", "");
        foreach (string file in files) {
            string target = Path.Combine(to, "cache", "shaders", Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file));
            Guard(target);
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
            if (!Entry(target)) throw new IOException("No se pudo verificar la copia del shader.");
            copied++;
            if (meter != null) {
                copiedBytes += new FileInfo(target).Length;
                meter.Count(copied, files.Count, copiedBytes, bytes);
            }
        }
        return copied;
    }
}
