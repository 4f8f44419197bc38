using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Appearance;
using SynoNia.Core.Hotkeys;
using SynoNia.Core.Overlay;
using SynoNia.Services;
using SynoNia.Win32;

namespace SynoNia.ViewModels;

/// <summary>
/// The on-screen stats overlay, as controls: which numbers are shown, the style, theme,
/// size, transparency, position and monitor, plus a preview through the app's overlay.
/// </summary>
public sealed partial class OverlaySettingsViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    /// <summary>
    /// False while the controls are being filled from settings; Set does nothing until it is true.
    /// </summary>
    private bool _ready;

    public OverlaySettingsViewModel(AppServices s)
    {
        _s = s;
        OverlaySettings o = s.Settings.Overlay;

        // Each toggle calls ItemsChanged when flipped; its starting state comes from the stored
        // settings.
        Items = OverlaySettings.Labels
            .Select(l => new OverlayItemToggle(l.Item, l.Label, o.Shows(l.Item), ItemsChanged))
            .ToList();

        Anchors = new[]
        {
            new OverlayAnchorChoice(OverlayAnchor.TopLeft, "Top left"),
            new OverlayAnchorChoice(OverlayAnchor.TopCenter, "Top"),
            new OverlayAnchorChoice(OverlayAnchor.TopRight, "Top right"),
            new OverlayAnchorChoice(OverlayAnchor.MiddleLeft, "Left"),
            new OverlayAnchorChoice(OverlayAnchor.Center, "Middle"),
            new OverlayAnchorChoice(OverlayAnchor.MiddleRight, "Right"),
            new OverlayAnchorChoice(OverlayAnchor.BottomLeft, "Bottom left"),
            new OverlayAnchorChoice(OverlayAnchor.BottomCenter, "Bottom"),
            new OverlayAnchorChoice(OverlayAnchor.BottomRight, "Bottom right"),
        };

        Styles = new OverlayChoice<OverlayStyle>[]
        {
            new(OverlayStyle.Card, "MELVITRA card (bars, graph and CPU / GPU meter)"),
            new(OverlayStyle.List, "List (with graph)"),
            new(OverlayStyle.Strip, "Strip (one line)"),
            new(OverlayStyle.Minimal, "Minimal (big FPS)"),
        };

        var themes = new List<OverlayChoice<string>> { new("", "Follow MELVITRA HQ's theme") };
        themes.AddRange(AppThemes.All.Select(t => new OverlayChoice<string>(t.Id, t.Name)));
        Themes = themes;

        Load();

        _s.Overlay.Changed += OnServiceChanged;
        _s.HelperSetup.Changed += OnHelperChanged;
        OnHelperChanged();

        // When the page opens, look at the helper, not only when someone turns the
        // overlay on. LookAsync never prompts, so it is harmless wherever the page is
        // merely opened.
        //
        // The choices and every control above are built BEFORE this, because the look at
        // the helper raises Changed, which re-reads the page.
        if (!App.IsSnapshot)
        {
            _ = _s.HelperSetup.LookAsync();
        }

        // Only from here on do control changes reach the settings and the overlay.
        _ready = true;
    }

    public IReadOnlyList<OverlayItemToggle> Items { get; }
    public IReadOnlyList<OverlayAnchorChoice> Anchors { get; }
    public IReadOnlyList<OverlayChoice<OverlayStyle>> Styles { get; }
    public IReadOnlyList<OverlayChoice<string>> Themes { get; }

    [ObservableProperty] private IReadOnlyList<OverlayChoice<int>> monitors = Array.Empty<OverlayChoice<int>>();
    [ObservableProperty] private bool enabled;
    [ObservableProperty] private bool showAlways;
    [ObservableProperty] private OverlayChoice<OverlayStyle> style;
    [ObservableProperty] private OverlayChoice<string> theme;
    [ObservableProperty] private int sizePercent;
    [ObservableProperty] private int backgroundTransparency;
    [ObservableProperty] private int overlayTransparency;
    [ObservableProperty] private int offsetX;
    [ObservableProperty] private int offsetY;
    [ObservableProperty] private OverlayChoice<int> monitor;
    [ObservableProperty] private bool hideFromCapture;
    [ObservableProperty] private bool colourByLimits;
    [ObservableProperty] private bool preview;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private string hotkeyText = "";

    /// <summary>
    /// The overlay's FPS numbers come from MELVITRA HQ's own helper, so until that is on the PC
    /// nothing is measured. A line saying so, with the person's way through it.
    /// </summary>
    [ObservableProperty] private string helperNote = "";
    [ObservableProperty] private string helperAction = "";

    [RelayCommand]
    private async Task FixHelper()
    {
        await _s.HelperSetup.RunAsync(HelperSetup.Trigger.Button);
    }

    private void OnHelperChanged()
    {
        (string Note, string Action) = _s.HelperSetup.Known switch
        {
            null or (true, true) => ("", ""),
            (false, _) => ("The FPS numbers come from MELVITRA HQ's helper, which is not on this PC yet. "
                + "Windows asks for permission once.", "Install helper"),
            _ => ("This version of MELVITRA HQ comes with a newer helper, which the FPS numbers need. "
                + "Windows asks for permission once.", "Update helper"),
        };
        HelperNote = Note;
        HelperAction = Action;
    }

    /// <summary>Reads the overlay's current settings, all of them, into the controls.</summary>
    private void Load()
    {
        // Load may run from the constructor, where _ready is still false, or later from
        // OnServiceChanged, so the old value is put back at the end rather than set to true.
        bool was = _ready;
        // Each assignment below fires its On...Changed handler, and with _ready false Set ignores
        // it, so reading the settings never writes them back or calls Apply.
        _ready = false;

        OverlaySettings o = _s.Settings.Overlay;
        Enabled = o.Enabled;
        ShowAlways = o.Show == OverlayShow.Always;
        // A stored style or theme with no matching choice falls back to the first entry; for
        // themes that is "", which follows the app's theme.
        Style = Styles.FirstOrDefault(c => c.Value == o.Style) ?? Styles[0];
        Theme = Themes.FirstOrDefault(c => c.Value == o.Theme) ?? Themes[0];
        SizePercent = o.SizePercent;
        BackgroundTransparency = o.BackgroundTransparency;
        OverlayTransparency = o.OverlayTransparency;
        OffsetX = o.OffsetX;
        OffsetY = o.OffsetY;
        HideFromCapture = o.HideFromCapture;
        ColourByLimits = o.ColourByLimits;

        foreach (OverlayAnchorChoice a in Anchors)
        {
            a.IsSelected = a.Anchor == o.Anchor;
        }

        // Monitor values: 0 is the game's monitor, -1 the main monitor, and a positive number is
        // one monitor.
        var found = new List<OverlayChoice<int>>
        {
            new(0, "The monitor the game is on"),
            new(-1, "The main monitor"),
        };
        found.AddRange(OverlayNative.Monitors().Select(m => new OverlayChoice<int>(
            m.Number,
            $"Monitor {m.Number} ({m.Bounds.Width} x {m.Bounds.Height}{(m.Primary ? ", main" : "")})")));

        // A choice that has vanished, because the monitor is not plugged in any more,
        // is shown rather than silently changed to something else.
        if (o.Monitor > 0 && found.All(m => m.Value != o.Monitor))
        {
            found.Add(new OverlayChoice<int>(o.Monitor, $"Monitor {o.Monitor} (not connected now)"));
        }

        Monitors = found;
        // If nothing matches, the first entry, the game's monitor, is selected.
        Monitor = found.FirstOrDefault(m => m.Value == o.Monitor) ?? found[0];

        Status = _s.Overlay.Status;
        string key = ShortcutKey.Parse(_s.Settings.Hotkeys.GetValueOrDefault("overlay:toggle"), false)?.Display ?? "";
        // An empty or unparseable shortcut shows "none yet".
        HotkeyText = key.Length > 0 ? key : "none yet";

        _ready = was;
    }

    private void OnServiceChanged()
    {
        // Anything the overlay decided comes back through here, to keep the status line
        // and the controls up to date.
        OverlaySettings o = _s.Settings.Overlay;
        Status = _s.Overlay.Status;
        // Only a difference in these values rebuilds the page; otherwise just the status line is
        // refreshed, and the monitor list and selections are left as they are.
        if (o.OffsetX != OffsetX || o.OffsetY != OffsetY
            || Anchors.First(a => a.IsSelected).Anchor != o.Anchor
            || (Monitor?.Value ?? 0) != o.Monitor || o.Enabled != Enabled)
        {
            Load();
        }
    }

    /// <summary>Writes a change through to the overlay settings, and applies it.</summary>
    private void Set(Action<OverlaySettings> change)
    {
        if (!_ready)
        {
            return;
        }
        change(_s.Settings.Overlay);
        _s.Overlay.Apply();
    }

    /// <summary>Stores which stats are shown.</summary>
    private void ItemsChanged()
    {
        // The whole list is rebuilt in Labels order; with every toggle off it is stored empty.
        Set(o => o.Items = Items.Where(i => i.IsOn).Select(i => i.Item).ToList());
    }

    [RelayCommand]
    private void SetAnchor(OverlayAnchorChoice? choice)
    {
        if (choice is null)
        {
            return;
        }
        // The flags are set before Set, so if Apply raises Changed, OnServiceChanged finds the
        // selection and the setting in agreement and does not reload.
        foreach (OverlayAnchorChoice a in Anchors)
        {
            a.IsSelected = ReferenceEquals(a, choice);
        }
        Set(o => o.Anchor = choice.Anchor);
    }

    public void Dispose()
    {
        _s.Overlay.Changed -= OnServiceChanged;
        _s.HelperSetup.Changed -= OnHelperChanged;
        // A running preview is stopped so that it does not outlast the page.
        if (Preview)
        {
            _s.Overlay.StopPreview();
        }
    }

    partial void OnEnabledChanged(bool value)
    {
        Set(o => o.Enabled = value);

        // Turning the overlay on is the moment the numbers are about to be wanted, so
        // this is where the helper is put onto the PC, while the person is still here
        // to answer.
        if (value && _ready && !App.IsSnapshot)
        {
            _ = _s.HelperSetup.RunAsync(HelperSetup.Trigger.OverlayOn);
        }
    }

    partial void OnShowAlwaysChanged(bool value)
    {
        Set(o => o.Show = value ? OverlayShow.Always : OverlayShow.WhileGameRuns);
    }

    partial void OnStyleChanged(OverlayChoice<OverlayStyle> value)
    {
        // A null selection is not stored.
        if (value is not null)
        {
            Set(o => o.Style = value.Value);
        }
    }

    partial void OnThemeChanged(OverlayChoice<string> value)
    {
        if (value is not null)
        {
            Set(o => o.Theme = value.Value);
        }
    }

    partial void OnSizePercentChanged(int value) => Set(o => o.SizePercent = value);
    partial void OnBackgroundTransparencyChanged(int value) => Set(o => o.BackgroundTransparency = value);
    partial void OnOverlayTransparencyChanged(int value) => Set(o => o.OverlayTransparency = value);
    partial void OnOffsetXChanged(int value) => Set(o => o.OffsetX = value);
    partial void OnOffsetYChanged(int value) => Set(o => o.OffsetY = value);

    partial void OnMonitorChanged(OverlayChoice<int> value)
    {
        if (value is not null)
        {
            Set(o => o.Monitor = value.Value);
        }
    }

    partial void OnHideFromCaptureChanged(bool value) => Set(o => o.HideFromCapture = value);
    partial void OnColourByLimitsChanged(bool value) => Set(o => o.ColourByLimits = value);

    partial void OnPreviewChanged(bool value)
    {
        if (value)
        {
            _s.Overlay.StartPreview();
        }
        else
        {
            _s.Overlay.StopPreview();
        }
    }
}
