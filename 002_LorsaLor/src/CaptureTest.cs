/*
 * Captures one window, chosen by process, and display 0 for two seconds, compositing only the
 * window at 1280x720 each tick. The last composite is saved as a PNG and each source's state and
 * frame count are printed.
 */
using System.Diagnostics;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;

namespace LorsaLor;

// `--capture-test <out.png> [process]`: one window source composited for 2 s at 1280x720 while display 0 is captured
// alongside, writing the last composite.
public static class CaptureTest
{
    public static int Run(string outPng, string process)
    {
        using var gpu = GpuDevice.Create(true);
        var wsrc = new StudioSource { Id = "w", Kind = SourceKind.Window, Settings = { ["process"] = process } };
        var dsrc = new StudioSource { Id = "d", Kind = SourceKind.Display, Settings = { ["display"] = "0" } };
        // The casts assume SourceFactory returns these concrete types for the Window and Display
        // kinds.
        using var window = (WindowSource)SourceFactory.Create(gpu, wsrc, null, camerasAllowed: true);
        using var display = (DisplaySource)SourceFactory.Create(gpu, dsrc, null, camerasAllowed: true);
        window.Shown();
        display.Shown();
        using var comp = new Compositor(gpu, 1280, 720);
        var scene = new Scene { Items = { new SceneItem { SourceId = "w", Width = 1280, Height = 720 } } };
        // At 60 fps the two-second loop runs about 120 ticks.
        using var clock = new FrameClock(60);
        var sw = Stopwatch.StartNew();
        long i = 0;
        while (sw.Elapsed < TimeSpan.FromSeconds(2))
        {
            window.Tick(i);
            display.Tick(i);
            // Only "w" resolves, so the display is ticked and counted but never drawn.
            comp.Render(scene, id => id == "w" ? window : null);
            clock.WaitNext();
            i++;
        }
        Readback.ToPng(gpu, comp.Canvas, outPng);
        Console.WriteLine($"capture-test: window {process}: {window.Status.State} {window.Status.Reason} {window.Width}x{window.Height} frames={window.CaptureFrames}");
        Console.WriteLine($"capture-test: display 0: {display.Status.State} {display.Status.Reason} {display.Width}x{display.Height} frames={display.CaptureFrames}");
        // Exit 0 needs at least one captured frame from both sources; otherwise 5.
        return window.CaptureFrames > 0 && display.CaptureFrames > 0 ? 0 : 5;
    }
}
