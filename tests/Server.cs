/*
 * Starts the built program with dotnet as a child process, capturing stdout and stderr into one
 * buffer, either for a single run returning exit code and text or in serve mode on a free port
 * until disposed. Tests poll that buffer for expected lines and call the HTTP API through one
 * shared client. ConfigBackup saves, deletes and later restores the settings file beside the
 * binary.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The built program (haptic-server-multi.dll, copied beside the tests), run as its user runs it.</summary>
internal sealed class Server : IDisposable
{
    public static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "haptic-server-multi.dll");
    /// <summary>Runs the program on the stand-in mouse, as the README's hook start does.</summary>
    public static readonly Dictionary<string, string> OnMouse =
        new() { ["DOTNET_STARTUP_HOOKS"] = Path.Combine(AppContext.BaseDirectory, "VirtualMouse.dll") };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public readonly Process Proc;
    public readonly int Port;
    private readonly StringBuilder _out;

    private Server(Process proc, int port, StringBuilder output) { Proc = proc; Port = port; _out = output; }

    public string Output { get { lock (_out) return _out.ToString(); } }

    private static Process Launch(IDictionary<string, string>? env, StringBuilder sink, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        psi.ArgumentList.Add(Dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Given variables override the inherited environment; with a null map nothing is added, so
        // no hook is set here.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        // Both streams append whole lines to one builder under its lock, interleaved in arrival
        // order.
        DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (sink) sink.AppendLine(e.Data); };
        p.OutputDataReceived += add;
        p.ErrorDataReceived += add;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>A one-shot run: exit code and everything it printed.</summary>
    public static (int Code, string Out) Run(IDictionary<string, string>? env, params string[] args)
    {
        var sink = new StringBuilder();
        using var p = Launch(env, sink, args);
        // The timed wait fails the test after a minute; the untimed one then waits for the
        // asynchronous readers to finish, so the sink holds all output.
        Assert.True(p.WaitForExit(60_000), "the run did not end");
        p.WaitForExit();
        return (p.ExitCode, sink.ToString());
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick an unused loopback port, released again for the program to
        // bind.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Serve mode on a free port; returns once the HTTP API answers.</summary>
    public static Server Start(IDictionary<string, string>? env, params string[] args)
    {
        int port = FreePort();
        var sink = new StringBuilder();
        var proc = Launch(env, sink, args.Concat(new[] { "--port", port.ToString() }));
        var s = new Server(proc, port, sink);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls for the ready line, failing with the output if the program exits or 30 seconds
        // pass.
        while (!s.Output.Contains("Running. Ctrl+C to quit."))
        {
            Assert.False(proc.HasExited, "server exited:\n" + s.Output);
            Assert.True(DateTime.UtcNow < deadline, "server did not start:\n" + s.Output);
            Thread.Sleep(50);
        }
        return s;
    }

    /// <summary>Waits until what the server printed after <paramref name="from"/> contains <paramref name="text"/>.</summary>
    public void WaitFor(string text, int from = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // from is a character offset into Output, which only grows, so earlier text is not
        // matched.
        while (!Output[from..].Contains(text))
        {
            Assert.True(DateTime.UtcNow < deadline, $"no '{text}' in:\n{Output[from..]}");
            Thread.Sleep(30);
        }
    }

    public (int Status, string Body) Get(string pathAndQuery, string? token = null, params (string Name, string Value)[] headers) => Get(Port, pathAndQuery, token, headers);

    public static (int Status, string Body) Get(int port, string pathAndQuery, string? token = null, params (string Name, string Value)[] headers)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{port}{pathAndQuery}");
        if (token != null) req.Headers.Add("X-Haptics-Token", token);
        foreach (var (name, value) in headers) req.Headers.Add(name, value);
        using var resp = Http.Send(req);
        // Error statuses come back as values, not exceptions, so tests can check 400 and 403
        // bodies.
        return ((int)resp.StatusCode, resp.Content.ReadAsStringAsync().Result);
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes; an exception from a process that already exited is
        // ignored.
        try { if (!Proc.HasExited) Proc.Kill(true); } catch { }
        Proc.WaitForExit();
        Proc.Dispose();
    }
}

/// <summary>Keeps the settings file beside the binary as the test found it.</summary>
internal sealed class ConfigBackup : IDisposable
{
    public static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "haptic-server-multi.config.json");
    /// <summary>
    /// The initializer reads the file before the constructor deletes it, so this holds the state
    /// before the test.
    /// </summary>
    private readonly string? _saved = File.Exists(Path) ? File.ReadAllText(Path) : null;

    public ConfigBackup() => File.Delete(Path);

    public void Dispose()
    {
        // A file that was absent is deleted again instead of keeping the test's settings.
        if (_saved == null) File.Delete(Path); else File.WriteAllText(Path, _saved);
    }
}
