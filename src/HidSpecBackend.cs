/*
 * Finds HID devices whose output report carries the Haptics page Manual Trigger usage, opens them,
 * reads each device's waveform list from a feature report, and records where each driven field
 * sits in the output report. Play and StopPlayback then build zero-filled output reports from
 * those field positions and write them to every matching device. The device list is shared state
 * guarded by _gate, and each device's own Lock serialises writes to that device. Discover (or
 * Refresh) must run before KnowsWave, Play, StopPlayback or GetWaveforms can find any device.
 * Every Discover call disposes the previously opened streams first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

/// <summary>
/// Backend for actuators that implement the HID Haptics usage page
/// (0x0E, "Simple Haptics Controller"). The report descriptor is read at
/// discovery time and the output fields are mapped by HID usage rather than
/// by hardcoded offsets.
/// </summary>
internal sealed class HidSpecBackend : IHapticBackend
{
    public string Name => "hidspec";

    /// <summary>
    /// True once Discover has kept at least one device. It reads under _gate because Discover
    /// clears and refills the list.
    /// </summary>
    public bool Ready { get { lock (_gate) return _devices.Count > 0; } }
    public int DeviceCount { get { lock (_gate) return _devices.Count; } }

    // HID Haptics usage page and the usages this backend drives.
    private const ushort HapticsPage = 0x0E;
    /// <summary>
    /// Each usage is combined with HapticsPage in HasUsage, which matches it against the 32-bit
    /// extended usage values of a data item.
    /// </summary>
    private const ushort UsageManualTrigger = 0x21;
    private const ushort UsageIntensity     = 0x23;
    private const ushort UsageRepeatCount   = 0x24;
    private const ushort UsageRetriggerPeriod = 0x25;
    private const ushort UsageCutoffTime    = 0x28;

    /// <summary>
    /// Written to the trigger field by StopPlayback. ReadWaveformList numbers list entries from
    /// OrdinalStop + 1, so the first listed id gets ordinal 3.
    /// </summary>
    private const ushort OrdinalStop  = 2;  // Manual Trigger ordinal that stops playback; waveform list entries follow it
    /// <summary>
    /// Returns true only when the name resolves and at least one current device listed that id. For
    /// example, "Buzz" resolves to 0x1004 and is known only if some device's feature report
    /// contained 0x1004.
    /// </summary>
    public bool KnowsWave(string wave)
    {
        var id = ResolveId(wave);
        return id is { } w && AnyDeviceSupports(w);
    }

    private bool AnyDeviceSupports(ushort id)
    {
        lock (_gate)
            return _devices.Any(d => d.Ordinal.ContainsKey(id));
    }

    /// <summary>
    /// BitOffset counts from the first bit after the report-id byte. Only the first element's
    /// position is kept for multi-element items. LogicalMin and LogicalMax bound every value
    /// written through Clamp.
    /// </summary>
    private sealed class Field
    {
        public int BitOffset;
        public int Bits;
        public int LogicalMin;
        public int LogicalMax;
    }

    /// <summary>
    /// One opened device. Lock ensures that a multi-report play sequence and a stop sent to the
    /// same device do not interleave.
    /// </summary>
    private sealed class Dev
    {
        public required HidStream Stream;
        public required string Label;
        public required byte ReportId;
        public required int OutLen;           // actual outbound report length incl. report-id byte
        public required Field Trigger;        // Manual Trigger (always)
        public Field? Intensity;              // 0..logicalMax
        public Field? RepeatCount;            // 0..N
        public Field? RetriggerPeriod;        // milliseconds
        public Field? CutoffTime;
        public required Dictionary<ushort, int> Ordinal;     // haptics id -> firmware ordinal
        public required Dictionary<ushort, int> DurationMs;  // haptics id -> duration reported by the firmware
        public readonly object Lock = new();
    }

    /// <summary>
    /// Discover replaces the whole list. Readers copy or query it under _gate and do the slow HID
    /// writes outside it.
    /// </summary>
    private readonly List<Dev> _devices = new();
    private readonly object _gate = new();

    /// <summary>
    /// Sends the stop ordinal to every device the policy returns, one device at a time under its
    /// lock. Any single success counts as OK, and on total failure only the last device's error
    /// message is reported.
    /// </summary>
    public (bool Ok, string Reason) StopPlayback()
    {
        List<Dev> ordered;
        lock (_gate)
            ordered = _devices.ToList();
        ordered = Settings.ApplyDevicePolicy(ordered);
        if (ordered.Count == 0) return (false, "no hidspec device (try /rediscover)");

        int sent = 0;
        string lastErr = "";
        foreach (var d in ordered)
        {
            lock (d.Lock)
            {
                try
                {
                    // A fresh zeroed buffer, so every field except the trigger goes out as 0.
                    var report = new byte[d.OutLen];
                    report[0] = d.ReportId;
                    // baseBit 8 skips the report-id byte at report[0].
                    WriteField(report, 8, d.Trigger, OrdinalStop);
                    d.Stream.Write(report);
                    sent++;
                }
                catch (Exception ex) { lastErr = ex.Message; }
            }
        }
        return sent > 0
            ? (true, $"OK stopped ({sent} device(s))")
            : (false, "stop failed: " + lastErr);
    }

    public string Refresh()
    {
        return $"hidspec: rediscovered {Discover()} device(s)";
    }

    /// <summary>
    /// Every waveform id any device understands: the named ones in SpecWaves
    /// order, then the unnamed ones sorted by id.
    /// </summary>
    public List<(ushort Id, string Name)> GetWaveforms()
    {
        lock (_gate)
        {
            // Union of the waveform ids across all devices, so an id listed by several devices
            // appears once.
            var ids = new HashSet<ushort>();
            foreach (var d in _devices)
                foreach (var k in d.Ordinal.Keys) ids.Add(k);
            // The "Buzz" and "Rumble" aliases accepted by ResolveId are never returned here; only
            // SpecWaves names are.
            var named = SpecWaves.Where(w => ids.Contains(w.id))
                .Select(w => (w.id, w.name));
            // Ids without a SpecWaves name get a hex label; 0x2001, for instance, becomes
            // "0x2001".
            var unnamed = ids.Where(id => SpecWaves.All(w => w.id != id)).OrderBy(id => id)
                .Select(id => (id, $"0x{id:X4}"));
            return named.Concat(unnamed).ToList();
        }
    }

    /// <summary>
    /// Returns the number of devices kept by this scan. The old streams are disposed and the list
    /// emptied before scanning, so Ready is false and Play fails while a scan is running.
    /// </summary>
    public int Discover()
    {
        lock (_gate)
        {
            foreach (var d in _devices)
                try { d.Stream.Dispose(); } catch { }
            _devices.Clear();
        }

        Log.Info("[hidspec] Discovery: scanning HID devices for a Simple Haptics Controller (usage page 0x0E)…");
        int found = 0;

        foreach (var hid in DeviceList.Local.GetHidDevices())
        {
            ReportDescriptor rd;
            // A device whose descriptor cannot be read is skipped rather than ending the scan.
            try { rd = hid.GetReportDescriptor(); }
            catch { continue; }

            // A device is a candidate when any output report carries the
            // Manual Trigger usage (page 0x0E, usage 0x21). Checking the
            // descriptor, not VID/PID.
            var outRep = rd.Reports.FirstOrDefault(r => r.ReportType == ReportType.Output
                && r.DataItems.Any(di => HasUsage(di, HapticsPage, UsageManualTrigger)));
            // Only the first output report with the trigger usage is used, even if several carry
            // it.
            if (outRep is null) continue;

            string prod;
            try { prod = hid.GetProductName() ?? "?"; } catch { prod = "?"; }
            Log.Info($"[hidspec] Candidate '{prod}' VID_{hid.VendorID:X4}&PID_{hid.ProductID:X4} — output report 0x{outRep.ReportID:X2}");

            // From here, any exception is THIS device's — skip it, keep going.
            HidStream? stream = null;
            try
            {
                if (!hid.TryOpen(out stream) || stream is null)
                {
                    Log.Info("[hidspec]   open refused (exclusively owned / no permission) — skipped.");
                    continue;
                }

                var dev = Build(hid, rd, outRep, stream, prod);
                // Build returns null when there is no waveform list or no trigger field. The
                // stream is not kept, so it is disposed here.
                if (dev is null) { stream.Dispose(); continue; }

                lock (_gate)
                {
                    // Same product can enumerate twice.
                    if (_devices.Any(d => d.Label == dev.Label)) { stream.Dispose(); continue; }
                    _devices.Add(dev);
                }
                found++;
                // The repeat count is the number of extra plays after the first, which is why the
                // log shows LogicalMax + 1 total plays.
                Log.Info($"[hidspec]   ARMED-FREE device: {dev.Label}, reportId=0x{dev.ReportId:X2}, " +
                         $"waveforms={dev.Ordinal.Count} " +
                         $"(intensity={dev.Intensity != null}, repeat={dev.RepeatCount != null}" +
                         (dev.RepeatCount is { } rep ? $", repeatMax={rep.LogicalMax} → max {rep.LogicalMax + 1} total plays)" : ")"));
                foreach (var wf in SpecWaves.Where(w => dev.Ordinal.ContainsKey(w.id)))
                    Log.Info($"[hidspec]      0x{wf.id:X4} {wf.name,-8} ordinal={dev.Ordinal[wf.id]} " +
                             $"duration={dev.DurationMs.GetValueOrDefault(wf.id)}ms"); 
            }
            catch (Exception ex)
            {
                Log.Info($"[hidspec]   error: {ex.Message}");
                try { stream?.Dispose(); } catch { }
            }
        }

        Log.Info($"[hidspec] Discovery complete: {found} device(s).");
        return found;
    }

    /// <summary>
    /// The waveform list is read first, because a device without one is dropped before its output
    /// fields are mapped. Output data items are then walked in descriptor order, accumulating a
    /// running bit offset.
    /// </summary>
    private static Dev? Build(HidDevice hid, ReportDescriptor rd, Report outRep, HidStream stream, string prod)
    {
        var (ordinalOf, durationOf) = ReadWaveformList(hid, rd, stream);
        if (ordinalOf.Count == 0) { Log.Info("[hidspec]   no readable waveform list — skipped."); return null; }

        // Map each field usage the driver needs onto its bit range.
        Field? trigger = null, intensity = null, repeat = null, retrig = null, cutoff = null;
        int bitCursor = 0;
        foreach (var di in outRep.DataItems)
        {
            int bits = di.ElementBits;
            // For example, an 8-bit item with 2 elements advances the cursor by 16. Items with an
            // ElementCount of 0 still advance by one element.
            int span = bits * Math.Max(1, di.ElementCount);
            var f = new Field { BitOffset = bitCursor, Bits = bits,
                                LogicalMin = di.LogicalMinimum, LogicalMax = di.LogicalMaximum };
            // Each data item is assigned to at most one field, checked in this order. A later item
            // carrying the same usage overwrites an earlier one.
            if (HasUsage(di, HapticsPage, UsageManualTrigger)) trigger = f;
            else if (HasUsage(di, HapticsPage, UsageIntensity)) intensity = f;
            else if (HasUsage(di, HapticsPage, UsageRepeatCount)) repeat = f;
            else if (HasUsage(di, HapticsPage, UsageRetriggerPeriod)) retrig = f;
            else if (HasUsage(di, HapticsPage, UsageCutoffTime)) cutoff = f;
            bitCursor += span;
        }
        if (trigger is null) return null;

        return new Dev
        {
            Stream = stream,
            Label = $"{prod} (VID_{hid.VendorID:X4}&PID_{hid.ProductID:X4})",
            ReportId = outRep.ReportID,
            OutLen = SafeMaxOut(hid, outRep),
            Trigger = trigger,
            Intensity = intensity,
            RepeatCount = repeat,
            RetriggerPeriod = retrig,
            CutoffTime = cutoff,
            Ordinal = ordinalOf,
            DurationMs = durationOf,
        };
    }

    /// <summary>
    /// Report buffers are sized to the larger of the OS-reported maximum output length and the
    /// descriptor length. If the OS query throws, the descriptor length is used.
    /// </summary>
    private static int SafeMaxOut(HidDevice hid, Report outRep)
    {
        try { return Math.Max(hid.GetMaxOutputReportLength(), outRep.Length); }
        catch { return outRep.Length; }
    }

    /// <summary>
    /// Reads the waveform list from the first feature report that parses as
    /// one: after the report-id byte, N little-endian u16 waveform ids, then
    /// N u16 durations in milliseconds. The ordinal of list entry i is
    /// i + OrdinalStop + 1.
    /// Returns (ordinal-by-haptic-id, duration-ms-by-haptic-id).
    /// </summary>
    private static (Dictionary<ushort, int> ordinal, Dictionary<ushort, int> duration) ReadWaveformList(HidDevice hid, ReportDescriptor rd, HidStream stream)
    {
        var ordinalOf = new Dictionary<ushort, int>();
        var durationOf = new Dictionary<ushort, int>();

        int featureLen;
        // A failed query yields 0, so each read buffer falls back to the descriptor's report
        // length.
        try { featureLen = hid.GetMaxFeatureReportLength(); }
        catch { featureLen = 0; }

        var features = rd.Reports.Where(r => r.ReportType == ReportType.Feature).ToList();
        Log.Info($"[hidspec]   feature reports: {features.Count}, maxFeatureLen={featureLen}");

        foreach (var f in features)
        {
            byte[] raw;
            int size = Math.Max(f.Length, featureLen);
            try
            {
                raw = new byte[size];
                raw[0] = f.ReportID;                 // buf[0] must be the report ID
                stream.GetFeature(raw);
                Log.Info($"[hidspec]     feature 0x{f.ReportID:X2} (len={f.Length}) read OK: {BitConverter.ToString(raw, 0, Math.Min(raw.Length, 20))}…");
            }
            catch (Exception ex)
            {
                Log.Info($"[hidspec]     feature 0x{f.ReportID:X2} (len={f.Length}) GetFeature failed: {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            // report-id byte + N ids + N durations.
            int payload = f.Length - 1;
            // The payload size comes from the descriptor length, not from the bytes returned. It
            // must be a positive multiple of 4; Length 13 gives payload 12, so n is 3.
            if (payload < 4 || payload % 4 != 0) { Log.Info($"[hidspec]     feature 0x{f.ReportID:X2} payload {payload} not a waveform list"); continue; }
            int n = payload / 4;
            var ids = new ushort[n];
            bool idsValid = true;
            for (int i = 0; i < n; i++)
            {
                // Ids are read little-endian from the bytes following the report-id byte.
                ids[i] = (ushort)(raw[1 + i * 2] | (raw[2 + i * 2] << 8));
                // A single id outside 0x1001..0x2FFF rejects the whole report, and the next
                // feature report is tried.
                if (ids[i] < 0x1001 || ids[i] > 0x2FFF) { idsValid = false; break; }
            }
            if (!idsValid) { Log.Info($"[hidspec]     feature 0x{f.ReportID:X2} did not parse as a waveform list (first id 0x{ids[0]:X4})"); continue; }

            for (int i = 0; i < n; i++)
            {
                // The ordinal follows list position: with OrdinalStop at 2, entries 0, 1 and 2 get
                // ordinals 3, 4 and 5.
                ordinalOf[ids[i]] = i + OrdinalStop + 1;
                // Durations follow all n ids. With n=3 and i=0, dOff is 1+6+0=7, so bytes 7 and 8
                // are read; an offset past the buffer yields duration 0.
                int dOff = 1 + n * 2 + i * 2;
                durationOf[ids[i]] = dOff + 1 < raw.Length ? raw[dOff] | raw[dOff + 1] << 8 : 0;
            }
            // The first report that parses as a list wins, and any later feature reports are not
            // read.
            break;
        }
        return (ordinalOf, durationOf);
    }

    /// <summary>
    /// Only devices listing the resolved id are targeted, and counts below 1 play once. The
    /// reported duration and estimate come from the first device after the policy is applied.
    /// </summary>
    public (bool Ok, string Reason) Play(string wave, double intensity, int count, double pause, double durationMs = 0)
    {
        var resolved = ResolveId(wave);
        if (resolved is null) return (false, $"unknown hidspec wave '{wave}' (see /waveforms)");
        ushort wid = resolved.Value;
        string name = NameOf(wid);

        List<Dev> ordered;
        lock (_gate)
            ordered = _devices.Where(d => d.Ordinal.ContainsKey(wid)).ToList();
        if (ordered.Count == 0) return (false, $"no hidspec device supports this waveform (try /rediscover)");

        ordered = Settings.ApplyDevicePolicy(ordered);

        int n = Math.Max(1, count);
        int played = 0;
        string lastErr = "";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Serialise per device only: single-device ops must not wait on another
        // device's outbound HID I/O.
        foreach (var d in ordered)
        {
            lock (d.Lock)
            {
                try { if (PlayOn(d, wid, intensity, n, pause)) played++; }
                catch (Exception ex) { lastErr = ex.Message; }
            }
        }

        sw.Stop();
        double durMs = ordered[0].DurationMs.GetValueOrDefault(wid);
        // For 3 plays of a 50 ms waveform with a 100 ms pause, this gives 3*50 + 2*100 = 350 ms.
        double estTotal = n * durMs + Math.Max(0, n - 1) * pause;
        if (played <= 0) return (false, "hidspec send failed: " + (lastErr.Length > 0 ? lastErr : "unknown"));
        return (true, $"OK {name} (0x{wid:X4}) intensity={intensity:0.00} count={n} pause={pause}ms " +
                      $"| duration={durMs}ms est-total≈{estTotal}ms | devices={played}/{ordered.Count} elapsed={sw.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Repeats are delegated to the firmware when the device exposes both repeat fields. Otherwise
    /// it sends one report per play.
    /// </summary>
    private static bool PlayOn(Dev dev, ushort wid, double intensity, int count, double pause)
    {
        int ordinal = dev.Ordinal[wid];
        double durMs = dev.DurationMs.GetValueOrDefault(wid);
        intensity = Math.Clamp(intensity, 0, 1);

        // The firmware repeats on its own when both repeat fields exist.
        if (count > 1 && dev.RepeatCount != null && dev.RetriggerPeriod != null)
        {
            // For count 3, pause 100 and duration 50, this sends repeat 2 and retrigger period 150
            // ms. BuildReport clamps both into their field ranges.
            var report = BuildReport(dev, ordinal, intensity, count - 1, pause + durMs);
            dev.Stream.Write(report);
            return true;
        }

        // When a device lacks either repeat field, each play goes out as its own report and the
        // calling thread sleeps between them, for the waveform's duration plus the pause as the
        // firmware's retrigger period would, while holding the device lock, so other operations on
        // that device wait for the whole sequence.
        for (int i = 0; i < count; i++)
        {
            var report = BuildReport(dev, ordinal, intensity, 0, 0);
            dev.Stream.Write(report);
            // There is no sleep after the last play, and none when pause plus duration is 0 or
            // less.
            if (i < count - 1 && pause + durMs > 0)
                System.Threading.Thread.Sleep((int)(pause + durMs));
        }
        return true;
    }

    /// <summary>
    /// Starts from a zeroed buffer, so any optional field that is skipped stays 0.
    /// </summary>
    private static byte[] BuildReport(Dev dev, int ordinal, double intensity, int repeatCount, double retriggerMs)
    {
        var report = new byte[dev.OutLen];
        report[0] = dev.ReportId;
        WriteField(report, 8, dev.Trigger, ordinal);

        if (dev.Intensity is { } inten)
        {
            // Scales the 0..1 intensity to the field maximum. With LogicalMax 255, 0.5 rounds to
            // 128; 0.001 rounds to 0 and is raised to 1 so that a nonzero request never sends
            // silence.
            int level = (int)Math.Round(inten.LogicalMax * intensity);
            if (level == 0 && intensity > 0) level = 1;
            WriteField(report, 8, inten, Clamp(level, inten));
        }
        // A repeat count of 0 is left unwritten, because the zeroed buffer already holds it.
        if (repeatCount > 0 && dev.RepeatCount is { } rep)
            WriteField(report, 8, rep, Clamp(repeatCount, rep));
        if (retriggerMs > 0 && dev.RetriggerPeriod is { } retrig)
            WriteField(report, 8, retrig, Clamp((int)Math.Round(retriggerMs), retrig));
        // When present, the cutoff time is always sent at its logical maximum.
        if (dev.CutoffTime is { } cutoff)
            WriteField(report, 8, cutoff, cutoff.LogicalMax);
        return report;
    }

    private static int Clamp(int v, Field f) => Math.Clamp(v, f.LogicalMin, f.LogicalMax);

    // Sets the field's bits; baseBit skips the report-id byte.
    private static void WriteField(byte[] buf, int baseBit, Field f, int value)
    {
        // The bits are ORed in, so the target bits must still be zero, as they are in a fresh
        // buffer. Bits falling past the buffer end are dropped.
        int start = baseBit + f.BitOffset;
        uint v = (uint)value;
        for (int i = 0; i < f.Bits; i++)
        {
            // Only the low f.Bits bits are written: 300 into an 8-bit field yields 44. A negative
            // value writes its two's-complement low bits.
            if (((v >> i) & 1u) == 0) continue;
            int bit = start + i;
            int idx = bit >> 3;
            if (idx < buf.Length)
                buf[idx] |= (byte)(1 << (bit & 7));
        }
    }

    private static bool HasUsage(DataItem di, ushort page, ushort usage)
    {
        try
        {
            // The extended usage places the page in the high 16 bits; the Manual Trigger, for
            // example, is 0x000E0021.
            uint want = (uint)page << 16 | usage;
            // Any exception while enumerating usages is treated as no match.
            return di.Usages.GetAllValues().Any(u => u == want);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries the two aliases first, then SpecWaves names ignoring case, then a hex ("0x"-prefixed)
    /// or decimal number. A numeric id must fall in 0x1003..0x2FFF, so "0x1002" is rejected even
    /// though a device list may contain it.
    /// </summary>
    private static ushort? ResolveId(string wave)
    {
        if (string.IsNullOrWhiteSpace(wave)) return null;
        var w = wave.Trim();
        if (w.Equals("Buzz", StringComparison.OrdinalIgnoreCase)) return 0x1004;
        if (w.Equals("Rumble", StringComparison.OrdinalIgnoreCase)) return 0x1005;
        foreach (var sw in SpecWaves)
            if (sw.name.Equals(w, StringComparison.OrdinalIgnoreCase)) return sw.id;
        try
        {
            ushort id = w.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToUInt16(w.Substring(2), 16)
                : ushort.Parse(w);
            if (id >= 0x1003 && id <= 0x2FFF) return id;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// For an unknown id, FirstOrDefault returns a default tuple whose name is null, which falls
    /// through to the hex form.
    /// </summary>
    private static string NameOf(ushort id) =>
        SpecWaves.FirstOrDefault(w => w.id == id).name ?? $"0x{id:X4}";

    /// <summary>
    /// This order sets the order of named entries in GetWaveforms and in the discovery log.
    /// </summary>
    private static readonly (ushort id, string name)[] SpecWaves =
    {
        (0x1003, "Click"),
        (0x1004, "BuzzContinuous"),
        (0x1005, "RumbleContinuous"),
        (0x1006, "Press"),
        (0x1007, "Release"),
        (0x1008, "Hover"),
        (0x1009, "Success"),
        (0x100A, "Error"),
        (0x100B, "InkContinuous"),
        (0x100C, "PencilContinuous"),
        (0x100D, "MarkerContinuous"),
        (0x100E, "ChiselMarkerContinuous"),
        (0x100F, "BrushContinuous"),
        (0x1010, "EraserContinuous"),
        (0x1011, "GalaxyPenContinuous"),
        (0x1012, "Collide"),
        (0x1013, "Align"),
        (0x1014, "Step"),
        (0x1015, "Grow"),
    };
}
