namespace SynoNia.Core.Overlay;

/// <summary>
/// The overlay as the person set it up: which readings, in what order, its look, and where it
/// sits. Stored with the app's settings.
/// </summary>
public sealed class OverlaySettings
{
    /// <summary>Every reading the overlay can show, with its name on the settings page.</summary>
    public static IReadOnlyList<(OverlayItem Item, string Label)> Labels { get; } = new[]
    {
        (OverlayItem.FrameGen, "Frame generation"),
        (OverlayItem.Fps, "FPS"),
        (OverlayItem.FgFps, "FPS with frame generation"),
        (OverlayItem.Frametime, "Frame time"),
        (OverlayItem.CpuTemp, "CPU temperature"),
        (OverlayItem.GpuTemp, "GPU temperature"),
        (OverlayItem.CpuPower, "CPU power"),
        (OverlayItem.GpuPower, "GPU power"),
        (OverlayItem.CpuUsage, "CPU usage"),
        (OverlayItem.GpuUsage, "GPU usage"),
        (OverlayItem.Ram, "RAM"),
        (OverlayItem.Vram, "VRAM"),
        (OverlayItem.Bound, "What limits the frame rate"),
    };

    /// <summary>The readings shown, in the order they are drawn.</summary>
    public List<OverlayItem> Items { get; set; } = new()
    {
        OverlayItem.FrameGen, OverlayItem.Fps, OverlayItem.FgFps, OverlayItem.Frametime,
        OverlayItem.CpuTemp, OverlayItem.GpuTemp, OverlayItem.CpuUsage, OverlayItem.GpuUsage,
        OverlayItem.Ram, OverlayItem.Vram,
    };

    /// <summary>
    /// Every reading these settings have been offered, shown or not; a reading a later build adds
    /// is missing here until <see cref="AddNewItems"/> offers it.
    /// </summary>
    public List<OverlayItem> Known { get; set; } = Enum.GetValues<OverlayItem>().ToList();

    public bool Enabled { get; set; }
    public OverlayShow Show { get; set; } = OverlayShow.WhileGameRuns;
    public OverlayStyle Style { get; set; } = OverlayStyle.Card;
    /// <summary>An app theme id; empty follows the app's theme.</summary>
    public string Theme { get; set; } = "";
    public int SizePercent { get; set; } = 100;
    public int BackgroundTransparency { get; set; } = 25;
    public int OverlayTransparency { get; set; }
    public OverlayAnchor Anchor { get; set; } = OverlayAnchor.TopLeft;
    public int OffsetX { get; set; } = 16;
    public int OffsetY { get; set; } = 16;
    /// <summary>0 is the game's monitor, below 0 the main monitor, above 0 one monitor by number.</summary>
    public int Monitor { get; set; }
    public bool HideFromCapture { get; set; }
    /// <summary>Temperatures go amber and red at their limits.</summary>
    public bool ColourByLimits { get; set; } = true;

    public bool Shows(OverlayItem item) => Items.Contains(item);

    /// <summary>
    /// Brings stored values back into range: each reading once and known to this build, sizes and
    /// transparencies within their sliders, no missing theme.
    /// </summary>
    public void Clamp()
    {
        Items = (Items ?? new()).Where(i => Enum.IsDefined(i)).Distinct().ToList();
        Known ??= new();
        Theme ??= "";
        SizePercent = Math.Clamp(SizePercent, 50, 200);
        BackgroundTransparency = Math.Clamp(BackgroundTransparency, 0, 100);
        // Fully transparent would leave an overlay nobody can see.
        OverlayTransparency = Math.Clamp(OverlayTransparency, 0, 90);
        OffsetX = Math.Clamp(OffsetX, -4000, 4000);
        OffsetY = Math.Clamp(OffsetY, -4000, 4000);
    }

    /// <summary>
    /// Offers the readings a newer build added: they join <see cref="Known"/>, switched off, so
    /// they wait on the settings page. True when something was added and the settings need saving.
    /// </summary>
    public bool AddNewItems()
    {
        Known ??= new();
        var added = Labels.Select(l => l.Item).Where(i => !Known.Contains(i)).ToList();
        Known.AddRange(added);
        return added.Count > 0;
    }
}
