using SynoNia.Core.Streaming;

namespace LorsaLor;

/// <summary>--letterbox-test: every preset canvas placed by <see cref="StreamSizes.Letterbox"/> into
/// the frames a stream goes out at, as the output pump and the GPU tracks place it. The picture has to
/// stay inside the frame, centred, on even pixels, touching two opposite edges, and keep its shape.
/// Exit 1 when a placement breaks one of these.</summary>
public static class LetterboxTest
{
    public static int Run()
    {
        bool ok = true;
        (int W, int H)[] frames = [(1920, 1080), (1280, 720), (2560, 1080), (1080, 1920)];
        foreach (var canvas in StreamSizes.Presets)
            foreach (var (fw, fh) in frames)
            {
                var (x, y, w, h) = StreamSizes.Letterbox(canvas.Width, canvas.Height, fw, fh);
                bool inside = x >= 0 && y >= 0 && x + w <= fw && y + h <= fh;
                bool even = ((x | y | w | h) & 1) == 0;
                bool centred = Math.Abs(fw - w - 2 * x) <= 2 && Math.Abs(fh - h - 2 * y) <= 2;
                bool fills = w == fw || h == fh;
                // Rounding to even pixels may move the shape by a pixel or two of the shorter side.
                double shape = Math.Abs((double)w / h / ((double)canvas.Width / canvas.Height) - 1);
                bool good = inside && even && centred && fills && shape < 2.5 / Math.Min(w, h);
                Console.WriteLine($"letterbox-test: {(good ? "ok  " : "FAIL")} {canvas.Width}x{canvas.Height} in {fw}x{fh}: at {x},{y} size {w}x{h}");
                ok &= good;
            }
        Console.WriteLine("letterbox-test: " + (ok ? "PASS" : "FAIL"));
        return ok ? 0 : 1;
    }
}
