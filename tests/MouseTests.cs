/*
 * Tests the program against the virtual HID mouse in three ways. As a child process started with
 * the startup hook, the mouse's records appear as "[VirtualMouse] " lines in the output. In
 * process, the MouseApi fixture installs the mouse, discovers both backends and serves the HTTP
 * API, and each request returns the Mouse.Received entries it caused. MacBleTests runs the
 * VirtualMouse program as the helper and reads its relayed stderr from the log.
 */
using Haptics;
using VirtualMouse;
using Xunit;

/// <summary>The command-line modes, run as a process on the stand-in mouse.</summary>
public class MouseCommandLineTests
{
    /// <summary>
    /// Keeps only the mouse's stderr lines, without the prefix; TrimEnd drops a carriage return
    /// left by AppendLine.
    /// </summary>
    private static string[] Felt(string output) =>
        output.Split('\n').Where(l => l.StartsWith("[VirtualMouse] ")).Select(l => l["[VirtualMouse] ".Length..].TrimEnd()).ToArray();

    [Fact]
    public void ListShowsBothBackendsOnTheMouseAndFailsWithoutIt()
    {
        var (code, text) = Server.Run(Server.OnMouse, "--list");
        Assert.Equal(0, code);
        Assert.Contains("== hidpp ==", text);
        Assert.Contains("  0x000C  KNOCK", text);
        Assert.Contains("== hidspec ==", text);
        Assert.Contains("  0x1003  Click", text);

        (code, text) = Server.Run(null, "--list");
        Assert.Equal(1, code);
        Assert.DoesNotContain("KNOCK", text);
    }

    [Fact]
    public void OnceSetsTheLevelOnceThenPlaysCountTimesOnTheFirstMouseOnly()
    {
        // Intensity 0.5 becomes level=50, set once before both plays, and only device 1 plays, not
        // the second paired mouse.
        var (code, text) = Server.Run(Server.OnMouse, "--once", "KNOCK", "--intensity", "0.5", "--count", "2");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "hidpp dev=1 setLevel enable=1 level=50", "hidpp dev=1 play wave=0x0C", "hidpp dev=1 play wave=0x0C" }, Felt(text));

        (code, text) = Server.Run(Server.OnMouse, "--once", "NO_SUCH_WAVE");
        Assert.Equal(1, code);
        Assert.Empty(Felt(text));
    }

    [Fact]
    public void ProbePrintsTheDecodedWaveformList()
    {
        var (code, text) = Server.Run(Server.OnMouse, "--probe");
        Assert.Equal(0, code);
        Assert.Contains("-> decoded 6 waveform(s)", text);
        // The first listed wave has ordinal 3, so the six waves run from 3 (Click, 20 ms) to 8
        // (Collide, 40 ms).
        Assert.Matches(@"\n +3  0x1003  Click +20ms", text);
        Assert.Matches(@"\n +8  0x1012  Collide +40ms", text);
    }
}

/// <summary>The HTTP API on the backends the program discovers on the stand-in, in its preference order.</summary>
public sealed class MouseApi : IDisposable
{
    /// <summary>
    /// Initialized before the constructor body, so the settings file is gone before the backends
    /// start, and it is put back on Dispose.
    /// </summary>
    private readonly ConfigBackup _config = new();
    private readonly HttpApi _api;
    public readonly int Port = Server.FreePort();

    public MouseApi()
    {
        // Replaces the device list in this process so both backends discover the virtual
        // collections; hidspec comes first in the list and so is preferred when both know a wave.
        Mouse.Install();
        var hidspec = new HidSpecBackend();
        var hidpp = new HidppBackend();
        hidspec.Discover();
        hidpp.Discover();
        _api = new HttpApi(new List<IHapticBackend> { hidspec, hidpp }, Port, false);
        Assert.True(_api.Start());
    }

    public (int Status, string Body, string[] Felt) Get(string pathAndQuery)
    {
        // Counting entries first lets the result hold only what this request made the mouse
        // record.
        int before = Mouse.Received.Count;
        var (status, body) = Server.Get(Port, pathAndQuery);
        return (status, body, Mouse.Received.Skip(before).ToArray());
    }

    public void Dispose()
    {
        _api.Stop();
        // Turns multi-device mode back off before the settings file is restored.
        Settings.MultiDevice = false;
        _config.Dispose();
    }
}

public class MouseApiTests : IClassFixture<MouseApi>
{
    private readonly MouseApi _api;

    public MouseApiTests(MouseApi api) => _api = api;

    [Fact]
    public void AutoRoutingFollowsThePreferenceOrderAndRefusesHiddenOrUnknownWaves()
    {
        var r = _api.Get("/haptic?wave=Click");
        Assert.Equal(200, r.Status);
        Assert.StartsWith("[hidspec] OK Click (0x1003)", r.Body);
        Assert.Equal(new[] { "hidspec play wave=0x1003 intensity=100 repeat=0 retrigger=0ms cutoff=10000ms" }, r.Felt);

        // KNOCK is not in the hidspec list, so auto-routing falls through to hidpp; the short w
        // and i names work, case is ignored, and i=0.3 becomes level=30.
        r = _api.Get("/haptic?w=knock&i=0.3");
        Assert.StartsWith("[hidpp] OK KNOCK (0x0C) level=30", r.Body);
        Assert.Contains("hidpp dev=1 play wave=0x0C", r.Felt);

        // Press (0x1006) is known but hidden, so both auto and explicit routing answer 403 without
        // playing.
        r = _api.Get("/haptic?wave=Press");
        Assert.Equal((403, "waveform 'Press' is hidden on every backend that knows it — enable it in the web UI settings"), (r.Status, r.Body));
        r = _api.Get("/haptic?wave=Press&backend=hidspec");
        Assert.Equal((403, "waveform 'Press' is hidden on backend 'hidspec' — enable it in the web UI settings"), (r.Status, r.Body));
        Assert.Empty(r.Felt);

        r = _api.Get("/haptic?wave=NO_SUCH_WAVE");
        Assert.Equal((400, "no backend knows wave 'NO_SUCH_WAVE' — see /waveforms"), (r.Status, r.Body));
        r = _api.Get("/haptic?wave=KNOCK&backend=nope");
        Assert.Equal((400, "unknown backend 'nope' (available: hidspec, hidpp)"), (r.Status, r.Body));

        r = _api.Get("/haptic?wave=KNOCK&duration=200");
        Assert.Equal(200, r.Status);
        Assert.EndsWith("| note: duration ignored (backend/device doesn't support Play Duration)", r.Body);
    }

    [Fact]
    public void HidspecRepeatsInOneReportAndSendsTheStopOrdinal()
    {
        // Count 3 goes in one report as repeat=2, and the retrigger period is Click's 20 ms plus
        // the 50 ms pause, 70 ms.
        var r = _api.Get("/haptic?wave=Click&count=3&pause=50&backend=hidspec");
        Assert.Equal(new[] { "hidspec play wave=0x1003 intensity=100 repeat=2 retrigger=70ms cutoff=10000ms" }, r.Felt);

        r = _api.Get("/stop?backend=hidspec");
        Assert.Equal("[hidspec] OK stopped (1 device(s))", r.Body);
        Assert.Equal(new[] { "hidspec stop" }, r.Felt);
    }

    [Fact]
    public void WaveformsMarkHiddenWavesAndRediscoverCountsBothBackends()
    {
        var body = _api.Get("/waveforms").Body;
        Assert.Contains("0x1006  Press  (hidden)\n", body);
        Assert.Contains("0x1003  Click\n", body);
        Assert.Contains("0x001B  WHISPER_COLLISION", body);

        // One device for hidspec (the haptics collection), two for hidpp (the receiver's mice at
        // indices 1 and 2).
        Assert.Equal("hidspec: rediscovered 1 device(s)\nhidpp: rediscovered 2 device(s)", _api.Get("/rediscover").Body);
    }

    [Fact]
    public void MultiDevicePlaysEveryMouseWhoseMaskHasTheWave()
    {
        try
        {
            // Set through the API and reset in finally, because the fixture is shared by every
            // test in this class.
            _api.Get("/api/settings?multiDevice=1");
            var r = _api.Get("/haptic?wave=KNOCK");
            Assert.Contains("devices=2/2", r.Body);
            Assert.Equal(new[] { 1, 2 }, Played(r.Felt, "0x0C"));
            r = _api.Get("/haptic?wave=WHISPER_COLLISION");
            // Mouse 2's mask lacks 0x1B, so only mouse 1 plays WHISPER_COLLISION, while KNOCK
            // plays on both.
            Assert.Equal(new[] { 1 }, Played(r.Felt, "0x1B"));
        }
        finally { _api.Get("/api/settings?multiDevice=0"); }
    }

    /// <summary>
    /// Reads the single digit after "hidpp dev=", so only device indices 0 to 9 parse.
    /// </summary>
    private static int[] Played(string[] felt, string wave) =>
        felt.Where(f => f.EndsWith("play wave=" + wave)).Select(f => int.Parse(f["hidpp dev=".Length..][..1])).ToArray();
}

public class MacBleTests
{
    [Fact]
    public void DiscoversThroughTheHelperPlaysWithItsLevelAndRefusesWavesOutsideTheMask()
    {
        // The VirtualMouse program acting as helper answers TX lines for a mouse at index 2 whose
        // mask lacks WHISPER_COLLISION.
        var ble = new MacBleBackend(Path.Combine(AppContext.BaseDirectory, "VirtualMouse"));
        try
        {
            long cursor = Log.Since(-1).NextSeq;
            Assert.Equal(1, ble.Discover());
            Assert.True(ble.Ready);
            // The mask covers ids 0x00 to 0x0E, 15 waves.
            Assert.Equal(15, ble.GetWaveforms().Count);
            Assert.DoesNotContain(ble.GetWaveforms(), w => w.Name == "WHISPER_COLLISION");

            var (ok, reason) = ble.Play("KNOCK", 0.5, 1, 0);
            Assert.True(ok, reason);
            Assert.StartsWith("OK KNOCK (0x0C) level=50 count=1/1", reason);
            // The helper's stderr reaches the log asynchronously, so this polls up to five seconds
            // for the play line before counting.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!Log.Since(cursor).Lines.Any(l => l.EndsWith("[VirtualMouse] hidpp dev=2 play wave=0x0C")) && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            var felt = Log.Since(cursor).Lines.Where(l => l.Contains("[mac-ble][stderr] [VirtualMouse]")).ToList();
            Assert.Equal(2, felt.Count);
            Assert.EndsWith("hidpp dev=2 setLevel enable=1 level=50", felt[0]);

            (ok, reason) = ble.Play("WHISPER_COLLISION", 1, 1, 0);
            Assert.False(ok);
            Assert.Equal("device does not support waveform WHISPER_COLLISION (0x1B)", reason);
        }
        finally { ble.Stop(); }
    }
}
