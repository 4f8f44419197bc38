namespace SynoNia.Core.Studio;

/// <summary>One effect stacked on a camera layer. Kind decides which effect;
/// <see cref="Values"/> carries its sliders, <see cref="Text"/> its text fields. A missing slider
/// or field reads its <see cref="FilterCatalog"/> default ([V]/[T]).</summary>
public sealed class LayerFilter
{
    public string Id { get; set; } = "";
    public FilterKind Kind { get; set; }
    /// <summary>
    /// New filters start on.
    /// </summary>
    public bool On { get; set; } = true;                 // the eye
    public Dictionary<string, double> Values { get; set; } = [];
    public Dictionary<string, string> Text { get; set; } = [];

    /// <summary>A numeric slider: the stored value, else the catalog slider's default, else 0.</summary>
    public double V(string key) =>
        Values.TryGetValue(key, out var v) ? v : FilterCatalog.Of(Kind).Slider(key)?.Default ?? 0;

    /// <summary>A text field, e.g. `look` or `file` -- the stored value, else the catalog field's default, else "".</summary>
    public string T(string key) => Text.TryGetValue(key, out var t) ? t : FilterCatalog.Of(Kind).Field(key)?.Default ?? "";

    /// <summary>
    /// The dictionaries are copied, so editing the copy's sliders or text leaves the original
    /// unchanged. The Id is kept as it is, not regenerated.
    /// </summary>
    public LayerFilter Copy() => new()
    {
        Id = Id, Kind = Kind, On = On,
        Values = new Dictionary<string, double>(Values),
        Text = new Dictionary<string, string>(Text),
    };

    /// <summary>A filter of `kind` at its catalog defaults, with id `NewId()`, ON.</summary>
    public static LayerFilter New(FilterKind kind) => new() { Id = NewId(), Kind = kind };

    /// <summary>A fresh random filter id: "x" + 10 hex digits.</summary>
    public static string NewId() => "x" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Whether the filter changes nothing (its effect at the neutral value, or an
    /// Image/Mask with no picked file).</summary>
    public bool IsNeutral => Kind switch
    {
        FilterKind.Color => V("brightness") == 0 && V("contrast") == 0 && V("saturation") == 0 && V("gamma") == 0
                            && V("warmth") == 0 && V("hue") == 0 && V("opacity") >= 100,
        FilterKind.Sharpen => V("amount") <= 0,
        FilterKind.Lut => V("amount") <= 0 || (T("look") == "file" && T("file").Length == 0),
        FilterKind.Image or FilterKind.Mask => T("file").Length == 0 || (Kind == FilterKind.Image && V("opacity") <= 0),
        FilterKind.Blur => V("radius") < 0.5,
        FilterKind.Vignette => V("strength") <= 0,
        FilterKind.Zoom => V("zoom") <= 100,
        _ => false,
    };
}
