/*
 * Runs a small HTTP control server in front of a fixed list of haptic backends. Start binds an
 * HttpListener to every interface when asked, falling back to localhost if that fails, and then
 * runs a background accept loop that hands each request to HandleRequest on its own task.
 * HandleRequest first applies the loopback-peer, Host, cross-site and optional token checks. It
 * then routes by path to endpoints that play, stop, list, refresh or change settings, or it serves
 * the embedded HTML page whose script calls those same endpoints. Backends are reached only
 * through the list given to the constructor, while persistent options and logging go through the
 * static Settings and Log classes.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Haptics;

/// <summary>
/// One instance owns one listener. Requests are handled on separate thread-pool tasks, so the
/// backends and Settings can be called by several requests at the same moment.
/// </summary>
internal sealed class HttpApi
{
    // =================================================================== HTTP

    private readonly IReadOnlyList<IHapticBackend> _backends;
    /// <summary>
    /// Used for both listener prefixes and echoed in the log lines, the /health text and the state
    /// JSON.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// When true, Start first tries the wildcard prefix and HandleRequest skips the loopback-peer
    /// and Host checks, leaving only the cross-site and token checks.
    /// </summary>
    private readonly bool _bindAll;
    /// <summary>
    /// Null turns the token check off. Otherwise each request outside the page paths must carry
    /// this exact value in the X-Haptics-Token header, compared by plain string inequality.
    /// </summary>
    private readonly string? _apiToken;
    /// <summary>
    /// Null until Start runs. Start may replace it with a fresh instance when the wildcard bind
    /// fails, and Stop stops and closes it without resetting the field.
    /// </summary>
    private HttpListener? _http;

    /// <summary>
    /// Stores the arguments as given, with no validation of the port or the list.
    /// </summary>
    public HttpApi(IReadOnlyList<IHapticBackend> backends, int port, bool bindAll, string? apiToken = null)
    {
        // The backend list is kept as passed, so its order sets the priority of every
        // FirstOrDefault lookup in /haptic auto-routing.
        _backends = backends; _port = port; _bindAll = bindAll; _apiToken = apiToken;
    }

    /// <summary>
    /// Returns false only when the localhost listener fails to start; a failed wildcard bind falls
    /// back instead. It returns as soon as the accept loop is queued, before any request is
    /// handled.
    /// </summary>
    public bool Start()
    {
        _http = new HttpListener();
        // Records whether the wildcard bind succeeded. It decides both whether the localhost
        // attempt runs and whether LAN URLs are printed.
        bool bound = false;
        if (_bindAll)
        {
            // The warning names whether token authentication is active, since without a token
            // anyone on the network can call every endpoint.
            Log.Warn($"--bind-all: the HTTP API is reachable from the whole network" +
                     (_apiToken == null ? " WITHOUT authentication (set HAPTIC_API_TOKEN to require a token)." : " (token auth active)."));
            // LAN binding needs admin or a urlacl; otherwise fall back to localhost.
            try
            {
                // The "+" wildcard matches any Host name on this port, which is what makes the API
                // reachable through the machine's LAN addresses.
                _http.Prefixes.Add($"http://+:{_port}/");
                _http.Start();
                bound = true;
            }
            catch (Exception e)
            {
                // The exception message is logged along with the urlacl command that grants the
                // wildcard reservation for this port.
                Log.Warn($"LAN bind (http://+:{_port}/) failed ({e.Message}); falling back to localhost. " +
                         $"On Windows, run once as admin: netsh http add urlacl url=http://+:{_port}/ user=Everyone");
                // A new listener is used so the localhost attempt does not carry the wildcard
                // prefix that was already added to the failed instance.
                _http = new HttpListener();
            }
        }
        // Reached when bindAll is off or the wildcard bind threw.
        if (!bound)
        {
            // Only the "localhost" host name is registered here, so the listener accepts requests
            // addressed to that name.
            _http.Prefixes.Add($"http://localhost:{_port}/");
            // On failure the method returns false with no accept loop started, and _http keeps the
            // listener that did not start.
            try { _http.Start(); }
            catch (Exception e) { Log.Err($"HTTP listener start failed: {e.Message}"); return false; }
        }

        // These lines only print URLs; the listener is already running at this point.
        Log.Info($"HTTP listening on port {_port}. Open the UI:");
        Log.Info($"    http://localhost:{_port}/");
        // LAN addresses are printed only after a successful wildcard bind. LanIPs can yield none,
        // in which case only the localhost URL appears.
        if (bound) foreach (string ip in LanIPs()) Log.Info($"    http://{ip}:{_port}/   (LAN)");
        // The sample call uses the same query names that the /haptic branch parses: wave,
        // intensity, count and pause.
        Log.Info($"API: curl \"http://localhost:{_port}/haptic?wave=KNOCK&intensity=1&count=3&pause=50\"");

        // The loop's task is discarded, so nothing awaits it. It ends when the listener stops
        // listening or when GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            // IsListening is re-checked on each pass, because Stop leaves _http set and only the
            // listener's state ends the loop.
            while (_http != null && _http.IsListening)
            {
                // Declared outside the try so the context received inside it can be passed to the
                // handler after it.
                HttpListenerContext ctx;
                // Once Stop closes the listener, the pending wait fails. The catch logs a warning
                // only while the listener still reports listening, so an ordinary shutdown exits
                // silently, and any failure ends the loop for good.
                try { ctx = await _http.GetContextAsync(); }
                catch (Exception e) { var h = _http; if (h != null && h.IsListening) Log.Warn($"GetContext: {e.Message}"); break; }
                // Each request gets its own task, so a slow backend play does not hold up
                // accepting the next connection. Because of this, several HandleRequest calls can
                // overlap.
                _ = Task.Run(() => HandleRequest(ctx));
            }
        });
        // The listener is running and the accept loop has been queued.
        return true;
    }

    /// <summary>
    /// Stops and closes the listener. Before Start, _http is null and the call does nothing.
    /// </summary>
    public void Stop()
    {
        // Stop makes the accept loop's pending wait fail, which ends that loop. Any exception
        // thrown here is swallowed.
        try { _http?.Stop(); _http?.Close(); } catch { }
    }

    // ------------------------------------------------------------- routing

    private void HandleRequest(HttpListenerContext ctx)
    {
        // Times the whole request, including a synchronous backend Play, and reports it as proc=
        // in the response log line.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Used only in log text; "?" stands in when the endpoint is not available.
        string client = ctx.Request.RemoteEndPoint?.ToString() ?? "?";
        // AbsolutePath excludes the query. Routing lowercases it, but the quiet, page and
        // response-logging checks compare it as sent, so "/UI" reaches the page branch yet is not
        // exempt as a page from the cross-site and token checks.
        string path = ctx.Request.Url?.AbsolutePath ?? "/";
        // Query keeps its leading "?", so it can be appended straight after the path in the
        // request log line.
        string query = ctx.Request.Url?.Query ?? "";
        // Holds the parsed query values that the branches read, several of them under a long name
        // and a one-letter alias.
        var q = ctx.Request.QueryString;
        // Starts as 200; the rejection, error and individual branches overwrite it.
        int status = 200;
        // Assigned on every switch path and in the catch, so it is always set by the time the
        // response is written.
        string body;
        // Suppresses both the request and the response log lines for the two paths the page polls:
        // /api/log about every 1.2 s and /api/state every 5 s.
        bool quiet = path is "/api/log" or "/api/state";          // chatty UI polls, skip HTTP args logging
        if (!quiet) Log.Info($"HTTP <- {client} {ctx.Request.HttpMethod} {path}{query}");
        // Defaults to plain text; the page, state, log and settings branches switch it to HTML or
        // JSON.
        string ctype = "text/plain; charset=utf-8";

        // ---- host lockdown (DNS-rebinding defense) ----
        // (a) Only honor clean loopback requests when NOT bound to all interfaces.
        // Each rejection records WHY in rejReason, which is sent back as plain text.
        string? rejReason = null;
        // The peer and Host checks run only for a localhost binding, where any non-loopback
        // traffic is unexpected.
        if (!_bindAll)
        {
            // RemoteEndPoint may be null. A null peer skips the peer test and falls through to the
            // Host test.
            var peer = ctx.Request.RemoteEndPoint;
            if (peer != null && !IPAddress.IsLoopback(peer.Address)) { status = 403; rejReason = "forbidden: remote access is disabled (start with --bind-all to allow it)"; Log.Warn($"HTTP <- {client} REJECTED (non-loopback peer on a localhost bind) {path}"); }
            // DNS rebinding check: browser requests must carry a loopback Host header.
            else if (!IsLoopbackHost(ctx.Request.Url?.Host)) { status = 403; rejReason = "forbidden: unexpected Host header"; Log.Warn($"HTTP <- {client} REJECTED (Host '{ctx.Request.UserHostName}' is not loopback) {path}"); }
        }
        // (b) A foreign web page may link to the panel but not drive the API: browsers mark its
        // requests with Sec-Fetch-Site, or with an Origin that is not this server's.
        string? site = ctx.Request.Headers["Sec-Fetch-Site"], origin = ctx.Request.Headers["Origin"];
        // The page and favicon skip the cross-site and token checks so that a browser can load the
        // UI. The page's script then attaches the token to its API calls.
        bool page = path is "/" or "/ui" or "/favicon.ico";
        if (rejReason == null && !page && (site is "cross-site" or "same-site" || (origin != null && origin != $"http://{ctx.Request.UserHostName}")))
        { status = 403; rejReason = "forbidden: cross-site request"; Log.Warn($"HTTP <- {client} REJECTED (cross-site request: Origin '{origin}', Sec-Fetch-Site '{site}') {path}"); }
        // (c) Optional shared-secret token, required on every path but the page itself when set;
        // the page's script sends it with each request.
        if (rejReason == null && _apiToken != null && !page && ctx.Request.Headers["X-Haptics-Token"] != _apiToken)
        { status = 401; rejReason = "unauthorized: missing or invalid X-Haptics-Token"; Log.Warn($"HTTP <- {client} REJECTED (bad or missing API token) {path}"); }
        // Any rejection is answered here with its reason text and stops the request, so it never
        // reaches routing or the timed response log line at the end.
        if (rejReason != null)
        {
            // The reason text is sent as UTF-8 plain text with the 401 or 403 status chosen above.
            byte[] denyData = Encoding.UTF8.GetBytes(rejReason);
            // Closing the output stream completes the response. If the client has already gone,
            // the write throws and is only logged.
            try { ctx.Response.StatusCode = status; ctx.Response.ContentType = "text/plain; charset=utf-8";
                  ctx.Response.OutputStream.Write(denyData, 0, denyData.Length); ctx.Response.OutputStream.Close(); }
            catch (Exception e) { Log.Warn($"Response write: {e.Message}"); }
            // Returning here skips the stopwatch log, so only the REJECTED warning records a
            // rejected request.
            return;
        }

        // Any exception from a branch or a backend call is turned into a 500 whose body is the
        // exception message, with the full exception logged.
        try
        {
            // Route matching ignores case: "/HAPTIC" is handled like "/haptic".
            switch (path.ToLowerInvariant())
            {
                // Both paths serve the same embedded HTML page.
                case "/":
                case "/ui":
                    // Switches the response to HTML for the page only; every other branch keeps
                    // its own content type.
                    ctype = "text/html; charset=utf-8";
                    body = UiPage;
                    break;
                // The favicon request gets 204 with an empty body, so no file is needed.
                case "/favicon.ico":
                    status = 204; body = "";
                    break;
                // Returns the same snapshot that the settings endpoint returns after applying
                // changes.
                case "/api/state":
                    // The state snapshot is JSON, unlike the plain-text default.
                    ctype = "application/json; charset=utf-8";
                    body = StateJson();
                    break;
                case "/api/log":
                    ctype = "application/json; charset=utf-8";
                    // A missing or non-numeric "since" becomes -1, which is also the value the
                    // page sends on its first poll.
                    long since = long.TryParse(q["since"], out long parsedSince) ? parsedSince : -1;
                    // The returned last value is sent back to the client as "next", and the client
                    // passes it as "since" on its next poll, so each poll asks only for newer
                    // lines.
                    var (last, lines) = Log.Since(since);
                    // The JSON has the shape {"next": …, "lines": […]}, which is what the page's
                    // log poller reads.
                    body = JsonSerializer.Serialize(new { next = last, lines });
                    break;
                // A plain GET changes settings. Each query key is optional, and absent keys leave
                // their setting unchanged.
                case "/api/settings":
                    // Only the values "1" and "true" trigger a reset.
                    string? resetQ = q["reset"];
                    // When reset is requested, every other key in the request is ignored and Save
                    // is not called on this branch.
                    if (resetQ is "1" or "true") Settings.ResetDefaults();
                    else
                    {
                        // A present multiDevice with "1", "true" or "on" turns the option on. Any
                        // other present value, including "0", turns it off.
                        string? multiQ = q["multiDevice"];
                        if (multiQ != null) Settings.MultiDevice = multiQ is "1" or "true" or "on";
                        // Parsing uses the invariant culture, so "0.5" is read the same way on any
                        // locale. Out-of-range values are clamped: intensity=1.7 stores 1.
                        if (double.TryParse(q["intensity"], NumberStyles.Float, CultureInfo.InvariantCulture, out double pi)) Settings.DefaultIntensity = Math.Clamp(pi, 0, 1);
                        // The count is clamped to 1..100, so count=0 stores 1 and count=500 stores
                        // 100. A value such as "2.5" fails integer parsing and leaves the count
                        // unchanged.
                        if (int.TryParse(q["count"], out int pc)) Settings.DefaultCount = Math.Clamp(pc, 1, 100);
                        // The pause is in milliseconds and clamped to 0..10000, so pause=-5 stores
                        // 0.
                        if (double.TryParse(q["pause"], NumberStyles.Float, CultureInfo.InvariantCulture, out double pp)) Settings.DefaultPause = Math.Clamp(pp, 0, 10000);
                        // A null value means the key was absent, and only a present key changes
                        // visibility.
                        string? hideQ = q["hide"];
                        // The value is the "backend:name" spec that the page builds. Hide runs
                        // before unhide, so if one request names the same spec in both, the unhide
                        // is applied last.
                        if (hideQ != null) Settings.SetHidden(hideQ, true);
                        string? unhideQ = q["unhide"];
                        if (unhideQ != null) Settings.SetHidden(unhideQ, false);
                        // Runs on every non-reset request, even when no key was recognised.
                        Settings.Save();
                        // The log line reports the values after clamping, not the raw query
                        // values.
                        Log.Info($"Settings updated & saved: multiDevice={Settings.MultiDevice} " +
                                 $"defaults(intensity={Settings.DefaultIntensity:0.00} count={Settings.DefaultCount} pause={Settings.DefaultPause})");
                    }
                    // The reply is the full state, letting the caller see the stored values after
                    // clamping.
                    ctype = "application/json; charset=utf-8";
                    body = StateJson();
                    break;
                // A plain-text listing of every backend, whether ready or not. Hidden waveforms
                // are still listed, with a "(hidden)" marker.
                case "/waveforms":
                {
                    // Braces give this case its own scope for the local builder.
                    var sb = new StringBuilder();
                    // Backends appear in list order, the same order auto-routing tries them.
                    foreach (IHapticBackend b in _backends)
                    {
                        // Each backend gets a header line showing its ready flag.
                        sb.AppendLine($"== {b.Name} (ready={b.Ready}) ==");
                        // Ids are written as four uppercase hex digits, for example 5 → 0x0005 and
                        // 300 → 0x012C.
                        foreach ((ushort id, string name) in b.GetWaveforms())
                            sb.AppendLine($"0x{id:X4}  {name}{(Settings.IsHidden(b.Name, name) ? "  (hidden)" : "")}");
                    }
                    // TrimEnd drops the newline left by the last AppendLine.
                    body = sb.ToString().TrimEnd();
                    break;
                }
                // Builds one line per backend plus a final port line, and calls GetWaveforms only
                // to count its entries.
                case "/health":
                    // The port line is appended after the joined backend lines, so it is always
                    // last.
                    body = string.Join("\n", _backends.Select(b => $"{b.Name}: ready={b.Ready} waveforms={b.GetWaveforms().Count}")) + $"\nport={_port}";
                    break;
                // Refresh runs synchronously on every backend in list order, and their returned
                // messages are joined line by line.
                case "/rediscover":
                    // Each backend's Refresh message becomes one line of the reply.
                    body = string.Join("\n", _backends.Select(b => b.Refresh()));
                    break;
                // Stops playback either on the named backend or on every ready backend.
                case "/stop":
                {
                    // "backend" takes precedence over the one-letter "b" when both are present.
                    string? sel = q["backend"] ?? q["b"];
                    // A name is matched case-insensitively and regardless of the ready flag. With
                    // no name, only ready backends are stopped.
                    var targets = (sel != null
                        ? _backends.Where(b => b.Name.Equals(sel, StringComparison.OrdinalIgnoreCase))
                        : _backends.Where(b => b.Ready)).ToList();
                    // ToList makes every StopPlayback call happen here. Each success flag is
                    // discarded, so the status stays 200 even when a stop reports failure.
                    var msgs = targets.Select(b => { var (_, m) = b.StopPlayback(); return $"[{b.Name}] {m}"; }).ToList();
                    // With nothing matched, the reply says so, still with status 200.
                    body = msgs.Count > 0 ? string.Join("\n", msgs) : "no matching backend";
                    break;
                }
                // Parses and clamps the play parameters, chooses a backend, checks visibility, and
                // then calls Play once.
                case "/haptic":
                {
                    // An absent wave becomes the empty string and still goes through routing.
                    string wave = q["wave"] ?? q["w"] ?? "";
                    // ParseD returns the fallback when the value is missing or unparsable, and the
                    // clamp applies afterwards: intensity=abc gives 1.0, intensity=2 gives 1.
                    double intensity = Math.Clamp(ParseD(q["intensity"] ?? q["i"], 1.0), 0, 1);
                    // The count is parsed as a double, truncated, then clamped: count=2.9 gives 2
                    // and count=0 gives 1.
                    int count = Math.Clamp((int)ParseD(q["count"] ?? q["c"], 1), 1, 100);
                    // The pause defaults to 0 and is clamped to 0..10000 ms, matching the settings
                    // endpoint.
                    double pause = Math.Clamp(ParseD(q["pause"] ?? q["p"], 0), 0, 10000);
                    // The duration is clamped to 0..60000 ms, and the value 0 also decides which
                    // routing path is used below.
                    double duration = Math.Clamp(ParseD(q["duration"] ?? q["d"], 0), 0, 60000);   // play duration ms (0 = backend default)
                    // Present only when the caller pins a backend, which bypasses auto-routing.
                    string? sel = q["backend"] ?? q["b"];             // explicit backend override

                    // Logs the values after parsing and clamping, so a request with intensity=5
                    // shows intensity=1 here.
                    Log.Info($"     parsed wave='{wave}' intensity={intensity} count={count} pause={pause} duration={duration} backend={sel ?? "auto"}");
                    // Stays null when no backend fits, which leads to the 400 or 403 reply below.
                    IHapticBackend? target;
                    // An explicit backend is matched by name only. Visibility is checked after the
                    // lookup, and readiness is left to Play.
                    if (sel != null)
                    {
                        // The lookup ignores case and readiness, so an offline backend can still
                        // be chosen here.
                        target = _backends.FirstOrDefault(b => b.Name.Equals(sel, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (duration > 0)
                    {
                        // Prefer a ready backend that supports a play duration and owns the
                        // waveform; fall through if none is available.
                        target = _backends.FirstOrDefault(b => b.Ready && b.Caps.Duration
                                 && b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave));
                        // When no duration-capable backend fits, the usual order follows: first a
                        // ready backend that knows the wave and shows it, then any backend that
                        // knows and shows it, even an offline one.
                        target ??= _backends.FirstOrDefault(b => b.Ready && b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave))
                                ?? _backends.FirstOrDefault(b => b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave));
                    }
                    else
                    {
                        // Auto: first ready backend that owns this waveform AND has it visible
                        target = _backends.FirstOrDefault(b => b.Ready && b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave))
                                ?? _backends.FirstOrDefault(b => b.KnowsWave(wave) && !Settings.IsHidden(b.Name, wave));
                    }
                    // Reached when the named backend does not exist, or when no backend fit the
                    // auto-routing rules.
                    if (target == null)
                    {
                        // Hidden only counts when no backend at all can play it.
                        if (sel == null && _backends.Any(b => b.KnowsWave(wave)))
                        {
                            // This applies only when auto-routing found nothing even though some
                            // backend knows the wave. Because the last fallback ignores readiness,
                            // that means every backend knowing the wave has it hidden.
                            status = 403;
                            body = $"waveform '{wave}' is hidden on every backend that knows it — enable it in the web UI settings";
                            break;
                        }
                        // 400 covers both an unknown wave under auto-routing and an unknown
                        // backend name. The latter reply lists the available names.
                        status = 400;
                        body = sel == null
                            ? $"no backend knows wave '{wave}' — see /waveforms"
                            : $"unknown backend '{sel}' (available: {string.Join(", ", _backends.Select(b => b.Name))})";
                        break;
                    }
                    // With an explicit backend the name lookup ignored visibility, so the hidden
                    // check is made here instead.
                    if (sel != null && Settings.IsHidden(target.Name, wave))
                    {
                        status = 403;
                        body = $"waveform '{wave}' is hidden on backend '{target.Name}' — enable it in the web UI settings";
                        break;
                    }
                    // Play receives the clamped values, and its success flag alone decides between
                    // 200 and 400.
                    var (ok, msg) = target.Play(wave, intensity, count, pause, duration);
                    // A failure reported by the backend maps to 400, not 500. Only thrown
                    // exceptions become 500.
                    status = ok ? 200 : 400;
                    // The reply is prefixed with the name of the backend that handled the play,
                    // which matters when auto-routing picked it.
                    body = $"[{target.Name}] {msg}";
                    // If a duration was requested but the target can't honor it, say so.
                    if (ok && duration > 0 && !target.Caps.Duration)
                        body += " | note: duration ignored (backend/device doesn't support Play Duration)";
                    // A note is appended when a nonzero duration went to a backend whose Caps do
                    // not include duration.
                    break;
                }
                // Any unrecognised path gets this usage text with status 200, listing each backend
                // and its ready flag.
                default:
                    body = "haptic-server-multi\nGET /haptic?wave=<name|0xID>&intensity=0..1&count=N&pause=ms[&backend=hidpp|winrt]\nGET /waveforms\nGET /health\nGET /rediscover\nbackends: " +
                           string.Join(", ", _backends.Select(b => $"{b.Name}(ready={b.Ready})"));
                    break;
            }
        }
        catch (Exception e) { status = 500; body = "error: " + e.Message; Log.Err("Handler: " + e); }

        // The body is encoded as UTF-8 for every route, including the empty 204 favicon reply.
        byte[] data = Encoding.UTF8.GetBytes(body);
        // Status and content type are set before the first write, because writing to the output
        // stream sends the headers.
        try { ctx.Response.StatusCode = status; ctx.Response.ContentType = ctype;
              ctx.Response.OutputStream.Write(data, 0, data.Length); ctx.Response.OutputStream.Close(); }
        catch (Exception e) { Log.Warn($"Response write: {e.Message}"); }
        // Stops the timer after the response has been written, so the time includes writing it.
        sw.Stop();
        // Quiet paths skip the response line, just as they skipped the request line.
        if (!quiet)
        {
            // For the page and settings paths only the content type and byte count are logged
            // instead of the body, and newlines in other bodies become "|" so each response takes
            // one log line.
            string logged = path is "/" or "/ui" or "/api/settings"
                ? $"{ctype}, {data.Length}B"
                : body.Replace('\n', '|');
            // A logged body of 301 or more characters is cut to its first 300, followed by "…".
            if (logged.Length > 300) logged = logged[..300] + "…";
            // Reports the status, the elapsed milliseconds and the shortened body.
            Log.Info($"HTTP -> {status} proc={sw.ElapsedMilliseconds}ms | {logged}");
        }
    }

    // ---------------------------------------------------------------- util

    private static double ParseD(string? s, double f) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : f;

    // A request's Host header should be loopback when we only bind localhost. Host is
    // attacker-controlled (DNS rebinding points a name we control at 127.0.0.1), so
    // checking it alongside the peer address kills the rebind.
    private static bool IsLoopbackHost(string? host)
        => host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]";

    /// <summary>
    /// Builds the JSON snapshot read by the page script. It holds each backend's flags,
    /// capabilities and waveform list, together with the hidden entries, defaults, port, OS, and
    /// the log and config file names. It is rebuilt on every call, so GetWaveforms runs for each
    /// backend on each state request.
    /// </summary>
    private string StateJson()
    {
        // ToArray materialises the backend objects here, so every backend is queried once before
        // serialisation. Waveform ids use the same 0x plus four hex digits form as /waveforms.
        var backs = _backends.Select(b => new
        {
            name = b.Name, ready = b.Ready, status = b.Status, deviceCount = b.DeviceCount,
            caps = new { intensity = b.Caps.Intensity, duration = b.Caps.Duration, count = b.Caps.Count, pause = b.Caps.Pause },
            waves = b.GetWaveforms().Select(w => new { id = $"0x{w.Id:X4}", name = w.Name }).ToArray()
        }).ToArray();
        // Global "hidden" list holds `backend:name` entries (scoped hide).
        return JsonSerializer.Serialize(new
        {
            os = Environment.OSVersion.Platform.ToString(), port = _port, prefer = Settings.Prefer,
            multiDevice = Settings.MultiDevice, hidden = Settings.HiddenSnapshot(),
            logFile = Path.GetFileName(Log.FilePath), configFile = Path.GetFileName(Settings.ConfigPath),
            defaults = new { intensity = Settings.DefaultIntensity, count = Settings.DefaultCount, pause = Settings.DefaultPause },
            backends = backs
        });
    }

    /// <summary>
    /// Collects the host's non-loopback IPv4 addresses, resolved from its own host name, for
    /// printing LAN URLs. Any failure in the lookup yields an empty result.
    /// </summary>
    private static IEnumerable<string> LanIPs()
    {
        // Filled inside the try, so a lookup failure still returns whatever was added before it,
        // possibly nothing.
        var ips = new List<string>();
        // Host-name resolution can throw, and the empty catch lets Start continue with fewer or no
        // LAN URLs.
        try
        {
            // Only IPv4 addresses are kept, so IPv6 LAN addresses are never printed.
            foreach (var addr in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                    ips.Add(addr.ToString());
        } catch { }
        // Distinct drops repeated address strings, so each LAN URL is printed once.
        return ips.Distinct();
    }

    // ---------------------------------------------------------------- browser UI

    private const string UiPage = """
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>MX Haptics</title>
<style>
  :root{
    --bg:#0f1115; --panel:#171a21; --panel2:#1e222b; --line:#2a2f3a;
    --fg:#e6e9ef; --muted:#98a2b3; --accent:#6ea8fe; --accent2:#4c7dff;
    --ok:#3ddc97; --off:#5b6472; --warn:#ffb454; --err:#ff6b6b;
    --radius:12px;
  }
  *{box-sizing:border-box}
  body{margin:0;background:var(--bg);color:var(--fg);
    font:14px/1.5 -apple-system,BlinkMacSystemFont,"Segoe UI",Roboto,Helvetica,Arial,sans-serif}
  header{display:flex;align-items:center;gap:14px;padding:14px 20px;
    border-bottom:1px solid var(--line);background:var(--panel);position:sticky;top:0;z-index:5}
  header h1{font-size:16px;margin:0;font-weight:650;letter-spacing:.2px}
  .sub{color:var(--muted);font-size:12px}
  .spacer{flex:1}
  .badges{display:flex;gap:8px;flex-wrap:wrap}
  .badge{display:inline-flex;align-items:center;gap:6px;padding:4px 9px;border:1px solid var(--line);
    border-radius:999px;background:var(--panel2);font-size:12px}
  .dot{width:8px;height:8px;border-radius:50%;background:var(--off)}
  .dot.on{background:var(--ok);box-shadow:0 0 8px var(--ok)}
  main{max-width:1080px;margin:0 auto;padding:20px;display:grid;
    grid-template-columns:1.3fr 1fr;gap:18px}
  @media(max-width:820px){main{grid-template-columns:1fr}}
  .card{background:var(--panel);border:1px solid var(--line);border-radius:var(--radius);padding:18px}
  .card h2{margin:0 0 14px;font-size:13px;text-transform:uppercase;letter-spacing:.6px;color:var(--muted)}
  label{display:block;font-size:12px;color:var(--muted);margin:12px 0 5px}
  select,input[type=number],input[type=text]{width:100%;padding:9px 10px;background:var(--panel2);
    color:var(--fg);border:1px solid var(--line);border-radius:9px;font-size:14px}
  .row{display:flex;gap:12px}.row>div{flex:1}
  input[type=range]{width:100%;accent-color:var(--accent)}
  .rngrow{display:flex;align-items:center;gap:10px}
  .rngrow output{min-width:44px;text-align:right;color:var(--fg);font-variant-numeric:tabular-nums}
  button{cursor:pointer;border:1px solid var(--line);background:var(--panel2);color:var(--fg);
    border-radius:9px;padding:9px 14px;font-size:14px;transition:.12s}
  button:hover{border-color:var(--accent)}
  button.primary{background:var(--accent2);border-color:var(--accent2);color:#fff;font-weight:600;
    width:100%;padding:12px;margin-top:16px;font-size:15px}
  button.primary:hover{filter:brightness(1.08)}
  .chips{display:flex;flex-wrap:wrap;gap:7px;margin-top:10px}
  .chipgrp{margin-top:10px}
  .chipgrp .glbl{font-size:11px;color:var(--muted);text-transform:uppercase;letter-spacing:.5px;
    margin:4px 0 6px;display:flex;align-items:center;gap:6px}
  .chipgrp .glbl:after{content:"";flex:1;height:1px;background:var(--line)}
  .chipgrp .chips{margin-top:0}
  .chip{padding:5px 10px;border-radius:999px;font-size:12px;background:var(--panel2);
    border:1px solid var(--line)}
  .chip:hover{border-color:var(--accent);color:var(--accent)}
  .chip.off{opacity:.4;text-decoration:line-through}
  .chip.off:hover{opacity:.7}
  input:disabled{opacity:.35;cursor:not-allowed}
  label.dim,.rngrow.dim{opacity:.35}
  .result{margin-top:12px;padding:10px;border-radius:9px;background:var(--panel2);
    border:1px solid var(--line);font-family:ui-monospace,SFMono-Regular,Menlo,monospace;
    font-size:12px;white-space:pre-wrap;word-break:break-word;min-height:20px;color:var(--muted)}
  .result.ok{color:var(--ok);border-color:#20452f}
  .result.err{color:var(--err);border-color:#4a2626}
  .toggle{display:flex;align-items:center;gap:10px;margin:6px 0}
  .switch{position:relative;width:42px;height:24px;flex:none}
  .switch input{opacity:0;width:0;height:0}
  .slider{position:absolute;inset:0;background:var(--off);border-radius:999px;transition:.15s}
  .slider:before{content:"";position:absolute;width:18px;height:18px;left:3px;top:3px;background:#fff;
    border-radius:50%;transition:.15s}
  .switch input:checked+.slider{background:var(--accent2)}
  .switch input:checked+.slider:before{transform:translateX(18px)}
  .hint{font-size:11px;color:var(--muted);margin-top:4px}
  .logwrap{grid-column:1/-1}
  .logbar{display:flex;align-items:center;gap:10px;margin-bottom:10px}
  #log{height:280px;overflow:auto;background:#0b0d11;border:1px solid var(--line);border-radius:9px;
    padding:10px;font-family:ui-monospace,SFMono-Regular,Menlo,monospace;font-size:11.5px;line-height:1.55}
  #log .l{white-space:pre-wrap;word-break:break-word}
  #log .WARN{color:var(--warn)} #log .ERR{color:var(--err)} #log .INFO{color:#aeb6c2}
  .mini{font-size:12px;color:var(--muted)}
  a{color:var(--accent)}
</style>
</head>
<body>
<header>
  <h1>MX Haptics <span class="sub" id="sub"></span></h1>
  <div class="spacer"></div>
  <div class="badges" id="badges"></div>
</header>

<main>
  <section class="card">
    <h2>Play</h2>
    <label>Backend</label>
    <select id="backend"></select>
    <label>Waveform</label>
    <select id="wave"></select>
    <div id="chips"></div>

    <label>Intensity <span class="mini" id="intv"></span></label>
    <div class="rngrow">
      <input type="range" id="intensity" min="0" max="100" step="1">
      <output id="intout"></output>
    </div>
    <div class="hint" id="inthint"></div>

    <div class="row">
      <div><label id="countlbl">Count</label><input type="number" id="count" min="1" value="1"></div>
      <div><label id="pauselbl">Pause (ms)</label><input type="number" id="pause" min="0" value="0"></div>
      <div><label id="durationlbl">Duration (ms)</label><input type="number" id="duration" min="0" value="0" title="0 = play the waveform's natural length"></div>
    </div>
    <div class="hint" id="capshint"></div>

    <div style="display:flex;gap:10px;align-items:stretch">
      <button class="primary" id="play" style="flex:1">▶ Play</button>
      <button id="stopdev" title="Halt ongoing playback on the device (spec Stop / WinRT StopFeedback)" style="margin-top:16px">■ Stop</button>
    </div>
    <div class="result" id="result">Ready.</div>
  </section>

  <section class="card">
    <h2>Settings &amp; devices</h2>
    <div class="toggle">
      <label class="switch" style="margin:0"><input type="checkbox" id="multi"><span class="slider"></span></label>
      <div>Multi-device mode <span class="mini">(experimental)</span>
        <div class="hint">Off: play only the first device. On: fire every discovered haptic device at once.</div>
      </div>
    </div>

    <label>Defaults for new plays</label>
    <div class="row">
      <div><label class="mini">Intensity %</label><input type="number" id="dInt" min="0" max="100"></div>
      <div><label class="mini">Count</label><input type="number" id="dCount" min="1"></div>
      <div><label class="mini">Pause</label><input type="number" id="dPause" min="0"></div>
    </div>
    <button id="saveDefaults" style="margin-top:12px;width:100%">Save defaults</button>

    <div style="margin-top:16px;display:flex;gap:10px">
      <button id="rediscover" style="flex:1">↻ Rediscover devices</button>
      <button id="resetdefaults" title="Restore multi-device, defaults, prefer and hidden waveforms to their built-in values">↺ Reset to defaults</button>
    </div>
    <div class="result" id="devinfo" style="margin-top:12px"></div>

    <label style="margin-top:16px">Visible waveforms <span class="mini">(per backend — click to hide / show; hidden ones are blocked for that backend)</span></label>
    <div id="hidewaves"></div>

    <div class="hint" id="preferhint" style="margin-top:10px"></div>
  </section>

  <section class="card logwrap">
    <h2>Debug / test</h2>
    <div class="row" style="align-items:flex-end;flex-wrap:wrap">
      <div style="max-width:130px"><label>Step gap (ms)</label><input type="number" id="tgap" min="50" value="500"></div>
      <div style="max-width:130px"><label>Sweep steps</label><input type="number" id="tsteps" min="2" max="20" value="10"></div>
      <div style="display:flex;gap:10px;flex:none">
        <button id="testall">▶ Test all waveforms</button>
        <button id="sweep">▶ Intensity sweep</button>
        <button id="stoptest" disabled>■ Stop</button>
      </div>
    </div>
    <div class="hint">Test-all plays every waveform of the selected source in turn. Sweep ramps the selected waveform 0→100% intensity. Both use the current backend selection.</div>
    <div class="result" id="testout" style="margin-top:12px">Idle.</div>
  </section>

  <section class="card logwrap">
    <h2>Log</h2>
    <div class="logbar">
      <button id="pauselog">⏸ Pause</button>
      <button id="clearlog">Clear</button>
      <span class="mini" id="logstat"></span>
      <div class="spacer" style="flex:1"></div>
      <span class="mini">file: <span id="logfile"></span></span>
    </div>
    <div id="log"></div>
  </section>
</main>

<script>
const $ = s => document.querySelector(s);
let state = null, sinceSeq = -1, logPaused = false, autoscroll = true;
let hiddenSet = new Set();   // per-backend keys: "backend:NAME"
const normWave = s => s.trim().replaceAll(' ','_').toUpperCase();
const hideKey = (backend,name) => backend.toLowerCase()+':'+normWave(name);
const visible = g => g.waves.filter(w => !hiddenSet.has(hideKey(g.name,w.name)));

// With HAPTIC_API_TOKEN set, every call carries the token; a 401 asks for it again.
let apiToken = sessionStorage.getItem('apiToken') || '';
async function apiFetch(u){
  const sent = apiToken;
  let r = await fetch(u, {headers:{'X-Haptics-Token':sent}});
  if(r.status===401){
    if(sent===apiToken){ apiToken = prompt('API token (HAPTIC_API_TOKEN):') || ''; sessionStorage.setItem('apiToken', apiToken); }
    r = await fetch(u, {headers:{'X-Haptics-Token':apiToken}});
  }
  return r;
}
async function getJSON(u){ const r = await apiFetch(u); return r.json(); }
async function getText(u){ const r = await apiFetch(u); return {ok:r.ok, text:await r.text()}; }

function waveSource(){
  const b = $('#backend').value;
  if(!state) return [];
  if(b === 'auto'){
    // union of ready backends, keep backend grouping
    return state.backends.filter(x=>x.ready);
  }
  return state.backends.filter(x=>x.name===b);
}

function fillWaves(){
  const groups = waveSource();
  const sel = $('#wave'); const prev = sel.value; sel.innerHTML='';
  const chips = $('#chips'); chips.innerHTML='';
  let first=null;
  for(const g of groups){
    const ws = visible(g);
    if(!ws.length) continue;
    const og = document.createElement('optgroup'); og.label = g.name+(g.ready?'':' (offline)');
    for(const w of ws){
      const o=document.createElement('option'); o.value=w.name; o.textContent=w.name;
      og.appendChild(o); if(first===null) first=w.name;
    }
    sel.appendChild(og);
    // One chip group per backend, with a labelled divider (matters in Auto mode,
    // where several backends' waveforms would otherwise blur together).
    const grp=document.createElement('div'); grp.className='chipgrp';
    if(groups.length>1){
      const lbl=document.createElement('div'); lbl.className='glbl'; lbl.textContent=g.name;
      grp.appendChild(lbl);
    }
    const row=document.createElement('div'); row.className='chips';
    for(const w of ws){
      const c=document.createElement('span'); c.className='chip'; c.textContent=w.name;
      c.title='Play via '+g.name;
      // A chip belongs to a backend group — clicking it plays via THAT backend,
      // never auto-routing (so winrt-group chips really go through winrt).
      c.onclick=()=>{ sel.value=w.name; play(w.name, g.name); }; row.appendChild(c);
    }
    grp.appendChild(row); chips.appendChild(grp);
  }
  const savedW = localStorage.getItem('wave');
  const wantW = prev || savedW || first;
  if(wantW && [...sel.options].some(o=>o.value===wantW)) sel.value=wantW; else if(first) sel.value=first;
}

function fillBackends(){
  const sel=$('#backend'); const prev=sel.value; sel.innerHTML='';
  const auto=document.createElement('option'); auto.value='auto'; auto.textContent='Auto (route by waveform)';
  sel.appendChild(auto);
  for(const b of state.backends){
    const o=document.createElement('option'); o.value=b.name;
    o.textContent=`${b.name}${b.ready?'':' — offline'}${b.deviceCount>1?` (${b.deviceCount} devices)`:''}`;
    sel.appendChild(o);
  }
  // Restore last-used backend (fall back to Auto if it's currently offline).
  const saved = localStorage.getItem('backend');
  let want = prev || saved || 'auto';
  if(!prev && want!=='auto'){ const bk=state.backends.find(x=>x.name===want); if(bk && !bk.ready) want='auto'; }
  if([...sel.options].some(o=>o.value===want)) sel.value=want;
}

function renderBadges(){
  const el=$('#badges'); el.innerHTML='';
  for(const b of state.backends){
    const d=document.createElement('span'); d.className='badge';
    d.innerHTML=`<span class="dot ${b.ready?'on':''}"></span>${b.name}`+
      (b.deviceCount?` <span class="mini">×${b.deviceCount}</span>`:'');
    el.appendChild(d);
  }
}

function applyIntensityHint(){
  const b=$('#backend').value;
  const persistent = b==='hidpp' || b==='mac-ble';
  $('#inthint').textContent = persistent
    ? 'This backend stores intensity as a persistent device level (it sticks until changed).'
    : (b==='auto' ? 'hidpp/mac-ble store intensity persistently; hidspec/winrt apply it per play.'
                  : 'Applied per play.');
}

// Effective capabilities for the current backend selection.
// Auto = union of ready backends (a control stays enabled if ANY ready backend honors it).
function currentCaps(){
  const b=$('#backend').value;
  const list = b==='auto' ? state.backends.filter(x=>x.ready) : state.backends.filter(x=>x.name===b);
  const caps={intensity:false,duration:false,count:false,pause:false};
  for(const x of list) for(const k of Object.keys(caps)) caps[k] = caps[k] || !!(x.caps && x.caps[k]);
  return caps;
}

// Grey out play controls the selected backend/device doesn't honor.
function applyCaps(){
  if(!state) return;
  const c=currentCaps();
  const set=(inputSel,lblSel,on)=>{ const i=$(inputSel); i.disabled=!on;
    const l=$(lblSel); if(l) l.classList.toggle('dim',!on); };
  set('#count','#countlbl',c.count);
  set('#pause','#pauselbl',c.pause);
  set('#duration','#durationlbl',c.duration);
  $('#intensity').disabled=!c.intensity;
  document.querySelector('.rngrow').classList.toggle('dim',!c.intensity);
  const off=Object.entries(c).filter(([k,v])=>!v).map(([k])=>k);
  $('#capshint').textContent = off.length
    ? `Not supported by this selection (greyed out): ${off.join(', ')}.`
    : 'All parameters supported by this selection.';
}

const capsStr = x => x.caps ? ['intensity','duration','count','pause'].filter(k=>x.caps[k]).join('/')||'none' : '?';

function renderHideToggles(){
  const box=$('#hidewaves'); box.innerHTML='';
  // One group per backend, mirroring the Play chip grouping. Hiding is scoped
  // PER BACKEND: e.g. Step can be hidden on winrt while staying visible on hidspec.
  for(const b of state.backends){
    const seen=new Map();   // normalized -> display name (dedupe within backend)
    for(const w of b.waves){ const k=normWave(w.name); if(!seen.has(k)) seen.set(k, w.name); }
    if(!seen.size) continue;
    const grp=document.createElement('div'); grp.className='chipgrp';
    const lbl=document.createElement('div'); lbl.className='glbl'; lbl.textContent=b.name+(b.ready?'':' (offline)');
    grp.appendChild(lbl);
    const row=document.createElement('div'); row.className='chips';
    for(const [k,disp] of seen){
      const on = !hiddenSet.has(hideKey(b.name,disp));   // on = visible on THIS backend
      const c=document.createElement('span'); c.className='chip'+(on?'':' off'); c.textContent=disp;
      c.title = (on ? 'Visible on ' : 'Hidden on ')+b.name+' — click to toggle';
      const spec=b.name+':'+disp;
      c.onclick=async()=>{ const p=(on?'hide=':'unhide=')+encodeURIComponent(spec);
        await getJSON('/api/settings?'+p); await refreshState(); };
      row.appendChild(c);
    }
    grp.appendChild(row); box.appendChild(grp);
  }
}

let lastStateJson='';
async function refreshState(force=false){
  if(document.hidden && !force) return;          // don't churn in background tabs
  const s = await getJSON('/api/state');
  const j = JSON.stringify(s);
  if(!force && j===lastStateJson) return;        // nothing changed → don't rebuild the
  lastStateJson=j; state=s;                      // selects (would close an open dropdown)
  hiddenSet = new Set(state.hidden || []);
  $('#sub').textContent = `· port ${state.port} · ${state.os}`;
  $('#logfile').textContent = state.logFile || '';
  $('#preferhint').textContent = `Auto-routing prefers "${state.prefer}" for names shared by hidspec & winrt. `+
    `Settings persist to ${state.configFile || 'a config file'}.`;
  renderBadges(); fillBackends(); fillWaves(); renderHideToggles();
  $('#multi').checked = state.multiDevice;
  // device info summary incl. per-backend parameter capabilities
  $('#devinfo').textContent = state.backends.map(b=>
    `${b.name}: ${b.ready?'ready':'offline'}, ${b.deviceCount} device(s), ${b.waves.length} waveforms\n   supports: ${capsStr(b)}`).join('\n');
  applyIntensityHint(); applyCaps();
}

function loadDefaultsIntoForm(){
  $('#intensity').value = Math.round(state.defaults.intensity*100);
  $('#intout').value = $('#intensity').value+'%';
  $('#count').value = state.defaults.count;
  $('#pause').value = state.defaults.pause;
  $('#dInt').value = Math.round(state.defaults.intensity*100);
  $('#dCount').value = state.defaults.count;
  $('#dPause').value = state.defaults.pause;
}

// backendOverride: set by waveform chips so a chip always plays via its own
// group's backend; the ▶ Play button passes nothing and uses the dropdown.
async function play(waveOverride, backendOverride){
  const wave=waveOverride||$('#wave').value; if(!wave){ return; }
  localStorage.setItem('wave',wave); localStorage.setItem('backend',$('#backend').value);
  const intensity=(+$('#intensity').value)/100;
  const count=+$('#count').value||1;
  const pause=+$('#pause').value||0;
  const duration=$('#duration').disabled?0:(+$('#duration').value||0);
  const b=backendOverride||$('#backend').value;
  let u=`/haptic?wave=${encodeURIComponent(wave)}&intensity=${intensity}&count=${count}&pause=${pause}`;
  if(duration>0) u+=`&duration=${duration}`;
  if(b!=='auto') u+=`&backend=${b}`;
  const res=$('#result'); res.className='result'; res.textContent='Playing…';
  try{ const r=await getText(u); res.className='result '+(r.ok?'ok':'err'); res.textContent=r.text; }
  catch(e){ res.className='result err'; res.textContent=String(e); }
}

async function saveDefaults(){
  const q=new URLSearchParams({
    intensity:((+$('#dInt').value||0)/100),
    count:(+$('#dCount').value||1),
    pause:(+$('#dPause').value||0),
    multiDevice:$('#multi').checked?1:0
  });
  await getJSON('/api/settings?'+q.toString());
  await refreshState(); loadDefaultsIntoForm();
  const res=$('#result'); res.className='result ok'; res.textContent='Settings saved.';
}

async function setMulti(){
  const q=new URLSearchParams({multiDevice:$('#multi').checked?1:0});
  await getJSON('/api/settings?'+q.toString());
}

async function rediscover(){
  const info=$('#devinfo'); info.textContent='Rediscovering…';
  const r=await getText('/rediscover'); info.textContent=r.text;
  setTimeout(refreshState, 300);
}

async function resetDefaults(){
  if(!confirm('Reset multi-device, defaults, prefer and hidden waveforms to their built-in values?')) return;
  await getJSON('/api/settings?reset=1');
  localStorage.removeItem('backend'); localStorage.removeItem('wave');
  await refreshState(); loadDefaultsIntoForm();
  const res=$('#result'); res.className='result ok'; res.textContent='Settings reset to defaults.';
}

async function pollLog(){
  if(!logPaused && !document.hidden){
    try{
      const d=await getJSON('/api/log?since='+sinceSeq);
      sinceSeq=d.next;
      if(d.lines && d.lines.length){
        const log=$('#log'); const atBottom = log.scrollTop+log.clientHeight >= log.scrollHeight-30;
        for(const line of d.lines){
          const lvl=(line.match(/\[(INFO|WARN|ERR)/)||[])[1]||'INFO';
          const div=document.createElement('div'); div.className='l '+lvl.trim(); div.textContent=line;
          log.appendChild(div);
        }
        while(log.childElementCount>800) log.removeChild(log.firstChild);
        if(atBottom) log.scrollTop=log.scrollHeight;
      }
    }catch(e){}
  }
  setTimeout(pollLog, 1200);
}

// ---- debug: test-all-waveforms and intensity sweep (client-side sequencing) ----
let testRunning=false;
const sleep = ms => new Promise(r=>setTimeout(r,ms));
function setTestRunning(v){
  testRunning=v;
  $('#stoptest').disabled=!v; $('#testall').disabled=v; $('#sweep').disabled=v; $('#play').disabled=v;
}
async function playOnce(wave,intensity,backend){
  let u=`/haptic?wave=${encodeURIComponent(wave)}&intensity=${intensity}&count=1&pause=0`;
  if(backend && backend!=='auto') u+=`&backend=${backend}`;
  return getText(u);
}
async function testAll(){
  const groups=waveSource(); const b=$('#backend').value;
  const list=[]; for(const g of groups) for(const w of visible(g)) list.push({name:w.name, backend:(b==='auto'?g.name:b)});
  if(!list.length){ return; }
  setTestRunning(true);
  const gap=+$('#tgap').value||500, inten=(+$('#intensity').value)/100, out=$('#testout');
  for(let i=0;i<list.length && testRunning;i++){
    out.className='result'; out.textContent=`Playing ${i+1}/${list.length}: ${list[i].name}  ·  ${list[i].backend}  ·  ${Math.round(inten*100)}%`;
    try{ await playOnce(list[i].name, inten, list[i].backend); }catch(e){}
    await sleep(gap);
  }
  out.className='result ok'; out.textContent = testRunning? `Done — played ${list.length} waveforms.` : 'Stopped.';
  setTestRunning(false);
}
async function doSweep(){
  const wave=$('#wave').value; if(!wave){ return; }
  const b=$('#backend').value, steps=Math.max(2,+$('#tsteps').value||10), gap=+$('#tgap').value||500, out=$('#testout');
  setTestRunning(true);
  for(let i=1;i<=steps && testRunning;i++){
    const inten=i/steps;
    out.className='result'; out.textContent=`${wave} · intensity ${Math.round(inten*100)}%  (${i}/${steps})`;
    try{ await playOnce(wave, inten, b); }catch(e){}
    await sleep(gap);
  }
  out.className='result ok'; out.textContent = testRunning? `Done — swept ${wave} 0→100%.` : 'Stopped.';
  setTestRunning(false);
}

// wiring
$('#intensity').addEventListener('input',()=>{ $('#intout').value=$('#intensity').value+'%'; });
$('#backend').addEventListener('change',()=>{ localStorage.setItem('backend',$('#backend').value); fillWaves(); applyIntensityHint(); applyCaps(); });
$('#wave').addEventListener('change',()=>{ localStorage.setItem('wave',$('#wave').value); });
$('#testall').addEventListener('click',testAll);
$('#sweep').addEventListener('click',doSweep);
$('#stoptest').addEventListener('click',()=>{ testRunning=false; });
$('#play').addEventListener('click',()=>play());
$('#stopdev').addEventListener('click',async()=>{
  const b=$('#backend').value;
  const r=await getText('/stop'+(b!=='auto'?('?backend='+b):''));
  const res=$('#result'); res.className='result '+(r.ok?'ok':'err'); res.textContent=r.text;
});
$('#saveDefaults').addEventListener('click',saveDefaults);
$('#multi').addEventListener('change',setMulti);
$('#rediscover').addEventListener('click',rediscover);
$('#resetdefaults').addEventListener('click',resetDefaults);
$('#pauselog').addEventListener('click',e=>{ logPaused=!logPaused; e.target.textContent=logPaused?'▶ Resume':'⏸ Pause';
  $('#logstat').textContent=logPaused?'paused':''; });
$('#clearlog').addEventListener('click',()=>{ $('#log').innerHTML=''; });

document.addEventListener('visibilitychange',()=>{ if(!document.hidden) refreshState(); });
(async()=>{ await refreshState(true); loadDefaultsIntoForm(); pollLog(); setInterval(()=>refreshState(), 5000); })();
</script>
</body>
</html>
""";
}
