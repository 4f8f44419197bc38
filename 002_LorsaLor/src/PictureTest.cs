using System.Globalization;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;

namespace LorsaLor;

/// <summary>--picture-test / --filter-test: the frozen test pattern drawn through the compositor once
/// plain and once with each kind of layer filter, read back and compared. Every filter that is set to
/// do something has to change the picture. Exit 3 when one does not.</summary>
public static class PictureTest
{
    private const int W = 640, H = 360;

    public static int Run()
    {
        using GpuDevice gpu = GpuDevice.Create(allowWarp: true);
        // The picture and mask filters need a file: white on the left half, see-through on the right.
        string picture = Path.Combine(Path.GetTempPath(), "lorsalor-picture-test.png");
        byte[] half = new byte[64 * 64 * 4];
        for (int i = 0; i < 64 * 64; i++)
            if (i % 64 < 32) half[i * 4] = half[i * 4 + 1] = half[i * 4 + 2] = half[i * 4 + 3] = 255;
        Readback.WritePng(half, 64, 64, picture);

        using var pattern = new TestPatternSource(gpu, W, H, frozen: true);
        using Compositor compositor = new(gpu, W, H);
        byte[] plain = Draw(null);
        bool ok = true;
        foreach (FilterKind kind in Enum.GetValues<FilterKind>())
        {
            LayerFilter f = LayerFilter.New(kind);
            // Settings that make the filter act on the pattern; the rest keep their catalog defaults.
            switch (kind)
            {
                case FilterKind.Color: f.Values["brightness"] = 30; break;
                case FilterKind.ColorKey: f.Text["color"] = "#00C000"; break;   // the pattern's green bar
                case FilterKind.LumaKey: f.Values["low"] = 50; break;
                case FilterKind.Image or FilterKind.Mask: f.Text["file"] = picture; break;
            }
            byte[] drawn = Draw(f);
            double difference = 0;
            for (int i = 0; i < plain.Length; i++) difference += Math.Abs(plain[i] - drawn[i]);
            difference /= plain.Length;
            bool changed = difference >= 0.5;
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"picture-test: {(changed ? "ok  " : "FAIL")} {kind,-10} mean difference {difference:F2}"));
            ok &= changed;
        }
        try { File.Delete(picture); } catch { }
        Console.WriteLine($"picture-test: {(ok ? "PASS" : "FAIL")} on {gpu.AdapterName}");
        return ok ? 0 : 3;

        byte[] Draw(LayerFilter? filter)
        {
            var scene = new Scene { Items = { new SceneItem { SourceId = "p", Width = W, Height = H } } };
            if (filter != null) scene.Items[0].Filters.Add(filter);
            compositor.Render(scene, _ => pattern);
            return Readback.Bgra(gpu, compositor.Canvas, out _, out _);
        }
    }
}
