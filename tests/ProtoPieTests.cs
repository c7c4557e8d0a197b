/*
 * Tests the program's bridge to the node script that ProtoPieConnect starts on a free port; each
 * stdout line of the script is kept as a JSON event and lines are written to its stdin.
 * BridgedServer starts the program against it on the virtual mouse, and Handle sends one line and
 * returns what the program printed in response. The reconnect test starts the script only after
 * the program, then restarts it.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

/// <summary>The ProtoPie Connect stand-in (stubs/protopie-connect/server.js) on a free port.</summary>
internal sealed class ProtoPieConnect : IDisposable
{
    /// <summary>
    /// Found four folders above the test output folder, so it depends on where the tests are built.
    /// </summary>
    private static readonly string Script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/protopie-connect/server.js"));
    private readonly Process _node;
    private readonly List<JsonElement> _events = new();
    private volatile bool _listening;

    public ProtoPieConnect(int port)
    {
        Port = port;
        var psi = new ProcessStartInfo("node") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Script);
        psi.ArgumentList.Add(port.ToString());
        _node = Process.Start(psi)!;
        // Each stdout line must be one JSON document; events are added under a lock because the
        // handler runs on a reader thread.
        _node.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_events) _events.Add(JsonDocument.Parse(e.Data).RootElement); };
        _node.ErrorDataReceived += (_, e) => { if (e.Data?.StartsWith("listening") == true) _listening = true; };
        _node.BeginOutputReadLine();
        _node.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Fails after 15 seconds, or at once if node has exited, instead of hanging.
        while (!_listening) { Assert.True(DateTime.UtcNow < deadline && !_node.HasExited, "stand-in did not start"); Thread.Sleep(20); }
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";
    public List<JsonElement> Events { get { lock (_events) return _events.ToList(); } }

    public void Send(string line) { _node.StandardInput.WriteLine(line); _node.StandardInput.Flush(); }

    /// <summary>The ppMessage ids the bridge emitted from event <paramref name="from"/> on, once <paramref name="count"/> are there.</summary>
    public List<(string Id, string Value)> Messages(int from, int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            // from counts all events, not only ppMessages, so callers take it from Events.Count
            // before acting.
            var got = Events.Skip(from).Where(e => e.GetProperty("event").GetString() == "ppMessage")
                .Select(e => (e.GetProperty("data").GetProperty("messageId").GetString()!, e.GetProperty("data").GetProperty("value").GetString()!)).ToList();
            if (got.Count >= count) return got;
            Assert.True(DateTime.UtcNow < deadline, $"only {got.Count} of {count} ppMessages");
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// Kill throws if node already exited; that is ignored so the process is still awaited and
    /// released.
    /// </summary>
    public void Dispose() { try { _node.Kill(); } catch { } _node.WaitForExit(); _node.Dispose(); }
}

/// <summary>
/// The server as Program.Main starts it, bridged to the stand-in, on the stand-in mouse, under a locale
/// with decimal commas: the messages' numbers have decimal points whatever the locale.
/// </summary>
public sealed class BridgedServer : IDisposable
{
    internal readonly ProtoPieConnect Connect = new(Server.FreePort());
    internal readonly Server Server;

    public BridgedServer()
    {
        // A copy of the hook environment with a German locale, which writes decimal commas.
        Server = Server.Start(new Dictionary<string, string>(Server.OnMouse) { ["LC_ALL"] = "de_DE.UTF-8" }, "--pp-url", Connect.Url);
        // Waits for the first ppMessage, so registration is done before any test sends a line.
        Connect.Messages(0, 1);   // registered
    }

    /// <summary>Sends a line from the stand-in; returns what the server printed while handling it.</summary>
    internal string Handle(string line, string lastLog)
    {
        int from = Server.Output.Length;
        Connect.Send(line);
        Server.WaitFor(lastLog, from);
        // stdout and stderr come through separate pipes, so this pause lets lines not yet read,
        // such as the mouse's, arrive.
        Thread.Sleep(200);
        return Server.Output[from..];
    }

    public void Dispose() { Server.Dispose(); Connect.Dispose(); }
}

public class ProtoPieBridgeTests : IClassFixture<BridgedServer>
{
    private readonly BridgedServer _b;

    public ProtoPieBridgeTests(BridgedServer b) => _b = b;

    [Fact]
    public void RegistersThenPlaysAWaveNamedByTheMessageIdAndAnswersWithTheResult()
    {
        // Registration and its announcement are sent once at connect, so they are read from the
        // fixture's first events.
        var first = _b.Connect.Events.Take(2).Select(e => e.GetProperty("event").GetString() + " " + e.GetProperty("data").ToString()).ToList();
        Assert.Equal(new[] { "ppBridgeApp {\"name\":\"MX Haptics (multi)\"}", "ppMessage {\"messageId\":\"PLUGIN_STARTED\",\"value\":\"MX Haptics (multi)\"}" }, first);

        int from = _b.Connect.Events.Count;
        var printed = _b.Handle("KNOCK 0.5", "[PP] -> [hidpp] OK KNOCK");
        Assert.Contains("[VirtualMouse] hidpp dev=1 setLevel enable=1 level=50\n[VirtualMouse] hidpp dev=1 play wave=0x0C", printed);
        var (id, value) = Assert.Single(_b.Connect.Messages(from, 1));
        Assert.Equal("HAPTIC_RESULT", id);
        Assert.StartsWith("OK KNOCK (0x0C) level=50 count=1", value);

        // The JSON form takes the wave from messageId and intensity from value, 0.25 becoming
        // level=25.
        printed = _b.Handle("{\"messageId\":\"KNOCK\",\"value\":0.25}", "[PP] -> [hidpp] OK KNOCK");
        Assert.Contains("[VirtualMouse] hidpp dev=1 setLevel enable=1 level=25", printed);
    }

    [Fact]
    public void HapticTakesJsonAndDelimitedParameters()
    {
        var printed = _b.Handle("HAPTIC {\"wave\":\"Click\",\"count\":2}", "[PP] -> [hidspec] OK Click");
        // Count 2 is repeat=1; with no pause the retrigger is Click's 20 ms, and the pause of 100
        // below makes it 120 ms.
        Assert.Contains("[VirtualMouse] hidspec play wave=0x1003 intensity=100 repeat=1 retrigger=20ms", printed);

        printed = _b.Handle("HAPTIC Click,0.3,2,100", "[PP] -> [hidspec] OK Click");
        Assert.Contains("[VirtualMouse] hidspec play wave=0x1003 intensity=30 repeat=1 retrigger=120ms", printed);
    }

    [Fact]
    public void IgnoresNoUsableWaveAnUnknownIdAndAWaveHiddenEverywhere()
    {
        int from = _b.Connect.Events.Count;
        Assert.DoesNotContain("[VirtualMouse]", _b.Handle("HAPTIC ,0.5", "[PP] HAPTIC message had no usable waveform."));
        Assert.DoesNotContain("[VirtualMouse]", _b.Handle("SOMETHING_ELSE 1", "[PP] ppMessage id='SOMETHING_ELSE' value='1'"));
        Assert.DoesNotContain("[VirtualMouse]", _b.Handle("Press 1", "[PP] waveform 'Press' is hidden on every backend that knows it — ignored."));
        // None of the three lines sends anything back.
        Assert.Empty(_b.Connect.Events.Skip(from));
    }
}

public class ProtoPieReconnectTests
{
    [Fact]
    public void ConnectsWhenTheStandInStartsLateAndAgainAfterItRestarts()
    {
        int port = Server.FreePort();
        using var s = Server.Start(Server.OnMouse, "--pp-url", $"http://127.0.0.1:{port}");
        // Nothing listens on the port yet, so the first attempt must fail.
        s.WaitFor("[PP] connect failed");
        var late = new ProtoPieConnect(port);
        s.WaitFor("[PP] Connected to ProtoPie Connect");
        late.Messages(0, 1);
        // Later waits start here so the earlier Connected line cannot satisfy them.
        int from = s.Output.Length;
        late.Dispose();
        s.WaitFor("[PP] Disconnected", from);
        using var again = new ProtoPieConnect(port);
        s.WaitFor("[PP] Connected to ProtoPie Connect", from);
        // The new instance's event list starts empty, so its first message shows the program
        // registered again.
        Assert.Equal("PLUGIN_STARTED", again.Messages(0, 1)[0].Id);
    }
}
