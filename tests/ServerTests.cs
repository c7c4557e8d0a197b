/*
 * Each test starts its own server process through the Server helper with "--no-pp", talks to it
 * only by HTTP GET, and disposes it at the end. The tests cover the panel page, the health and
 * fallback text, the log cursor, settings clamping and name normalising, the API token and
 * cross-site refusal, and exit once the parent process ends. Settings carry from one start to the
 * next only through the file at ConfigBackup.Path.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

public class ServerTests
{
    [Fact]
    public void ServesThePanelHealthUsageAndTheLogSinceACursor()
    {
        using var s = Server.Start(null, "--no-pp");
        var (status, body) = s.Get("/");
        Assert.Equal(200, status);
        Assert.Contains("<title>MX Haptics</title>", body);
        Assert.EndsWith($"\nport={s.Port}", s.Get("/health").Body);
        Assert.StartsWith("haptic-server-multi\nGET /haptic?wave=", s.Get("/no/such/path").Body);

        // Reading with since=-1 is used here only to take the current "next" cursor, so the later
        // read returns just what was logged after it and the startup banner must be absent.
        long cursor = JsonDocument.Parse(s.Get("/api/log?since=-1").Body).RootElement.GetProperty("next").GetInt64();
        s.Get("/waveforms");
        var log = JsonDocument.Parse(s.Get($"/api/log?since={cursor}").Body).RootElement;
        var lines = log.GetProperty("lines").EnumerateArray().Select(l => l.GetString()!).ToList();
        Assert.Contains(lines, l => l.Contains("GET /waveforms"));
        Assert.DoesNotContain(lines, l => l.Contains("Running. Ctrl+C to quit."));
        // The cursor moves forward by the number of lines returned: a cursor of 7 with 2 new lines
        // gives 9.
        Assert.Equal(cursor + lines.Count, log.GetProperty("next").GetInt64());
    }

    private static JsonElement State(Server s, string query) =>
        JsonDocument.Parse(s.Get("/api/settings?" + query).Body).RootElement;

    /// <summary>
    /// Sorting makes the comparison independent of the order in which the server lists hidden
    /// entries.
    /// </summary>
    private static string[] Hidden(JsonElement state) =>
        state.GetProperty("hidden").EnumerateArray().Select(h => h.GetString()!).Order().ToArray();

    [Fact]
    public void SettingsClampHideUnhideSaveLoadAtTheNextStartAndReset()
    {
        using var backup = new ConfigBackup();
        using (var s = Server.Start(null, "--no-pp"))
        {
            // Out-of-range values are clamped rather than rejected: intensity 1.5 becomes 1.0 and
            // count 0 becomes 1.
            var st = State(s, "intensity=1.5&count=0");
            Assert.Equal(1.0, st.GetProperty("defaults").GetProperty("intensity").GetDouble());
            Assert.Equal(1, st.GetProperty("defaults").GetProperty("count").GetInt32());
            State(s, "intensity=0.4&count=3&pause=20&multiDevice=1&hide=hidpp:whisper%20collision");
            // Names are normalised to a lowercase prefix and an uppercase name, with spaces turned
            // into underscores. Unhiding HidSpec:press leaves hidspec:RELEASE, which the reset
            // below shows is hidden by default.
            st = State(s, "unhide=HidSpec:press&hide=winrt:step");
            Assert.Equal(new[] { "hidpp:WHISPER_COLLISION", "hidspec:RELEASE", "winrt:STEP" }, Hidden(st));
        }
        // The settings file must exist once the first server has been disposed.
        Assert.True(File.Exists(ConfigBackup.Path));

        using (var s = Server.Start(null, "--no-pp"))
        {
            var st = JsonDocument.Parse(s.Get("/api/state").Body).RootElement;
            Assert.Equal(0.4, st.GetProperty("defaults").GetProperty("intensity").GetDouble());
            Assert.Equal(3, st.GetProperty("defaults").GetProperty("count").GetInt32());
            Assert.Equal(20, st.GetProperty("defaults").GetProperty("pause").GetDouble());
            Assert.True(st.GetProperty("multiDevice").GetBoolean());
            Assert.Equal(new[] { "hidpp:WHISPER_COLLISION", "hidspec:RELEASE", "winrt:STEP" }, Hidden(st));

            // Reset restores the defaults, including the two hidspec entries that are hidden by
            // default.
            st = State(s, "reset=1");
            Assert.Equal(1.0, st.GetProperty("defaults").GetProperty("intensity").GetDouble());
            Assert.False(st.GetProperty("multiDevice").GetBoolean());
            Assert.Equal(new[] { "hidspec:PRESS", "hidspec:RELEASE" }, Hidden(st));
        }
    }

    [Fact]
    public void ApiTokenIsRequiredOnEveryPathButThePageAndCrossSiteRequestsAreRefused()
    {
        using var s = Server.Start(new Dictionary<string, string> { ["HAPTIC_API_TOKEN"] = "s3cret" }, "--no-pp");
        Assert.Equal(401, s.Get("/health").Status);
        Assert.Equal(401, s.Get("/health", "wrong").Status);
        Assert.Equal(200, s.Get("/health", "s3cret").Status);
        // The page itself is served without the token.
        Assert.Equal(200, s.Get("/").Status);

        // A cross-site Sec-Fetch-Site header or a foreign Origin gets a 403 even with a valid
        // token. Same-origin requests with the matching localhost Origin pass.
        Assert.Equal((403, "forbidden: cross-site request"), s.Get("/api/settings?multiDevice=1", "s3cret", ("Sec-Fetch-Site", "cross-site")));
        Assert.Equal(403, s.Get("/stop", "s3cret", ("Origin", "http://elsewhere.example")).Status);
        Assert.Equal(200, s.Get("/stop", "s3cret", ("Sec-Fetch-Site", "same-origin"), ("Origin", $"http://localhost:{s.Port}")).Status);
    }

    [Fact]
    public void ExitsOnceTheParentProcessIsGone()
    {
        // A three-second sleep process serves as a short-lived parent.
        using var parent = Process.Start("sleep", "3");
        using var s = Server.Start(null, "--no-pp", "--parent-pid", parent.Id.ToString());
        parent.WaitForExit();
        // The server must exit with code 0 within eight seconds after its parent ends. Its output
        // is added to the failure message.
        Assert.True(s.Proc.WaitForExit(8000), "server outlived its parent:\n" + s.Output);
        Assert.Equal(0, s.Proc.ExitCode);
    }
}
