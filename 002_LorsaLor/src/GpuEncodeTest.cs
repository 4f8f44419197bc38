using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;

namespace LorsaLor;

/// <summary>--gpu-encode-test &lt;ffmpeg&gt; [seconds]: the test pattern encoded on the GPU (one H.264
/// track through <see cref="GpuOutput"/>), decoded again by ffmpeg as it arrives, and the frame number
/// each decoded picture carries read back. Every slot written has to come out, in order. Exit 4 when
/// not.</summary>
public static class GpuEncodeTest
{
    private const int W = 1280, H = 720, Fps = 60;

    public static int Run(string ffmpeg, int seconds)
    {
        using var gpu = GpuDevice.Create(true);
        string pipe = "melvitra-gpu-encode-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        var track = new GpuEncodeTrack(W, H, Fps, 1, StreamCodec.H264, 6000, 6000, 6000, false, 2, 0, 5, 1, 0, 1,
            true, true, 2, @"\\.\pipe\" + pipe);
        using var video = new NamedPipeServerStream(pipe, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
        // Only the strip holding the frame number comes back: 32 blocks of 8 pixels, 8 rows.
        const int stripW = 32 * TestPatternSource.Block, stripH = TestPatternSource.Block;
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error" }.Concat(GpuEncodePlan.InputArgs([track]))
                     .Concat(["-vf", $"crop={stripW}:{stripH}:0:0", "-f", "rawvideo", "-pix_fmt", "bgra", "-"]))
            psi.ArgumentList.Add(a);
        using var decoder = Process.Start(psi)!;
        var numbers = new List<long>();
        var reading = Task.Run(() =>
        {
            var strip = new byte[stripW * stripH * 4];
            var from = decoder.StandardOutput.BaseStream;
            while (true)
            {
                for (int got = 0, n; got < strip.Length; got += n)
                    if ((n = from.Read(strip, got, strip.Length - got)) <= 0) return;
                // The middle row of the blocks.
                numbers.Add(TestPatternSource.DecodeFrame(strip.AsSpan(stripH / 2 * stripW * 4, stripW * 4), TestPatternSource.Block));
            }
        });
        video.WaitForConnection();

        using var pattern = new TestPatternSource(gpu, W, H);
        using var comp = new Compositor(gpu, W, H);
        var scene = new Scene { Items = { new SceneItem { SourceId = "p", Width = W, Height = H } } };
        long epoch = Stopwatch.GetTimestamp();
        var output = new GpuOutput(gpu, W, H, [track]);
        output.Start([video], epoch);
        using var clock = new FrameClock(Fps, epoch);
        for (long f = clock.Frame; f < (long)seconds * Fps; f = clock.Frame)
        {
            pattern.Tick(f);
            comp.Render(scene, _ => pattern);
            output.Push(comp.Canvas);
            gpu.Context.Flush();
            clock.WaitNext();
        }
        // Finishing the encoders and closing the pipe lets ffmpeg reach the end of its input.
        output.Dispose();
        video.Dispose();
        decoder.WaitForExit(30000);
        reading.Wait(5000);

        // A repeated slot carries the same number again, so the numbers may stand still but never go back.
        bool inOrder = numbers.Zip(numbers.Skip(1)).All(p => p.Second >= p.First);
        double repeated = 100.0 * output.Repeated / Math.Max(1, output.Written);
        bool pass = Math.Abs(numbers.Count - output.Written) <= 2 && inOrder && repeated <= 1.0;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"gpu-encode-test: {track.Describe}, {output.Written} slots written ({output.Repeated} repeated, {repeated:F1} %), dropped {output.Dropped}, " +
            $"{numbers.Count} decoded, frame numbers {(inOrder ? "in order" : "out of order")}, late {clock.Late} => {(pass ? "PASS" : "FAIL")}"));
        return pass ? 0 : 4;
    }
}
