using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;

// ---------------------------------------------------------------------------
// HID++ backend — native Logitech haptics over the HID++ 2.0 channel.
//
// Protocol facts in one place (used below):
//   report 0x11 (long): [0x11][devIdx][featIdx][fn<<4 | swId][params…]
//   root getFeatureID: featIdx 0x00, fn 0, params = fid_hi fid_lo
//   setLevel:     fn 2 (fnHigh 0x20), p0 = enable, p1 = level%
//   play(p0):     fn 4 (fnHigh 0x40), p0 = waveId
//   errors: featIdx 0xFF (HID++ 2.0) or 0x8F (HID++ 1.0) → no reply.
//   one synchronous roundtrip per device handle at a time.
// ---------------------------------------------------------------------------
internal sealed class HidppBackend : IHapticBackend
{
    public string Name => "hidpp";

    /// <summary>Re-scan devices (e.g. after plugging a receiver in) and return a label.</summary>
    public string Refresh() => $"hidpp: rediscovered {Discover()} device(s)";

    /// <summary>
    /// Discovery sends this id to the root feature to find each device's haptic feature index.
    /// </summary>
    private const ushort FeatureHaptic = 0x19B0;   // HID++ 2.0 HapticsFeature
    /// <summary>
    /// Replies echo this value in the low nibble of byte 3, and the requests are matched on it.
    /// </summary>
    private const byte SwId = 10;                  // software id in the low nibble of byte 3
    private const ushort LogitechVid = 0x046D;

    /// <summary>Case-insensitive check: is <paramref name="s"/> a known HID++ wave name?</summary>
    public bool KnowsWave(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Spaces count as underscores, so "happy alert" matches HAPPY_ALERT.
        string norm = s.Trim().Replace(' ', '_');
        return AllWaves.Any(w => w.name.Equals(norm, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------
    // Device list
    // ------------------------------------------------------------------
    // "Ready" means at least one device answered the haptic getFeature
    // during probing.
    public bool Ready { get { lock (_gate) return _devices.Count > 0; } }
    public int DeviceCount { get { lock (_gate) return _devices.Count; } }

    // Per-device state
    private sealed class DevEntry
    {
        public required HidStream Stream;
        public required byte DeviceIndex;     // HID++ device index on the collection
        public required byte FeatureIndex;    // device's index for the haptic feature
        public required uint WaveMask;
        public required string Label;
        public required int MaxIn, MaxOut;
        /// <summary>
        /// The value -1 matches no real level, so the first Play on a fresh entry always sends
        /// setLevel. The shadow is updated only when setLevel gets a reply, so a level that got no
        /// reply is sent again next time.
        /// </summary>
        public int LastLevel = -1;            // persistent-level shadow: skip repeat setLevel
    }
    private readonly List<DevEntry> _devices = new();
    private readonly object _gate = new();

    /// <summary>
    /// Each id doubles as the bit position in a device's wave mask.
    /// </summary>
    private static readonly (byte id, string name)[] AllWaves =
    {
        (0x00,"SHARP_STATE_CHANGE"),(0x01,"DAMP_STATE_CHANGE"),(0x02,"SHARP_COLLISION"),
        (0x03,"DAMP_COLLISION"),(0x04,"SUBTLE_COLLISION"),(0x05,"HAPPY_ALERT"),
        (0x06,"ANGRY_ALERT"),(0x07,"COMPLETED"),(0x08,"SQUARE"),(0x09,"WAVE"),
        (0x0A,"FIREWORK"),(0x0B,"MAD"),(0x0C,"KNOCK"),(0x0D,"JINGLE"),(0x0E,"RINGING"),
        (0x1B,"WHISPER_COLLISION"),
    };

    private static int _rxSeen;

    public List<string> GetDeviceLabels()
    {
        lock (_gate) return _devices.Select(d => d.Label).ToList();
    }

    public List<(ushort Id, string Name)> GetWaveforms()
    {
        lock (_gate)
        {
            uint union = 0;
            foreach (var d in _devices) union |= d.WaveMask;
            // The union lists every wave that at least one device supports. Play filters again per
            // device, so not every listed wave plays on every device.
            return AllWaves.Where(w => (union & (1u << w.id)) != 0).Select(w => ((ushort)w.id, w.name)).ToList();
        }
    }

    // ------------------------------------------------------------------
    // Discovery
    // ------------------------------------------------------------------
    public int Discover()
    {
        lock (_gate)
        {
            // The old streams are disposed before rediscovery, so any Play still holding a
            // snapshot of them will fail its requests.
            foreach (var d in _devices) { try { d.Stream.Dispose(); } catch { } }
            _devices.Clear();
        }

        Log.Info("[HID++] Discovery: enumerating Logitech (VID 046D) HID vendor collections…");
        // Trace is static and shared, so probe traffic from parallel collections interleaves in
        // the log. It is also switched off after discovery even if it was on before.
        Trace = true;
        Interlocked.Exchange(ref _rxSeen, 0);
        int found = 0;
        // Probing does synchronous HID I/O per collection (open + device-index
        // sweep, up to ~2.2 s), so the collections are probed in parallel.
        var hids = new List<HidDevice>();
        foreach (var hid in DeviceList.Local.GetHidDevices(LogitechVid))
        {
            // A HID++ long report is 20 bytes, so smaller collections cannot carry the requests
            // and are skipped.
            try { if (hid.GetMaxInputReportLength() >= 20 && hid.GetMaxOutputReportLength() >= 20) hids.Add(hid); }
            catch { }
        }
        if (hids.Count == 0)
            Log.Warn("[HID++] No Logitech HID++-capable collections found. On Linux this is usually a permissions problem (udev rule / sudo, see README).");
        // Each collection is probed on its own stream, and only the count is shared, which is why
        // it uses Interlocked.
        Parallel.ForEach(hids, hid => Interlocked.Add(ref found, ProbeCollection(hid)));
        Log.Info($"[HID++] Discovery complete: {found} haptic device(s). " +
                 $"HID++ reports observed during probe: {_rxSeen} " +
                 (found == 0
                    ? (_rxSeen == 0 ? "(receiver stayed SILENT — device likely asleep/link down; move the mouse and Rediscover)"
                                    : "(traffic seen but no haptic match — another app may hold the HID++ channel, or the device is on a different slot)")
                    : ""));
        Trace = false;
        return found;
    }

    // Probe one physical HID collection. A receiver multiplexes several
    // paired devices on the same collection (distinguished by the HID++
    // device-index byte), so every responding device index is collected.
    private int ProbeCollection(HidDevice hid)
    {
        int added = 0;
        int maxIn, maxOut;
        try { maxIn = hid.GetMaxInputReportLength(); maxOut = hid.GetMaxOutputReportLength(); }
        catch { return 0; }
        string prodName;
        try { prodName = hid.GetProductName() ?? "?"; } catch { prodName = "?"; }
        Log.Info($"[HID++] Probing '{prodName}' PID={hid.ProductID:X4} (in={maxIn}, out={maxOut})");

        HidStream? s = null;
        try { if (!hid.TryOpen(out s) || s == null) { Log.Info("[HID++]   open failed — skipped."); return 0; } }
        catch (Exception ex) { Log.Info("[HID++]   open failed: " + ex.Message); return 0; }
        // Only the reports seen after this point are reported for this collection. Parallel probes
        // share the counter, so the figure can include other collections' traffic.
        int rxBase = _rxSeen;

        // 1) Ask every device index for the haptic feature via root
        //    getFeatureID; replies carry the real device index. After the
        //    first hit the sweep continues only briefly for further devices.
        // Every device index (0xFF and 1..6) is asked for the root getFeatureID of FeatureHaptic,
        // split into hi/lo bytes. All requests go out before any reply is read, and the replies
        // are read back in whatever order they arrive.
        foreach (byte wake in new byte[] { 0xFF, 1, 2, 3, 4, 5, 6 })
            SendRaw(s, wake, 0, new byte[] { FeatureHaptic >> 8, FeatureHaptic & 0xFF }, maxOut);
        var known = new Dictionary<byte, byte>();           // devIdx -> featIdx (confirmed haptic)
        var buf = new byte[maxIn];
        // The whole sweep for one collection is bounded at 2.2 s.
        long deadline = Environment.TickCount64 + 2200;
        long shortDeadline = long.MaxValue;                 // set to end sweep short on first hit
        while (Environment.TickCount64 < Math.Min(deadline, shortDeadline))
        {
            int read;
            long wait = Math.Min(deadline, shortDeadline);
            // The read timeout is floored at 50 ms, so the last read may run up to 50 ms past the
            // deadline.
            s.ReadTimeout = (int)Math.Max(50, wait - Environment.TickCount64);
            try { read = s.Read(buf, 0, buf.Length); }
            catch (TimeoutException) { break; }           // ReadTimeout elapsed — sweep done
            catch { break; }
            if (read >= 6 && (buf[0] == 0x10 || buf[0] == 0x11))
            {
                Interlocked.Increment(ref _rxSeen);
                if (Trace) Log.Info($"[HID++]     ← rid=0x{buf[0]:X2} dev={buf[1]} f=0x{buf[2]:X2} " +
                                    $"fn=0x{buf[3]:X2} : {BitConverter.ToString(buf, 0, Math.Min(read, 12))}");
                // getFeatureID reply: [rid][devIdx] 00 0a [featIdx] …
                if (buf[2] == 0x00 && buf[3] == SwId)
                {
                    byte gotIdx = buf[1];
                    byte haptic = buf[4];   // requested id was at params[0..1] -> reply params[0]
                    // A feature index of 0 in the reply means the feature is absent. Repeat
                    // replies for an index that already answered are ignored.
                    if (haptic != 0 && !known.ContainsKey(gotIdx))
                    {
                        known[gotIdx] = haptic;
                        Log.Info($"[HID++]   device idx {gotIdx} reports haptic feature at 0x{haptic:X2}");
                        if (shortDeadline == long.MaxValue)
                            shortDeadline = Environment.TickCount64 + 300;
                    }
                }
            }
        }

        if (known.Count == 0)
        {
            Log.Info($"[HID++]   '{prodName}': no haptic device answered (reports seen: {_rxSeen - rxBase}).");
            try { s.Dispose(); } catch { }
            return 0;
        }

        // 2) Capability + human name per responding device, all on this
        //    collection's stream.
        bool heldFirst = false;
        // A device added below can already be played on this stream while the rest are queried.
        lock (s)
        foreach (var kv in known.OrderBy(k => k.Key))
        {
            byte devIdx = kv.Key, featIdx = kv.Value;
            try
            {
                // getCapabilities (fn 0): p2 bit0 = four-level intensity, p4..p7 = waveform mask.
                var cap = Request(s, devIdx, featIdx, 0x00, Array.Empty<byte>(), maxIn, maxOut, 800);
                if (cap == null) { Log.Info($"[HID++]   idx {devIdx}: getInfo failed."); continue; }
                // Bytes p4..p7 form a big-endian mask, and bit k set means wave id k is supported.
                // Id 0x1B uses bit 27, which still fits in a uint.
                uint mask = ((uint)cap[4] << 24) | ((uint)cap[5] << 16) | ((uint)cap[6] << 8) | cap[7];
                bool fourLevel = (cap[2] & 1) != 0;
                string devName = TryGetDeviceName(s, devIdx, maxIn, maxOut) ?? prodName;
                var entry = new DevEntry { Stream = s, DeviceIndex = devIdx, FeatureIndex = featIdx,
                    WaveMask = mask, Label = $"{devName} (idx {devIdx})", MaxIn = maxIn, MaxOut = maxOut };
                lock (_gate)
                {
                    // Dedup: the same physical device can answer on two collections.
                    if (_devices.Any(d => d.Label == entry.Label && d.WaveMask == mask))
                    {
                        Log.Info($"[HID++]   duplicate collection for {entry.Label} — skipped.");
                        continue;
                    }
                    _devices.Add(entry);
                }
                heldFirst = true; added++;
                int nWaves = AllWaves.Count(w => (mask & (1u << w.id)) != 0);
                Log.Info($"[HID++]   FOUND haptic device: {entry.Label}, featureIdx=0x{featIdx:X2}, " +
                         $"waveMask=0x{mask:X8} ({nWaves} waveforms), fourLevelIntensity={fourLevel}");
                LogFirmwareInfo(s, devIdx, maxIn, maxOut);
            }
            catch (Exception ex) { Log.Info($"[HID++]   idx {devIdx}: probe error: {ex.Message}"); }
        }
        // The stream stays open while any DevEntry references it. It is disposed only when no
        // entry from this collection was kept, including when every one was a duplicate.
        if (!heldFirst) { try { s.Dispose(); } catch { } }
        return added;
    }

    // Raw report write for discovery calls whose replies are read by the caller.
    private static void SendRaw(HidStream s, byte devIdx, byte featIdx, ReadOnlySpan<byte> parms, int maxOut)
    {
        // Function 0 with the swId gives the same byte 3 that the probe loop matches against
        // SwId.
        byte fnSw = (byte)((0x0 << 4) | SwId);
        var req = new byte[maxOut];
        req[0] = 0x11; req[1] = devIdx; req[2] = featIdx; req[3] = fnSw;
        for (int i = 0; i < parms.Length && i < 16; i++) req[4 + i] = parms[i];
        if (Trace) Log.Info($"[HID++]     → idx {devIdx} getFeature params={BitConverter.ToString(req, 4, Math.Min(4, req.Length - 4))}");
        try { s.Write(req, 0, req.Length); }
        catch (Exception ex) { Log.Info($"[HID++] write failed (idx {devIdx}): {ex.Message}"); }
    }

    // ------------------------------------------------------------------
    // Firmware info (feature 0x0003): entity count + per-entity version.
    //   Best-effort diagnostics.
    // ------------------------------------------------------------------
    private static void LogFirmwareInfo(HidStream s, byte devIdx, int maxIn, int maxOut)
    {
        try
        {
            var fw = RootGetFeature(s, devIdx, 0x0003, maxIn, maxOut, 450);
            // Feature index 0 is the root, so a 0 here means feature 0x0003 is not present.
            if (!fw.HasValue || fw.Value == 0) { Log.Info("[HID++]   firmware info: feature 0x0003 not available"); return; }
            var fi = Request(s, devIdx, fw.Value, 0x00, Array.Empty<byte>(), maxIn, maxOut, 600); // getEntityCount
            if (fi == null) { Log.Info("[HID++]   firmware info: getEntityCount failed"); return; }
            int count = fi[0];
            // At most 8 entities are queried, whatever count the device reports.
            for (int e = 0; e < count && e < 8; e++)
            {
                var fv = Request(s, devIdx, fw.Value, 0x10, new byte[] { (byte)e }, maxIn, maxOut, 600); // getFwInfo
                if (fv == null) continue;
                string raw = BitConverter.ToString(fv, 0, 8);   // p0 type, p1-3 prefix, p4-5 version, p6-7 build
                string type = fv[0] switch { 0 => "main/app", 1 => "bootloader", 2 => "hardware", 3 => "touchpad", 4 => "optical", 5 => "softdevice", _ => $"type{fv[0]}" };
                string prefix = $"{(char)fv[1]}{(char)fv[2]}{(char)fv[3]}";
                // The version bytes are BCD, so each nibble is one decimal digit. For example,
                // 0x12 gives 12 and 0x05 gives 5.
                int major = (fv[4] >> 4) * 10 + (fv[4] & 0x0F), minor = (fv[5] >> 4) * 10 + (fv[5] & 0x0F);
                int build = (fv[6] << 8) | fv[7];
                Log.Info($"[HID++]   firmware[{e}] {type,-10} {prefix}{major:00}.{minor:00}.B{build:X4}   raw={raw}");
            }
        }
        catch (Exception ex) { Log.Info("[HID++]   firmware info error: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    // Play
    // ------------------------------------------------------------------
    public (bool Ok, string Reason) Play(string wave, double intensity, int count, double pause, double durationMs = 0)
    {
        var resolved = ResolveWave(wave);
        if (resolved == null) return (false, "unknown wave '" + wave + "' (see /waveforms)");
        var (waveId, wname) = resolved.Value;

        // Snapshot targets under the gate so a background Rediscover can't
        // mutate the device list mid-play.
        List<DevEntry> targets;
        // Only devices whose own mask has this wave's bit are targeted.
        lock (_gate) targets = _devices.Where(d => (d.WaveMask & (1u << waveId)) != 0).ToList();
        if (targets.Count == 0)
            return (false, "no device supports this waveform (try /rediscover)");
        targets = Settings.ApplyDevicePolicy(targets);

        // The intensity is clamped to 0..1 and then scaled to a whole percent. For example, 0.337
        // gives 34 and 1.7 gives 100.
        int level = (int)Math.Round(Math.Clamp(intensity, 0, 1) * 100);
        // A count of zero or below still plays once.
        int n = Math.Max(1, count);
        int ok = 0;
        string err = "";
        // Byte p0 is the enable flag and p1 the level in percent. Level 0 sends enable=0 but still
        // puts 1 in p1, so p1 is never 0. For example, intensity 0.004 rounds to 0 and sends
        // {0x00, 0x01}, while 0.5 sends {0x01, 50}.
        var levelReq = new byte[] { (byte)(level > 0 ? 0x01 : 0x00), (byte)Math.Max(level, 1) };
        var playReq = new byte[] { waveId };
        var sw = Stopwatch.StartNew();
        foreach (var d in targets)
        {
            // Devices paired to one receiver share its stream, so requests are serialised per
            // stream: another device's request must not read and drop this one's reply.
            lock (d.Stream)
            {
                try
                {
                    // setPersistentLevel only when the level changed for this device.
                    if (d.LastLevel != level)
                    {
                        if (Request(d.Stream, d.DeviceIndex, d.FeatureIndex, 0x20, levelReq,
                                    d.MaxIn, d.MaxOut, 800) != null) d.LastLevel = level;
                        else Log.Warn($"[HID++] setLevel({level}) no reply on {d.Label}");
                    }
                    for (int i = 0; i < n; i++)
                    {
                        if (Request(d.Stream, d.DeviceIndex, d.FeatureIndex, 0x40, playReq,
                                    d.MaxIn, d.MaxOut, 800) == null) { err = "play no-reply on " + d.Label; break; }
                        // A device counts as reached when its first play gets a reply. A later
                        // no-reply stops the repeats for that device but leaves it in the count.
                        if (i == 0) ok++;
                        // There is no sleep after the last repetition, so n plays add (n-1)
                        // pauses. The pause is truncated to whole milliseconds.
                        if (i < n - 1 && pause > 0) Thread.Sleep((int)pause);
                    }
                }
                catch (Exception ex) { err = ex.Message; }
            }
        }
        sw.Stop();
        // Play reports success when at least one device played. err holds only the last failure
        // seen.
        if (ok <= 0) return (false, "play failed: " + err);
        return (true, $"OK {wname} (0x{waveId:X2}) level={level} count={n} pause={pause}ms " +
                      $"| devices={ok}/{targets.Count} elapsed={sw.ElapsedMilliseconds}ms " +
                      $"| note: level is a persistent device setting");
    }

    // Accepts WAVEFORMS names ("SHARP_STATE_CHANGE") or raw decimal/0xHEX.
    private static (byte id, string name)? ResolveWave(string? wave)
    {
        if (string.IsNullOrWhiteSpace(wave)) return null;
        // Names are tried first. A numeric input only resolves if its id is in the table, so an
        // unlisted id such as 0x10 is rejected.
        string norm = wave.Trim().Replace(' ', '_');
        foreach (var w in AllWaves)
            if (w.name.Equals(norm, StringComparison.OrdinalIgnoreCase)) return w;
        try
        {
            byte raw = wave.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                       ? Convert.ToByte(wave[2..], 16) : byte.Parse(wave);
            foreach (var w in AllWaves) if (w.id == raw) return w;
        }
        catch { }
        return null;
    }

    // ------------------------------------------------------------------
    // Root + ERROR_MSG decoders
    // ------------------------------------------------------------------
    private static byte? RootGetFeature(HidStream s, byte devIdx, ushort featureId,
                                        int maxIn, int maxOut, int timeoutMs = 450)
    {
        var q = new byte[2];
        q[0] = (byte)(featureId >> 8); q[1] = (byte)(featureId & 0xFF);
        var r = Request(s, devIdx, 0x00, 0x00, q, maxIn, maxOut, timeoutMs);
        return r?[0];
    }

    private static string HidppError(byte code) => code switch
    {
        0x01 => "UNKNOWN", 0x02 => "INVALID_ARGUMENT", 0x03 => "OUT_OF_RANGE", 0x04 => "HW_ERROR",
        0x05 => "LOGITECH_INTERNAL", 0x06 => "INVALID_FEATURE_INDEX", 0x07 => "INVALID_FUNCTION_ID",
        0x08 => "BUSY", 0x09 => "UNSUPPORTED", _ => $"0x{code:X2}"
    };

    // Full device name via feature 0x0005: getDeviceNameCount (fn 0),
    // then getDeviceName(p0 = char offset) (fn 1).
    private static string? TryGetDeviceName(HidStream s, byte devIdx, int maxIn, int maxOut)
    {
        try
        {
            var idx = RootGetFeature(s, devIdx, 0x0005, maxIn, maxOut, 450);
            // An index of 0 or no reply means the name feature is absent, and the caller then
            // falls back to the product name.
            if (idx == null || idx.Value == 0) return null;
            var cnt = Request(s, devIdx, idx.Value, 0x00, Array.Empty<byte>(), maxIn, maxOut, 600);
            if (cnt == null) return null;
            int total = cnt[0];
            var sb = new StringBuilder();
            // The name is read 16 characters per request from offset off and is capped at 64
            // characters. A NUL ends each chunk early.
            for (int off = 0; off < total && off < 64; off += 16)
            {
                var chunk = Request(s, devIdx, idx.Value, 0x10, new byte[] { (byte)off }, maxIn, maxOut, 600);
                if (chunk == null) break;
                foreach (byte b in chunk) { if (b == 0) break; sb.Append((char)b); }
            }
            string nm = sb.ToString().Trim();
            return nm.Length > 0 ? nm : null;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // Low-level request/response
    // ------------------------------------------------------------------
    // Set true (by tests/diagnostics) to log sends + observed replies.
    internal static bool Trace;

    private static byte[]? Request(HidStream s, byte devIdx, byte featIdx, byte fnHigh,
                            ReadOnlySpan<byte> parms, int maxIn, int maxOut, int timeoutMs)
    {
        // Only the high nibble of fnHigh is kept, so callers pass function n as n<<4 (0x10 = fn 1,
        // 0x40 = fn 4).
        byte fnSw = (byte)((fnHigh & 0xF0) | SwId);
        var req = new byte[maxOut];
        req[0] = 0x11; req[1] = devIdx; req[2] = featIdx; req[3] = fnSw;
        for (int i = 0; i < parms.Length && i < 16; i++) req[4 + i] = parms[i];
        if (Trace) Log.Info($"[HID++]       → idx {devIdx} feat=0x{featIdx:X2} fn=0x{fnSw:X2} " +
                            $"params={BitConverter.ToString(req, 4, Math.Min(6, req.Length - 4))}");
        try { s.Write(req, 0, req.Length); }
        catch (Exception ex) { Log.Info($"[HID++] write failed (idx {devIdx}): {ex.Message}"); return null; }

        var buf = new byte[maxIn];
        long deadline = Environment.TickCount64 + timeoutMs;
        int ignored = 0;
        while (Environment.TickCount64 < deadline)
        {
            int read;
            s.ReadTimeout = (int)Math.Max(50, deadline - Environment.TickCount64);
            try { read = s.Read(buf, 0, buf.Length); }
            catch (TimeoutException) { break; }
            catch (Exception) { break; }
            if (read < 6) continue;
            byte rid = buf[0];
            if (rid != 0x10 && rid != 0x11) continue;   // keyboard reports etc.
            Interlocked.Increment(ref _rxSeen);
            if (Trace) Log.Info($"[HID++]       ← rid=0x{rid:X2} dev={buf[1]} f=0x{buf[2]:X2} fn=0x{buf[3]:X2} : " +
                                $"{BitConverter.ToString(buf, 0, Math.Min(read, 12))}");
            // Reports from other paired devices on the same collection are counted and skipped.
            if (buf[1] != devIdx) { ignored++; continue; }
            // ERROR_MSG via root feature
            if (buf[2] == 0xFF && buf[3] == featIdx)
            {
                if (Trace) Log.Info($"[HID++]       ← ERROR {HidppError(buf[5])} on idx {devIdx} feat=0x{featIdx:X2}");
                return null;
            }
            // HID++1.0 error-style message
            if (buf[2] == 0x8F) { if (Trace) Log.Info($"[HID++]       ← HID++1.0 error on idx {devIdx}"); return null; }
            // success: same feature index + function(|sw)
            if (buf[2] == featIdx && buf[3] == fnSw)
            {
                var reply = new byte[16];
                // The reply is always 16 bytes, zero-padded when the report is shorter, so callers
                // may index p0..p15 without length checks.
                Array.Copy(buf, 4, reply, 0, Math.Min(16, read - 4));
                return reply;
            }
        }
        if (Trace) Log.Info($"[HID++]       ⌁ idx {devIdx} feat=0x{featIdx:X2} fn=0x{fnSw:X2}: no matching reply " +
                            $"within {timeoutMs}ms (other-device reports: {ignored})");
        return null;
    }
}

// ---------------------------------------------------------------------------
// Waveform table.
// ---------------------------------------------------------------------------
internal static class HidppWaves
{
    /// <summary>
    /// Each id doubles as the bit position in a device's wave mask.
    /// </summary>
    public static readonly (byte id, string name)[] All =
    {
        (0x00,"SHARP_STATE_CHANGE"),(0x01,"DAMP_STATE_CHANGE"),(0x02,"SHARP_COLLISION"),
        (0x03,"DAMP_COLLISION"),(0x04,"SUBTLE_COLLISION"),(0x05,"HAPPY_ALERT"),
        (0x06,"ANGRY_ALERT"),(0x07,"COMPLETED"),(0x08,"SQUARE"),(0x09,"WAVE"),
        (0x0A,"FIREWORK"),(0x0B,"MAD"),(0x0C,"KNOCK"),(0x0D,"JINGLE"),(0x0E,"RINGING"),
        (0x1B,"WHISPER_COLLISION"),
    };

    public static bool IsName(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        string norm = s.Trim().Replace(' ', '_');
        return All.Any(w => w.name.Equals(norm, StringComparison.OrdinalIgnoreCase));
    }

    public static (byte id, string name)? Resolve(string? wave)
    {
        if (string.IsNullOrWhiteSpace(wave)) return null;
        string norm = wave.Trim().Replace(' ', '_');
        foreach (var w in All)
            if (w.name.Equals(norm, StringComparison.OrdinalIgnoreCase)) return w;
        try
        {
            byte raw = wave.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                       ? Convert.ToByte(wave[2..], 16) : byte.Parse(wave);
            foreach (var w in All) if (w.id == raw) return w;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Ids without a table entry are dropped even when their bit is set.
    /// </summary>
    public static List<(ushort id, string name)> FromMask(uint mask)
        => All.Where(w => (mask & (1u << w.id)) != 0).Select(w => ((ushort)w.id, w.name)).ToList();
}
