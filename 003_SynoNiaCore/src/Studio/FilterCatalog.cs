/*
 * Describes every filter kind's card: its group, help text, text fields and sliders with ranges,
 * defaults and display formats. Of looks a kind up in All. Normalize checks saved filters against
 * those definitions, and TakeOldLook turns a layer's older zoom, picture and key settings into
 * filters built with With. The file also holds FilterPreset and LayerFolder.
 */
namespace SynoNia.Core.Studio;
public static class FilterCatalog
{
    /// <summary>
    /// The keys are what the LUT filter's "look" field stores, and Normalize accepts only these
    /// exact keys. "file" is the choice that the LUT file field's When condition refers to.
    /// </summary>
    public static readonly IReadOnlyList<FilterChoice> Looks =
    [  new("warm", "Warm")
     , new("cool", "Cool")
     , new("vivid", "Vivid")
     , new("faded", "Faded film")
     , new("teal-orange", "Teal and orange")
     , new("bw", "Black and white")
     , new("noir", "Noir (hard black and white)")
     , new("sepia", "Sepia")
     , new("file", "A LUT file (.cube or .png)…")];
    /// <summary>
    /// A .NET section format: positive, negative, then zero. So 25 shows as "+25", -10 as "-10" and
    /// 0 as "0".
    /// </summary>
    private const string Signed = "+0;-0;0";
    /// <summary>
    /// A file-dialog filter, a label and its patterns separated by "|", shared by the image overlay
    /// and mask picture fields.
    /// </summary>
    public const string Pictures = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif";
    /// <summary>
    /// Each entry gives the kind, title, group, help text, text fields, then sliders. Slider
    /// defaults are the neutral values that LayerFilter.IsNeutral tests against, for example Colour
    /// at 0 with opacity 100.
    /// </summary>
    public static readonly IReadOnlyList<FilterInfo> All =
    [  new(FilterKind.Color, "Colour correction", "Colour",
            "Brightness, contrast, saturation, gamma, warmth, hue and see-through, on the graphics card.",
            Array.Empty<FilterField>(),
            [new("brightness", "Brightness", -100, 100, 0, Signed), new("contrast", "Contrast", -100, 100, 0, Signed),
             new("saturation", "Saturation", -100, 100, 0, Signed), new("gamma", "Gamma", -100, 100, 0, Signed),
             new("warmth", "Warmth", -100, 100, 0, Signed), new("hue", "Hue", -180, 180, 0, "+0°;-0°;0°"),
             new("opacity", "Opacity", 0, 100, 100, "0 '%'")])
     , new(FilterKind.Sharpen, "Sharpen", "Colour",
            "Crisper edges. A little goes a long way.", Array.Empty<FilterField>(),
            [new("amount", "Amount", 0, 100, 30, "0")])
     , new(FilterKind.Lut, "Apply LUT (a look)", "Looks and overlays",
            "A colour look: a built-in one, or a LUT file (.cube, or a .png LUT like OBS's). Amount mixes it with the picture.",
            [new("look", "Look", FieldKind.Choice, "warm", Looks),
             new("file", "LUT file", FieldKind.File, "", FileTypes: "LUT files|*.cube;*.png", When: "look=file")],
            [new("amount", "Amount", 0, 100, 100, "0 '%'")])
     , new(FilterKind.Image, "Image overlay", "Looks and overlays",
            "A picture over the layer, stretched to it: a frame, a texture, a logo. The blend mode says how it mixes.",
            [new("file", "Picture", FieldKind.File, "", FileTypes: Pictures),
             new("blend", "Blend", FieldKind.Choice, "normal",
                 [new FilterChoice("normal", "Normal"), new FilterChoice("multiply", "Multiply"),
                  new FilterChoice("screen", "Screen"), new FilterChoice("overlay", "Overlay"),
                  new FilterChoice("add", "Add (light)"), new FilterChoice("soft", "Soft light")])],
            [new("opacity", "Opacity", 0, 100, 100, "0 '%'")])
     , new(FilterKind.Mask, "Image mask", "Looks and overlays",
            "A picture that says which parts of the layer show, stretched to it: a shape, a soft edge, a cut-out.",
            [new("file", "Mask picture", FieldKind.File, "", FileTypes: Pictures),
             new("mode", "Show", FieldKind.Choice, "alpha",
                 [new FilterChoice("alpha", "Where the mask is solid"), new FilterChoice("alpha-invert", "Where the mask is see-through"),
                  new FilterChoice("light", "Where the mask is light"), new FilterChoice("dark", "Where the mask is dark")])],
            Array.Empty<FilterSlider>())
     , new(FilterKind.ChromaKey, "Green screen (chroma key)", "Keys",
            "Makes the background colour see-through, so only you stay in the picture.",
            [new("color", "Key colour", FieldKind.Color, "#00FF00")],
            [new("similarity", "Similarity", 1, 100, 40, "0"), new("smoothness", "Smoothness", 1, 100, 8, "0"),
             new("spill", "Spill", 1, 100, 10, "0")])
     , new(FilterKind.ColorKey, "Colour key", "Keys",
            "Makes one exact colour see-through (a solid background, a coloured box in a picture).",
            [new("color", "Key colour", FieldKind.Color, "#00FF00")],
            [new("similarity", "Similarity", 1, 100, 20, "0"), new("smoothness", "Smoothness", 1, 100, 5, "0")])
     , new(FilterKind.LumaKey, "Luma key", "Keys",
            "Keeps what is between two brightnesses: 'Dark up to' 0 and 'Light from' 100 keep everything. Takes a black or white background away.",
            Array.Empty<FilterField>(),
            [new("low", "Dark up to", 0, 100, 0, "0"), new("high", "Light from", 0, 100, 100, "0"),
             new("soft", "Softness", 0, 50, 5, "0")])
     , new(FilterKind.Blur, "Blur", "Blur and more",
            "Soft focus, or a blurred background layer.",
            Array.Empty<FilterField>(),
            [new("radius", "Radius", 0, 50, 8, "0 px")])
     , new(FilterKind.Vignette, "Vignette", "Blur and more",
            "Darker corners, the eye goes to the middle.", Array.Empty<FilterField>(),
            [new("strength", "Strength", 0, 100, 50, "0"), new("size", "Size", 0, 100, 60, "0"),
             new("softness", "Softness", 0, 100, 50, "0")])
     , new(FilterKind.Zoom, "Zoom", "Blur and more",
            "Closer in, without changing the layer's size or shape; then where it looks. It zooms the source's own picture, wherever it is in the list.",
            Array.Empty<FilterField>(),
            [new("zoom", "Zoom", 100, 400, 200, "0 '%'"), new("x", "Left–right", 0, 100, 50, "0"),
             new("y", "Up–down", 0, 100, 50, "0")])];
    /// <summary>
    /// First throws InvalidOperationException when no entry has this kind, so callers must pass a
    /// kind listed in All.
    /// </summary>
    public static FilterInfo Of(FilterKind kind) => All.First(f => f.Kind == kind);
    /// <summary>Clamp the values to each filter's own numbers, drop what is not known, give each filter an id of its own.</summary>
    public static List<LayerFilter> Normalize(List<LayerFilter> filters)
    {
        var result = new List<LayerFilter>();
        var taken = new HashSet<string>();
        // A null list is treated as empty. The filter objects are changed in place and the same
        // instances are returned.
        foreach (var f in filters ?? [])
        {
            // Skipping these before Of is called keeps unknown kinds from throwing there.
            if (f == null || !Enum.IsDefined(f.Kind)) continue;   // an old list from a newer build
            var info = Of(f.Kind);
            // Null dictionaries saved in a file are replaced, so the loops below and later V/T
            // reads can rely on them.
            f.Values ??= [];
            f.Text ??= [];
            // The loop works on a copy of the keys, because it removes and rewrites entries, and
            // changing a dictionary while enumerating it throws.
            foreach (var key in f.Values.Keys.ToList())
            {
                var s = info.Slider(key);
                if (s == null) { f.Values.Remove(key); continue; }
                // NaN or infinity falls back to the default; anything else is clamped. Brightness
                // 150 becomes 100, and hue -200 becomes -180.
                var v = f.Values[key]; f.Values[key] = double.IsNaN(v) || double.IsInfinity(v) ? s.Default : Math.Clamp(v, s.Min, s.Max);
            }
            foreach (var key in f.Text.Keys.ToList())
            {
                var field = info.Field(key);
                if (field == null) { f.Text.Remove(key); continue; }
                var v = f.Text[key] ?? "";
                // "#00ff00" becomes "#00FF00", and "green" falls back to the field default. Choice
                // keys must match exactly, including case. A null value arrives here as "".
                f.Text[key] = field.Kind switch
                {
                    FieldKind.Color => IsHex(v) ? v.ToUpperInvariant() : field.Default,
                    FieldKind.Choice => field.Choices!.Any(c => c.Key == v) ? v : field.Default,
                    _ => v.Trim(),
                };
            }
            // The first filter to carry an id keeps it. An empty or repeated id gets a fresh one,
            // which is also recorded so later filters cannot reuse it.
            if (string.IsNullOrEmpty(f.Id) || !taken.Add(f.Id)) { f.Id = LayerFilter.NewId(); taken.Add(f.Id); }
            result.Add(f);
        }
        return result;
    }
    /// <summary>
    /// A layer that had its own colour, zoom, sharpness or key now keeps them as filters, so what it looked
    /// like does not change.
    /// </summary>
    public static void TakeOldLook(SceneItem item)
    {
        var added = new List<LayerFilter>();
        var zoom = item.Zoom;
        // Fractions become percentages: Factor 1.5 with X 0.25 gives zoom 150 and x 25. A factor
        // above 4 exceeds the slider's 400 until Normalize clamps it.
        if (zoom is { Factor: > 1 })
            added.Add(With(FilterKind.Zoom, ("zoom", Math.Round(zoom.Factor * 100)), ("x", Math.Round(zoom.X * 100)), ("y", Math.Round(zoom.Y * 100))));
        var p = item.Picture;
        if (p is { IsNeutral: false })
        {
            // These values are copied without scaling, unlike zoom and key. Hue and opacity stay
            // at their defaults.
            if (p.Brightness != 0 || p.Contrast != 0 || p.Saturation != 0 || p.Gamma != 0 || p.Warmth != 0)
                added.Add(With(FilterKind.Color, ("brightness", p.Brightness), ("contrast", p.Contrast), ("saturation", p.Saturation), ("gamma", p.Gamma), ("warmth", p.Warmth)));
            if (p.Sharpness > 0) added.Add(With(FilterKind.Sharpen, ("amount", p.Sharpness)));
        }
        var k = item.Key;
        // The key is carried over when it is on, or when its colour or similarity differs from
        // "#00FF00" and 0.4. That 0.4 matches the chroma key slider's default of 40.
        if (k is { } && (k.On || k.Color != "#00FF00" || Math.Abs(k.Similarity - 0.4) > 0.001))
        {
            var f = With(FilterKind.ChromaKey, ("similarity", Math.Round(k.Similarity * 100)), ("smoothness", Math.Round(k.Smoothness * 100)), ("spill", Math.Round(k.Spill * 100)));
            // On is copied so that a key which was off stays off. The colour is stored without a
            // hex check, which is left to Normalize.
            f.On = k.On; f.Text["color"] = k.Color;
            added.Add(f);
        }
        // Inserting at index 0 puts the converted filters ahead of any existing ones, in the order
        // zoom, colour, sharpen, chroma key.
        item.Filters ??= []; item.Filters.InsertRange(0, added);
        // With the old settings cleared, a second call finds nothing to convert and adds nothing.
        item.Zoom = null; item.Picture = null; item.Key = null;
    }
    /// <summary>
    /// Builds a filter at its defaults with only the given keys set. Values are not clamped here.
    /// </summary>
    public static LayerFilter With(FilterKind kind, params (string, double)[] values)
    {
        var f = LayerFilter.New(kind);
        foreach (var (key, v) in values) f.Values[key] = v;
        return f;
    }
    /// <summary>
    /// True only for "#" followed by exactly six hex digits, in either case.
    /// </summary>
    private static bool IsHex(string v) => v is { Length: 7 } && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit);
}
/// <summary>
/// A named stack of filters.
/// </summary>
public sealed class FilterPreset { public string Name { get; set; } = ""; public List<LayerFilter> Filters { get; set; } = new(); }
public sealed class LayerFolder { public string Id { get; set; } = ""; public string Name { get; set; } = "Folder"; public bool Collapsed { get; set; } }
