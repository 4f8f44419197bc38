using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;

namespace LorsaLor;

/// <summary>
/// `--preview-demo NAME SECONDS`: share the composited 1440p frame under a NAME. Moves no
/// pixels on the CPU, because the receiver samples the D3D11 texture directly.
/// </summary>
public static class PreviewDemo
{
    public static int Run(string name, int seconds)
    {
        using var gpu = GpuDevice.Create(priority: true);
        using var compose = new Compositor(gpu, 2560, 1440);
        using var pattern = new TestPatternSource(gpu, 512, 288, false);
        using var preview = new PreviewShare(gpu, compose, name, 1280, 720);
        var scene = new Scene
        {
            Items = { new SceneItem { SourceId = "p", Width = 2560, Height = 1440 } },
        };

        // No encoders here, so the clock alone holds the frame rate.
        using var clock = new FrameClock(60);
        Console.WriteLine($"preview-demo: publishing {name} for {seconds}s");
        long frames = seconds * 60L;
        for (long f = 0; f < frames; f++)
        {
            pattern.Tick(f);
            compose.Render(scene, _ => pattern);
            // Publishing goes before the flush, so the copy into the shared texture reaches the
            // GPU in the same frame.
            preview.Publish(f);
            gpu.Context.Flush();
            clock.WaitNext();
            // A status line every 300 frames, that is every 5 s at 60 fps.
            if (f % 300 == 299)
                Console.WriteLine($"preview-demo: t={clock.Seconds:F1}s frames={f + 1} published={preview.Published} skipped={preview.Skipped} late={clock.Late}");
        }
        Console.WriteLine($"preview-demo: published={preview.Published} skipped={preview.Skipped} late={clock.Late}");
        return 0;
    }
}
