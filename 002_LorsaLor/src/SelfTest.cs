/*
 * Builds small synthetic studio scenes, renders them through the Compositor on a GPU device and
 * writes the 1280x720 result to a PNG, optionally scoring it against a reference image. Each test
 * first generates its image fixtures as raw BGRA memory, uploads them as textures and saves them
 * as PNGs in the temp folder so that Image sources can load them by path. Sources are created from
 * a StudioCollection, looked up by id while the scene renders, and disposed afterwards whether or
 * not rendering succeeds. A mean pixel difference of at most 3.0 against the reference gives exit
 * 0, and anything above it gives 3.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SynoNia.Core.Studio;
using LorsaLor.Gpu;
using LorsaLor.Sources;

namespace LorsaLor;

/// <summary>Compositor self-test: render a synthetic scene through the studio's compositing path
/// (<see cref="Compositor"/>) and encode a PNG. Exit 3 when the optional --reference comparison is
/// out of tolerance.</summary>
public static class SelfTest
{
    /// <summary>
    /// Renders three items over the canvas: the frozen test pattern at full size, the checker image
    /// at 240x240 with a crop of 8 on each side, and a text box.
    /// </summary>
    public static int Run(string outPng, string? referencePng)
    {
        using GpuDevice gpu = GpuDevice.Create(allowWarp: true);
        // The checker goes to a fixed temp path shared with RunFrame, so each run overwrites the
        // previous file. It is written before the sources are created from the collection.
        string checkerPath = Path.Combine(Path.GetTempPath(), "lorsalor-selftest-checker.png");
        WriteChecker(gpu, checkerPath);

        // The canvas size matches the 1280x720 Compositor below and the full-canvas pattern item.
        StudioCollection collection = new()
        {
            Canvas = new StudioCanvas { Width = 1280, Height = 720, Fps = 60 },
        };
        collection.Sources.Add(new StudioSource { Id = "pattern", Kind = SourceKind.TestPattern, Settings = { ["frozen"] = "1" } });
        collection.Sources.Add(new StudioSource { Id = "image", Kind = SourceKind.Image, Settings = { ["path"] = checkerPath } });
        collection.Sources.Add(new StudioSource
        {
            Id = "text", Kind = SourceKind.Text,
            Settings = { ["text"] = "LORSALOR SELFTEST", ["size"] = "48", ["color"] = "#FFFFFF", ["box"] = "#6C5CE7" },
        });
        Scene scene = new()
        {
            Id = "s", Name = "selftest",
            Items =
            {
                new SceneItem { Id = "1", SourceId = "pattern", Width = 1280, Height = 720 },
                new SceneItem { Id = "2", SourceId = "image", X = 40, Y = 120, Width = 240, Height = 240, Crop = new Crop(8, 8, 8, 8) },
                new SceneItem { Id = "3", SourceId = "text", X = 340, Y = 560, Width = 600, Height = 100 },
            },
        };

        // Keys are the source ids, so a duplicate id in the collection would make ToDictionary
        // throw before anything renders.
        Dictionary<string, IStudioSource> sources = collection.Sources.ToDictionary(s => s.Id, s => SourceFactory.Create(gpu, s, null, true));
        // Source disposal sits in the finally block, so a failure in rendering or readback still
        // releases every created source.
        try
        {
            using Compositor compositor = new(gpu, 1280, 720);
            // The resolver returns null for any item whose SourceId has no entry in the
            // dictionary.
            compositor.Render(scene, id => sources.GetValueOrDefault(id));
            // Readback happens inside the using scope, while the compositor and its canvas texture
            // are still alive.
            Readback.ToPng(gpu, compositor.Canvas, outPng);
        }
        finally
        {
            // The null-conditional call also tolerates a factory that produced null for some
            // source.
            foreach (IStudioSource source in sources.Values)
                source?.Dispose();
        }
        Console.WriteLine($"selftest: rendered {outPng} on {gpu.AdapterName}");

        if (referencePng is null)
            return 0;
        double difference = Readback.MeanDifference(outPng, referencePng);
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"selftest: mean difference {difference:F2} (limit 3.00)"));
        // Exactly 3.0 still passes. For example, 2.95 returns 0 and 3.01 returns 3.
        return difference <= 3.0 ? 0 : 3;
    }

    /// <summary>A 64x64 red/white checkerboard with a blue 1px border - a non-trivial source for the
    /// image layer.</summary>
    private static void WriteChecker(GpuDevice gpu, string path)
    {
        // Bytes are laid out B, G, R, A to match the B8G8R8A8 format used by WritePng. The border
        // therefore writes full blue, and the checker cells set only the red byte to 220.
        const int size = 64;
        byte[] pixels = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                int i = (y * size + x) * 4;
                // The border test is checked first, so the outermost ring of pixels is blue even
                // where a red or white cell would otherwise fall.
                bool border = x == 0 || y == 0 || x == size - 1 || y == size - 1;
                // Cells are 8 pixels wide, giving an 8 by 8 grid. For x=9, y=3 the sum is (1 + 0)
                // % 2 = 1, a red cell; for x=9, y=9 it is 2 % 2 = 0, a white cell.
                bool red = ((x / 8) + (y / 8)) % 2 != 0;
                if (border) { pixels[i] = 255; pixels[i + 1] = 0; pixels[i + 2] = 0; pixels[i + 3] = 255; }
                else if (red) { pixels[i] = 0; pixels[i + 1] = 0; pixels[i + 2] = 220; pixels[i + 3] = 255; }
                else { pixels[i] = 255; pixels[i + 1] = 255; pixels[i + 2] = 255; pixels[i + 3] = 255; }
            }
        }
        WritePng(gpu, path, size, size, pixels);
    }

    /// <summary>
    /// Uploads a tightly packed BGRA buffer of w*h*4 bytes as a one-mip, one-slice shader-resource
    /// texture, then saves it through the same Readback path used for rendered frames.
    /// </summary>
    private static unsafe void WritePng(GpuDevice gpu, string path, int w, int h, byte[] bgra)
    {
        // The array is pinned so its address can be handed to Direct3D as initial data. The row
        // pitch is w * 4 because the rows carry no padding.
        fixed (byte* px = bgra)
        {
            Vortice.Direct3D11.ID3D11Texture2D tex = gpu.Device.CreateTexture2D(
                new Vortice.Direct3D11.Texture2DDescription(Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1,
                    Vortice.Direct3D11.BindFlags.ShaderResource) { },
                new Vortice.Direct3D11.SubresourceData((nint)px, (uint)(w * 4)));
            // The texture is released even when writing the PNG fails.
            try { Readback.ToPng(gpu, tex, path); }
            finally { tex.Dispose(); }
        }
    }

    /// <summary>--selftest-frame &lt;out.png&gt; [--reference &lt;png&gt;]: render a pattern background plus
    /// framed, mirrored, chroma-keyed and text layers and encode a PNG. Exit 3 with --reference when
    /// the difference is out of tolerance.</summary>
    public static int RunFrame(string outPng, string? referencePng)
    {
        using GpuDevice gpu = GpuDevice.Create(allowWarp: true);
        string checkerPath = Path.Combine(Path.GetTempPath(), "lorsalor-selftest-checker.png");
        WriteChecker(gpu, checkerPath);
        string greenPath = Path.Combine(Path.GetTempPath(), "lorsalor-selftest-green.png");
        {
            // A 320x180 green fixture with one non-green block: the chroma-key input.
            const int w = 320, h = 180;
            // The green fixture uses the same BGRA order and indexing as the checker.
            byte[] green = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    // The block spans x 120 to 199 and y 50 to 129, an 80 by 80 square inside the
                    // 320x180 fixture. Its green byte is 40, against 180 for the surrounding
                    // pixels.
                    bool block = x >= 120 && x < 200 && y >= 50 && y < 130;
                    if (!block) { green[i] = 60; green[i + 1] = 180; green[i + 2] = 40; green[i + 3] = 255; }
                    else { green[i] = 200; green[i + 1] = 40; green[i + 2] = 220; green[i + 3] = 255; }
                }
            WritePng(gpu, greenPath, w, h, green);
        }

        StudioCollection collection = new()
        {
            Canvas = new StudioCanvas { Width = 1280, Height = 720, Fps = 60 },
        };
        collection.Sources.Add(new StudioSource { Id = "pattern", Kind = SourceKind.TestPattern, Settings = { ["frozen"] = "1" } });
        collection.Sources.Add(new StudioSource { Id = "image", Kind = SourceKind.Image, Settings = { ["path"] = checkerPath } });
        collection.Sources.Add(new StudioSource { Id = "green", Kind = SourceKind.Image, Settings = { ["path"] = greenPath } });
        collection.Sources.Add(new StudioSource
        {
            Id = "text", Kind = SourceKind.Text,
            Settings = { ["text"] = "MIRROR", ["size"] = "56", ["color"] = "#FFFFFF", ["box"] = "#6C5CE7" },
        });
        // The green fixture is drawn at 640x360, twice its 320x180 size. The one checker source
        // backs items 2, 3 and 4, each with a different frame shape, and item 3 is also mirrored.
        Scene scene = new()
        {
            Id = "s", Name = "frame",
            Items =
            {
                new SceneItem { Id = "1", SourceId = "pattern", Width = 1280, Height = 720 },
                // Normal image with a rounded frame ring.
                new SceneItem
                {
                    Id = "2", SourceId = "image", X = 60, Y = 60, Width = 240, Height = 240,
                    Frame = new LayerFrame { Shape = FrameShape.Rounded, RadiusPct = 25, BorderPx = 6, BorderColor = "#FFFFFF" },
                },
                // Mirrored image with a plain frame.
                new SceneItem
                {
                    Id = "3", SourceId = "image", X = 360, Y = 60, Width = 240, Height = 240, Mirror = true,
                    Frame = new LayerFrame { Shape = FrameShape.Rect, BorderPx = 4, BorderColor = "#F5A524" },
                },
                // Image with a circle frame.
                new SceneItem
                {
                    Id = "4", SourceId = "image", X = 660, Y = 60, Width = 240, Height = 240,
                    Frame = new LayerFrame { Shape = FrameShape.Circle, BorderPx = 10, BorderColor = "#3DD68C" },
                },
                // Green fixture with a chroma-key filter.
                new SceneItem { Id = "5", SourceId = "green", X = 60, Y = 360, Width = 640, Height = 360,
                    Filters = [LayerFilter.New(FilterKind.ChromaKey)] },
                // Mirrored text.
                new SceneItem { Id = "6", SourceId = "text", X = 760, Y = 420, Width = 440, Height = 110, Mirror = true },
            },
        };

        // Four sources back six items, so several items resolve to the same source instance
        // through the lookup below.
        Dictionary<string, IStudioSource> sources = collection.Sources.ToDictionary(s => s.Id, s => SourceFactory.Create(gpu, s, null, true));
        try
        {
            using Compositor compositor = new(gpu, 1280, 720);
            compositor.Render(scene, id => sources.GetValueOrDefault(id));
            Readback.ToPng(gpu, compositor.Canvas, outPng);
        }
        finally
        {
            foreach (IStudioSource source in sources.Values)
                source?.Dispose();
        }
        Console.WriteLine($"selftest-frame: rendered {outPng} on {gpu.AdapterName}");

        if (referencePng is null)
            return 0;
        double difference = Readback.MeanDifference(outPng, referencePng);
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"selftest-frame: mean difference {difference:F2} (limit 3.00)"));
        // The same tolerance as Run applies: a difference of at most 3.0 returns 0.
        return difference <= 3.0 ? 0 : 3;
    }
}
