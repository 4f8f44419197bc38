namespace SynoNia.Core.Streaming;

/// <summary>
/// Judges whether the stream actually played out smoothly. It looks at the last ten seconds of the
/// encoder's own counters and, when present, the studio's counters. If the encoder's speed stays
/// below 1x the stream is sending frames late, which viewers see as stutter even while the other
/// numbers look healthy.
/// </summary>
public sealed class StreamHealth
{
    // Rates are judged over a window. When the window is too short a single late encode reads as
    // a failure, and when it is long a completed stall is diluted. Ten seconds is short enough to
    // name when trouble began, long enough to be real.
    private readonly TimeSpan _window;
    private readonly List<Point> _ff = new();
    private readonly List<StudioPoint> _st = new();
    private readonly object _gate = new();
    private readonly record struct Point(double T, long Frames, long Bytes, double OutTime, long Drops, double Speed);
    private readonly record struct StudioPoint(double T, long Written, long Repeated, double Fps, double RenderMs, long AudioGaps);

    private readonly int _fps;
    private readonly int _kbps;
    private readonly bool _studio;
    private readonly bool _cbr;
    private double _start = double.NaN;
    private double _bestLag = double.MaxValue;

    public StreamHealth(int fps, int kbps, bool studio, bool cbr = true, TimeSpan? window = null)
    {
        // Frame rate is at least 1 so the slow-rate and drop thresholds stay meaningful.
        _fps = Math.Max(1, fps);
        _kbps = kbps;
        _studio = studio;
        _cbr = cbr;
        _window = window ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>Whether the studio's own counters are judged as well.</summary>
    public bool FromStudio => _studio;

    public void AddEncoder(double seconds, StreamStats s)
    {
        lock (_gate)
        {
            if (double.IsNaN(_start)) _start = seconds;
            // The drop counter seen first is the baseline, so the summary counts only drops made
            // while this object watched, not any the encoder reported before.
            _firstDrops = _firstDrops < 0 ? s.DropFrames : _firstDrops;
            _ff.Add(new Point(seconds, s.Frames, s.TotalBytes, s.OutTime.TotalSeconds, s.DropFrames, s.Speed));
            // How far behind real time the encoder's own timestamps are, measured only at its best.
            // The encoder needs a few seconds to fill its look-ahead buffer, which reads as a frame
            // waiting in line and would falsely alarm a stream that is actually fine; the minimum
            // lag over the run is the real backlog.
            if (s.Frames > 0) _bestLag = Math.Min(_bestLag, seconds - s.OutTime.TotalSeconds);
            Trim(_ff, seconds, static p => p.T);
        }
    }

    public void AddStudio(double seconds, double fps, double renderMs, long written, long repeated, long audioGaps = 0)
    {
        lock (_gate)
        {
            if (double.IsNaN(_start)) _start = seconds;
            var p = new StudioPoint(seconds, written, repeated, fps, renderMs, audioGaps);
            // The first studio sample is kept apart from the trimmed list so the summary can total
            // the whole run.
            _studioStart ??= p;
            _st.Add(p);
            Trim(_st, seconds, static p => p.T);
        }
    }

    // Keep one sample just outside the window so the rate spans the whole window, and cap the growth
    // so a two-hour stream does not keep two hours of samples.
    private void Trim<T>(List<T> list, double now, Func<T, double> time)
    {
        // Drops the oldest only while the second-oldest is already a full window old, so list[0]
        // stays at or beyond the window edge and at least two samples remain.
        while (list.Count > 2 && now - time(list[1]) >= _window.TotalSeconds)
            list.RemoveAt(0);
    }

    private int _windows;
    private int _warnings;
    private int _bads;
    private double _worstRepeat;
    private double _worstBehind;
    private StudioPoint? _studioStart;
    private long _firstDrops = -1;

    /// <summary>
    /// Assesses the stream over the window as it stands.
    /// </summary>
    public HealthReport Now()
    {
        lock (_gate)
        {
            // Three samples are needed so one remains after skipping the edge sample for the
            // averages.
            if (_ff.Count < 3 || (_studio && _st.Count < 3)) return HealthReport.Waiting;
            var (f0, f1) = (_ff[0], _ff[^1]);
            // The span is floored at a millisecond so two samples taken at the same moment never
            // divide by zero.
            double seconds = Math.Max(0.001, f1.T - f0.T);
            var achieved = (f1.Frames - f0.Frames) / seconds;
            var encoded = f1.OutTime - f0.OutTime;
            // The delivered rate is judged by bytes over the encoded time, and only once more than
            // half a second has been encoded in the window.
            var achievedKbps = encoded > 0.5 ? (f1.Bytes - f0.Bytes) * 8.0 / 1000 / encoded : 0;
            long drops = f1.Drops - f0.Drops;
            // The first sample is skipped because it lies outside the window; a last speed of zero
            // reads as no speed reported and turns the check off.
            double speed = f1.Speed > 0
                ? _ff.Skip(1).Average(p => p.Speed)
                : 0.0;
            var healthy = _ff.Where(p => p.Frames > 0).ToList();
            // Backlog is the window's smallest lag over the best lag of the whole run, so a single
            // slow sample does not raise it; with lags of 4.2 s now and 1.0 s at best it reads 3.2
            // s and flags stutter.
            double behind = healthy.Count > 0 && _bestLag < double.MaxValue
                ? Math.Max(0, healthy.Min(p => p.T - p.OutTime) - _bestLag)
                : 0;

            double studioFps = 0, repeatedPct = 0, renderMs = 0; long studioDrops = 0;
            if (_studio)
            {
                StudioPoint a = _st[0], b = _st[^1];
                var written = b.Written - a.Written;
                var repeated = b.Repeated - a.Repeated;
                // Clamped at zero in case the studio's gap counter restarts lower than it was.
                studioDrops = Math.Max(0, b.AudioGaps - a.AudioGaps);
                repeatedPct = written > 0 ? 100.0 * repeated / written : 0;
                studioFps = _st.Skip(1).Average(p => p.Fps);
                renderMs = _st.Skip(1).Average(p => p.RenderMs);
            }

            var problems = new List<string>();
            var level = HealthLevel.Good;
            // Trouble keeps its worst reading; a milder one only adds its complaint.
            void Flag(HealthLevel l, string why)
            {
                problems.Add(why);
                if (l > level) level = l;
            }

            if (_studio)
            {
                if (repeatedPct >= 5) Flag(HealthLevel.Bad, $"the studio missed {repeatedPct:F0} % of its frames (viewers see stutter; usually the game is using the graphics card fully)");
                else if (repeatedPct >= 1) Flag(HealthLevel.Warning, $"the studio missed {repeatedPct:F1} % of its frames (small hitches)");
                // A low studio rate is only named when repeats are under one percent, since
                // repeated frames already explain it.
                if (studioFps > 0 && studioFps < _fps * 0.9 && repeatedPct < 1)
                    Flag(HealthLevel.Warning, $"the studio draws {studioFps:F0} of {_fps} fps");
                if (studioDrops >= 5) Flag(HealthLevel.Bad, $"the sound had {studioDrops} gaps (crackles: its capture fell behind)");
                else if (studioDrops > 0) Flag(HealthLevel.Warning, $"the sound had {studioDrops} gap{(studioDrops == 1 ? "" : "s")} (a crackle)");
            }

            // Speed needs time to settle: the encoder is looking ahead and timestamps its frames
            // ahead of the clock at first, which otherwise alarms a second in. Speed, backlog and
            // delivered rate are therefore judged only after the first fifteen seconds.
            bool settled = f1.T - _start > 15;
            if (settled && speed > 0 && speed < 0.97) Flag(HealthLevel.Bad, $"the encoder or upload is falling behind (speed {speed:F2}x)");
            else if (settled && speed > 0 && speed < 0.985) Flag(HealthLevel.Warning, $"the encoder or upload is slightly behind (speed {speed:F2}x)");
            // Up to half a second's worth of dropped frames is a warning; more is stutter.
            if (drops > _fps / 2) Flag(HealthLevel.Bad, $"{drops} frames were dropped");
            else if (drops > 0) Flag(HealthLevel.Warning, $"{drops} frames were dropped");
            if (settled && behind >= 3) Flag(HealthLevel.Bad, FormattableString.Invariant($"the stream runs {behind:F1} s behind (frames wait in line on this PC)"));
            else if (settled && behind >= 1) Flag(HealthLevel.Warning, FormattableString.Invariant($"the stream runs {behind:F1} s behind"));
            // Delivered rate against the setting, for a constant bitrate only and once settled.
            if (_cbr && _kbps > 0 && settled && achievedKbps > 0 && achievedKbps < _kbps * 0.75)
                Flag(HealthLevel.Bad, $"only {achievedKbps / 1000:F1} of {_kbps / 1000.0:F1} Mb/s goes out (the network is not taking it)");

            return new HealthReport(level,
                level == HealthLevel.Good ? "Smooth" : level == HealthLevel.Warning ? "Small hitches" : "Stutter",
                problems, studioFps, repeatedPct, renderMs, achieved, speed, achievedKbps, drops, studioDrops, behind);
        }
    }

    /// <summary>Count a report that the display assessed, so the end summary tallies what viewers saw.</summary>
    public void Count(HealthReport r)
    {
        // Waiting reports are not stretches and count neither way.
        if (r.Level == HealthLevel.Waiting) return;
        _windows++;
        if (r.Level == HealthLevel.Warning) _warnings++;
        if (r.Level == HealthLevel.Bad) _bads++;
        // Count takes no lock, so it is meant to be called from one thread.
        _worstRepeat = Math.Max(_worstRepeat, r.RepeatedPct);
        _worstBehind = Math.Max(_worstBehind, r.Behind);
    }

    /// <summary>One paragraph for the log when the stream stops.</summary>
    public string Summary(TimeSpan length)
    {
        lock (_gate)
        {
            // Hours run past 24 instead of wrapping, as with 25:03:07.
            string span = length.TotalHours >= 1 ? $"{(int)length.TotalHours}:{length.Minutes:00}:{length.Seconds:00}" : $"{length.Minutes}:{length.Seconds:00}";
            if (_windows == 0) return $"stream report: {span}, too short to judge";
            // Good stretches are whatever was neither a warning nor stutter.
            int good = _windows - _warnings - _bads;
            string studio = "";
            if (_studio && _studioStart is { } a && _st.Count > 0)
            {
                var b = _st[^1];
                long written = b.Written - a.Written, repeated = b.Repeated - a.Repeated;
                studio = $", studio frames sent twice {repeated} of {written} ({(written > 0 ? 100.0 * repeated / written : 0):F2} %), worst stretch {_worstRepeat:F1} %";
            }
            long drops = _ff.Count > 0 && _firstDrops >= 0 ? _ff[^1].Drops - _firstDrops : 0;
            // Up to one stretch in twenty may hitch and still be smooth; with 100 stretches, 5
            // warnings and no stutter read "smooth", and up to 5 stutters read "mostly smooth".
            string verdict = _bads == 0 && _warnings <= _windows / 20 ? "smooth" : _bads <= _windows / 20 ? "mostly smooth" : "stuttered";
            return $"stream report: {span}, {verdict}: {good} of {_windows} stretches smooth, {_warnings} with small hitches, {_bads} with stutter{studio}, encoder dropped {drops}" +
                   $", at most {_worstBehind:F1} s behind";
        }
    }
}
