/*
 * Keeps process-wide settings in static fields. Load reads them once from a JSON file beside the
 * binary and Save writes them back. Load clamps the numeric values and replaces the hidden set
 * only when the file lists one, so a missing or unreadable file leaves the built-in defaults in
 * place. Hidden-waveform entries are stored as normalized "backend:NAME" keys built by HideKey,
 * and every read or write of that set happens under _hideGate. ResetDefaults restores the
 * in-memory values and then persists them through Save.
 */
using System.Text.Json;

// ============================================================================
// Persistent settings (haptic-server-multi.config.json beside the binary).
//
//   multiDevice    — play every matching device, or only the first (default).
//   defaultIntensity / defaultCount / defaultPause — the GUI defaults.
//   prefer         — which backend drives mouse haptics when both hidspec and
//                     winrt support a waveform name: "hidspec" (default) or
//                     "winrt" (needs the arm window).
//   hidden         — "backend:name" waveforms that are never auto-played.
// ============================================================================

internal static class Settings
{
    /// <summary>
    /// Volatile, so a value written on one thread is seen by readers such as ApplyDevicePolicy
    /// without a lock.
    /// </summary>
    public static volatile bool MultiDevice;

    public static string ConfigPath { get; } =
        Path.Combine(AppContext.BaseDirectory, "haptic-server-multi.config.json");

    /// <summary>
    /// Serializes writes to the config file in Save, so two concurrent saves cannot interleave
    /// their output. Load reads without it.
    /// </summary>
    private static readonly object _fileGate = new();

    private static readonly object _hideGate = new();
    /// <summary>
    /// The seeds are already in normalized key form. ResetDefaults re-adds the same two entries.
    /// </summary>
    private static readonly HashSet<string> _hidden =
        new(StringComparer.OrdinalIgnoreCase) { "hidspec:PRESS", "hidspec:RELEASE" };

    /// <summary>Shared normalizer: "hd press", "hd_press", "HD PRESS" all
    /// mean the same waveform.</summary>
    public static string NormWave(string s) => s.Trim().Replace(' ', '_').ToUpperInvariant();

    /// <summary>
    /// Lowercases the backend and normalizes the name. For example, (" HIDSPEC ", "hd press")
    /// becomes "hidspec:HD_PRESS", so lookups match however callers spell it.
    /// </summary>
    private static string HideKey(string backend, string name) =>
        backend.Trim().ToLowerInvariant() + ":" + NormWave(name);

    public static bool IsHidden(string backend, string name)
    {
        lock (_hideGate) return _hidden.Contains(HideKey(backend, name));
    }

    /// <summary>Accepts exactly "backend:name" — "hidspec:handle_press",
    /// "hidpp:Whisper_Collision", "winrt:KNOCK". Names are matched
    /// case-insensitively, spaces and underscores interchangeable.</summary>
    public static void SetHidden(string spec, bool hidden)
    {
        string? key = ParseSpec(spec);
        if (key == null)
        {
            Log.Warn($"Settings: invalid hide spec '{spec}' (expected backend:name)");
            return;
        }
        lock (_hideGate)
        {
            if (hidden) _hidden.Add(key); else _hidden.Remove(key);
        }
    }

    private static string? ParseSpec(string spec)
    {
        int i = spec.IndexOf(':');
        // At least one character is required on each side of the first colon, so ":x" and "x:" are
        // rejected. "a:b:c" splits into backend "a" and name "b:c", which becomes key "a:B:C".
        if (i <= 0 || i >= spec.Length - 1) return null;
        return HideKey(spec[..i], spec[(i + 1)..]);
    }

    public static List<string> HiddenSnapshot()
    {
        // Returns a copy so callers can iterate or serialize it without holding the lock.
        lock (_hideGate) return _hidden.ToList();
    }

    /// <summary>Applied wherever a target list is about to be played.
    /// Multi-device off ⇒ only the first enumerated device plays.</summary>
    public static List<T> ApplyDevicePolicy<T>(List<T> targets) =>
        (!MultiDevice && targets.Count > 1) ? targets.Take(1).ToList() : targets;

    public static double DefaultIntensity = 1.0;
    public static int DefaultCount = 1;
    public static double DefaultPause = 0;
    public static string Prefer = "hidspec";

    public static void Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                Log.Info($"Settings: no config file yet ({ConfigPath}); using defaults.");
                return;
            }
            // With default options, keys must match the property names case-sensitively. These are
            // the same names Save writes.
            var o = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(ConfigPath));
            // A file whose content is the JSON literal null deserializes to null and changes
            // nothing.
            if (o == null) return;
            MultiDevice = o.MultiDevice;
            // Out-of-range values are corrected, not rejected: intensity 1.7 becomes 1, count 0
            // becomes 1, and pause -5 becomes 0. Keys absent from the file fall back to
            // SettingsFile's initializers.
            DefaultIntensity = Math.Clamp(o.DefaultIntensity, 0, 1);
            DefaultCount = Math.Max(1, o.DefaultCount);
            DefaultPause = Math.Max(0, o.DefaultPause);
            if (!string.IsNullOrWhiteSpace(o.Prefer)) Prefer = o.Prefer;
            // A present list, even an empty one, replaces the whole set, including the two seeded
            // entries. Specs that fail ParseSpec are dropped without a warning.
            if (o.Hidden != null)
            {
                lock (_hideGate)
                {
                    _hidden.Clear();
                    foreach (var spec in o.Hidden)
                    {
                        var key = ParseSpec(spec);
                        if (key != null)
                            _hidden.Add(key);
                    }
                }
            }
            Log.Info($"Settings loaded from {ConfigPath} " +
                     $"(multiDevice={MultiDevice}, defaults={DefaultIntensity:0.##}/{DefaultCount}/{DefaultPause}, " +
                     $"prefer={Prefer}, hidden=[{string.Join(",", HiddenSnapshot())}]).");
        }
        catch (Exception ex) { Log.Warn("Settings load failed: " + ex.Message); }
    }

    public static void Save()
    {
        try
        {
            var o = new SettingsFile
            {
                MultiDevice = MultiDevice,
                DefaultIntensity = DefaultIntensity,
                DefaultCount = DefaultCount,
                DefaultPause = DefaultPause,
                Prefer = Prefer,
                Hidden = HiddenSnapshot(),
            };
            var json = JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true });
            // Serialization happens outside the lock, so only the disk write itself is serialized.
            lock (_fileGate) File.WriteAllText(ConfigPath, json);
        }
        catch (Exception ex) { Log.Warn("Settings save failed: " + ex.Message); }
    }

    /// <summary>Back to clean-install values, on disk and in memory.</summary>
    public static void ResetDefaults()
    {
        MultiDevice = false;
        DefaultIntensity = 1.0;
        DefaultCount = 1;
        DefaultPause = 0;
        Prefer = "hidspec";
        lock (_hideGate)
        {
            _hidden.Clear();
            foreach (var key in new[] { "hidspec:PRESS", "hidspec:RELEASE" })
                _hidden.Add(key);
        }
        // Saving means the reset survives a restart, not just the current process.
        Save();
        Log.Info("Settings reset to defaults.");
    }

    /// <summary>
    /// The property initializers supply the defaults for keys missing from the file.
    /// </summary>
    private sealed class SettingsFile
    {
        public bool MultiDevice { get; set; }
        public double DefaultIntensity { get; set; } = 1.0;
        public int DefaultCount { get; set; } = 1;
        public double DefaultPause { get; set; }
        public string? Prefer { get; set; }
        public List<string>? Hidden { get; set; }
    }
}
