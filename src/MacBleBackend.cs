/*
 * Plays haptic waveforms on a Bluetooth mouse by running a helper process and exchanging text
 * lines over its standard streams: "TX" lines carry hex HID++ frames out, and the helper answers
 * with "RX", "EVENT" and "LOG" lines. An "EVENT ready" line marks the link as up and starts
 * discovery on a background task. Discovery looks up the haptic feature index and reads the
 * waveform support mask. Play sends a level frame and then one play frame per repetition, each
 * through Transact, which holds _txGate so that only one request waits for its reply at a time.
 * When the helper exits, the link state is cleared and a respawn is scheduled with a growing delay
 * unless Stop has been called.
 */
using System.Diagnostics;
using System.Linq;

/// <summary>
/// HID++ 2.0 haptics over macOS Bluetooth LE via a persistent Swift helper process.
///
/// Commands are serialized (_txGate), replies filtered by feature/func, a real BLE link is
/// awaited before HID++ traffic, and the helper is respawned with backoff if it exits.
/// </summary>
internal sealed partial class MacBleBackend : IHapticBackend
{
    public string Name => "mac-ble";

    /// <summary>
    /// Goes in the second byte of the root lookup frame; the low nibble of the 0x21 and 0x41 bytes
    /// used in Play also equals this value.
    /// </summary>
    private const byte SwId = 0x01;      // fixed SW id for our requests; device echoes it in replies
    private const ushort FeatureHaptic = 0x19B0;

    private readonly string _helperPath;
    private readonly string _nameMatch;

    private Process? _proc;
    /// <summary>
    /// Set by "EVENT ready"; cleared by "disconnected", "nodevice" and helper exit.
    /// </summary>
    private volatile bool _bleReady;     // helper reported a real BLE connection
    /// <summary>
    /// Zero means the lookup has not succeeded, and Ready treats it as absent; index 0 is the root
    /// feature addressed by the lookup itself.
    /// </summary>
    private byte _hapticIdx;             // HID++ feature index of 0x19B0
    /// <summary>
    /// Zero means no mask was read, so neither GetWaveforms nor Play filters by it.
    /// </summary>
    private uint _mask;                  // waveform support mask, bit n = wave n

    private volatile bool _discovered;
    private readonly object _discoverGate = new();
    private volatile bool _stopping;
    /// <summary>
    /// Consecutive respawns; it sets the backoff and is reset to 0 by a successful discovery.
    /// </summary>
    private int _restarts;

    // RX matching (guarded by _waitLock)
    private readonly object _waitLock = new();
    private readonly AutoResetEvent _rxSignal = new(false);
    private bool _waiting;
    private byte _expFeat, _expFunc;
    private byte[]? _rxResult;
    /// <summary>
    /// -1 forces the next Play to resend the level; it is reset on every link loss so the first
    /// Play after reconnecting sends it again.
    /// </summary>
    private int _lastLevel = -1;
    // TX+RX must be serialized
    private readonly object _txGate = new();
    private readonly object _procGate = new();

    public MacBleBackend(string? helperPath = null, string? nameMatch = null)
    {
        // Passed as the helper's only command-line argument.
        _nameMatch = nameMatch ?? "MX Master";
        _helperPath = helperPath ?? FindHelper();
    }

    public bool Ready => _bleReady && _discovered && _hapticIdx != 0;

    public bool KnowsWave(string wave) => HidppWaves.IsName(wave);

    /// <summary>Waveforms allowed by the device mask; before discovery, the full catalogue.</summary>
    public List<(ushort Id, string Name)> GetWaveforms() => _mask != 0
        ? HidppWaves.FromMask(_mask)
        : HidppWaves.All.Select(w => ((ushort)w.id, w.name)).ToList();

    /// <summary>Locate the helper binary: environment variable, next to the app, or under mac-ble/.</summary>
    private static string FindHelper()
    {
        // Order: the environment variable, then three fixed locations; the first file that exists
        // wins.
        var env = Environment.GetEnvironmentVariable("HAPTIC_MAC_BLE_HELPER");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        var @base = AppContext.BaseDirectory;
        foreach (var cand in new[]
                 {
                     Path.Combine(@base, "mac-ble-helper"),
                     Path.Combine(@base, "mac-ble", "mac-ble-helper"),
                     Path.Combine(Directory.GetCurrentDirectory(), "mac-ble", "mac-ble-helper"),
                 })
        {
            if (File.Exists(cand)) return cand;
        }
        // Returned even when missing, so StartHelperLocked logs the build hint instead of failing
        // here.
        return Path.Combine(@base, "mac-ble-helper");
    }

    // --- helper process ---------------------------------------------------

    /// <summary>Starts the helper if needed, under _procGate.</summary>
    private bool StartHelper()
    {
        // The lock stops the discovery path and the respawn task from starting two helpers at
        // once.
        lock (_procGate) return StartHelperLocked();
    }

    private bool StartHelperLocked()
    {
        if (_stopping) return false;
        if (_proc is { HasExited: false }) return true;

        if (!File.Exists(_helperPath))
        {
            Log.Warn($"[mac-ble] helper not found at '{_helperPath}'. Build it: " +
                     "cd mac-ble && swiftc mac-ble-helper.swift -o mac-ble-helper (or set HAPTIC_MAC_BLE_HELPER).");
            return false;
        }
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = _helperPath,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(_nameMatch);
            var proc = Process.Start(psi);
            if (proc == null) { Log.Warn("[mac-ble] failed to start helper."); return false; }
            // Assigned before wiring Exited, so OnHelperExited's identity check recognises this
            // process. The exited helper it replaces is released.
            _proc?.Dispose();
            _proc = proc;

            // Handlers are attached before BeginOutputReadLine/BeginErrorReadLine so no early line
            // is lost; Exited fires only because EnableRaisingEvents is set.
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) OnHelperLine(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Info("[mac-ble][stderr] " + e.Data); };
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, _) => OnHelperExited(proc);
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            Log.Info($"[mac-ble] helper started (pid {proc.Id}): {_helperPath}");
            return true;
        }
        catch (Exception ex) { Log.Warn("[mac-ble] start error: " + ex.Message); return false; }
    }

    private void OnHelperExited(Process dead)
    {
        // An exit of a helper that has already been replaced must not reset state or trigger
        // another respawn.
        if (!ReferenceEquals(_proc, dead)) return;

        _bleReady = false;
        _discovered = false;
        _lastLevel = -1;
        if (_stopping) return;

        // Delay doubles per attempt: restarts 0→500ms, 1→1000, 3→4000, 4→8000, and 5 or more gives
        // 16000, capped to 15000. The inner Min keeps the shift small.
        int backoffMs = Math.Min(500 * (1 << Math.Min(_restarts, 5)), 15_000);
        _restarts++;
        Log.Warn($"[mac-ble] helper exited (code {SafeExitCode(dead)}) — respawning in {backoffMs}ms (attempt {_restarts}).");
        _ = Task.Run(async () =>
        {
            await Task.Delay(backoffMs);
            // _stopping is checked again because Stop may run during the delay.
            if (!_stopping) StartHelper();
        });
    }

    private static string SafeExitCode(Process p) { try { return p.ExitCode.ToString(); } catch { return "?"; } }

    public void Stop()
    {
        // Set first so OnHelperExited skips the respawn for the exit caused here.
        _stopping = true;
        try
        {
            if (_proc is { HasExited: false })
            {
                // Asks the helper to quit politely, allows 500ms, then kills it.
                try { _proc.StandardInput.WriteLine("QUIT"); _proc.StandardInput.Flush(); } catch { }
                if (!_proc.WaitForExit(500)) _proc.Kill();
            }
        }
        catch { }
    }

    private void OnHelperLine(string line)
    {
        if (line.StartsWith("RX ", StringComparison.Ordinal))
        {
            // Tokens that are not hex are dropped, so a malformed line yields a shorter array.
            var bytes = ParseHex(line.AsSpan(3));
            DeliverRx(bytes);
        }
        else if (line.StartsWith("EVENT ", StringComparison.Ordinal))
        {
            var ev = line[6..].Trim();
            if (ev == "ready")
            {
                Log.Info("[mac-ble] BLE link ready.");
                _bleReady = true;
                // Discovery blocks on Transact, which waits for RX lines delivered through this
                // same output callback, so it runs on the thread pool instead.
                _ = Task.Run(() =>
                {
                    try { Discover(); }
                    catch (Exception e) { Log.Warn("[mac-ble] discover: " + e.Message); }
                });
            }
            else if (ev == "disconnected")
            {
                Log.Warn("[mac-ble] BLE disconnected.");
                _bleReady = false;
                _discovered = false;
                _lastLevel = -1;
            }
            else if (ev == "nodevice")
            {
                // Only the link flag drops; the feature index and mask are kept for the next ready
                // event.
                _bleReady = false;
            }
        }
        else if (line.StartsWith("LOG ", StringComparison.Ordinal))
        {
            Log.Info("[mac-ble][helper] " + line[4..]);
        }
    }

    // RX only resolves a blocked TX; unrelated replies are ignored.
    private void DeliverRx(byte[] bytes)
    {
        // A reply needs at least the feature and function bytes to be matched.
        if (bytes.Length < 2) return;
        lock (_waitLock)
        {
            if (!_waiting) return;
            // A first byte of 0xFF is accepted for any pending request and taken as an error
            // reply; callers check r[0] for it. Otherwise both leading bytes must equal the
            // request's.
            bool accept = bytes[0] == 0xFF || (bytes[0] == _expFeat && bytes[1] == _expFunc);
            if (accept)
            {
                _rxResult = bytes;
                // Clearing _waiting ensures that a later duplicate reply does not overwrite the
                // stored one.
                _waiting = false;
                _rxSignal.Set();
            }
        }
    }

    /// <summary>Send one HID++ request and wait for its matching reply. Serialized end-to-end.</summary>
    private byte[]? Transact(byte[] frame, int timeoutMs = 1000)
    {
        var p = _proc;
        // This is a quick check only; a helper that dies afterwards makes the write below fail,
        // which returns null.
        if (p == null || p.HasExited) return null;

        // Held through the write and the wait, so calls from Play and Discover interleave as whole
        // request/reply pairs.
        lock (_txGate)
        {
            // arm the waiter before writing so a fast reply can't be missed
            lock (_waitLock)
            {
                _expFeat = frame[0];
                _expFunc = frame.Length > 1 ? frame[1] : (byte)0;
                _rxResult = null;
                _waiting = true;
                _rxSignal.Reset();
            }
            try
            {
                _proc!.StandardInput.WriteLine("TX " + ToHex(frame));
                _proc.StandardInput.Flush();
            }
            catch (Exception e)
            {
                Log.Warn("[mac-ble] TX write failed: " + e.Message);
                return null;
            }

            // On timeout the waiter is disarmed so that a late reply is ignored; the caller sees
            // null the same as a write failure.
            if (!_rxSignal.WaitOne(timeoutMs))
            {
                lock (_waitLock) _waiting = false;
                return null;
            }
            return _rxResult;
        }
    }

    // --- HID++ request/filter/discover --------------------------------------

    /// <summary>Find the haptic feature and read the waveform support mask (serialized).</summary>
    public int Discover()
    {
        lock (_discoverGate) return DiscoverLocked();
    }

    private int DiscoverLocked()
    {
        if (!StartHelper()) return 0;

        // 1) a BLE link must exist
        if (!_bleReady)
        {
            // Polls every 100ms for up to 9 seconds for the helper's ready event.
            var deadline = Environment.TickCount64 + 9000;
            while (!_bleReady && Environment.TickCount64 < deadline) Thread.Sleep(100);
            if (!_bleReady)
            {
                Log.Warn("[mac-ble] no Bluetooth link yet (mouse paired over BT & awake?).");
                return 0;
            }
        }

        // 2) IRoot.GetFeature(0x19B0 Haptic)
        var r = Transact(new byte[] { 0x00, SwId, FeatureHaptic >> 8, FeatureHaptic & 0xFF }, timeoutMs: 1000);
        // r[2] carries the feature index; 0 or an error reply means the device lacks the feature.
        if (r == null || r[0] == 0xFF || r.Length < 3 || r[2] == 0)
        {
            Log.Warn("[mac-ble] haptic feature 0x19B0 not reported by device.");
            return 0;
        }
        _hapticIdx = r[2];

        // 3) query the haptic feature for its waveform support mask
        var g = Transact(new[] { _hapticIdx, SwId }, timeoutMs: 1000);
        // Bytes 6..9 form the mask big-endian, e.g. 00 00 00 07 → 0x7 → waves 0, 1, 2. A missing
        // or short reply leaves _mask unchanged.
        if (g != null && g[0] != 0xFF && g.Length >= 10)
            _mask = ((uint)g[6] << 24) | ((uint)g[7] << 16) | ((uint)g[8] << 8) | g[9];

        _discovered = true;
        // A successful discovery restarts the respawn backoff from 500ms.
        _restarts = 0;

        int n = _mask != 0 ? HidppWaves.FromMask(_mask).Count : HidppWaves.All.Length;
        Log.Info($"[mac-ble] READY over Bluetooth: hapticIdx=0x{_hapticIdx:X2}, " +
                 $"waveMask=0x{_mask:X8} ({n} waveforms).");
        return 1;
    }

    /// <summary>Play one waveform on the mouse over its HID++/BLE transport.</summary>
    public (bool Ok, string Reason) Play(string wave, double intensity, int count, double pause, double durationMs = 0)
    {
        var w = HidppWaves.Resolve(wave);
        if (w == null) return (false, $"unknown wave '{wave}' (see /waveforms)");
        var (waveByte, name) = w.Value;
        if (!Ready) return (false, "mac-ble not ready (no Bluetooth link — try /rediscover)");
        // The wave's bit must be set: wave 3 with mask 0x07 tests 0x08, giving 0, so it is
        // rejected.
        if (_mask != 0 && (_mask & (1u << waveByte)) == 0)
            return (false, $"device does not support waveform {name} (0x{waveByte:X2})");

        // Example: intensity 0.456 → 45.6 → 46; 1.7 clamps to 1 → 100; negative → 0.
        int level = (int)Math.Round(Math.Clamp(intensity, 0, 1) * 100);
        int repeat = Math.Max(1, count);
        var sw = Stopwatch.StartNew();

        // setLevel is a persistent device setting; only re-send it when it changed.
        if (_lastLevel != level)
        {
            // Frame bytes are [index, 0x21, on-flag, level]; level 0 is sent as flag 0 with level
            // byte 1, and level 46 as 1, 46.
            var sl = Transact(new[] { _hapticIdx, (byte)0x21, (byte)(level > 0 ? 1 : 0), (byte)Math.Max(level, 1) }, timeoutMs: 1000);
            // The level is cached only after a reply, so a lost setLevel is retried on the next
            // Play.
            if (sl != null) _lastLevel = level;
            else Log.Warn($"[mac-ble] setLevel({level}) no reply");
        }

        // Pause is truncated to whole milliseconds; durationMs is not used by this backend.
        int gapMs = (int)pause;
        if (repeat > 1 && gapMs <= 0) gapMs = 100; // default gap for multi-buzz patterns when caller supplies none

        int fired = 0;
        string last = "";
        // Stops at the first unanswered play frame; the reply reports fired/repeat, e.g. 2/3. No
        // gap follows the last buzz.
        for (int i = 0; i < repeat; i++)
        {
            var t = Transact(new[] { _hapticIdx, (byte)0x41, waveByte }, timeoutMs: 1000);
            if (t == null) { last = "play no-reply"; break; }
            fired++;
            if (i < repeat - 1 && gapMs > 0) Thread.Sleep(gapMs);
        }

        sw.Stop();
        if (fired <= 0) return (false, "play failed: " + last);
        // elapsed covers the helper round-trips (setLevel+play+gaps).
        return (true, $"OK {name} (0x{waveByte:X2}) level={level} count={fired}/{repeat} gap={gapMs}ms " +
                      $"elapsed={sw.ElapsedMilliseconds}ms | note: level is a persistent device setting");
    }

    /// <summary>Re-run discovery and report the state.</summary>
    public string Refresh()
    {
        // Discover can block for about 9 seconds waiting for the link, plus up to 1s per
        // unanswered request.
        int n = Discover();
        return $"mac-ble: {(Ready ? "ready" : "not ready")} ({n} device)";
    }

    // --- helpers ------------------------------------------------
    private static string ToHex(byte[] b) => string.Join(" ", b.Select(x => x.ToString("X2")));
    /// <summary>
    /// Accepts space- or comma-separated hex bytes.
    /// </summary>
    private static byte[] ParseHex(ReadOnlySpan<char> s)
    {
        var list = new List<byte>(20);
        foreach (var tok in s.ToString().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            if (byte.TryParse(tok, System.Globalization.NumberStyles.HexNumber, null, out var v)) list.Add(v);
        return list.ToArray();
    }
}
