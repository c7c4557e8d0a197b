/// <summary>Capability bundle advertised by a backend.</summary>
internal readonly record struct HapticCaps(bool Intensity, bool Duration, bool Count, bool Pause);

/// <summary>
/// Transport abstraction: each host keeps its own native output path while callers talk to one
/// uniform API: Ready, GetWaveforms(), Play(), StopPlayback(), Refresh().
/// </summary>
internal interface IHapticBackend
{
    string Name { get; }
    /// <summary>
    /// Counts one device at most: a backend either has its device ready or has none.
    /// </summary>
    int DeviceCount => Ready ? 1 : 0;
    /// <summary>
    /// Default advertises intensity, count and pause but not duration, matching Play treating
    /// durationMs as an ignorable hint.
    /// </summary>
    HapticCaps Caps => new HapticCaps(true, false, true, true);
    bool Ready { get; }
    /// <summary>
    /// Only "ready" or "none" unless a backend overrides it.
    /// </summary>
    string Status => Ready ? "ready" : "none";

    /// <summary>Catalogued waveforms playable on this device.</summary>
    List<(ushort Id, string Name)> GetWaveforms();

    /// <summary>Whether this backend can resolve the given waveform key.</summary>
    bool KnowsWave(string wave);

    /// <summary>Stop current playback. Default: unsupported.</summary>
    (bool Ok, string Reason) StopPlayback() => (false, "stop not supported by this backend");

    /// <summary>durationMs is a hint; backends that cannot use it ignore it.</summary>
    (bool Ok, string Reason) Play(string wave, double intensity, int count, double pause, double durationMs = 0);

    /// <summary>Rediscover/reopen the device and return a status text.</summary>
    string Refresh();
}
