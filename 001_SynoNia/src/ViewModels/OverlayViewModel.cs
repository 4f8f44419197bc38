/*
 * Turns overlay settings, a telemetry snapshot and a frame report into bindable brushes, texts,
 * flags, bar lengths and sparkline points. ApplyLook sets scale, opacity and frozen theme brushes,
 * clears the remembered slot widths and bumps LookCount. ApplyValues builds the per-item cells
 * with OverlayValues.From, then updates the row collections in place, the per-item text and
 * visibility properties, the headline number pair, the Minimal line and the graph. Row and
 * temperature brushes come from the fields ApplyLook last set, so until it runs they use the field
 * defaults. Between ApplyLook calls, _slots keeps column widths from shrinking and _graphAt
 * records which report's graph is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Appearance;
using SynoNia.Core.Frames;
using SynoNia.Core.Overlay;
using SynoNia.Core.Telemetry;

namespace SynoNia.ViewModels;

/// <summary>
/// What the overlay WINDOW is bound to — pre-formatted, so
/// the render thread only ever moves pixels.
/// </summary>
public sealed partial class OverlayViewModel : ObservableObject
{
    // The sparkline's size.
    public const double GraphWidth = 220, GraphHeight = 34;

    // Minimal's sparkline.
    public const double MiniGraphWidth = 90, MiniGraphHeight = 14;
    /// <summary>
    /// Bar lengths in pixels; the shorter one is used whenever either power reading is shown, see
    /// ApplyValues.
    /// </summary>
    public const double BarWidth = 96, ShortBarWidth = 64;

    /// <summary>
    /// A Style change also raises change notifications for the four Is* flags below.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCard), nameof(IsList), nameof(IsStrip), nameof(IsMinimal))]
    private OverlayStyle _style = OverlayStyle.Card;

    [ObservableProperty] private bool _previewing;
    /// <summary>
    /// Incremented on every ApplyLook call, so it changes even when no single brush or size value
    /// differs.
    /// </summary>
    [ObservableProperty] private int _lookCount;
    [ObservableProperty] private bool _showFrameGen;
    [ObservableProperty] private bool _showFps;
    [ObservableProperty] private bool _showFgFps;
    [ObservableProperty] private bool _showFrametime;
    [ObservableProperty] private bool _showCpuTemp;
    [ObservableProperty] private bool _showGpuTemp;
    [ObservableProperty] private bool _showCpuPower;
    [ObservableProperty] private bool _showGpuPower;
    [ObservableProperty] private bool _showCpuUsage;
    [ObservableProperty] private bool _showGpuUsage;
    [ObservableProperty] private bool _showRam;
    [ObservableProperty] private bool _showVram;
    [ObservableProperty] private bool _showBound;
    [ObservableProperty] private bool _frameGenOn;
    /// <summary>
    /// These hold pixel lengths (fraction times BarSize), not fractions.
    /// </summary>
    [ObservableProperty] private double _cpuBar;
    [ObservableProperty] private double _gpuBar;
    [ObservableProperty] private double _ramBar;
    [ObservableProperty] private double _vramBar;
    [ObservableProperty] private bool _showBoundMarker;
    [ObservableProperty] private bool _showCpuRow;
    [ObservableProperty] private bool _showGpuRow;
    [ObservableProperty] private bool _showGraph;

    /// <summary>
    /// The At stamp of the frame report whose graph was last turned into points; default means
    /// nothing is drawn.
    /// </summary>
    private DateTimeOffset _graphAt;

    public bool IsCard => Style == OverlayStyle.Card;
    public bool IsList => Style == OverlayStyle.List;
    public bool IsStrip => Style == OverlayStyle.Strip;
    public bool IsMinimal => Style == OverlayStyle.Minimal;
    [ObservableProperty] private double _scale = 1;
    // The whole window at once — text, bars, chips, the lot.
    [ObservableProperty] private double _windowOpacity = 1;

    [ObservableProperty] private Brush _panelBrush = Brushes.Black;
    [ObservableProperty] private Brush _edgeBrush = Brushes.Gray;
    [ObservableProperty] private Brush _textBrush = Brushes.White;
    [ObservableProperty] private Brush _mutedBrush = Brushes.Gray;
    [ObservableProperty] private Brush _accentBrush = Brushes.MediumPurple;
    [ObservableProperty] private Brush _accent2Brush = Brushes.DarkCyan;
    [ObservableProperty] private Brush _chipBrush = Brushes.Indigo;
    [ObservableProperty] private Brush _chip2Brush = Brushes.DarkSlateGray;
    [ObservableProperty] private Brush _chipTextBrush = Brushes.White;
    [ObservableProperty] private Brush _trackBrush = Brushes.DimGray;

    // All four styles' cells, flattened. A collection, not 25 properties.
    [ObservableProperty] private IReadOnlyList<OverlayRow> _rows = Array.Empty<OverlayRow>();
    [ObservableProperty] private IReadOnlyList<OverlayRow> _minimalRows = Array.Empty<OverlayRow>();

    // Minimal's shorthand line is COMPOUND — "99 fps · 17.0 ms".
    [ObservableProperty] private string _minimalLine = "";
    // The bound hint's long form ("Limited (FPS cap or V-Sync)").
    [ObservableProperty] private string _boundLong = "";

    // Slot widths only ever grow until the look changes, so a column never collapses back
    // when a reading switches.
    private readonly Dictionary<OverlayItem, double> _slots = new();

    [ObservableProperty] private string _frameGenChip = "";
    [ObservableProperty] private string _frameGenText = "";
    [ObservableProperty] private string _fpsText = "";
    [ObservableProperty] private string _fgFpsText = "";
    [ObservableProperty] private string _frametimeText = "";
    [ObservableProperty] private string _cpuTempText = "";
    [ObservableProperty] private string _gpuTempText = "";
    [ObservableProperty] private string _cpuPowerText = "";
    [ObservableProperty] private string _gpuPowerText = "";
    [ObservableProperty] private string _cpuUsageText = "";
    [ObservableProperty] private string _gpuUsageText = "";
    [ObservableProperty] private string _ramText = "";
    [ObservableProperty] private string _vramText = "";
    [ObservableProperty] private string _boundText = "";
    [ObservableProperty] private string _low1Text = "";
    [ObservableProperty] private Brush _cpuTempBrush = Brushes.White;
    [ObservableProperty] private Brush _gpuTempBrush = Brushes.White;
    /// <summary>
    /// Position from 0 to 1: 0.12 for CPU-bound, 0.88 for GPU-bound, 0.5 otherwise.
    /// </summary>
    [ObservableProperty] private double _boundMarker = 0.5;
    [ObservableProperty] private double _barSize = BarWidth;
    [ObservableProperty] private string _bigNumber = "–";
    [ObservableProperty] private string _bigLabel = "FPS";
    [ObservableProperty] private string _smallNumber = "";
    [ObservableProperty] private string _smallLabel = "";
    [ObservableProperty] private PointCollection _graph = new();
    [ObservableProperty] private PointCollection _miniGraph = new();

    /// <summary>
    /// ApplyLook freezes these colours into _warnBrush and _hotBrush; before that the plain Yellow
    /// and Red brushes are used.
    /// </summary>
    private Color _warn = Color.FromRgb(250, 204, 21);
    private Color _hot = Color.FromRgb(248, 113, 113);
    private Brush _warnBrush = Brushes.Yellow;
    private Brush _hotBrush = Brushes.Red;
    private Brush _accent2Text = Brushes.White;

    /// <summary>
    /// Used only to measure text widths for slot sizing.
    /// </summary>
    private static readonly Typeface Regular =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Semibold =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    private static string BoundLongOf(Bound? b) => b switch
    {
        Bound.Gpu => "GPU-bound",
        Bound.Cpu => "CPU-bound",
        Bound.Limited => "Limited (FPS cap or V-Sync)",
        _ => "–",
    };

    /// <summary>
    /// Only the Limited text is shortened for chips; the other cases match the long form.
    /// </summary>
    private static string BoundShortOf(Bound? b) =>
        b == Bound.Limited ? "Limited" : BoundLongOf(b);

    /// <summary>
    /// Measures at one pixel per DIP with invariant culture, counting trailing spaces, so widths
    /// are in device-independent units before Scale is applied.
    /// </summary>
    private static double Width(string text, Typeface face, double size)
    {
        var formattedText = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, face, size, Brushes.White, 1);
        return formattedText.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Semibold 11 text plus 12 units of chip padding.
    /// </summary>
    private static double ChipWidth(string text) => Width(text, Semibold, 11) + 12;

    /// <summary>
    /// The short name, if any, at Regular 12 plus a 4-unit gap, followed by the value at Semibold
    /// 12.
    /// </summary>
    private static double Plain(string shortName, string value) =>
        (shortName.Length > 0 ? Width(shortName, Regular, 12) + 4 : 0) + Width(value, Semibold, 12);

    /// <summary>
    /// Takes the widest value the item could show (for Bound, the widest of its three chip texts)
    /// and the width of what it shows now. It adds 2 and never goes below the stored slot. For
    /// example, widest 40.3, current 38 and no stored slot give ceil(42.3) = 43. A later call with
    /// narrower text still returns 43.
    /// </summary>
    private double SlotOf(OverlayCell c, string chip)
    {
        double widest = c.Item switch
        {
            OverlayItem.FrameGen => Math.Max(ChipWidth("FG on"), Plain(c.Short, OverlayValues.Widest(c.Item, c.Value))),
            OverlayItem.Bound => new[] { "GPU-bound", "CPU-bound", "Limited" }.Max(ChipWidth),
            _ => Plain(c.Short, OverlayValues.Widest(c.Item, c.Value)),
        };
        double current = chip.Length > 0 ? ChipWidth(chip) : Plain(c.Short, c.Value);
        double slot = Math.Ceiling(Math.Max(Math.Max(widest, current) + 2, _slots.GetValueOrDefault(c.Item)));
        _slots[c.Item] = slot;
        return slot;
    }

    /// <summary>
    /// SizePercent 125 gives Scale 1.25, and OverlayTransparency 20 gives WindowOpacity 0.8. An
    /// empty s.Theme falls back to the app theme. BackgroundTransparency 40 gives panel alpha
    /// round(255 × 0.6) = 153 and edge alpha round(153 × 0.9) = 138. Muted text turns lighter once
    /// the background is at least 70% transparent. Clearing _slots lets columns size afresh for the
    /// new look.
    /// </summary>
    public void ApplyLook(OverlaySettings s, string appTheme)
    {
        Style = s.Style;
        Scale = s.SizePercent / 100d;
        WindowOpacity = 1 - s.OverlayTransparency / 100d;
        AppTheme theme = AppThemes.ById(s.Theme.Length > 0 ? s.Theme : appTheme);
        byte alpha = (byte)Math.Round(255 * (1 - s.BackgroundTransparency / 100d));
        PanelBrush = Frozen(Hex(theme.Bg, alpha));
        EdgeBrush = Frozen(Hex(theme.Border, (byte)Math.Round(alpha * 0.9)));
        TextBrush = Frozen(Hex("#E6E9F2", 255));
        MutedBrush = Frozen(Hex(s.BackgroundTransparency >= 70 ? "#D5DAE5" : "#AAB2C5", 255));
        AccentBrush = Frozen(Hex(theme.Accent, 255));
        Accent2Brush = Frozen(Hex(theme.Accent2, 255));
        ChipBrush = Frozen(Hex(AppThemes.Mix(theme.Accent, theme.Bg, 0.45), 255));
        Chip2Brush = Frozen(Hex(AppThemes.Mix(theme.Accent2, theme.Bg, 0.4), 255));
        ChipTextBrush = Frozen(Hex(AppThemes.Mix(theme.Accent, "#FFFFFF", 0.8), 255));
        TrackBrush = Frozen(Hex(theme.Raised, 255));
        _warnBrush = Frozen(_warn);
        _hotBrush = Frozen(_hot);
        _accent2Text = Frozen(Hex(AppThemes.Mix(theme.Accent2, "#FFFFFF", 0.7), 255));
        _slots.Clear();
        LookCount++;
    }

    /// <summary>
    /// Each item must appear at most once in cells, since ToDictionary throws on a duplicate key.
    /// </summary>
    public void ApplyValues(OverlaySettings s, Snapshot snap, FrameReport? frames, DateTimeOffset now)
    {
        IReadOnlyList<OverlayCell> cells = OverlayValues.From(snap, frames, s, now);
        Dictionary<OverlayItem, OverlayCell> byItem = cells.ToDictionary(c => c.Item);

        // Items missing from cells read as "–".
        string Text(OverlayItem item) =>
            byItem.TryGetValue(item, out var cell) ? cell.Value : "–";

        // Relies on BarSize being set first. For example, a fraction of 0.5 with BarSize 96 gives
        // 48; a missing item or null fraction gives 0.
        double Bar(OverlayItem item) =>
            byItem.TryGetValue(item, out var cell) && cell.Fraction is double fraction ? fraction * BarSize : 0;

        BarSize = s.Shows(OverlayItem.CpuPower) || s.Shows(OverlayItem.GpuPower) ? ShortBarWidth : BarWidth;

        // Rows are rebuilt only when the item sequence changes; otherwise the existing OverlayRow
        // objects are updated in place. MinimalRows holds the same objects minus the four
        // frame-rate items, so the loop below updates both lists.
        if (Rows.Count != cells.Count || Rows.Where((r, i) => r.Item != cells[i].Item).Any())
        {
            Rows = cells.Select(c => new OverlayRow(c.Item)).ToList();
            MinimalRows = Rows
                .Where(r => r.Item is not (OverlayItem.FrameGen or OverlayItem.Fps or OverlayItem.FgFps or OverlayItem.Frametime))
                .ToList();
        }

        // Rows[i] matches cells[i] here because of the rebuild check above.
        for (int i = 0; i < cells.Count; i++)
        {
            OverlayCell cell = cells[i];
            OverlayRow row = Rows[i];
            // FrameGen becomes a chip only at Accent level, and Bound only when it has a value.
            // The chip text is "FG " plus the lower-cased value, so "On" gives "FG on"; every
            // other item gets the short bound text but is not a chip.
            bool isChip = cell.Item == OverlayItem.FrameGen && cell.Level == Level.Accent
                || cell.Item == OverlayItem.Bound && cell.Value != "–";
            string chip = cell.Item == OverlayItem.FrameGen
                ? "FG " + cell.Value.ToLowerInvariant()
                : BoundShortOf(frames?.Bound);
            row.Label = cell.Label;
            row.Short = cell.Short;
            row.Value = cell.Value;
            row.Brush = BrushOf(cell.Level);
            row.IsChip = isChip;
            row.ChipBrush = cell.Item == OverlayItem.Bound ? Chip2Brush : ChipBrush;
            row.Chip = chip;
            // Chip text counts toward the slot only when the row is drawn as a chip.
            row.Slot = SlotOf(cell, isChip ? chip : "");
        }

        BoundLong = BoundLongOf(frames?.Bound);

        ShowFrameGen = s.Shows(OverlayItem.FrameGen);
        ShowFps = s.Shows(OverlayItem.Fps);
        ShowFgFps = s.Shows(OverlayItem.FgFps);
        ShowFrametime = s.Shows(OverlayItem.Frametime);
        ShowCpuTemp = s.Shows(OverlayItem.CpuTemp);
        ShowGpuTemp = s.Shows(OverlayItem.GpuTemp);
        ShowCpuPower = s.Shows(OverlayItem.CpuPower);
        ShowGpuPower = s.Shows(OverlayItem.GpuPower);
        ShowCpuUsage = s.Shows(OverlayItem.CpuUsage);
        ShowGpuUsage = s.Shows(OverlayItem.GpuUsage);
        ShowRam = s.Shows(OverlayItem.Ram);
        ShowVram = s.Shows(OverlayItem.Vram);
        ShowBound = s.Shows(OverlayItem.Bound);
        ShowCpuRow = ShowCpuUsage || ShowCpuTemp || ShowCpuPower;
        ShowGpuRow = ShowGpuUsage || ShowGpuTemp || ShowGpuPower;

        // This comes from the frame report itself, not from the FrameGen cell's level.
        FrameGenOn = frames is not null && frames.FrameGen;
        FrameGenText = Text(OverlayItem.FrameGen);
        FrameGenChip = "FG " + FrameGenText.ToLowerInvariant();
        FpsText = Text(OverlayItem.Fps);
        FgFpsText = Text(OverlayItem.FgFps);
        FrametimeText = Text(OverlayItem.Frametime);
        CpuTempText = Text(OverlayItem.CpuTemp);
        GpuTempText = Text(OverlayItem.GpuTemp);
        CpuPowerText = Text(OverlayItem.CpuPower);
        GpuPowerText = Text(OverlayItem.GpuPower);
        CpuUsageText = Text(OverlayItem.CpuUsage);
        GpuUsageText = Text(OverlayItem.GpuUsage);
        RamText = Text(OverlayItem.Ram);
        VramText = Text(OverlayItem.Vram);
        BoundText = Text(OverlayItem.Bound);

        // A temperature missing from cells falls back to the plain text brush.
        CpuTempBrush = byItem.TryGetValue(OverlayItem.CpuTemp, out var cpuTemp) ? BrushOf(cpuTemp.Level) : TextBrush;
        GpuTempBrush = byItem.TryGetValue(OverlayItem.GpuTemp, out var gpuTemp) ? BrushOf(gpuTemp.Level) : TextBrush;

        CpuBar = Bar(OverlayItem.CpuUsage);
        GpuBar = Bar(OverlayItem.GpuUsage);
        RamBar = Bar(OverlayItem.Ram);
        VramBar = Bar(OverlayItem.Vram);

        // Math.Round rounds halves to even, so 58.5 gives 58 and 59.5 gives 60.
        Low1Text = frames?.Low1Fps is double low1
            ? Math.Round(low1).ToString(CultureInfo.InvariantCulture)
            : "–";

        // The marker appears only for a known bound; for any other value it sits at the middle.
        ShowBoundMarker = frames?.Bound is Bound.Gpu or Bound.Cpu or Bound.Limited;
        BoundMarker = frames?.Bound switch
        {
            Bound.Gpu => 0.88,
            Bound.Cpu => 0.12,
            _ => 0.5,
        };

        // With frame generation on and FG FPS shown, FG FPS is the big number and base FPS is the
        // small one if shown. Otherwise showing either FPS item puts FpsText in the big slot, even
        // when only FG FPS is enabled.
        if (FrameGenOn && ShowFgFps)
        {
            BigNumber = FgFpsText;
            BigLabel = "FG FPS";
            SmallNumber = ShowFps ? FpsText : "";
            SmallLabel = ShowFps ? "FPS" : "";
        }
        else if (ShowFps || ShowFgFps)
        {
            BigNumber = FpsText;
            BigLabel = "FPS";
            SmallNumber = "";
            SmallLabel = "";
        }
        else
        {
            BigNumber = "";
            BigLabel = "";
            SmallNumber = "";
            SmallLabel = "";
        }

        // Base FPS joins the line only when frame generation is on and both FPS items are shown.
        // Empty parts are dropped, so with only frametime shown the line has no separator.
        MinimalLine = string.Join(" · ", new[]
        {
            FrameGenOn && ShowFps && ShowFgFps ? FpsText + " fps" : "",
            ShowFrametime ? FrametimeText : "",
        }.Where(x => x.Length > 0));

        // A sparkline needs at least two samples. Strip never draws one. Resetting _graphAt makes
        // the next visible graph redraw even if the report has not changed.
        ShowGraph = ShowFrametime && frames?.Graph is { Count: > 1 };
        if (!ShowGraph || IsStrip)
        {
            if (Graph.Count > 0)
            {
                Graph = new PointCollection();
                MiniGraph = new PointCollection();
            }
            _graphAt = default;
            return;
        }

        // Points are rebuilt only for a new report. Minimal uses just the last 40 samples and
        // returns before touching the full-size Graph.
        if (frames!.At != _graphAt)
        {
            _graphAt = frames.At;
            if (IsMinimal)
            {
                MiniGraph = Line(frames.Graph.TakeLast(40).ToList(), MiniGraphWidth, MiniGraphHeight);
                return;
            }
            Graph = Line(frames.Graph, GraphWidth, GraphHeight);
        }
    }

    /// <summary>
    /// The vertical scale tops out at the larger of the peak and twice the average, and samples are
    /// spread evenly from x = 0 to w. Each y is inverted inside a 2-unit margin: with h = 34, a
    /// sample equal to top gives y = 2 and zero gives y = 32. Fewer than two samples return an
    /// empty, unfrozen collection.
    /// </summary>
    private static PointCollection Line(IReadOnlyList<double> times, double w, double h)
    {
        var points = new PointCollection(times.Count);
        if (times.Count < 2)
            return points;
        double top = Math.Max(times.Max(), times.Average() * 2);
        for (int i = 0; i < times.Count; i++)
            points.Add(new Point(i * w / (times.Count - 1), h - 2 - Math.Clamp(times[i] / top, 0, 1) * (h - 4)));
        points.Freeze();
        return points;
    }

    /// <summary>
    /// Accent levels use the light tints made in ApplyLook rather than the raw accent colours.
    /// </summary>
    private Brush BrushOf(Level level) => level switch
    {
        Level.Warn => _warnBrush,
        Level.Hot => _hotBrush,
        Level.Accent => ChipTextBrush,
        Level.Accent2 => _accent2Text,
        _ => TextBrush,
    };

    /// <summary>
    /// AppThemes.Rgb splits the hex colour into its three channels, and alpha is supplied
    /// separately.
    /// </summary>
    private static Color Hex(string hex, byte alpha = 255)
    {
        var (r, g, b) = AppThemes.Rgb(hex);
        return Color.FromArgb(alpha, r, g, b);
    }

    /// <summary>
    /// A frozen brush cannot be changed afterwards and can be used from threads other than the one
    /// that created it.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
