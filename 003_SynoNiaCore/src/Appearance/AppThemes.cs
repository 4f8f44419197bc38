using System.Globalization;
using System.Text.Json.Nodes;

namespace SynoNia.Core.Appearance;

/// <summary>
/// Turn colours into other colours (<c>#RRGGBB</c> throughout). Kept pure so the contrast
/// and tint maths, which decide whether a theme is <b>usable</b>, can be tested without
/// a UI.
/// </summary>
public static class AppThemes
{
    /// <summary>Every selectable theme.</summary>
    public static readonly IReadOnlyList<AppTheme> All =
    [
        new("purple", "Purple",   "#8B5CF6", "#7C3AED", "#06B6D4", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#18132C"),
        new("red",    "Red",      "#EF4444", "#DC2626", "#F97316", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#2A1014"),
        new("green",  "Green",    "#22C55E", "#16A34A", "#14B8A6", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#0F2418"),
        new("blue",   "Blue",     "#3B82F6", "#2563EB", "#06B6D4", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#0F1A33"),
        new("cyan",   "Cyan",     "#06B6D4", "#0891B2", "#3B82F6", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#0A2229"),
        new("orange", "Orange",   "#F97316", "#EA580C", "#EAB308", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#2A170C"),
        new("pink",   "Pink",     "#EC4899", "#DB2777", "#8B5CF6", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#2A1024"),
        new("gold",   "Gold",     "#EAB308", "#CA8A04", "#F97316", NavyBg, NavyPanel, NavyRaised, NavyBorder, "#26200A"),
        new("graphite","Graphite","#94A3B8", "#64748B", "#CBD5E1", "#0E1014", "#181B21", "#1F232A", "#2C3139", "#1C1F26"),
        new("black",  "Black",    "#D4D4D8", "#A1A1AA", "#71717A", "#000000", "#0B0B0C", "#131315", "#232326", "#111113"),
    ];

    /// <summary>
    /// Used where no theme has been chosen; it must match an Id in All, since ById falls back to
    /// All[0] rather than to this constant.
    /// </summary>
    public const string DefaultId = "purple";

    // the shared dark surface family (every colour theme sits on near-black)
    private const string NavyBg = "#080A12", NavyPanel = "#131826", NavyRaised = "#1A2032", NavyBorder = "#222C42";

    /// <summary>
    /// An unknown or null id never throws; it falls back to the first theme in All, so reordering
    /// All changes that fallback.
    /// </summary>
    public static AppTheme ById(string id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];

    /// <summary><c>#RRGGBB</c> -> its bytes. Anything else is rejected outright.</summary>
    public static (byte R, byte G, byte B) Rgb(string hex)
    {
        // TryParse with HexNumber accepts only hex digits, with no sign or prefix, so "#12345G" or
        // "#-12345" is rejected here as well as a wrong length.
        if (hex is null || hex.Length != 7 || hex[0] != '#'
            || !int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
            throw new FormatException("not a #RRGGBB colour: " + hex);
        // The casts keep the low byte of each shift: 0x8B5CF6 gives R 0x8B, G 0x5C, B 0xF6.
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// X2 always writes two upper-case digits, so Hex(Rgb(x)) gives back x in upper case.
    /// </summary>
    public static string Hex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>
    /// amount is the weight of a: 1 gives a, 0 gives b, and values outside 0 to 1 are clamped.
    /// </summary>
    public static string Mix(string a, string b, double amount)
    {
        // Example: x 200, y 100, amount 0.25 gives 100 + 100 * 0.25 = 125.
        byte M(byte x, byte y) => (byte)Math.Round(y + (x - y) * Math.Clamp(amount, 0, 1));
        var (ar, ag, ab) = Rgb(a);
        var (br, bg, bb) = Rgb(b);
        return Hex(M(ar, br), M(ag, bg), M(ab, bb));
    }

    /// <summary>WCAG relative luminance, 0 (black) - 1 (white).</summary>
    public static double Luminance(string hex)
    {
        // This converts sRGB to linear light; 0.03928 is the WCAG break point between the straight
        // and the power part of the curve.
        static double C(byte v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        var (r, g, b) = Rgb(hex);
        return 0.2126 * C(r) + 0.7152 * C(g) + 0.0722 * C(b);
    }

    /// <summary>WCAG contrast ratio (1 - 21) — is this text <b>readable</b> on that background?</summary>
    public static double Contrast(string a, string b)
    {
        // Order does not matter, because the lighter luminance always goes on top.
        double x = Luminance(a), y = Luminance(b);
        // The added 0.05 keeps pure black from dividing by zero: white on black gives 1.05 / 0.05
        // = 21.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }
}
