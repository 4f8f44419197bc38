using SynoNia.Core.Overlay;

namespace SynoNia.Services;

public sealed partial class OverlayService
{
    /// <summary>
    /// One tick: find what is in front (once a second), ask the helper for its frames while
    /// showing over it, sample the sensors (once a second, off the UI thread), then show, fill
    /// and place the window, or hide it.
    /// </summary>
    private void TickUnsafe()
    {
        var now = DateTime.UtcNow;
        if (now - _lastTarget >= TargetEvery)
        {
            _target = FindTarget();
            _lastTarget = now;
        }
        // Shown while on and not put away, over a target or whenever "Always" is chosen; the
        // preview shows it regardless.
        var active = S.Enabled && !HiddenByHotkey && (_target != null || S.Show == OverlayShow.Always);
        var wantFrames = active && _target != null;
        // Nothing to show: the tick slows down to once a second.
        if (_timer != null) _timer.Interval = active || Previewing ? Every : Idle;

        if (wantFrames)
        {
            var pid = _target!.Value.Pid;
            if (pid != _wantPid)
            {
                _wantPid = pid;
                _wantSince = now;
                _lastWant = DateTime.MinValue;
            }
            // The wish is renewed well inside the helper's ten seconds (FramesWant.FreshFor).
            if (now - _lastWant >= WantEvery)
            {
                _frames.Want(pid);
                _wantWritten = true;
                _lastWant = now;
            }
            var r = _frames.Read();
            _report = r is not null && r.Pid == pid && DateTimeOffset.Now - r.At < FramesFresh ? r : null;
        }
        else
        {
            if (_wantWritten) _frames.WantNothing();
            _wantWritten = false;
            _wantPid = 0;
            _report = null;
        }

        if (!active && !Previewing)
        {
            if (_window is { IsVisible: true }) _window.Hide();
            SetStatus(StatusText(false, false, now));
            return;
        }

        if (!_sampling && now - _lastSample >= SampleEvery)
        {
            _sampling = true;
            _lastSample = now;
            Task.Run(SampleNow).ContinueWith(OnSampled, TaskScheduler.FromCurrentSynchronizationContext());
        }
        // The app's theme may have changed since the look was painted.
        if ((S.Theme.Length > 0 ? S.Theme : _s.Settings.Theme) != _lookTheme) Look();
        EnsureWindow();
        if (_snap is { } snap) _vm.ApplyValues(S, snap, _report, DateTimeOffset.Now);
        if (!_window!.IsVisible)
        {
            _window.Show();
            _lastPlace = DateTime.MinValue;
        }
        if (now - _lastPlace >= PlaceEvery)
        {
            Place();
            _lastPlace = now;
        }
        SetStatus(StatusText(active, wantFrames, now));
    }
}
