/*
 * Drives haptic feedback through the Windows InputHapticsManager API from a dedicated STA thread
 * that runs a WinForms message loop around a hidden Worker form. The outer class starts that
 * thread, waits briefly for the worker to exist, and forwards play, stop, waveform and status
 * queries to it, answering "not started" while the worker is null. The worker arms itself by
 * polling the current haptics controller while the mouse moves over a capture window, pins that
 * controller with an override token, and records its feedback table and capabilities. Timers watch
 * for the device to appear before arming and to vanish after arming, and a system resume drops the
 * armed state so arming must be repeated. Play and stop calls from other threads are marshalled
 * onto the UI thread with Invoke, while the waits between sends happen on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Windows.Devices.Haptics;
using Microsoft.Win32;

/// <summary>
/// Native Windows haptics backend built on InputHapticsManager.
///  * A dedicated STA UI thread owns a hidden worker form and the message loop.
///  * A small capture window is shown; while the haptic mouse moves over it,
///    InputHapticsManager.CurrentHapticsController is polled and, once it is
///    non-null, pinned as the override controller for its device type ("armed").
///  * Play sends Intensity plus PlayCount/ReplayPauseInterval, or PlayDuration
///    when the device supports it; continuous waves are otherwise stopped in software.
///  * The device is watched while waiting and while armed; resume from suspend
///    forces a re-arm.
/// </summary>
sealed class WinRtBackend : IHapticBackend
{
    /// <summary>
    /// Serialises the one-time support probe so that concurrent first callers run
    /// InputHapticsManager.IsSupported() only once; _supportProbed and _supported are written only
    /// under this lock.
    /// </summary>
    private static readonly object _probeGate = new object();
    /// <summary>
    /// Assigned on the UI thread inside the constructor's thread body; it stays null if that thread
    /// fails before creating the worker, and every member below checks for that.
    /// </summary>
    private Worker? _worker;
    private static bool _supportProbed;
    private static bool _supported;

    public string Name => "winrt";
    public bool Ready => _worker?.Armed ?? false;
    /// <summary>
    /// Reports every capability as false until a worker exists; after that it returns the worker's
    /// Caps, which are also all false until arming.
    /// </summary>
    public HapticCaps Caps => _worker?.Caps ?? new HapticCaps(false, false, false, false);
    public string Status => _worker?.ArmState ?? "none";

    /// <summary>InputHapticsManager.IsSupported(), probed once and cached. On Windows
    /// builds where this WinRT surface is unavailable the exception is logged
    /// and treated as "not supported" instead of escaping into startup.</summary>
    internal static bool SafeIsSupported()
    {
        lock (_probeGate)
        {
            // Later calls return the cached answer, including a false cached from a failed probe,
            // so the probe is never retried in this process.
            if (_supportProbed)
                return _supported;
            try { _supported = InputHapticsManager.IsSupported(); }
            catch (Exception ex)
            {
                _supported = false;
                Log.Warn(
                    $"[WinRT] InputHapticsManager unavailable on this Windows build " +
                    $"(os={Environment.OSVersion.Version}): {ex.GetType().Name}: {ex.Message}");
            }
            _supportProbed = true;
            return _supported;
        }
    }

    /// <summary>
    /// Presence is queried only once support is known, and any exception from the presence query
    /// counts as no device, so callers need no try of their own.
    /// </summary>
    internal static bool SafeIsPresent()
    {
        if (!SafeIsSupported())
            return false;
        try { return InputHapticsManager.IsHapticDevicePresent(); }
        catch { return false; }
    }

    /// <summary>
    /// Signalled by the UI thread once the worker handle exists, or when that thread fails, so the
    /// constructor is never left waiting on a dead thread.
    /// </summary>
    private readonly ManualResetEventSlim _started = new ManualResetEventSlim(false);

    public WinRtBackend(bool autoArm = true)
    {
        // The worker, its timers and the capture window all belong to this thread, because
        // WinForms windows are bound to the thread that creates them.
        var t = new Thread(() =>
        {
            try
            {
                // All InputHapticsManager use happens on this UI thread.
                Application.EnableVisualStyles();
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);
                Application.ThreadException += (_, e) =>
                    Log.Err("[WinRT] UI thread exception: " + e.Exception.Message);
                _worker = new Worker();
                _ = _worker.Handle; // force handle creation on this thread

                // Signalled after the handle exists, so callers' Invoke and BeginInvoke calls work
                // as soon as the constructor returns; ShowCapture runs afterwards, so capture
                // setup does not delay startup.
                _started.Set();
                if (autoArm)
                    _worker.ShowCapture();
                Application.Run(); // message loop; keeps the UI thread alive
            }
            catch (Exception ex)
            {
                Log.Err("[WinRT] UI thread failed: " + ex.Message);
                // Releases the constructor even on failure; _worker may then be null or have no
                // handle.
                _started.Set();
            }
        })
        { IsBackground = true, Name = "winrt-haptics-ui" };
        // WinForms windows and the message loop require a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Waits at most five seconds. On timeout the constructor returns anyway, and members see
        // whatever _worker holds at that moment, possibly null.
        _started.Wait(TimeSpan.FromSeconds(5));
    }

    public List<(ushort Id, string Name)> GetWaveforms()
        => _worker?.GetWaveforms() ?? new List<(ushort, string)>();

    /// <summary>
    /// Consults only the static name table, so it answers before the worker is started or armed; a
    /// numeric id counts only if it appears in that table.
    /// </summary>
    public bool KnowsWave(string wave) => Worker.ResolveName(wave) != null;

    public (bool Ok, string Reason) Play(string wave, double intensity, int count,
                                          double pause, double durationMs = 0)
    {
        // Reads the field once, so the null check and the call use the same instance.
        var w = _worker;
        if (w == null) return (false, "winrt backend not started");
        return w.Play(wave, intensity, count, pause, durationMs);
    }

    public (bool Ok, string Reason) StopPlayback()
    {
        var w = _worker;
        if (w == null) return (false, "winrt backend not started");
        return w.StopPlayback();
    }

    /// <summary>
    /// Re-open the capture window so the haptic device can be armed again.
    /// </summary>
    public string Refresh()
    {
        // Support is checked first, so an unsupported OS never reaches the worker.
        if (!SafeIsSupported())
            return "winrt: not supported on this Windows version";
        var w = _worker;
        if (w == null)
            return "winrt: not started";

        // Always request the capture window; it waits for a device if none is present.
        try { w.BeginInvoke(new Action(() => w.ShowCapture())); } catch { }

        // This check only chooses the message. ShowCapture is already queued above and either
        // opens the window or starts the device-arrival watch; a failing BeginInvoke is swallowed.
        if (!SafeIsPresent())
            return "winrt: no haptic device present — the arm window will open when one appears";
        return "winrt: capture window opened — move the mouse over it to (re)arm";
    }

    // ------------------------------------------------------------------
    // Lives on the UI thread; all haptics calls are made there.
    private sealed class Worker : Form
    {
        /// <summary>
        /// Used only to ask the desktop window manager for rounded corners on the borderless
        /// capture window.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Smooth-rescale <paramref name="source"/> to <paramref name="size"/> (used to fit the arm artwork into the capture window).</summary>
        private static Image ScaleForWindow(Image source, Size size)
        {
            // Returns a new bitmap owned by the caller and leaves the source untouched, so the
            // same artwork can be rescaled again for each window.
            var scaled = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(source, new Rectangle(Point.Empty, size));
            }
            return scaled;
        }

        /// <summary>Load an embedded PNG artwork, matched by the file-name suffix of its manifest resource name.</summary>
        private static Image? LoadArmImage(string fileName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Matching by suffix works because manifest names carry a namespace prefix. The
                // first match wins if several names end with the file name, and any failure
                // returns null.
                var logical = asm.GetManifestResourceNames().FirstOrDefault(
                    n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                if (logical == null)
                    return null;
                using var stream = asm.GetManifestResourceStream(logical);
                if (stream == null) return null;
                // Image.FromStream needs its stream kept open while the image is used, so the
                // image is copied into a bitmap that outlives the stream disposed on return.
                using var image = Image.FromStream(stream);
                return new Bitmap(image);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Created on first use by StartDeviceWatch and reused afterwards; while not armed it polls
        /// every 3s for the device to arrive.
        /// </summary>
        private System.Windows.Forms.Timer? _deviceWatch;
        private SimpleHapticsController? _controller;
        private Form? _capture;
        /// <summary>
        /// Volatile because Armed and Play read it from threads other than the UI thread that
        /// writes it.
        /// </summary>
        private volatile bool _armed;
        /// <summary>
        /// Counts Poll calls since the capture window was last shown; it drives the presence check
        /// on every 15th call and the log line on every 25th.
        /// </summary>
        private int _ticks;
        private Image? _waitingImage;
        private Image? _successImage;
        private bool _imagesLoaded;
        private System.Windows.Forms.Timer? _armedWatch;
        /// <summary>
        /// Consecutive absent results while armed; reset to zero by any present result and at each
        /// new arm.
        /// </summary>
        private int _absentTicks;
        /// <summary>
        /// Consecutive absent results while the capture window waits; reset by a present result and
        /// at each ShowCapture.
        /// </summary>
        private int _waitingAbsentChecks;
        /// <summary>
        /// Incremented by StopPlayback; Play takes a snapshot and ends a multi-send loop as soon as
        /// the value changes.
        /// </summary>
        private volatile int _stops;

        public bool Armed => _armed;
        public HapticCaps Caps { get; private set; }

        /// <summary>unsupported | ready | waiting | device | none</summary>
        public string ArmState
        {
            get
            {
                // Checks run in priority order, so an armed worker reports ready even while the
                // capture window is still showing its success artwork.
                if (!WinRtBackend.SafeIsSupported())
                    return "unsupported";
                if (_armed)
                    return "ready";
                var cap = _capture;
                if (cap != null && !cap.IsDisposed)
                    return "waiting";
                if (WinRtBackend.SafeIsPresent())
                    return "device";
                return "none";
            }
        }

        /// <summary>
        /// Capture poll timer. At 200ms per tick, 15 ticks take about 3s; mouse moves over the
        /// window also call Poll and advance the same counter.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 200 };
        private Dictionary<ushort, SimpleHapticsControllerFeedback> _byId = new Dictionary<ushort, SimpleHapticsControllerFeedback>();
        /// <summary>
        /// Holds tokens from successful SetOverrideHapticsController calls; ShowCapture releases
        /// them before the next arm.
        /// </summary>
        private readonly List<HapticsControllerOverrideToken> _tokens = new List<HapticsControllerOverrideToken>();

        public Worker()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-2000, -2000);
            Size = new Size(1, 1);
            _timer.Tick += (_, _) => Poll();
            // Re-arm after suspend/resume.
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Resume)
                    return;
                try
                {
                    // PowerModeChanged is raised on a system events thread, so the disarm is
                    // posted to the UI thread; a BeginInvoke that throws, for example because no
                    // handle exists, is ignored.
                    BeginInvoke(new Action(() =>
                    {
                        if (_armed)
                        {
                            Log.Info("[WinRT] system resumed — re-arming required.");
                            // With its default argument, Disarm reopens the capture window, so
                            // re-arming is prompted right away.
                            Disarm("system resume");
                        }
                    }));
                }
                catch { }
            };
        }

        // The worker form itself is never shown.
        protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Handle just created on this (UI) thread: log support and device presence.
            var sup = WinRtBackend.SafeIsSupported();
            Log.Info($"[WinRT] InputHapticsManager.IsSupported() = {sup}");
            if (sup)
                Log.Info($"[WinRT] IsHapticDevicePresent() = {WinRtBackend.SafeIsPresent()}");
        }

        /// <summary>
        /// Lists the armed device's feedback ids in ascending order with their names; the list is
        /// empty before arming and after Disarm.
        /// </summary>
        public List<(ushort Id, string Name)> GetWaveforms()
            => _byId.Keys.OrderBy(k => k).Select(k => (k, NameOf(k))).ToList();

        /// <summary>Show the capture window and keep polling until it is actually armed.</summary>
        public void ShowCapture()
        {
            // There are three outcomes: unsupported logs and stops; no device hands over to the 3s
            // arrival watch, which calls back here; a present device goes on to open the window.
            if (!WinRtBackend.SafeIsSupported())
            {
                Log.Warn("[WinRT] not supported on this OS build.");
                return;
            }
            if (!WinRtBackend.SafeIsPresent())
            {
                Log.Info("[WinRT] no haptic-capable device present — arm window not shown; watching for device arrival…");
                StartDeviceWatch();
                return;
            }
            // A device is present now, so a pending arrival watch is no longer needed.
            _deviceWatch?.Stop();

            // Release any overrides left by a previous arm. Overrides are scoped to the tokens
            // we created, so this releases no one else's routing.
            try
            {
                // The manager is fetched for this UI thread, the same thread on which Poll created
                // the tokens; each clear is tried separately, so one failure does not stop the
                // rest.
                var m = InputHapticsManager.GetForCurrentThread();
                foreach (var t in _tokens)
                {
                    try { m.ClearOverrideHapticsController(t); }
                    catch { }
                }
            }
            catch { }
            // The list is emptied even if clearing failed, so stale tokens are never retried.
            _tokens.Clear();

            // Not armed until the next successful poll.
            _armed = false;

            // A closed window has already been disposed and nulled by FormClosed, so it is
            // rebuilt; an open window is reused, and only its artwork is reset.
            var fresh = _capture == null || _capture.IsDisposed;
            if (fresh)
            {
                // Load the embedded arm-window artwork once; without it the
                // plain text window is used instead.
                if (!_imagesLoaded)
                {
                    _waitingImage = LoadArmImage("arm-waiting.png");
                    _successImage = LoadArmImage("arm-success.png");
                    // Set even when both loads fail, so the resources are looked up only once per
                    // worker.
                    _imagesLoaded = true;
                    if (_waitingImage == null)
                        Log.Warn("[WinRT] arm-window artwork not embedded — using the plain fallback window (drop the PNGs into haptics-engine/assets/ and rebuild).");
                }

                _capture = new Form
                {
                    Text = "Set haptic device",
                    TopMost = true,
                    ShowInTaskbar = false,
                    KeyPreview = true,
                    StartPosition = FormStartPosition.CenterScreen,
                };
                if (_waitingImage != null)
                {
                    // Borderless window of 400x200 scaled by the current DPI,
                    // with the artwork rescaled to fill it.
                    _capture.FormBorderStyle = FormBorderStyle.None;
                    _capture.AutoScaleMode = AutoScaleMode.None;
                    // DeviceDpi is the hidden worker form's DPI. At 144 DPI the scale is 1.5, and
                    // the client area becomes 600x300.
                    var dpiScale = DeviceDpi / 96f;
                    _capture.ClientSize = new Size((int)(400 * dpiScale), (int)(200 * dpiScale));
                    _capture.BackgroundImage = ScaleForWindow(_waitingImage, _capture.ClientSize);
                    // No layout scaling is needed because the bitmap was prescaled to exactly
                    // ClientSize.
                    _capture.BackgroundImageLayout = ImageLayout.None;
                    _capture.HandleCreated += (s, _) =>
                    {
                        try
                        {
                            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
                            const int DWMWCP_ROUND = 2;
                            int pref = DWMWCP_ROUND;
                            // The return code is not checked and exceptions are dropped, so
                            // failing to round the corners leaves the window usable.
                            DwmSetWindowAttribute(((Form)s!).Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
                        }
                        catch { }
                    };
                    // Samples the unscaled artwork at its horizontal centre, 4 pixels from the
                    // top, and forces full alpha so the backdrop matches the image's top edge; a
                    // failed read falls back to dark grey.
                    try { if (_waitingImage is Bitmap bmp) _capture.BackColor = Color.FromArgb(255, bmp.GetPixel(bmp.Width / 2, 4)); }
                    catch { _capture.BackColor = Color.FromArgb(255, 30, 30, 30); }
                }
                else
                {
                    _capture.Width = 380;
                    _capture.Height = 150;
                    var label = new Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Segoe UI", 11f),
                        Text = "Move the haptic mouse over this window.\nCloses automatically once armed.",
                    };
                    _capture.Controls.Add(label);
                    // The docked label covers the whole client area and receives the mouse moves
                    // itself, so it must call Poll too.
                    label.MouseMove += (_, _) => Poll();
                }
                _capture.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        try { _capture?.Close(); } catch { }
                    }
                };
                // Mouse moves call Poll in addition to the timer, so arming can happen between
                // 200ms ticks.
                _capture.MouseMove += (_, _) => Poll();
                // Disposes the scaled bitmap that this class created and clears _capture, so the
                // next ShowCapture builds a new window.
                _capture.FormClosed += (s, _) => { ((Form)s!).BackgroundImage?.Dispose(); _capture = null; };
            }
            else if (_waitingImage != null)
            {
                // The using statement captures the old image first, the body swaps in a fresh
                // waiting image, and the old one, possibly the success artwork, is disposed after
                // the swap.
                using (_capture!.BackgroundImage) _capture.BackgroundImage = ScaleForWindow(_waitingImage, _capture.ClientSize);
            }

            _capture!.Show();
            _capture.BringToFront();
            // Both counters restart with each showing, so the 15-poll presence check and the
            // two-strike close begin afresh.
            _ticks = 0;
            _waitingAbsentChecks = 0;
            if (!_timer.Enabled)
                _timer.Start();
            Log.Info("[WinRT] Capture window shown — move the haptic mouse over it to arm.");
        }

        /// <summary>Poll every 3s for a haptic device to appear, then open the arm window.</summary>
        private void StartDeviceWatch()
        {
            // Idempotent: a running watch is left alone, and the timer is created only once and
            // then reused.
            if (_deviceWatch?.Enabled == true)
                return;
            if (_deviceWatch == null)
                _deviceWatch = CreateDeviceWatch();
            _deviceWatch.Start();
        }

        private System.Windows.Forms.Timer CreateDeviceWatch()
        {
            var t = new System.Windows.Forms.Timer { Interval = 3000 };
            t.Tick += (_, _) =>
            {
                // Arming by any route ends this watch.
                if (_armed) { t.Stop(); return; }
                if (WinRtBackend.SafeIsPresent())
                {
                    t.Stop();
                    Log.Info("[WinRT] haptic device detected — opening the arm window.");
                    // The timer is stopped first; if the device has gone again by the time
                    // ShowCapture checks, ShowCapture restarts this same watch.
                    ShowCapture();
                }
                // else keep polling quietly
            };
            return t;
        }

        /// <summary>Poll every 3s while armed and disarm once the device is gone.</summary>
        private void StartArmedWatch()
        {
            if (_armedWatch == null)
                _armedWatch = CreateArmedWatch();
            // The counter restarts with each arm, so strikes from an earlier arm do not carry
            // over.
            _absentTicks = 0;
            _armedWatch.Start();
        }

        private System.Windows.Forms.Timer CreateArmedWatch()
        {
            var t = new System.Windows.Forms.Timer { Interval = 3000 };
            t.Tick += (_, _) =>
            {
                if (!_armed) { t.Stop(); return; }
                if (WinRtBackend.SafeIsPresent())
                {
                    _absentTicks = 0;
                    return;
                }
                // A single IsHapticDevicePresent() read can be transiently false:
                // require two consecutive absent sweeps (~6s) before
                // declaring the device gone.
                _absentTicks++;
                if (_absentTicks >= 2)
                {
                    t.Stop();
                    // Leaves the arm window closed because a missing device could not arm it; the
                    // window opens again only when ShowCapture runs, for example through Refresh.
                    Disarm("device disconnected", reopenArmWindow: false);
                }
            };
            return t;
        }

        /// <summary>
        /// Runs on the UI thread from timer ticks and the resume handler. It drops the controller,
        /// feedback table and capabilities so Play and StopPlayback refuse until the next arm;
        /// override tokens stay and are released by the next ShowCapture.
        /// </summary>
        private void Disarm(string reason, bool reopenArmWindow = true)
        {
            _armed = false;
            _armedWatch?.Stop();
            _controller = null;
            // A new dictionary is swapped in instead of clearing the old one, so a reader on
            // another thread sees either the whole old table or the empty one.
            _byId = new Dictionary<ushort, SimpleHapticsControllerFeedback>();
            Caps = new HapticCaps(false, false, false, false);
            Log.Warn($"[WinRT] disarmed ({reason}) — re-arm needed.");
            if (reopenArmWindow)
                ShowCapture();
        }

        private void Poll()
        {
            if (_armed)
                return;
            _ticks++;
            // Presence is checked only on every 15th poll. For example, if polls 15 and 30 both
            // find no device, poll 30 closes the window and hands over to the arrival watch.
            if (_ticks % 15 == 0
                && WinRtBackend.SafeIsPresent())
            {
                _waitingAbsentChecks = 0;
            }
            else if (_ticks % 15 == 0)
            {
                // Require two consecutive absent checks before closing the
                // waiting window.
                if (++_waitingAbsentChecks >= 2)
                {
                    _waitingAbsentChecks = 0;
                    _timer.Stop();
                    Log.Warn("[WinRT] device disappeared while waiting to arm — closing the arm window.");
                    try { _capture?.Close(); } catch { }
                    _capture = null;
                    StartDeviceWatch();
                    return;
                }
            }
            var m = InputHapticsManager.GetForCurrentThread();
            var ctrl = m.CurrentHapticsController;
            // A null controller means nothing is ready to arm yet; the window stays open and
            // polling continues.
            if (ctrl == null)
            {
                // Logs on polls 1, 26, 51 and so on, which is about every 5s when only the timer
                // drives Poll.
                if (_ticks % 25 == 1)
                    Log.Info("[WinRT] waiting to arm — move the mouse over the capture window…");
                return;
            }

            _controller = ctrl;

            // Pin the current controller for its device type; keep the token
            // so the override can be cleared later.
            try
            {
                // Pinned for the device type the manager reports at this moment; a failure is
                // logged, and arming continues with the controller already obtained.
                _tokens.Add(m.SetOverrideHapticsController(m.CurrentHapticsControllerDeviceType, ctrl));
            }
            catch (Exception ex) { Log.Warn("[WinRT] SetOverride failed: " + ex.Message); }

            // Keyed by waveform id; if the device lists an id twice, the later entry wins.
            var byId = new Dictionary<ushort, SimpleHapticsControllerFeedback>();
            foreach (var fb in ctrl.SupportedFeedback)
                byId[fb.Waveform] = fb;
            _byId = byId;
            // Set after _controller and _byId are assigned, so a thread that reads the volatile
            // flag as true also sees them populated.
            _armed = true;
            _timer.Stop();
            CloseCaptureWindow();

            Caps = new HapticCaps(
                ctrl.IsIntensitySupported,
                ctrl.IsPlayDurationSupported,
                ctrl.IsPlayCountSupported,
                ctrl.IsReplayPauseIntervalSupported);

            Log.Info($"[WinRT] ARMED. device={m.CurrentHapticsControllerDeviceType} id={ctrl.Id}");
            Log.Info($"[WinRT]   capabilities: Intensity={Caps.Intensity} PlayCount={Caps.Count} " +
                     $"PlayDuration={Caps.Duration} ReplayPauseInterval={Caps.Pause}");
            foreach (var kv in byId.OrderBy(k => k.Key))
                Log.Info($"[WinRT]    0x{kv.Key:X4}  {NameOf(kv.Key),-10} duration={kv.Value.Duration.TotalMilliseconds}ms");
            // Starts the 3s disconnect watch for this arm.
            StartArmedWatch();
        }

        /// <summary>Switch the capture window to the success artwork and close it after ~1.2s, or close it right away without artwork.</summary>
        private void CloseCaptureWindow()
        {
            var cap = _capture;
            if (cap == null || cap.IsDisposed)
                return;
            // Only the artwork window shows the success image; the plain label window has no
            // background image and closes at once.
            if (_successImage != null && cap.BackgroundImage != null)
            {
                using (cap.BackgroundImage) cap.BackgroundImage = ScaleForWindow(_successImage, cap.ClientSize);
                // A one-shot timer: on its first tick it stops and disposes itself, then closes
                // the window unless something closed it first.
                var closeTimer = new System.Windows.Forms.Timer { Interval = 1200 };
                closeTimer.Tick += (_, _) =>
                {
                    closeTimer.Stop();
                    closeTimer.Dispose();
                    try { if (!cap.IsDisposed) cap.Close(); } catch { }
                };
                closeTimer.Start();
            }
            else
            {
                cap.Close();
            }
        }

        public (bool Ok, string Reason) Play(string wave, double intensity, int count,
                                             double pause, double durationMs = 0)
        {
            // Each refusal returns a reason string instead of throwing.
            if (!_armed || _controller == null)
                return (false, "winrt backend not armed — GET /rediscover opens the capture window, move the mouse over it");
            if (!WinRtBackend.SafeIsPresent())
                return (false, "no haptic device present — reconnect the device and re-arm");
            // The name or numeric id is resolved against the static table first, then checked
            // against the armed device's own feedback list.
            var id = ResolveName(wave);
            if (id == null)
                return (false, $"unknown winrt wave '{wave}'");
            if (!_byId.TryGetValue(id.Value, out var fb))
                return (false, $"device does not support winrt wave '{wave}'");

            bool wantsDuration = durationMs > 0;
            // Continuity is judged from the table name, so an id without a table name, shown as
            // hex, counts as not continuous.
            bool isContinuous = NameOf(fb.Waveform).EndsWith("Continuous", StringComparison.OrdinalIgnoreCase);
            double effDuration;
            // With no duration the mode is plain. With a duration, device support gives
            // hw-duration; without it a continuous wave is stopped in software, and any other wave
            // plays normally with the duration reported as ignored.
            string mode = wantsDuration
                ? (Caps.Duration ? "hw-duration" : isContinuous ? "soft-stop" : "duration-ignored")
                : "plain";
            bool ok = false;
            string err = "";
            // A count of zero or below plays once.
            int n = Math.Max(1, count);

            // Each send runs on the UI thread, where the controller was obtained. The waits between
            // sends stay on this thread, so the UI thread keeps running and a stop ends the sequence.
            int stops = _stops;
            try
            {
                switch (mode)
                {
                    case "hw-duration":
                        for (int i = 0; i < n && stops == _stops; i++)
                        {
                            // Invoke blocks until the send completes on the UI thread, so a send
                            // exception surfaces in this try.
                            Invoke(new Action(() => _controller!.SendHapticFeedbackForDuration(
                                fb, intensity, TimeSpan.FromMilliseconds(durationMs))));
                            if (i < n - 1)
                                Thread.Sleep((int)(durationMs + Math.Max(0, pause)));
                        }
                        break;
                    case "soft-stop":
                        for (int i = 0; i < n && stops == _stops; i++)
                        {
                            Invoke(new Action(() => _controller!.SendHapticFeedback(fb, intensity)));
                            // The wave keeps playing while this thread sleeps for durationMs, then
                            // it is stopped explicitly.
                            Thread.Sleep((int)durationMs);
                            Invoke(new Action(() => _controller!.StopFeedback()));
                            if (i < n - 1)
                                Thread.Sleep((int)Math.Max(0, pause));
                        }
                        break;
                    default:
                        // Both plain and duration-ignored arrive here. Several plays use the
                        // device's own play count with pause as the replay interval, and one play
                        // is a single send.
                        Invoke(new Action(() =>
                        {
                            if (n > 1)
                                _controller!.SendHapticFeedbackForPlayCount(
                                    fb, intensity, n, TimeSpan.FromMilliseconds(pause));
                            else
                                _controller!.SendHapticFeedback(fb, intensity);
                        }));
                        break;
                }
                ok = true;
            }
            catch (Exception ex) { err = ex.Message; }

            if (!ok)
                return (false, "winrt send failed: " + err);

            // This is only an estimate: it uses the requested duration where one was applied,
            // otherwise the wave's own length from the feedback entry.
            effDuration = (mode is "hw-duration" or "soft-stop") ? durationMs : fb.Duration.TotalMilliseconds;
            // Example: n=3 at 50ms each with a 20ms pause gives 3*50 + 2*20 = 190ms; n=1 adds no
            // pause.
            double total = n * effDuration + Math.Max(0, n - 1) * pause;
            return (true,
                $"OK {NameOf(fb.Waveform)} (0x{fb.Waveform:X4}) intensity={intensity:0.00} " +
                $"count={n} pause={pause}ms" +
                (mode == "hw-duration"
                    ? $" playDuration={durationMs}ms"
                    : mode == "soft-stop" ? $" softStop={durationMs}ms"
                    : mode == "duration-ignored" ? " | duration ignored (unsupported on this device)"
                    : $" | duration={effDuration}ms") +
                $" est-total≈{total}ms");
        }

        public (bool Ok, string Reason) StopPlayback()
        {
            if (!_armed || _controller == null)
                return (false, "winrt backend not armed");
            bool ok = false; string err = "";
            // Ends a sequence that Play is still sending.
            _stops++;
            // ok and err are written on the UI thread; Invoke returns only after the delegate has
            // run, so reading them below is ordered after those writes.
            Invoke(new Action(() =>
            {
                try { _controller!.StopFeedback(); ok = true; }
                catch (Exception ex) { err = ex.Message; }
            }));
            return ok ? (true, "OK stopped") : (false, "stop failed: " + err);
        }

        // ---- name <-> id ------------------------------------------------

        private static readonly Dictionary<string, ushort> Names = BuildNames();

        /// <summary>
        /// The literal ids form a baseline table. The Add calls below replace them with the SDK's
        /// values and add the pen and ink waves, each only when reading the property succeeds.
        /// </summary>
        private static Dictionary<string, ushort> BuildNames()
        {
            var map = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
            {
                ["Click"] = 0x1003,
                ["BuzzContinuous"] = 0x1004,
                ["RumbleContinuous"] = 0x1005,
                ["Press"] = 0x1006,
                ["Release"] = 0x1007,
                ["Hover"] = 0x1008,
                ["Success"] = 0x1009,
                ["Error"] = 0x100A,
                ["Collide"] = 0x1012,
                ["Align"] = 0x1013,
                ["Step"] = 0x1014,
                ["Grow"] = 0x1015,
                ["Buzz"] = 0x1004,  // alias for BuzzContinuous
                ["Rumble"] = 0x1005,  // alias for RumbleContinuous
            };

            // Take the SDK's values where the running OS provides them.
            void Add(string name, Func<ushort> get) { try { map[name] = get(); } catch { } }
            Add("Click", () => KnownSimpleHapticsControllerWaveforms.Click);
            Add("BuzzContinuous", () => KnownSimpleHapticsControllerWaveforms.BuzzContinuous);
            Add("RumbleContinuous", () => KnownSimpleHapticsControllerWaveforms.RumbleContinuous);
            Add("Press", () => KnownSimpleHapticsControllerWaveforms.Press);
            Add("Release", () => KnownSimpleHapticsControllerWaveforms.Release);
            Add("Hover", () => KnownSimpleHapticsControllerWaveforms.Hover);
            Add("Success", () => KnownSimpleHapticsControllerWaveforms.Success);
            Add("Error", () => KnownSimpleHapticsControllerWaveforms.Error);
            // These names have no literal entry, so they exist in the table only when the running
            // OS supplies the property.
            Add("InkContinuous", () => KnownSimpleHapticsControllerWaveforms.InkContinuous);
            Add("PencilContinuous", () => KnownSimpleHapticsControllerWaveforms.PencilContinuous);
            Add("MarkerContinuous", () => KnownSimpleHapticsControllerWaveforms.MarkerContinuous);
            Add("ChiselMarkerContinuous", () => KnownSimpleHapticsControllerWaveforms.ChiselMarkerContinuous);
            Add("BrushContinuous", () => KnownSimpleHapticsControllerWaveforms.BrushContinuous);
            Add("EraserContinuous", () => KnownSimpleHapticsControllerWaveforms.EraserContinuous);
            Add("GalaxyPenContinuous", () => KnownSimpleHapticsControllerWaveforms.GalaxyPenContinuous);
            return map;
        }

        public static ushort? ResolveName(string? wave)
        {
            if (string.IsNullOrWhiteSpace(wave))
                return null;
            // Name lookup ignores case and surrounding whitespace.
            if (Names.TryGetValue(wave.Trim(), out var id))
                return id;
            // Raw numeric id.
            try
            {
                // The numeric path parses the string as given: "0x1003" is read as hex and "4099"
                // as decimal, and both yield 0x1003. A value absent from the table, or one that
                // fails to parse or overflows ushort, returns null.
                ushort v = wave.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToUInt16(wave[2..], 16)
                    : ushort.Parse(wave);
                return Names.ContainsValue(v) ? v : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reverse lookup by scanning the table; an id the table lacks, such as one the device
        /// reports but the table never names, is shown as 0x plus four hex digits.
        /// </summary>
        private static string NameOf(ushort id)
            => Names.FirstOrDefault(kv => kv.Value == id).Key ?? $"0x{id:X4}";
    }
}
