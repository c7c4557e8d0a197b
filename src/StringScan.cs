/*
 * Walks a directory tree for files with the listed extensions, pulls printable runs out of each
 * file as both ASCII and UTF-16LE, and prints the regex matches found per file followed by their
 * sorted, de-duplicated union. Run handles enumeration, reading, matching and printing, and
 * ExtractStrings lazily yields the candidate strings. Empty files, files over 512 MiB and files
 * that cannot be read are skipped and not counted as scanned.
 */
using System.Linq;
using System.Text;

// ===== --strings mode =======================================================
//
// Pull every printable ASCII/UTF-16LE string out of files in a directory and
// report the matches inside (URLs by default). Purpose: find catalog and
// update endpoints in the binaries or scripts an app ships — including an
// Electron asar bundle as plain JavaScript.
internal static class StringScan
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, which includes the leading dot.
    /// </summary>
    private static readonly string[] Extensions = { ".exe", ".dll", ".node", ".asar", ".js",
                                                    ".json", ".cfg", ".config", ".xml", ".txt", ".dat" };
    /// <summary>
    /// Runs shorter than this many characters are discarded in both passes.
    /// </summary>
    private const int MinRun = 6;
    private const long MaxFileBytes = 512L * 1024 * 1024;

    public static void Run(string root, string? pattern)
    {
        if (!Directory.Exists(root)) { Console.WriteLine("Not a directory: " + root); return; }
        // The default pattern needs at least six characters after the scheme and stops at
        // whitespace, quotes, angle brackets, backslash, ')' or ']'. IgnoreCase applies to custom
        // patterns as well.
        var rx = new System.Text.RegularExpressions.Regex(
            pattern ?? @"https?://[^\s""'<>\\)\]]{6,}",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        Console.WriteLine($"=== string scan ===");
        Console.WriteLine($"root    : {root}");
        Console.WriteLine($"pattern : {rx}");
        Console.WriteLine();

        var files = new List<string>();
        try
        {
            // An enumeration error is printed instead of ending the run.
            files.AddRange(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                 .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)));
        }
        catch (Exception ex) { Console.WriteLine("enumerate error: " + ex.Message); }

        Console.WriteLine($"{files.Count} candidate file(s).\n");
        foreach (var f in files.Where(f => Path.GetExtension(f).Equals(".asar", StringComparison.OrdinalIgnoreCase)))
            Console.WriteLine($"[asar] {f}   <- Electron bundle: unpack with `npx asar extract` to read the JS");
        Console.WriteLine();

        // Case-insensitive, so URLs that differ only in letter case collapse into one entry.
        var hits = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        int scanned = 0;
        foreach (var path in files)
        {
            byte[] data;
            try
            {
                var fi = new FileInfo(path);
                if (fi.Length == 0 || fi.Length > MaxFileBytes) continue;
                data = File.ReadAllBytes(path);
            }
            catch { continue; }
            scanned++;

            var fileHits = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in ExtractStrings(data))
                foreach (System.Text.RegularExpressions.Match m in rx.Matches(s))
                    fileHits.Add(m.Value.TrimEnd('.', ',', ';', ')'));

            if (fileHits.Count == 0) continue;
            Console.WriteLine("--- " + path);
            // Output is capped at 40 lines per file. With 55 hits, 40 are printed followed by "…
            // 15 more", but all 55 still go into the global set.
            foreach (var h in fileHits.Take(40)) Console.WriteLine("    " + h);
            if (fileHits.Count > 40) Console.WriteLine($"    … {fileHits.Count - 40} more");
            Console.WriteLine();
            foreach (var h in fileHits) hits.Add(h);
        }

        Console.WriteLine(new string('=', 70));
        Console.WriteLine($"Scanned {scanned} file(s). {hits.Count} unique match(es):\n");
        foreach (var h in hits) Console.WriteLine("  " + h);
        Console.WriteLine(@"
Next steps:
  - Look for a catalog/manifest endpoint (often JSON or XML). Fetch it with
    curl; these catalogs are normally unauthenticated and list every device's
    current firmware plus a download URL — even when your device is ""up to date"".
  - Narrow the scan with a custom pattern, e.g.
      --strings ""<dir>"" ""(?i)(firmware|dfu|\.ff\b|catalog|manifest)[^\s\""']{0,60}""");
    }

    /// <summary>ASCII and UTF-16LE scan, so literals stored as UTF-16 are
    /// found too.</summary>
    private static IEnumerable<string> ExtractStrings(byte[] b)
    {
        // ASCII pass
        var sb = new StringBuilder();
        for (int i = 0; i < b.Length; i++)
        {
            byte c = b[i];
            // Bytes 0x20 through 0x7E extend the current run, and any other byte ends it.
            if (c is >= 0x20 and < 0x7F) sb.Append((char)c);
            else { if (sb.Length >= MinRun) yield return sb.ToString(); sb.Clear(); }
        }
        // Flushes a run that reaches the end of the data.
        if (sb.Length >= MinRun) yield return sb.ToString();
        sb.Clear();
        // UTF-16LE pass
        for (int i = 0; i + 1 < b.Length; i += 2)
        {
            byte c = b[i];
            // Reads byte pairs starting at even offsets. A pair counts as a character when its
            // high byte is zero and its low byte is printable, so the bytes "A\0B\0" give "AB".
            if (b[i + 1] == 0 && c is >= 0x20 and < 0x7F) sb.Append((char)c);
            else { if (sb.Length >= MinRun) yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length >= MinRun) yield return sb.ToString();
    }
}
