/*
 * Runs the launcher's long actions from the UI: launching an engine variant or warming its
 * shaders, detecting the GPU, loading an install folder and scanning its variants, and applying a
 * Series S preset. Each async void method does blocking work through Task.Run and then updates
 * shared fields such as notice, stage, versions and supported before calling Refresh. Launch and
 * ApplySeriesS run only after Start succeeds and always call Finish in their finally blocks. A
 * cancellation from stop's token becomes a notice, and other exceptions are shown through Info.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

internal partial class GXLauncher {
#region Ejecución
 async void Launch(string k, bool warm) {
  // For VODKA, warm means an offline shader precompile. For any other key it opens the game and
  // watches its in-game preparation, which needs the user's confirmation first.
  bool offline = warm && k == "VODKA";
  if (warm && !offline && !Confirm("LarpCity no tiene compilación independiente verificada. Se abrirá el juego y se supervisará el arranque. Deja que termine la preparación dentro del juego y ciérralo normalmente. ¿Continuar?")) return;
  if (!Start("Verificando " + k, offline)) return;
  try {
   try {
    Select(k);
    // The token is captured once, so every check after a background step sees the same
    // cancellation source.
    CancellationToken token = stop.Token;
    await Task.Run(() => PrepareMotor(k, offline));
    token.ThrowIfCancellationRequested();
    if (k == "VODKA") {
     if (!await InstallDirectX(token, false)) return;
     if (Radeon7 && Extra().FG == "off") RadeonProfile();
     if (!offline) CheckGenerator(Extra());
     token.ThrowIfCancellationRequested();
     // InstallNv runs only when the DLSS upscaler or DLSS frame generation is selected. A false
     // result ends the launch, and Finish still runs.
     if (!offline && (Extra().Upscaler == "dlss" || DlssFG(Extra())) && !await InstallNv(DlssFG(Extra()), true)) return;
     // If the chosen upscaler is not allowed by what is available, or frame generation is on but
     // its generator is missing, the user must pick a stability option or the launch stops.
     if (!offline && (!Allowed(Available(), Extra().Upscaler) || Extra().FG != "off" && !HasFG(Generator(Extra())))) {
      if (!StabilityChoice(Advanced ? "Revisa los componentes de " + ES(Extra().Upscaler) + " y del generador " + ES(Generator(Extra())) + " en VODKA original." : MissingGraphics(Extra()))) return;
     }
     stage = "Verificando VODKA";
     await MigrateAsync();
    }
    ProcessStartInfo psi = await Task.Run(() => MotorStartInfo(k, offline));
    token.ThrowIfCancellationRequested();
    IdleMotors();
    string logs = Path.Combine(EngineDir(k), "logs");
    string log = Path.Combine(logs, offline ? "GALLERA-shaders.log" : k == "VODKA" ? "GALLERA-vodka.log" : "gx-start.log");
    string native = Path.Combine(logs, "play.log");
    stage = offline ? "Preparando shaders · VODKA" : warm ? "LarpCity " + k + " · preparación dentro del juego" : "En ejecución · " + k;
    // When the start info sets this variable to "hw", the log is kept as a diagnostic copy even if
    // the exit code is 0.
    bool dred = k == "VODKA" && !offline && psi.EnvironmentVariables["LARP_D3D12_DRED"] == "hw";
    playing = !offline && !warm;
    Refresh();
    int code = await Task.Run(() => RunMotor(k, offline, psi, log, native, token));
    if (k == "VODKA" && !offline && (dred || code != 0)) {
     string copy = Path.Combine(logs, dred ? "GALLERA-diagnostico.log" : "GALLERA-ultimo-fallo.log");
     // If the copy fails with an IO or access error, log keeps the original path for the messages
     // below.
     try { Guard(copy); File.Copy(log, copy, true); log = copy; }
     catch (IOException) { }
     catch (UnauthorizedAccessException) { }
    }
    // A nonzero exit becomes an IOException. The generic catch below turns it into the stopped
    // notice plus an Info message that includes the log path.
    if (code != 0) throw new IOException((k == "VODKA" ? Failure(code, recentOutput) : "Salida " + code) + "\nRegistro: " + log);
    if (offline && PreparationWarning() != "") throw new IOException(PreparationWarning() + "\nRegistro: " + log);
    // A non-VODKA run counts as failed unless play.log exists and is non-empty.
    if (k != "VODKA" && (!File.Exists(native) || new FileInfo(native).Length == 0L)) throw new IOException("Sin nuevo play.log. Consulta " + log);
    notice = dred ? "Diagnóstico de GPU guardado en " + Path.GetFileName(log)
     : offline ? (summary == "" ? "Proceso finalizado sin cobertura confirmada. Consulta el registro." : summary)
     : warm ? (summary == "" ? "LarpCity terminó sin confirmar el fin de la cola inicial." : "LarpCity informó el fin de la cola inicial. El proceso terminó.")
     : "Proceso finalizado · " + k + " · Consulta el registro del motor.";
   } catch (OperationCanceledException) {
    notice = "Operación cancelada. Se conservan los datos existentes.";
   } catch (Exception error) {
    notice = "Operación detenida · " + k;
    Info(error.Message);
   }
  } finally { Finish(); }
 }
#endregion

#region Detección
 async void DetectGpuAsync() {
  hardware = await Task.Run(() => DetectGpu());
  Refresh();
 }
#endregion

#region Carga
 /// <summary>
 /// Every per-install field is reset to its default before prefs are read, so values from a
 /// previously loaded root do not carry over.
 /// </summary>
 async void LoadPaths(string path) {
  quickStamp = null;
  root = ResolveRoot(path);
  located = RootOK(root);
  migrationSeen = false;
  gpu = "NVIDIA";
  profile = "X";
  nvFps = amdFps = "30";
  nvOverlay = amdOverlay = false;
  nvNoTearing = amdNoTearing = true;
  extras.Clear();
  auto = false;
  vodkaAuto = false;
  notice = located ? "" : "No se encontró la instalación. Usa Localizar instalación.";
  if (located) {
   LoadPrefs(); LoadExtra();
   foreach (string key in keys) SyncVendorPrefs(key);
   try {
    Guard(AutoPath());
    LoadMode(File.Exists(AutoPath()) ? File.ReadAllText(AutoPath()).Trim() : "");
   } catch { }
  }
  game = located ? GameVersion() : "Sin detectar";
  scanning = true;
  Array.Clear(supported, 0, 3);
  Refresh();
  // The scan fills local arrays and publishes them to versions and supported only after the await,
  // and only if the window still exists.
  string[] local = new string[3];
  bool[] valid = new bool[3];
  await Task.Run(() => {
   for (int i = 0; i < 3; i++) {
    try {
     // An exception from Verified leaves valid[i] false and labels the entry "No verificable".
     valid[i] = located && Verified(keys[i], EngineDir(keys[i]), out local[i]);
     if (local[i] == null) local[i] = "Sin instalación";
    } catch { local[i] = "No verificable"; }
   }
  });
  if (win.IsDisposed) return;
  versions = local;
  supported = valid;
  scanning = false;
  // If the current gpu key is unsupported, it switches to the first valid key. For example, if
  // only index 1 is valid, gpu becomes keys[1].
  if (!supported[Array.IndexOf(keys, gpu)] && Array.IndexOf(valid, true) >= 0) gpu = keys[Array.IndexOf(valid, true)];
  profile = Extra().Profile;
  if (located && !supported[Array.IndexOf(keys, gpu)]) notice = "Sin motores compatibles. Consulta Detalles avanzados.";
  Refresh();
  if (page == 2) RefreshSizes();
  if (located) {
   // installAttempts limits CompleteInstall to one automatic attempt per root, and only when nothing else is
   // busy.
   if (!busy && AnyEngineAbsent() && !installAttempts.Contains(root)) {
    installAttempts.Add(root);
    await CompleteInstall(false);
    if (win.IsDisposed) return;
   }
   Check();
  } else {
   // Without an install, only the launcher's own update status is checked, after TLS 1.2 is
   // forced.
   ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
   own = await Task.Run(new Func<string>(RecentOwn));
   ownReady = own.StartsWith("Actualización disponible · v");
   Refresh();
  }
 }
#endregion

#region Perfiles
 async void ApplySeriesS(bool fluid) {
  // Fluid mode also needs RtxFG support on the detected hardware.
  if (!Modern || !Rtx || fluid && !RtxFG(hardware) || !Start("Comprobando VODKA", false)) return;
  try {
   try {
    await Task.Run(() => RequireEngine("VODKA"));
    GraphicsPrefs target = new GraphicsPrefs();
    target.Resolution = Extra().Resolution;
    target.Profile = "S";
    // DLAA needs a native output size. Declining the switch to 1440p aborts, and Finish still
    // runs.
    if (!fluid && !NativeSize(target) && !Confirm("DLAA en Series S requiere una salida compatible. ¿Cambiar a 2560 × 1440?")) return;
    if (await InstallNv(fluid, false)) {
     // The preset is applied only after InstallNv succeeds.
     Change(x => Preset(x, fluid));
     notice = fluid ? "Serie S · 30 FPS base con generación 2×. Puede añadir latencia." : "DLAA experimental · VODKA puede volver a Calidad si falta memoria de vídeo.";
    }
   } catch (OperationCanceledException) {
    notice = "Preparación cancelada.";
   } catch (Exception error) {
    Info(error.Message);
   }
  } finally { Finish(); }
 }
#endregion
}
