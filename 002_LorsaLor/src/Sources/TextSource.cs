/*
 * Draws a profile entry's text once, in the constructor, into a GPU texture that the scene then
 * samples as-is. The entry supplies text, font, size, colours and alignment. DirectWrite measures
 * the text without wrapping to size the texture, unless a box size is given, and Direct2D then
 * draws onto a bitmap that wraps that same texture. Tick does nothing, so the picture stays
 * exactly as built.
 */
using LorsaLor.Gpu;
using SynoNia.Core.Studio;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LorsaLor.Sources;

/// <summary>Static text, rasterised once at build (D2D/DirectWrite against the live device) into a GPU texture -
/// no per-frame work; a text or colour edit rebuilds the source.</summary>
public sealed class TextSource : IStudioSource
{
    private readonly ID3D11Texture2D _tex;

    public ID3D11ShaderResourceView View { get; }
    public int Width { get; }
    public int Height { get; }

    public TextSource(GpuDevice gpu, StudioSource s)
    {
        var text = s.Get("text", "Text");
        var font = s.Get("font", "Segoe UI Semibold");
        // The size is clamped to at least 8 pixels, and it also sets the padding below.
        var pixels = MathF.Max(8, s.GetInt("size", 64));
        var colour = ParseColour(s.Get("color", "#FFFFFF")) ?? new Color4(1, 1, 1, 1);
        // An empty or unreadable box value stays null, and the clear then makes the background
        // fully transparent.
        var box = ParseColour(s.Get("box", ""));
        using var dwrite = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
        using var format = dwrite.CreateTextFormat(font, FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, pixels);
        format.TextAlignment = s.Get("align", "center") switch { "left" => TextAlignment.Leading,
            "right" => TextAlignment.Trailing, _ => TextAlignment.Center };
        format.ParagraphAlignment = ParagraphAlignment.Center;
        // Unbounded measure first (no wrapping).
        using var measure = dwrite.CreateTextLayout(text, format, 8192, 8192);
        var metrics = measure.Metrics;
        // The padding is a third of the font size on each side, so size 64 gives 21.
        var pad = (int)(pixels / 3f);
        // A positive boxWidth replaces the measured width. For example, a measured width of 300.2
        // becomes 301, plus 42 of padding is 343, and Even raises that to 344.
        Width = Even(s.GetInt("boxWidth", 0) > 0 ? s.GetInt("boxWidth", 0) : (int)Math.Ceiling(metrics.WidthIncludingTrailingWhitespace) + 2 * pad);
        Height = Even(s.GetInt("boxHeight", 0) > 0 ? s.GetInt("boxHeight", 0) : (int)Math.Ceiling(metrics.Height) + 2 * pad);
        // RenderTarget is needed so that Direct2D can draw into this texture through its DXGI
        // surface.
        _tex = gpu.Device.CreateTexture2D(new Texture2DDescription(Vortice.DXGI.Format.B8G8R8A8_UNorm,
            (uint)Width, (uint)Height, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget));
        View = gpu.Device.CreateShaderResourceView(_tex);

        using var d2d = D2D1.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.SingleThreaded);
        using var dxgiDevice = gpu.Device.QueryInterface<IDXGIDevice>();
        using var d2dDevice = d2d.CreateDevice(dxgiDevice);
        using var context = d2dDevice.CreateDeviceContext(DeviceContextOptions.None);
        using var surface = _tex.QueryInterface<IDXGISurface>();
        using var target = context.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
            new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, 96,
            BitmapOptions.Target | BitmapOptions.CannotDraw));
        // This second layout is bounded by the final size, so the alignments place the text within
        // the box, padding included.
        using var layout = dwrite.CreateTextLayout(text, format, Width, Height);
        using var brush = context.CreateSolidColorBrush(colour);
        context.Target = target;
        context.BeginDraw();
        context.Clear(box ?? new Color4(0, 0, 0, 0));
        context.TextAntialiasMode = TextAntialiasMode.Grayscale;
        context.DrawTextLayout(new System.Numerics.Vector2(0, 0), layout, brush);
        context.EndDraw();
        context.Target = null;
    }

    /// <summary>"#" (optional) plus 6 hex digits, case-insensitive; the colour is opaque.</summary>
    public static Color4? ParseColour(string hex)
    {
        hex = hex.Trim().TrimStart('#');
        if (hex.Length != 6 ||
            !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var value)) return null;
        // For example, "ff8000" parses to 0xFF8000, which gives red 1, green 128/255 (about 0.502)
        // and blue 0.
        return new Color4(((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f, 1);
    }

    /// <summary>
    /// Odd values round up, so 343 becomes 344, and anything below 2, including 0 or a negative,
    /// becomes 2.
    /// </summary>
    private static int Even(int v) => Math.Max(2, v + (v & 1));
    public void Tick(long frame) { }
    public void Dispose() { View?.Dispose(); _tex.Dispose(); }
}
