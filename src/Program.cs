using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Haptics;
using SocketIOClient;

// ---------------------------------------------------------------------------
// haptic-server-multi
//
// Mouse haptics through interchangeable backends:
//
//   hidpp    (all OS)       HID++ private protocol, Logitech waveforms.
//   hidspec  (all OS)       Standard HID haptics collection. No arming.
//   winrt    (Windows)      InputHapticsManager; needs interactive arming.
//   mac-ble  (macOS)        Bluetooth via a CoreBluetooth helper.
// ---------------------------------------------------------------------------

internal static class Program
{
    /// <summary>
    /// Entry point. The return value is the process exit code: 0 for success, 1 when no device,
    /// backend or waveform is usable, and 2 for an unknown option.
    /// </summary>
    private static int Main(string[] args)
    {
        // An unhandled exception on any thread ends the process with code 1. Logging is wrapped so
        // that a logger failure still reaches Exit.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try { Log.Err("FATAL: " + e.ExceptionObject); } catch { }
            Environment.Exit(1);
        };

        int port = 5005;
        string ppUrl = "http://127.0.0.1:9981";
        bool noPp = false, noWinRt = false, noHidSpec = false, winrtOnly = false, noArm = false;
        int parentPid = 0;
        string prefer = "hidspec";
        bool preferSet = false;             // explicit --prefer beats a saved setting
        bool bindLocal = true;              // --localhost (default) vs --bind-all
        bool listOnly = false;
        string? onceWave = null;
        double intensity = 1.0;
        int count = 1;
        double pause = 0;

        // Options that take a value read args[++i] with no bounds check, so a trailing "--port"
        // with no value throws. int.Parse and double.Parse throw on malformed numbers, and those
        // exceptions reach the unhandled-exception handler.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--pp-url": ppUrl = args[++i]; break;
                case "--no-pp": noPp = true; break;
                case "--no-winrt": noWinRt = true; break;
                case "--no-hidspec": noHidSpec = true; break;
                case "--winrt-only": winrtOnly = true; break;
                case "--no-arm": noArm = true; break;
                case "--parent-pid": parentPid = int.Parse(args[++i]); break;
                case "--prefer": prefer = args[++i]; preferSet = true; break;
                case "--localhost": bindLocal = true; break;
                case "--bind-all": bindLocal = false; break;
                case "--list": listOnly = true; break;
                // The second argument is optional. It is taken only when it exists and does not
                // look like another option. Diagnostic modes run immediately and return before
                // settings or backends are touched.
                case "--strings":
                    string dir = args[++i];
                    string? pattern = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : null;
                    StringScan.Run(dir, pattern);
                    return 0;
                case "--probe": HidProbe.Run(false); return 0;
                case "--probe-all": HidProbe.Run(true); return 0;
                case "--find-owner":
                    int seconds = 15;
                    // The window length is consumed only when the next argument parses as an int.
                    // Otherwise that argument is handled as the next option.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int parsed)) { seconds = parsed; i++; }
                    HandleFinder.Run(seconds);
                    return 0;
                case "--once": onceWave = args[++i]; break;
                case "--intensity": intensity = double.Parse(args[++i]); break;
                case "--count": count = int.Parse(args[++i]); break;
                case "--pause": pause = double.Parse(args[++i]); break;
                case "--help": case "-h": PrintHelp(); return 0;
                default:
                    Console.WriteLine($"Unknown option '{args[i]}' (try --help)");
                    return 2;
            }
        }

        Log.Info("================ haptic-server-multi starting ================");
        Log.Info($"OS={Environment.OSVersion} 64bit={Environment.Is64BitProcess} pid={Environment.ProcessId}");
        Log.Info($"Log file: {Log.FilePath}");

        Settings.Load();
        // An explicit --prefer overwrites the loaded setting. Without it, the saved value replaces
        // the default "hidspec".
        if (preferSet) Settings.Prefer = prefer; else prefer = Settings.Prefer;

        // ---- backends -----------------------------------------------------
        var backends = new List<IHapticBackend>();

        // Parent-PID watchdog: exit when the process we were launched by dies,
        // so we don't outlive it as an orphan holding the port.
        if (parentPid > 0)
        {
            // The watchdog polls every 2 s. Treat any failure to find the process, as well as an
            // exited one, as the parent being gone.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using var p = Process.GetProcessById(parentPid);
                        if (p.HasExited) throw new InvalidOperationException();
                    }
                    catch
                    {
                        Log.Info($"parent process {parentPid} exited — shutting down.");
                        Environment.Exit(0);
                    }
                    Thread.Sleep(2000);
                }
            })
            { IsBackground = true, Name = "parent-watchdog" }.Start();
            Log.Info($"parent watchdog: following pid {parentPid}");
        }

        // --winrt-only: Microsoft API only; the hidpp/hidspec backends are
        // not created.
        if (winrtOnly)
        {
            Log.Info("winrt-only mode: hidpp and hidspec backends disabled.");
            if (!OperatingSystem.IsWindows())
                Log.Warn("winrt-only mode on a non-Windows OS leaves no usable backend.");
        }

        // hidppCount stays 0 in winrt-only mode, so --list returns 1 there.
        int hidppCount = 0;
        if (!winrtOnly)
        {
            var hidpp = new HidppBackend();
            // The device count is kept because --list uses it for its exit code and serve mode
            // uses it for the no-device warning.
            hidppCount = hidpp.Discover();        // HID++ device present?
            backends.Add(hidpp);
        }

        HidSpecBackend? hidspec = null;
        if (!noHidSpec && !winrtOnly)
        {
            hidspec = new HidSpecBackend();
            hidspec.Discover();
            backends.Add(hidspec);
        }

        MacBleBackend? macBle = null;
        // --list and --once are one-shot runs. The Bluetooth backend is skipped for them because
        // its discovery runs in the background and may not finish before the run exits.
        if (OperatingSystem.IsMacOS() && !listOnly && onceWave == null)
        {
            Log.Info("macOS detected — adding mac-ble backend (Bluetooth via CoreBluetooth helper).");
            macBle = new MacBleBackend(null, null);
            backends.Add(macBle);
            // Discovery runs off the startup thread so a slow Bluetooth helper does not delay the
            // HTTP server. Until it completes, mac-ble may report no waveforms.
            _ = Task.Run(() =>
            {
                try { macBle.Discover(); } catch (Exception ex) { Log.Warn("[mac-ble] initial discover: " + ex.Message); }
            });
        }

#if WINDOWS
        // WinRT needs an interactive arm window, so one-shot modes skip it even when it is not
        // disabled.
        if (!noWinRt && !listOnly && onceWave == null)
        {
            Log.Info(noArm
                ? "Starting WinRT backend in detection-only mode (no arm window)."
                : "Starting WinRT backend (capture window will appear — move the mouse over it to arm).");
            backends.Add(new WinRtBackend(autoArm: !noArm));
        }
        else if (!noWinRt && (listOnly || onceWave != null))
        {
            Log.Info("(--list/--once run without the WinRT backend; it needs interactive arming.)");
        }
#endif

        // Preference: resort so the preferred backend is listed (and thus
        // routed) first when two backends support the same waveform name.
        if (prefer.Equals("winrt", StringComparison.OrdinalIgnoreCase))
            backends = backends.OrderBy(b => b.Name == "winrt" ? 0 : b.Name == "hidspec" ? 1 : 2).ToList();
        else
            backends = backends.OrderBy(b => b.Name == "hidspec" ? 0 : b.Name == "winrt" ? 1 : 2).ToList();

        // Ordering matters because routing picks the first backend that knows a name. OrderBy is
        // stable, so mac-ble keeps its position relative to hidpp, since both rank 2.
        Log.Info($"Backends: {string.Join(", ", backends.Select(b => b.Name))} (prefer={prefer} for overlapping names)");

        // ---- --list ---------------------------------------------------------
        if (listOnly)
        {
            foreach (var b in backends)
            {
                Console.WriteLine($"\n== {b.Name} ==");
                foreach (var (id, name) in b.GetWaveforms())
                    Console.WriteLine($"  0x{id:X4}  {name}");
            }
            // The exit code reflects only HID++ discovery, not the other backends listed.
            return hidppCount <= 0 ? 1 : 0;
        }

        // ---- --once ----------------------------------------------------------
        if (onceWave != null)
        {
            // --once does not consult hidden waveforms or readiness. It plays on the first backend
            // in preference order that knows the name.
            var target = backends.FirstOrDefault(b => b.KnowsWave(onceWave));
            if (target == null)
            {
                Log.Err($"No backend knows wave '{onceWave}'.");
                return 1;
            }
            var (ok, detail) = target.Play(onceWave, intensity, count, pause);
            Log.Info($"[{target.Name}] {detail}");
            return ok ? 0 : 1;
        }

        // ---- serve -----------------------------------------------------------
        if (hidppCount == 0 && !winrtOnly)
            Log.Warn("No HID++ haptic device found yet — the server still starts; use GET /rediscover after connecting the mouse.");

        // Writes the effective preference back, which matters when it came from the command line.
        // Nothing is saved to disk here.
        Settings.Prefer = prefer;

        // API token: HAPTIC_API_TOKEN env var; unset or blank means none.
        string? apiToken = Environment.GetEnvironmentVariable("HAPTIC_API_TOKEN");
        // A blank token is treated as unset. Without this, an empty header could pass as a valid
        // token.
        if (string.IsNullOrWhiteSpace(apiToken)) apiToken = null;

        var http = new HttpApi(backends, port, !bindLocal, apiToken);
        if (!http.Start()) return 1;

        ProtoPieBridge? pp = null;
        if (!noPp)
        {
            pp = new ProtoPieBridge(backends, ppUrl);
            pp.Start();
        }

        // Ctrl+C and process exit both resolve the same TaskCompletionSource. TrySetResult makes a
        // second signal harmless.
        var exit = new TaskCompletionSource();
        // Cancel = true stops the runtime from killing the process, so the shutdown sequence below
        // runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => exit.TrySetResult();

        Log.Info("Running. Ctrl+C to quit.");
        exit.Task.Wait();

        Log.Info("Shutting down…");
        // Shutdown runs in reverse start order: socket clients first, then the HTTP listener.
        macBle?.Stop();
        pp?.Stop();
        http.Stop();
        return 0;
    }

    private static void PrintHelp() => Console.WriteLine(@"haptic-server-multi — MX Master 4 haptics (Windows/macOS/Linux)

Usage:
  haptic-server-multi [options]              run the server (HTTP + ProtoPie bridge)
  haptic-server-multi --list                 discover, list waveforms per backend, exit
  haptic-server-multi --once KNOCK           play one waveform and exit
         [--intensity 0..1] [--count N] [--pause ms]
  haptic-server-multi --probe                inspect HID collections (Logitech), exit
  haptic-server-multi --probe-all            same, for every HID device
  haptic-server-multi --find-owner [secs]    find which process holds the HID
         collection handles (run as Admin; default 15s)
  haptic-server-multi --strings <dir> [rx]   extract URLs/strings from binaries
         and scripts under <dir> (default pattern: URLs)

Backends (waveform name routes automatically; force with &backend=):
  hidpp    HID++ private protocol, 16 Logitech waveforms  (all platforms, no arm)
  hidspec  standard HID haptics collection, 9 spec waveforms (all platforms, no arm)
  winrt    InputHapticsManager, 9 spec waveforms (Windows only, needs arming)

Web UI: open http://localhost:<port>/ in a browser (play controls,
  backend selector, multi-device toggle, live log, rediscover).

Options:
  --port N       HTTP port (default 5005)
  --localhost    bind localhost only (the default)
  --bind-all     bind all interfaces (LAN-reachable). The API has no
                 authentication unless HAPTIC_API_TOKEN is set — only
                 use this on trusted networks.
  --pp-url URL   ProtoPie Connect address (default http://127.0.0.1:9981)
  --no-pp        don't connect to ProtoPie Connect
  --no-winrt     Windows: skip the WinRT backend (no arm window)
  --no-hidspec   skip the hidspec backend
  --winrt-only   Microsoft API only (disables hidpp & hidspec; Connect sidecar mode)
  --no-arm       detection-only: never open the arm window (device-presence checks)
  --parent-pid N exit when process N dies (prevents orphaned engines)
  --prefer X     for spec waveforms, prefer 'hidspec' (default) or 'winrt'");
}

// ===== ProtoPie Connect client (Socket.IO transport layer) ================
//   -> EmitAsync("ppBridgeApp",  { name: "MX Haptics (multi)" })
//   -> EmitAsync("ppMessage",    { messageId: "PLUGIN_STARTED", value: ... })
//   <- "ppMessage" { messageId: "<WAVE>" | "HAPTIC", value: <number|params> }
// ===========================================================================
internal sealed class ProtoPieBridge
{
    private const string AppName = "MX Haptics (multi)";
    /// <summary>
    /// Value is kept as raw JSON, so it may arrive as a string or as a JSON number; the handler
    /// reads it as text either way.
    /// </summary>
    private sealed class PpMessage
    {
        [System.Text.Json.Serialization.JsonPropertyName("messageId")]
        public string? MessageId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public JsonElement? Value { get; set; }
    }

    private readonly IReadOnlyList<IHapticBackend> _backends;
    private readonly string _serverUrl;
    private SocketIO? _sio;
    private volatile bool _stopped;

    public ProtoPieBridge(IReadOnlyList<IHapticBackend> backends, string serverUrl)
    {
        _backends = backends;
        _serverUrl = serverUrl;
    }

    public void Stop()
    {
        _stopped = true;
        try { _sio?.Dispose(); } catch { }
    }

    /// <summary>
    /// async void: this is fire-and-forget from Main, and the loop runs until Stop. Exceptions
    /// inside the loop are caught, so none escape to the caller.
    /// </summary>
    public async void Start()
    {
        while (!_stopped)
        {
            // A fresh completion source per connection attempt. Awaiting it keeps the loop parked
            // while connected.
            var disconnected = new TaskCompletionSource();
            try
            {
                _sio = new SocketIO(new Uri(_serverUrl), new SocketIOOptions
                {
                    Reconnection = false,   // outer loop owns retries
                    ConnectionTimeout = TimeSpan.FromSeconds(10)
                });

                _sio.OnConnected += async (_, _) =>
                {
                    Log.Info("[PP] Connected to ProtoPie Connect at " + _serverUrl);
                    try
                    {
                        await _sio.EmitAsync("ppBridgeApp", new object[] { new { name = AppName } });
                        await _sio.EmitAsync("ppMessage",
                            new object[] { new { messageId = "PLUGIN_STARTED", value = AppName } });
                    }
                    catch (Exception ex) { Log.Warn("[PP] register failed: " + ex.Message); }
                };

                _sio.OnDisconnected += (_, reason) =>
                {
                    Log.Warn("[PP] Disconnected: " + reason);
                    // Disconnect releases the loop, which disposes the socket and retries after 3
                    // s.
                    disconnected.TrySetResult();
                };
                
                _sio.OnError += (_, err) => Log.Warn("[PP] Socket error: " + err);
                
                _sio.On("ppMessage", response =>
                {
                    try { HandlePpMessage(response.GetValue<PpMessage>(0)); }
                    catch (Exception ex) { Log.Warn("[PP] handler: " + ex.Message); }
                    return Task.CompletedTask;
                });

                Log.Info("[PP] Connecting to ProtoPie Connect at " + _serverUrl + " …");
                await _sio.ConnectAsync();
                await disconnected.Task;
            }
            catch (Exception ex) { Log.Warn("[PP] connect failed (is ProtoPie Connect running?): " + ex.Message); }

            // Dispose runs after both a normal disconnect and a failed connect, so each attempt
            // starts with a new client.
            try { _sio?.Dispose(); } catch { }
            _sio = null;
            // Stop sets _stopped and disposes the socket. The check here prevents one more
            // reconnect after shutdown.
            if (_stopped) break;
            await Task.Delay(3000);
        }
    }

    /// <summary>
    /// Two message forms are accepted. "HAPTIC" carries a parameter string. Any other id that names
    /// a known waveform plays it, with the value used as intensity. Everything else is ignored
    /// silently.
    /// </summary>
    private void HandlePpMessage(PpMessage? msg)
    {
        if (msg == null) return;
        string id = msg.MessageId ?? "";
        string val = msg.Value?.ToString() ?? "";
        Log.Info($"[PP] ppMessage id='{id}' value='{val}'");

        string wave; double intensity = 1.0; int count = 1; double pause = 0, duration = 0;

        if (id.Equals("HAPTIC", StringComparison.OrdinalIgnoreCase))
        {
            if (!ParseParams(val, out wave, out intensity, out count, out pause, out duration))
            {
                Log.Warn("[PP] HAPTIC message had no usable waveform.");
                return;
            }
        }
        else if (_backends.Any(b => b.KnowsWave(id)))
        {
            wave = id;
            // An unparsable value leaves intensity at 1.0.
            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double iv)) intensity = iv;
        }
        else return;   // not ours

        // First ready backend that knows the waveform, else any backend that
        // knows it. Waveforms hidden in Settings are never auto-played, so fall
        // through to the next backend that knows the name (hidden everywhere = ignored).
        var target = _backends.FirstOrDefault(b => b.Ready && b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave))
                  ?? _backends.FirstOrDefault(b => b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave));
        if (target == null)
        {
            if (_backends.Any(b => b.KnowsWave(wave)))
                Log.Info($"[PP] waveform '{wave}' is hidden on every backend that knows it — ignored.");
            else
                Log.Warn($"[PP] no backend knows wave '{wave}'.");
            return;
        }

        // Parsed numbers are passed through unclamped. Range handling is left to the backend.
        var (ok, detail) = target.Play(wave, intensity, count, pause, duration);
        Log.Info($"[PP] -> [{target.Name}] {detail}");
        // The result is sent without awaiting. A send failure must not affect the play that
        // already happened.
        try { _sio?.EmitAsync("ppMessage", new object[] { new { messageId = "HAPTIC_RESULT", value = detail } }); } catch { }
    }

    private sealed class HapticParams
    {
        public string? Wave { get; set; }
        public double? Intensity { get; set; }
        public int? Count { get; set; }
        public double? Pause { get; set; }
        public double? Duration { get; set; }
    }

    /// <summary>
    /// JSON form: {"wave":"KNOCK","intensity":0.5}. Delimited form: "KNOCK,0.5,3,200,0", which
    /// gives wave, intensity, count, pause and duration in that order. A field that is missing or
    /// unparsable keeps its default.
    /// </summary>
    private static bool ParseParams(string value, out string wave, out double intensity, out int count, out double pause, out double duration)
    {
        wave = ""; intensity = 1; count = 1; pause = 0; duration = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = value.Trim();

        if (value.StartsWith('{'))
        {
            try
            {
                var p = JsonSerializer.Deserialize<HapticParams>(value, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (p?.Wave == null) return false;
                wave = p.Wave;
                if (p.Intensity.HasValue) intensity = p.Intensity.Value;
                if (p.Count.HasValue) count = p.Count.Value;
                if (p.Pause.HasValue) pause = p.Pause.Value;
                if (p.Duration.HasValue) duration = p.Duration.Value;
                return true;
            }
            catch { return false; }
        }
        else
        {
            // Both ',' and ';' separate fields, so "KNOCK;0.5" equals "KNOCK,0.5".
            var parts = value.Split(',', ';').Select(s => s.Trim()).ToArray();
            if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0])) return false;
            wave = parts[0];
            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double inten)) intensity = inten;
            if (parts.Length > 2 && int.TryParse(parts[2], out int cnt)) count = cnt;
            if (parts.Length > 3 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) pause = p;
            if (parts.Length > 4 && double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) duration = d;
            return true;
        }
    }
}
