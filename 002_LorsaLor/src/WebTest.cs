/*
 * Checks a browser source end to end and returns 0 if every check passes, or 5 otherwise. Run
 * writes a test page to a temp file, loads it through BrowserSource on a GPU device, and waits
 * until the source is running with a view. It then counts frames for four seconds on a 60 fps
 * clock and reads back three pixels to test alpha, transparency and solidity. Backgrounds then
 * loads each built-in theme with the same profile folder, and Pixel copies single texels back to
 * the CPU. The shared browser is ended only after every source is disposed.
 */
namespace LorsaLor;

using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;
using System.Diagnostics;
using Vortice.Mathematics;

/// <summary>
/// --web-test: see-through pixels survive, the picture comes often enough, and no background is blank.
/// </summary>
public static class WebTest
{
    /// <summary>
    /// Left half is 50 % red, right half is left transparent, and the top-right 10 % box swaps
    /// between blue and green on every animation frame. That forces a fresh picture every frame, so
    /// the frame count measures the real delivery rate.
    /// </summary>
    private const string Page = """
        <!doctype html><html><head><style>
          html, body { margin: 0; background: transparent; overflow: hidden; }
          #half { position: fixed; left: 0; top: 0; width: 50%; height: 100%; background: rgba(255, 0, 0, 0.5); }
          #blink { position: fixed; right: 0; top: 0; width: 10%; height: 10%; background: #0000ff; }
        </style></head><body><div id="half"></div><div id="blink"></div>
        <script>let n = 0; const b = document.getElementById('blink'); (function step() { b.style.background = (n++ % 2) ? '#0000ff' : '#00ff00'; requestAnimationFrame(step); })();</script>
        </body></html>
        """;

    public static int Run()
    {
        using GpuDevice gpu = GpuDevice.Create(true);
        string profile = Path.Combine(Path.GetTempPath(), "lorsalor-webtest");
        string page = Path.Combine(Path.GetTempPath(), "lorsalor-webtest.html");
        File.WriteAllText(page, Page);

        var source = new StudioSource
        {
            Id = "web", Kind = SourceKind.Browser,
            Settings = { ["file"] = page, ["width"] = "1280", ["height"] = "720" },
        };

        using var browser = new BrowserSource(gpu, source, profile);
        var timer = Stopwatch.StartNew();
        // Each Tick(0) pumps the source while it starts up. The loop gives up after 40 s, or at
        // once if the source reports "failed".
        while (browser.Status.State != "running" || browser.View is null)
        {
            if (browser.Status.State == "failed")
            { Console.Error.WriteLine("web-test: " + browser.Status.Reason); return 5; }
            if (timer.Elapsed > TimeSpan.FromSeconds(40))
            { Console.Error.WriteLine("web-test: the page did not show in 40 s: " + browser.Status.Reason); return 5; }
            browser.Tick(0);
            Thread.Sleep(20);
        }
        Console.WriteLine($"web-test: page loaded as a local file (browser process {BrowserSource.BrowserProcessId})");

        using FrameClock clock = new(60, null);
        var stopwatch = Stopwatch.StartNew();
        // A value of -1 means the warm-up count has not been taken yet. The first second is
        // excluded so page start-up does not lower the rate.
        long countedAt = -1;
        long total = 0;
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(4.0))
        {
            browser.Tick(clock.Frame);
            total = browser.Frames;
            if (countedAt < 0 && stopwatch.Elapsed > TimeSpan.FromSeconds(1.0))
                countedAt = total;
            clock.WaitNext();
        }

        // The rate covers the last three seconds only. For example, a total of 190 with 10 frames
        // counted at one second gives (190 - 10) / 3 = 60 a second. Math.Max counts from 0 if
        // countedAt was never set.
        double rate = (total - Math.Max(0, countedAt)) / 3.0;
        if (browser.View is null)
        { Console.Error.WriteLine("web-test: FAIL no picture came from the page"); return 5; }

        // The points sit inside the red half (x 320), the transparent half (x 960), and the
        // blinking box, which covers x 1152 to 1280 and y 0 to 72 on a 1280x720 page.
        Bgra halfPixel = Pixel(gpu, browser.View, 320, 360);
        Bgra clearPixel = Pixel(gpu, browser.View, 960, 360);
        Bgra cornerPixel = Pixel(gpu, browser.View, 1250, 30);
        Console.WriteLine($"web-test: {browser.Width}x{browser.Height}, {rate:F1} pictures a second; left BGRA {halfPixel}, right {clearPixel}, corner {cornerPixel}");

        // 50 % red keeps its own alpha in the picture the desk receives.
        bool keptAlpha = halfPixel.R > 100 && halfPixel.R < 160 && halfPixel.A > 100 && halfPixel.A < 160 && halfPixel.G < 20 && halfPixel.B < 20;
        // The right half should come back fully transparent, not blended with any fill.
        bool clear = clearPixel.A < 8 && clearPixel.R < 8;
        // Blue or green is accepted because the box alternates between them and the sampled frame
        // may hold either.
        bool solid = cornerPixel.A > 240 && (cornerPixel.B > 200 || cornerPixel.G > 200);
        // Passes at 45 a second or more, which leaves headroom below the 60 fps clock.
        bool fast = rate >= 45.0;
        Console.WriteLine("web-test: " + (keptAlpha ? "ok  " : "FAIL") + " half see-through red kept its alpha");
        Console.WriteLine("web-test: " + (clear ? "ok  " : "FAIL") + " nothing is fully see-through");
        Console.WriteLine("web-test: " + (solid ? "ok  " : "FAIL") + " solid colour is solid");
        Console.WriteLine($"web-test: {(fast ? "ok  " : "FAIL")} the page sends pictures at the canvas rate ({rate:F1} a second, animated every frame)");

        bool backgrounds = Backgrounds(gpu, profile);

        browser.Dispose();
        // Runs after every BrowserSource has been disposed, including the ones created in
        // Backgrounds.
        BrowserSource.EndSharedBrowser();
        return keptAlpha && clear && solid && fast && backgrounds ? 0 : 5;
    }

    /// <summary>
    /// Each theme is loaded as a 1280x720 built-in background and must reach 40 pictures a second
    /// with an opaque centre. The first failure to load returns false at once, so the remaining
    /// themes are not tried.
    /// </summary>
    private static bool Backgrounds(GpuDevice gpu, string profile)
    {
        bool ok = true;
        foreach (BackgroundTheme theme in StudioBackgrounds.Themes)
        {
            var source = new StudioSource
            {
                Id = "bg-" + theme.Key, Kind = SourceKind.Browser,
                Settings =
                {
                    ["builtIn"] = "background", ["theme"] = theme.Key,
                    ["name"] = "Sp3akR", ["caption"] = "Starting soon",
                    ["width"] = "1280", ["height"] = "720",
                },
            };

            using var browser = new BrowserSource(gpu, source, profile);
            // Shown is called before waiting so the page is treated as visible from the start.
            browser.Shown();
            var timer = Stopwatch.StartNew();
            while (browser.Status.State != "running" || browser.View is null)
            {
                if (browser.Status.State == "failed" || timer.Elapsed > TimeSpan.FromSeconds(30))
                { Console.WriteLine($"web-test: FAIL background {theme.Key} did not show: " + browser.Status.Reason); return false; }
                browser.Tick(0);
                Thread.Sleep(20);
            }

            // Ticks the source on a 60 fps clock for the given time and returns how many new
            // frames arrived.
            long Count(double seconds)
            {
                using FrameClock clock = new(60, null);
                var sw = Stopwatch.StartNew();
                long before = browser.Frames;
                while (sw.Elapsed < TimeSpan.FromSeconds(seconds))
                { browser.Tick(clock.Frame); clock.WaitNext(); }
                return browser.Frames - before;
            }

            // The first half second is thrown away as warm-up, and the rate is taken from the next
            // 1.5 s.
            Count(0.5); double rate = Count(1.5) / 1.5;
            Bgra centre = Pixel(gpu, browser.View!, 640, 360);
            bool solid = rate >= 40.0 && centre.A > 240;
            Console.WriteLine($"web-test: {(solid ? "ok  " : "FAIL")} background {theme.Key}: {rate:F0} pictures a second, solid ({centre})");
            ok &= solid;

            // Only the first theme runs the hide-and-show check.
            if (theme == StudioBackgrounds.Themes[0])
            {
                // While nobody is looking, the page is not drawn at all.
                browser.Hidden();
                Count(0.5);
                long whileHidden = Count(1.5);
                browser.Shown();
                Count(0.3);
                double after = Count(1.0);
                // Up to 3 frames while hidden are tolerated, to allow for ones already in flight
                // when Hidden was called.
                bool paused = whileHidden <= 3 && after >= 40;
                Console.WriteLine($"web-test: {(paused ? "ok  " : "FAIL")} a hidden background pauses ({whileHidden} pictures in 1.5 s) and goes on when shown ({after:F0} a second)");
                ok &= paused;
            }
        }
        return ok;
    }

    /// <summary>
    /// Creates a 1x1 staging texture in the view's format, copies the single texel at (x, y) into
    /// it, and maps it for reading. The first four bytes are read in B, G, R, A order. The staging
    /// texture is disposed in finally even if Map throws.
    /// </summary>
    private static Bgra Pixel(GpuDevice gpu, Vortice.Direct3D11.ID3D11ShaderResourceView view, int x, int y)
    {
        using var resource = view.Resource;
        using var texture = resource.QueryInterface<Vortice.Direct3D11.ID3D11Texture2D>();
        var d = texture.Description;
        var description = new Vortice.Direct3D11.Texture2DDescription(
            d.Format, 1, 1, 1, 1, 0,
            Vortice.Direct3D11.ResourceUsage.Staging, Vortice.Direct3D11.CpuAccessFlags.Read);

        var staging = gpu.Device.CreateTexture2D(description);
        try
        {
            gpu.Context.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, new Box(x, y, 0, x + 1, y + 1, 1));
            Vortice.Direct3D11.MappedSubresource map = gpu.Context.Map(
                staging, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            byte b = System.Runtime.InteropServices.Marshal.ReadByte(map.DataPointer, 0);
            byte g = System.Runtime.InteropServices.Marshal.ReadByte(map.DataPointer, 1);
            byte r = System.Runtime.InteropServices.Marshal.ReadByte(map.DataPointer, 2);
            byte a = System.Runtime.InteropServices.Marshal.ReadByte(map.DataPointer, 3);
            gpu.Context.Unmap(staging, 0);
            return new Bgra(b, g, r, a);
        }
        finally
        {
            staging.Dispose();
        }
    }

    /// <summary>
    /// ToString prints the four channels comma-separated in B,G,R,A order, as shown in the log
    /// lines.
    /// </summary>
    private readonly record struct Bgra(int B, int G, int R, int A)
    {
        public override string ToString() => $"{B},{G},{R},{A}";
    }
}
