/*
 * Lists the local HID collections through HidSharp, optionally only those with vendor ID 0x046D.
 * For each one it prints the report lengths, top-level usages, report IDs, any Haptics-page (0x0E)
 * data items and whether the collection can be opened. Every top-level usage on page 0x0E is
 * collected during this listing. A second pass then opens each such collection and reads every
 * feature report its descriptor declares, decoding replies that fit the shape of a waveform list.
 * Failed calls are caught and either printed or replaced by placeholders, so one device cannot end
 * the probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

internal static class HidProbe
{
    /// <summary>
    /// When allVendors is false, only devices whose VendorID is 0x046D are kept; when true, every
    /// HID collection is listed. Output goes to the console only.
    /// </summary>
    public static void Run(bool allVendors)
    {
        Console.WriteLine("=== HID collection probe ===");
        Console.WriteLine(allVendors ? "(all vendors)" : "(Logitech VID 046D only — use --probe-all for every device)");
        Console.WriteLine();

        // ToList builds the filtered list once, so the count printed below and the loop see the
        // same devices.
        var devices = DeviceList.Local.GetHidDevices()
            .Where(d => allVendors || d.VendorID == 0x046D).ToList();

        Console.WriteLine($"{devices.Count} HID collection(s) found.\n");

        // There is one entry per haptics top-level usage, so a device declaring several such
        // usages is tried several times in the second pass.
        var candidates = new List<(HidDevice Dev, uint Usage)>(); // haptics TLCs

        foreach (var dev in devices)
        {
            // Try returns null on any exception, and that null is shown as "?".
            string product = Try(() => dev.GetProductName()) ?? "?";
            string mfg = Try(() => dev.GetManufacturer()) ?? "?";

            // TryI returns -1 when a length cannot be read, so -1 in the output means unknown
            // rather than zero.
            int maxIn = TryI(() => dev.GetMaxInputReportLength());
            int maxOut = TryI(() => dev.GetMaxOutputReportLength());
            int maxFeat = TryI(() => dev.GetMaxFeatureReportLength());

            Console.WriteLine(new string('-', 78));
            Console.WriteLine($"VID_{dev.VendorID:X4}&PID_{dev.ProductID:X4}  '{product}'  (mfr: {mfg})");
            Console.WriteLine($"  path      : {Try(() => dev.DevicePath)}");
            Console.WriteLine($"  reports   : in={maxIn} out={maxOut} feature={maxFeat}");

            ReportDescriptor? desc = null;
            // Without a descriptor, the usage, report and haptics listings are skipped, but the
            // open test below still runs.
            try { desc = dev.GetReportDescriptor(); }
            catch (Exception ex)
            {
                Console.WriteLine($"  descriptor: UNAVAILABLE ({ex.GetType().Name}: {ex.Message})");
            }

            if (desc != null)
            {
                var items = desc.DeviceItems;
                Console.WriteLine($"  top-level collections: {items.Count}");

                foreach (var item in items)
                {
                    foreach (var uRaw in SafeUsages(item))
                    {
                        // Usages are packed with the page in the high 16 bits and the id in the
                        // low 16; for example, 0x000E0001 splits into page 0x000E and id 0x0001.
                        ushort page = (ushort)(uRaw >> 16);
                        ushort id = (ushort)(uRaw & 0xFFFF);
                        string label = DescribeUsage(page, id);

                        Console.WriteLine($"     usagePage=0x{page:X4} usage=0x{id:X4}  {label}");

                        // The raw packed value is kept so the second pass can print it as eight
                        // hex digits.
                        if (page == 0x0E) candidates.Add((dev, uRaw));
                    }
                }

                // Enumerate reports
                foreach (var kv in desc.Reports.GroupBy(r => r.ReportType))
                {
                    // Each report is shown as its ID and byte length, such as 0x03(9B), grouped
                    // under its report type.
                    var ids = kv.Select(r => $"0x{r.ReportID:X2}({r.Length}B)");
                    Console.WriteLine($"  {kv.Key,-7} reports: {string.Join(" ", ids)}");
                }

                // ---- Dump every raw data item whose usage page is Haptics ----
                foreach (var rep in desc.Reports)
                {
                    foreach (var di in rep.DataItems)
                    {
                        foreach (var uRaw in SafeUsages(di))
                        {
                            ushort page = (ushort)(uRaw >> 16);
                            ushort id = (ushort)(uRaw & 0xFFFF);
                            if (page != 0x0E) continue;
                            Console.WriteLine($"     [haptics item] {rep.ReportType} report 0x{rep.ReportID:X2}: {DescribeHapticUsage(id)}");
                        }
                    }
                }
            }

            // Can we actually open it right now?
            HidStream? s = null;
            try
            {
                // A false return from TryOpen is reported as refused, while an exception is
                // reported as failed. The finally block disposes any stream that was opened, so
                // the check does not hold the handle.
                if (dev.TryOpen(out s) && s != null)
                    Console.WriteLine("  open r/w  : OK");
                else
                    Console.WriteLine("  open r/w  : REFUSED (likely exclusively owned by Windows)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  open r/w  : FAILED ({ex.GetType().Name}: {ex.Message})");
            }
            finally { try { s?.Dispose(); } catch { } }
        }

        Console.WriteLine(new string('=', 78));
        if (candidates.Count == 0)
        {
            Console.WriteLine("No Haptics (0x0E) TOP-LEVEL collection found.");
            Console.WriteLine("If the mouse works with the winrt backend, its haptics collection exists but is");
            Console.WriteLine("either not exposed as a TLC through this transport, or hidden by the receiver.");
            return;
        }

        Console.WriteLine($"Haptics TLC found on {candidates.Count} collection(s) — trying direct access…\n");

        foreach (var (dev, usage) in candidates)
        {
            Console.WriteLine($"--- {Try(() => dev.GetProductName())} usage=0x{usage:X8} ---");
            HidStream? s = null;
            try
            {
                // The continue still runs the finally block below, so a stream opened here is
                // disposed before the next candidate.
                if (!dev.TryOpen(out s) || s == null)
                {
                    Console.WriteLine("  open: REFUSED — Windows holds this collection; raw haptics not possible here.");
                    continue;
                }
                Console.WriteLine("  open: OK — raw access to the haptics collection is permitted.");

                ReportDescriptor? desc = null;
                // A descriptor failure is swallowed here and then handled as a null descriptor on
                // the next line.
                try { desc = dev.GetReportDescriptor(); } catch { }
                if (desc == null) { Console.WriteLine("  (no descriptor — cannot pick feature report ids)"); continue; }

                foreach (var rep in desc.Reports.Where(r => r.ReportType == ReportType.Feature))
                {
                    // Length already counts the report-ID byte. The buffer is never smaller than
                    // the device's largest feature report.
                    var buf = new byte[Math.Max(rep.Length, dev.GetMaxFeatureReportLength())];
                    // Byte 0 carries the report ID, so GetFeature requests that particular report.
                    buf[0] = rep.ReportID;
                    try
                    {
                        // A failed read is printed, and the loop moves on to the next feature
                        // report.
                        s.GetFeature(buf);
                        Console.WriteLine($"  feature 0x{rep.ReportID:X2} ({buf.Length}B): {BitConverter.ToString(buf)}");
                        DecodeWaveformList(buf);
                    }
                    catch (Exception ex) { Console.WriteLine($"  feature 0x{rep.ReportID:X2}: read failed ({ex.Message})"); }
                }
            }
            catch (Exception ex) { Console.WriteLine("  error: " + ex.Message); }
            finally { try { s?.Dispose(); } catch { } }
        }
    }

    // Ordinals start at 3, skipping None/Stop.
    private static void DecodeWaveformList(byte[] buf)
    {
        // The payload after the report-ID byte must be a positive multiple of 4. The first half
        // holds n little-endian 16-bit ids and the second half n 16-bit durations. For a 9-byte
        // buffer, the payload is 8 and n is 2: ids come from bytes 1–2 and 3–4, durations from
        // bytes 5–6 and 7–8.
        int payload = buf.Length - 1;
        if (payload < 4 || payload % 4 != 0) return;
        int n = payload / 4;
        var ids = new ushort[n];
        for (int i = 0; i < n; i++) ids[i] = (ushort)(buf[1 + i * 2] | (buf[2 + i * 2] << 8));
        // If any id falls outside 0x1000–0x2FFF, the report is treated as something else and
        // nothing is printed.
        if (ids.Any(v => v < 0x1000 || v > 0x2FFF)) return; // not the waveform list

        Console.WriteLine($"  -> decoded {n} waveform(s):  ordinal  id      name         duration");
        for (int i = 0; i < n; i++)
        {
            int dOff = 1 + n * 2 + i * 2;
            // A value of -1 stands for a duration pair that would run past the end of the buffer.
            int ms = (dOff + 1 < buf.Length) ? (buf[dOff] | (buf[dOff + 1] << 8)) : -1;
            // The printed ordinal is the index plus 3, so the first listed waveform is shown as 3.
            Console.WriteLine($"       {i + 3,9}  0x{ids[i]:X4}  {SpecWaveName(ids[i]),-12} {ms}ms");
        }
    }

    /// <summary>
    /// Ids that are not in the table are shown as their four-digit hex value.
    /// </summary>
    private static string SpecWaveName(ushort id) => id switch
    {
        0x1001 => "None", 0x1002 => "Stop", 0x1003 => "Click", 0x1004 => "Buzz",
        0x1005 => "Rumble", 0x1006 => "Press", 0x1007 => "Release", 0x1008 => "Hover",
        0x1009 => "Success", 0x100A => "Error", 0x1012 => "Collide", 0x1013 => "Align",
        0x1014 => "Step", 0x1015 => "Grow", _ => $"0x{id:X4}"
    };
    private static IEnumerable<uint> SafeUsages(DeviceItem item)
    {
        // A failed read yields no usages, so one bad item does not stop the listing of the rest.
        try { return item.Usages.GetAllValues().ToList(); }
        catch { return Enumerable.Empty<uint>(); }
    }

    /// <summary>
    /// Distinct makes a usage repeated within one data item print only once; the DeviceItem
    /// overload above keeps duplicates.
    /// </summary>
    private static IEnumerable<uint> SafeUsages(DataItem item)
    {
        try { return item.Usages.GetAllValues().Distinct().ToList(); }
        catch { return Enumerable.Empty<uint>(); }
    }

    /// <summary>
    /// The page is matched first and the id is checked by a guard. Any page from 0xFF00 upward is
    /// labelled vendor-defined, and every other pair gets an empty label.
    /// </summary>
    private static string DescribeUsage(ushort page, ushort id) => page switch
    {
        0x01 when id == 0x02 => "Mouse            [Windows: EXCLUSIVE]",
        0x01 when id == 0x01 => "Pointer          [Windows: EXCLUSIVE]",
        0x01 when id == 0x06 => "Keyboard         [Windows: EXCLUSIVE]",
        0x01 when id == 0x0C => "Flight mode switch  [shared]",
        0x01 when id == 0x80 => "System control   [shared]",
        0x0C when id == 0x01 => "Consumer control [shared]",
        0x0D when id == 0x02 => "Integrated pen   [Windows: EXCLUSIVE]",
        0x0D when id == 0x04 => "Touchscreen      [Windows: EXCLUSIVE]",
        0x0D when id == 0x05 => "Precision touchpad  [Windows: EXCLUSIVE]",
        0x0E when id == 0x01 => "*** SIMPLE HAPTIC CONTROLLER *** (not in MS exclusive list)",
        _ when page >= 0xFF00 => "Vendor-defined   [free for apps — HID++ lives here]",
        _ => ""
    };

    // Sub-usages a haptic collection can declare.
    private static string DescribeHapticUsage(ushort id) => id switch
    {
        0x0001 => "Simple Haptic Controller",
        0x0010 => "Waveform List",
        0x0011 => "Duration List",
        0x0020 => "Auto Trigger",
        0x0021 => "Manual Trigger",
        0x0022 => "Auto Trigger Associated Control",
        0x0023 => "Intensity",
        0x0024 => "Repeat Count",
        0x0025 => "Retrigger Period",
        0x0028 => "Waveform Cutoff Time",
        _ => $"usage 0x{id:X4}"
    };

    /// <summary>
    /// Each helper turns any exception into a sentinel (null or -1), so a failing property read
    /// only affects that one field.
    /// </summary>
    private static string? Try(Func<string> f) { try { return f(); } catch { return null; } }
    private static int TryI(Func<int> f) { try { return f(); } catch { return -1; } }
}
