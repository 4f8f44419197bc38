using System.Diagnostics;
using System.Runtime.InteropServices;
using LorsaLor.Audio;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;
using Vortice.Direct3D11;

namespace LorsaLor;

/// <summary>
/// `--video-test`: a video source that shows one flash and plays one sound at
/// every second, then stops. The picture and the sound start together, keep in
/// step, stop together after three seconds, and can loop.
///
/// The check is all at the source's interfaces: Sound, View, Shown,
/// FramesShown, Event and Tick.
/// </summary>
public static class VideoTest
{
    public static int Run(string ffmpeg)
    {
        string file = Path.Combine(Path.GetTempPath(), "melvitra-video-test.mp4");
        if (!MakeClip(ffmpeg, file))
        {
            Console.Error.WriteLine("video-test: FFmpeg could not make the test clip");
            return 4;
        }

        using var gpu = GpuDevice.Create(true);

        // Play it once, then again with it looping.
        Result once = Play(gpu, file, loop: false, TimeSpan.FromSeconds(4.3));
        Result looped = Play(gpu, file, loop: true, TimeSpan.FromSeconds(7.2));

        bool ok = true;
        void Check(bool pass, string what) { Console.WriteLine("video-test: " + (pass ? "ok  " : "FAIL") + " " + what); ok &= pass; }

        foreach (Result r in new[] { once, looped })
            if (r.Problem.Length > 0)
                Check(false, r.Problem);
        if (!ok) return 4;

        // 90 frames would be perfect, so 80 leaves room for a few dropped ones.
        Check(once.Frames >= 80, $"{once.Frames} frames shown (3 s at 30 fps)");

        // One sound at the instant the picture changes, once a second for three
        // seconds.
        Check(once.Flashes.Count == 3 && once.Beeps.Count == 3, $"{once.Flashes.Count} flashes, {once.Beeps.Count} beeps (3 each)");

        // The picture and the sound are the same clip; what the viewer would
        // hear out of step is what this measures.
        Func<Result, string> Offsets = r => string.Join(" / ", r.Flashes.Zip(r.Beeps, (l, n) => $"{(n - l) * 1000d:+0;-0} ms"));
        // Zip pairs flashes and beeps in order and stops at the shorter list. The count check
        // above is what catches a missing one.
        Check(once.Flashes.Zip(once.Beeps).All(p => Math.Abs(p.First - p.Second) <= 0.04),
            "sound with picture: " + Offsets(once));
        // The clip is 3 s long, so its end must come just after 3 s and only once.
        Check(once.Ended.Count == 1 && once.Ended[0] is > 2.9 and < 3.4,
            "ended once: " + string.Join(", ", once.Ended.Select(e => $"{e:F2} s")));
        Check(once.DryTicks == 0, $"the sound never ran dry ({once.DryTicks} times)");

        // One flash a second over 7.2 s gives at least 7 if looping restarts without a gap.
        // Looping must never raise "ended".
        Check(looped.Flashes.Count >= 7 && looped.Ended.Count == 0, $"loop: {looped.Flashes.Count} flashes in 7.2 s, {looped.Ended.Count} ends");
        Check(looped.Flashes.Zip(looped.Beeps).All(p => Math.Abs(p.First - p.Second) <= 0.04),
            "loop, sound with picture: " + Offsets(looped));
        Check(looped.DryTicks == 0, $"loop: the sound never ran dry ({looped.DryTicks} times)");

        // A failed delete does not change the result.
        try { File.Delete(file); } catch { }

        return ok ? 0 : 4;
    }

    private sealed record Result(
        long Frames, List<double> Flashes, List<double> Beeps,
        List<double> Ended, int DryTicks, string Problem);

    private static bool MakeClip(string ffmpeg, string file)
    {
        var start = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
        // The flash and the beep come at the same instants, and the flash is
        // bright against a dark field, which is the comparison CentreLuma makes.
        foreach (string a in new[] { "-y", "-hide_banner", "-loglevel", "error",
            "-f", "lavfi", "-i", "nullsrc=s=320x180:r=30,geq=lum='if(lt(mod(T,1),0.1),235,16)':cb=128:cr=128",
            "-f", "lavfi", "-i", "aevalsrc='if(lt(mod(t,1),0.1),0.5*sin(2*PI*1000*t),0)':s=44100",
            "-t", "3", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-g", "30",
            "-c:a", "aac", "-b:a", "128k", file })
            start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // Stderr is read to the end before waiting, so a full pipe cannot block FFmpeg.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit(30000);
        if (p.ExitCode != 0) Console.Error.WriteLine("video-test: " + err.Trim());
        return p.ExitCode == 0 && File.Exists(file);
    }

    private static Result Play(GpuDevice gpu, string file, bool loop, TimeSpan duration)
    {
        var source = new StudioSource { Id = "v", Kind = SourceKind.Video, Name = "test" };
        new VideoSettings(file, loop, true, VideoEnd.Keep, "").WriteTo(source);

        using var video = new VideoSource(gpu, source);
        var feed = (SourceAudioFeed)video.Sound!;

        // Wait until it can speak, so the loop does not time the opening.
        var opening = Stopwatch.StartNew();
        // The loop waits for both a running state and a view. Tick(0) drives opening before the
        // clock starts.
        while (video.Status.State != "running" || video.View == null)
        {
            if (video.Status.State == "failed")
                return new Result(0, [], [], [], 0, "the clip did not open: " + video.Status.Reason);
            if (opening.Elapsed > TimeSpan.FromSeconds(10))
                return new Result(0, [], [], [], 0, "the clip did not open in 10 s: " + video.Status.Reason);
            video.Tick(0);
            Thread.Sleep(10);
        }

        var flashes = new List<double>();
        var beeps = new List<double>();
        var ended = new List<double>();
        var stopped = new Stopwatch();
        video.Event += kind => { if (kind == "ended") ended.Add(stopped.Elapsed.TotalSeconds); };

        ID3D11Texture2D? staging = null;
        float[] buffer = new float[96000];
        long cursor = 0;
        bool lifted = false;
        bool speech = false;
        int quiet = 0;
        int dryTicks = 0;
        using var clock = new FrameClock(60);
        // Frames are counted from here, so any shown while opening do not add to the total.
        long shown = video.FramesShown;
        video.Shown();
        stopped.Start();
        try
        {
            while (stopped.Elapsed < duration)
            {
                video.Tick(clock.Frame);
                double t = stopped.Elapsed.TotalSeconds;

                if (video.View is { } view)
                {
                    // The clip's flash is luma 235 on a field of 16, so 128 splits them with room
                    // on both sides.
                    bool flash = CentreLuma(gpu, view, ref staging) > 128;
                    // Only the dark-to-bright edge is recorded, once per flash, however many ticks
                    // it stays bright.
                    if (flash && !lifted) flashes.Add(t);
                    lifted = flash;
                }

                // Take the sound as a player at 48 kHz would, up to now.
                long due = (long)(t * 48000) - cursor;
                if (due > 0)
                {
                    // Less ready than is due, while the clip should still be
                    // playing, is the sound running dry.
                    if (feed.Available / 2 < due && t > 0.2)
                        if (t < (loop ? duration.TotalSeconds - 0.2 : 2.8))
                            dryTicks++;

                    // The feed is interleaved stereo, so one 48 kHz tick is two floats. The buffer
                    // of 96000 floats holds one second. If more is due than that, the cursor
                    // advances only by what was read, and the rest is taken on later passes.
                    Span<float> samples = buffer.AsSpan(0, (int)Math.Min(due * 2, buffer.Length));
                    feed.Read(samples, cursor);
                    for (int i = 0; i < samples.Length / 2; i++)
                    {
                        // Only the left channel (even indices) is tested. The 0.1 threshold sits
                        // well under the clip's 0.5 amplitude.
                        if (MathF.Abs(samples[2 * i]) > 0.1f)
                        {
                            // The time comes from the sample position, not the stopwatch, so it is
                            // where the beep lies in the stream as a player would place it.
                            if (!speech) beeps.Add(cursor / 48000d);
                            speech = true;
                            quiet = 0;
                        }
                        else if (speech && ++quiet > 960) speech = false;
                        cursor++;
                    }
                }

                clock.WaitNext();
            }
        }
        finally
        {
            staging?.Dispose();
        }

        return new Result(video.FramesShown - shown, flashes, beeps, ended, dryTicks, "");
    }

    /// <summary>
    /// The brightness of the centre pixel of the view, read back through a
    /// one-pixel staging texture.
    /// </summary>
    private static int CentreLuma(GpuDevice gpu, Vortice.Direct3D11.ID3D11ShaderResourceView view, ref ID3D11Texture2D? staging)
    {
        using var resource = view.Resource;
        using var texture = resource.QueryInterface<ID3D11Texture2D>();
        var description = texture.Description;
        // The staging texture is made once with the view's format and reused on every call. Play
        // disposes it.
        staging ??= gpu.Device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription(
            description.Format, 1, 1, 1, 1,
            Vortice.Direct3D11.BindFlags.None,
            Vortice.Direct3D11.ResourceUsage.Staging,
            Vortice.Direct3D11.CpuAccessFlags.Read));
        // For a 320x180 view this reads pixel (160, 90).
        int x = (int)description.Width / 2, y = (int)description.Height / 2;
        gpu.Context.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, new Vortice.Mathematics.Box(x, y, 0, x + 1, y + 1, 1));
        var map = gpu.Context.Map(staging, 0, Vortice.Direct3D11.MapMode.Read);
        int b = Marshal.ReadByte(map.DataPointer, 0), g = Marshal.ReadByte(map.DataPointer, 1), r = Marshal.ReadByte(map.DataPointer, 2);
        gpu.Context.Unmap(staging, 0);
        return (r * 299 + g * 587 + b * 114) / 1000;
    }
}
