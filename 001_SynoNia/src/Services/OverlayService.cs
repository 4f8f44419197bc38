using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using SynoNia.Core.Frames;
using SynoNia.Core.Games;
using SynoNia.Core.Logging;
using SynoNia.Core.Overlay;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;
using SynoNia.ViewModels;
using SynoNia.Views;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// The FPS overlay: a transparent always-on-top strip over the game.
///
/// Every tick it looks at the program in front and:
///   - shows or hides itself (a game you added, the desktop, or anything)
///   - tells the helper what to measure (only while something is in front)
///   - moves it to its corner, on the right screen
///
/// It never writes to a process and it holds nothing the game depends on: closing it
/// and exiting the app behave the same.
/// </summary>
public sealed partial class OverlayService : IDisposable
{
    private readonly AppServices _s;
    private readonly FramesFileSource _frames;
    private readonly ForegroundWindow _foreground = new();
    private readonly OverlayViewModel _vm = new();

    private DispatcherTimer? _timer;
    private OverlayWindow? _window;
    private Snapshot? _snap;
    private FrameReport? _report;
    private (int Pid, string Name)? _target;
    private DateTime _lastTarget, _lastSample, _lastWant, _lastPlace;
    private DateTime _wantSince;
    private bool _sampling;
    private bool _wantWritten;
    private int _wantPid;

    // Settings are kept in memory while the app runs; writing them out on every
    // keystroke redone the whole file. They go out when the user has paused and
    // when the app closes.
    private DispatcherTimer? _saveTimer;

    private string _lookTheme = "", _status = "";

    /// <summary>How often the overlay ticks.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan TargetEvery = TimeSpan.FromSeconds(1);
    /// <summary>How often the WANT file is renewed while something is shown.</summary>
    private static readonly TimeSpan WantEvery = TimeSpan.FromSeconds(2);
    /// <summary>How long to wait for the helper to answer before saying so.</summary>
    private static readonly TimeSpan HelperGrace = TimeSpan.FromSeconds(5);
    /// <summary>A frame file older than this is the helper's earlier work.</summary>
    private static readonly TimeSpan FramesFresh = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PlaceEvery = TimeSpan.FromSeconds(2);

    public OverlayService(AppServices s)
    {
        _s = s;
        _frames = new FramesFileSource(s.Layout.Frames, s.Layout.FramesBefore, s.Layout.FramesWant);
    }

    private OverlaySettings S => _s.Settings.Overlay;

    /// <summary>True while the hotkey has put a shown overlay away.</summary>
    public bool HiddenByHotkey { get; private set; }
    /// <summary>True while the settings page is open and the overlay is showing with the
    /// sample numbers: drag it, and Back = what you dropped is what you get.</summary>
    public bool Previewing { get; private set; }
    /// <summary>True while the overlay is actually on screen.</summary>
    public bool Visible => _window?.IsVisible ?? false;
    /// <summary>One line, for the settings page.</summary>
    public string Status => _status;
    public event Action? Changed;

    public void Start()
    {
        // When App.IsSnapshot is set no timer is started, so the overlay never ticks, shows or
        // writes anything.
        if (App.IsSnapshot) return;
        // Clamped before the first tick, so out-of-range saved values never reach placement.
        S.Clamp();
        // A build added something new: it lands where the user can read it rather
        // than switched on (OverlaySettings.AddNewItems).
        if (S.AddNewItems()) _s.SettingsStore.Save(_s.Settings);
        // Background priority on the UI dispatcher: ticks run on the UI thread after input and
        // rendering, so Tick can touch the window directly.
        _timer = new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher)
        { Interval = Every };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    /// <summary>The settings page changed something: remember it (soon) and show it now.</summary>
    public void Apply()
    {
        S.Clamp();
        SaveSoon();
        Look();
        // MinValue makes any time-since-last-placement check overdue, so the change is placed on
        // this tick.
        _lastPlace = DateTime.MinValue;
        Tick();
        Changed?.Invoke();
    }

    /// <summary>Show or hide without disturbing the configuration.</summary>
    public void Toggle()
    {
        // The hotkey then switches the feature on and clears HiddenByHotkey, so the overlay comes
        // up shown. The settings are saved at once rather than through SaveSoon.
        if (!S.Enabled)
        {
            // While it is off there is nothing to toggle: turning the feature on is
            // what the hotkey means then.
            S.Enabled = true;
            HiddenByHotkey = false;
            _s.SettingsStore.Save(_s.Settings);
        }
        else HiddenByHotkey = !HiddenByHotkey;
        _s.Log.Log($"overlay: {(S.Enabled && !HiddenByHotkey ? "shown" : "hidden")} with the hotkey");
        Tick();
        Changed?.Invoke();
    }

    /// <summary>
    /// Show the overlay with sample numbers while the settings page is open, so you can
    /// drag it and see how it sits: the FPS numbers are only measured while a game is in
    /// front, and the top bar covers the overlay's usual corner.
    /// </summary>
    public void StartPreview()
    {
        Previewing = true;
        _vm.Previewing = true;
        _lastPlace = DateTime.MinValue;
        Tick();
        Changed?.Invoke();
    }

    /// <summary>Leave the preview (Back in settings).</summary>
    public void StopPreview()
    {
        if (!Previewing) return;
        Previewing = false;
        _vm.Previewing = false;
        Tick();
        Changed?.Invoke();
    }

    private void Tick()
    {
        // Tick runs from a timer, so an exception is logged here instead of reaching the
        // dispatcher, and the next tick tries again.
        try { TickUnsafe(); }
        catch (Exception ex) { _s.Log.Log($"overlay: {ex.Message}"); }
    }

    /// <summary>
    /// The process the overlay is measuring, if any. WhileGameRuns: a running game from the
    /// library, the one in front when there is one; Always: whatever has the
    /// focus (while the MELVITRA HQ window has it, the last one is kept).
    /// </summary>
    private (int Pid, string Name)? FindTarget()
    {
        // In WhileGameRuns the game in front wins. Otherwise the first running game, in library order,
        // is used, and null is returned when none of them runs.
        var fg = _foreground.ForegroundPid();
        if (S.Show == OverlayShow.WhileGameRuns)
        {
            (int, string)? first = null;
            foreach (var g in _s.GamesNow())
            {
                // An entry without a process name cannot be matched, so it is skipped.
                if (g.ProcessName.Length == 0) continue;
                foreach (var pid in _s.Proc.PidsOf(g.ProcessName))
                {
                    if (pid == fg) return (pid, g.Name);
                    first ??= (pid, g.Name);
                }
            }
            return first;
        }
        // With nothing in front, or this app in front, the previous target is kept, so opening the
        // app does not move the overlay off the game.
        if (fg <= 0 || fg == Environment.ProcessId) return _target;
        try
        {
            // The process can exit between the two calls; GetProcessById then throws and the
            // previous target is kept.
            using var p = Process.GetProcessById(fg);
            return (fg, p.ProcessName);
        }
        catch { return _target; }
    }

    // -- window -------------------------------------------------------------

    private void EnsureWindow()
    {
        if (_window != null) return;
        Look();
        _window = new OverlayWindow(_vm);
        // Look ran before _window existed and so skipped this, which is why capture exclusion is
        // applied here as well.
        _window.ExcludeFromCapture(S.HideFromCapture);
        _window.Dropped += OnDropped;
        // The strip changes width as rows come and go.
        _window.SizeChanged += (_, _) => Place();
    }

    /// <summary>Paint the look that is actually shown (app theme unless the overlay has its own).</summary>
    private void Look()
    {
        // An empty overlay theme means the app theme is followed.
        _lookTheme = S.Theme.Length > 0 ? S.Theme : _s.Settings.Theme;
        _vm.ApplyLook(S, _s.Settings.Theme);
        _window?.ExcludeFromCapture(S.HideFromCapture);
    }

    private void Place()
    {
        if (_window == null || _window.Handle == IntPtr.Zero || !_window.IsVisible) return;
        // Measure the window on the monitor it goes to, with that monitor's scaling.
        var monitors = OverlayNative.Monitors();
        var m = PickMonitor(monitors);
        if (m == null) return;
        // The size is taken at the scale of the monitor it lands on, so with mixed scaling it
        // matches where it is drawn.
        var (w, h) = _window.PixelSize(m.Scale);
        var (x, y) = OverlayLayout.Place(S.Anchor, S.OffsetX, S.OffsetY, w, h, m.Bounds, m.Scale);
        OverlayNative.MoveTo(_window.Handle, x, y);
    }

    private OverlayMonitor? PickMonitor(IReadOnlyList<OverlayMonitor> monitors)
    {
        if (monitors.Count == 0) return null;
        // When no monitor is flagged primary, the first one stands in for it.
        var primary = monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];
        // Above zero is a monitor number, and it falls back to the primary when that monitor is
        // gone. Below zero always means the primary; zero means auto.
        if (S.Monitor > 0) return monitors.FirstOrDefault(m => m.Number == S.Monitor) ?? primary;
        if (S.Monitor < 0) return primary;

        // Auto: the screen the measured game is on, else the one MELVITRA HQ is on (when
        // it is shown), else the primary.
        IntPtr? handle = null;
        if (_target is var t && t.HasValue) handle = OverlayNative.MonitorOfProcess(t.Value.Pid);
        if (handle == null && System.Windows.Application.Current.MainWindow is { IsVisible: true } mw)
            handle = OverlayNative.MonitorOfWindow(new WindowInteropHelper(mw).Handle);
        // A null handle matches no monitor, so it ends at the primary.
        return monitors.FirstOrDefault(m => m.Handle == handle) ?? primary;
    }

    /// <summary>Dropped somewhere: remember the corner and the monitor, once.</summary>
    private void OnDropped(PixelRect r)
    {
        var monitors = OverlayNative.Monitors();

        // Whichever monitor the middle of it is on.
        var cx = r.X + r.Width / 2;
        var cy = r.Y + r.Height / 2;
        // The bounds are half-open, so a point on a shared edge belongs to one monitor only.
        var m = monitors.FirstOrDefault(m =>
            cx >= m.Bounds.X && cx < m.Bounds.X + m.Bounds.Width
            && cy >= m.Bounds.Y && cy < m.Bounds.Y + m.Bounds.Height);
        // When the middle is off every monitor, the drop is ignored and the settings stay as they
        // were.
        if (m == null) return;

        var (anchor, dx, dy) = OverlayLayout.Snap(r, m.Bounds, m.Scale);
        S.Anchor = anchor;
        S.OffsetX = dx;
        S.OffsetY = dy;
        // A monitor is pinned only when the current choice would pick a different one. Otherwise
        // the setting, auto included, is left alone.
        if (PickMonitor(monitors)?.Number != m.Number) S.Monitor = m.Number;

        // Once, so a bug report shows where it landed.
        _s.Log.Log($"overlay: dropped at {anchor} {dx},{dy} on monitor {m.Number}");
        Apply();
    }

    // -- sampling -----------------------------------------------------------

    private Snapshot SampleNow() => _s.Sampler.Sample((GameEntry?)null);

    private void OnSampled(Task<Snapshot> t)
    {
        // Cleared whatever the outcome, so the next sample can start. A faulted or cancelled
        // sample keeps the previous snapshot.
        _sampling = false;
        if (t.Status == TaskStatus.RanToCompletion) _snap = t.Result;
    }

    // -- text ---------------------------------------------------------------

    private string StatusText(bool active, bool wantFrames, DateTime now)
    {
        if (Previewing && !active)
            return "Preview with sample numbers: drag it where you want it.";
        if (!S.Enabled) return "Off.";
        if (HiddenByHotkey) return $"Hidden with the hotkey (press it again to show it).";
        if (_target == null)
            return S.Show != OverlayShow.Always ? "Waiting for a game from your library." : "Showing; no program in front to measure.";
        var what = $"{(Previewing ? "Preview over" : "Showing over")} {_target.Value.Name}.";
        // "No FPS" is reported only after frames are wanted, no report has arrived, and more than
        // 5 s have passed since the wanting started.
        if (wantFrames && _report == null && now - _wantSince > HelperGrace)
        {
            var left = _frames.Read();
            // A helper note is shown only when it is non-empty, not "idle", and written within the
            // last 2 s; older notes belong to earlier work.
            if (left is { Note: { Length: > 0 } n } && n != "idle" && DateTimeOffset.Now - left.At < FramesFresh)
                return $"{what} No FPS: {n}.";
            return $"{what} No FPS yet: the FPS numbers come from MELVITRA HQ's helper. "
                 + "OVERLAY in the top bar installs or updates it (one Windows prompt).";
        }
        return what;
    }

    private void SetStatus(string text)
    {
        // Changed fires only on a real change, so listeners are not woken on every 100 ms tick.
        if (text == _status) return;
        _status = text;
        Changed?.Invoke();
    }

    // -- settings persistence -------------------------------------------------

    /// <summary>Remember the settings half a second after the last change.</summary>
    private void SaveSoon()
    {
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick += (_, _) => SaveNow();
        }
        // Stop then Start restarts the 500 ms wait. Changes 100 ms apart write once, 500 ms after
        // the last one.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        // Writes only while a save is pending. From Dispose, with nothing pending, nothing is
        // written.
        if (_saveTimer is not { IsEnabled: true }) return;
        _saveTimer.Stop();
        try { _s.SettingsStore.Save(_s.Settings); }
        catch (Exception ex) { _s.Log.Log($"overlay: settings not saved: {ex.Message}"); }
    }

    // -- lifetime -----------------------------------------------------------

    public void Dispose()
    {
        // A pending save is written before the timer and the window go away.
        SaveNow();
        _timer?.Stop();
        _timer = null;
        // The WANT file is reset only if this run wrote one.
        if (_wantWritten) _frames.WantNothing();
        // An error while closing is ignored so the rest of disposal still runs.
        try { _window?.Close(); } catch { }
        _window = null;
    }
}
