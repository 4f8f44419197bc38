using System.Globalization;

namespace SynoNia.Core.Studio;

/// <summary>A 3D colour LUT (an Adobe .cube lattice), and the colour curve a filter threads pixels through.</summary>
public sealed class LutData
{
    public int Size { get; }
    public float[] Rgb { get; }

    public LutData(int size, float[] rgb)
    {
        // Three floats per lattice node, with node count size cubed; one node per axis could not
        // be interpolated.
        if (size < 2 || rgb.Length != size * size * size * 3)
            throw new ArgumentException("a LUT needs size³ colours");
        Size = size;
        Rgb = rgb;
    }

    /// <summary>The colour a LUT gives a colour (channels from 0 to 1), blended between the eight lattice nodes
    /// around it with trilinear interpolation.</summary>
    public (float R, float G, float B) Lookup(float r, float g, float b)
    {
        float Pos(float v) => Math.Clamp(v, 0f, 1f) * (Size - 1);
        var px = Pos(r);
        var py = Pos(g);
        var pz = Pos(b);
        // Base nodes stop one short of the end, so a channel of exactly 1 takes the last node with
        // a fraction of 1 and never reads past the lattice.
        var x0 = Math.Min((int)px, Size - 2);
        var y0 = Math.Min((int)py, Size - 2);
        var z0 = Math.Min((int)pz, Size - 2);
        var fx = px - x0;
        var fy = py - y0;
        var fz = pz - z0;
        float or = 0, og = 0, ob = 0;
        // Bits 0, 1 and 2 of the corner number choose the upper red, green and blue node.
        for (var corner = 0; corner < 8; corner++)
        {
            var dx = corner & 1;
            var dy = (corner >> 1) & 1;
            var dz = corner >> 2;
            var w = (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy) * (dz == 1 ? fz : 1 - fz);
            // Red varies fastest and blue slowest, the order .cube files list their colours in.
            var i = (((z0 + dz) * Size + (y0 + dy)) * Size + (x0 + dx)) * 3;
            or += w * Rgb[i];
            og += w * Rgb[i + 1];
            ob += w * Rgb[i + 2];
        }
        return (or, og, ob);
    }

    /// <summary>Reads an Adobe .cube 3D LUT: the lattice size and its colours, scaled from the file's
    /// domain to 0–1. Format errors are a <see cref="FormatException"/> with what is wrong.</summary>
    public static LutData ParseCube(string text)
    {
        float Num(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                throw new FormatException($"\"{Short(s)}\" is not a number");
            return v;
        }
        string Short(string s) => s.Length <= 40 ? s : s[..40] + "…";
        var size = 0;
        var lo = new float[3];
        var hi = new[] { 1f, 1f, 1f };
        var colours = new List<float>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A null separator splits on any whitespace, so tabs and repeated spaces both separate
            // values.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0].ToUpperInvariant())
            {
                case "TITLE":
                    break;
                case "LUT_1D_SIZE":
                    throw new FormatException("this is a 1D LUT (only curves); MELVITRA HQ reads 3D LUTs");
                case "LUT_3D_SIZE":
                    if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)
                        || size is < 2 or > 128)
                        throw new FormatException("LUT_3D_SIZE is not a size from 2 to 128");
                    break;
                case "DOMAIN_MIN" or "DOMAIN_MAX":
                    var target = parts[0].ToUpperInvariant() == "DOMAIN_MIN" ? lo : hi;
                    for (var i = 0; i < 3 && i + 1 < parts.Length; i++)
                        target[i] = Num(parts[i + 1]);
                    break;
                default:
                    // Keywords not handled above are skipped; any other line is read as a colour.
                    if (char.IsLetter(line[0])) break;
                    if (parts.Length < 3)
                        throw new FormatException($"a line with less than three numbers: \"{Short(line)}\"");
                    // Values past the third on a colour line are ignored.
                    for (var i = 0; i < 3; i++)
                        colours.Add(Num(parts[i]));
                    break;
            }
        }
        if (size == 0) throw new FormatException("no LUT_3D_SIZE line: not a 3D .cube LUT");
        if (colours.Count != size * size * size * 3)
            throw new FormatException($"{colours.Count / 3} colours, a {size}³ LUT needs {size * size * size}");
        var rgb = colours.ToArray();
        for (var i = 0; i < rgb.Length; i++)
        {
            var c = i % 3;
            var range = hi[c] - lo[c];
            // Each channel is mapped from its own domain to 0–1; a zero or inverted range leaves
            // the value unscaled, and everything is clamped.
            rgb[i] = Math.Clamp(range > 0 ? (rgb[i] - lo[c]) / range : rgb[i], 0f, 1f);
        }
        return new LutData(size, rgb);
    }

    /// <summary>A LUT out of a BGRA picture whose pixel count is the lattice's colour count: the lattice's
    /// blue slices, each N×N (red across, green down), laid out as tiles left to right and then top to bottom,
    /// e.g. 512×512 or a 1024×32 strip.</summary>
    public static LutData FromImage(int width, int height, ReadOnlySpan<byte> bgra)
    {
        // the lattice size is the cube root of the pixel count
        long area = (long)width * height;
        var n = (int)Math.Round(Math.Cbrt(area));
        // The pixel count must be an exact cube and the tile size must divide both sides: 512×512
        // has 262144 pixels, so n is 64 with an 8×8 grid of tiles.
        if (n < 2 || (long)n * n * n != area || width % n != 0 || height % n != 0)
            throw new FormatException($"a {width}×{height} picture is not a LUT (it should be 512×512, or N²×N like 1024×32)");
        var cols = width / n; // the tiles along the picture's width
        var rgb = new float[n * n * n * 3];
        for (var b = 0; b < n; b++)
            for (var g = 0; g < n; g++)
                for (var r = 0; r < n; r++)
                {
                    // Tile b sits at column b mod cols and row b div cols; red runs across a tile
                    // and green down it.
                    int x = b % cols * n + r, y = b / cols * n + g;
                    var src = (y * width + x) * 4;
                    var di = ((b * n + g) * n + r) * 3;
                    // Pixels are BGRA, so red is byte 2 and blue byte 0.
                    rgb[di] = bgra[src + 2] / 255f;
                    rgb[di + 1] = bgra[src + 1] / 255f;
                    rgb[di + 2] = bgra[src] / 255f;
                }
        return new LutData(n, rgb);
    }

    /// <summary>A named look as a LUT; a name it does not know is the identity.</summary>
    public static LutData Look(string name, int size = 33)
    {
        var rgb = new float[size * size * size * 3];
        for (var b = 0; b < size; b++)
            for (var g = 0; g < size; g++)
                for (var r = 0; r < size; r++)
                {
                    // Lattice indexes map evenly onto 0–1, the last node being exactly 1.
                    var (nr, ng, nb) = (r / (size - 1f), g / (size - 1f), b / (size - 1f));
                    var (rr, gg, bb) = LookColour(name, nr, ng, nb);
                    var i = ((b * size + g) * size + r) * 3;
                    (rgb[i], rgb[i + 1], rgb[i + 2]) = (Math.Clamp(rr, 0, 1), Math.Clamp(gg, 0, 1), Math.Clamp(bb, 0, 1));
                }
        return new LutData(size, rgb);
    }

    private static (float R, float G, float B) LookColour(string name, float r, float g, float b)
    {
        // contrast around mid-grey
        float Contrast(float v, float q) => (v - 0.5f) * q + 0.5f;
        // Rec. 709 luma weights.
        var luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        switch (name)
        {
            case "warm": return (r * 1.06f + 0.02f, g + 0.01f, b * 0.88f);
            case "cool": return (r * 0.9f, g * 0.99f + 0.01f, b * 1.08f + 0.02f);
            case "vivid":
                var (vr, vg, vb) = Saturate(r, g, b, luma, 1.35f);
                return (Contrast(vr, 1.1f), Contrast(vg, 1.1f), Contrast(vb, 1.1f));
            case "faded":
                var (fr, fg, fb) = Saturate(r, g, b, luma, 0.75f);
                return (fr * 0.82f + 0.1f, fg * 0.82f + 0.09f, fb * 0.8f + 0.11f);
            case "teal-orange":
                var amber = Math.Clamp((luma - 0.35f) / 0.5f, 0, 1);
                var teal = 1 - amber;
                return (r + 0.1f * amber - 0.06f * teal,
                        g + 0.03f * amber + 0.02f * teal,
                        b - 0.1f * amber + 0.07f * teal);
            case "bw":
                return (Contrast(luma, 1.05f), Contrast(luma, 1.05f), Contrast(luma, 1.05f));
            case "noir":
                var noir = Contrast(luma, 1.45f);
                return (noir, noir, noir);
            case "sepia":
                return (0.393f * r + 0.769f * g + 0.189f * b,
                        0.349f * r + 0.686f * g + 0.168f * b,
                        0.272f * r + 0.534f * g + 0.131f * b);
            default: return (r, g, b);
        }
    }

    /// <summary>Moves a colour away from (s above 1) or toward (s below 1) its grey of luma l.</summary>
    internal static (float R, float G, float B) Saturate(float r, float g, float b, float l, float s) => (l + (r - l) * s, l + (g - l) * s, l + (b - l) * s);
}
