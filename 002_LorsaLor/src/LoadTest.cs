/*
 * Measures whether the studio's capture, compositing and GPU encoding keep pace while a second
 * process saturates the GPU. Run starts another copy of this executable with --gpu-stress and
 * waits for its window. It then captures that window, and optionally its whole monitor, composites
 * the result into a 2560x1440 canvas and pushes it to encoder tracks. Those tracks stream through
 * named pipes into an FFmpeg that throws the data away, and each stage is timed per frame. Stress
 * is what the child runs: a bare Win32 window from MakeWindow, drawn with a shader whose per-pixel
 * loop count is the heaviness, and pumped through Pump each frame.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using LorsaLor.Capture;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LorsaLor;

/// <summary>
/// Runs the studio's capture, compositing and encoder output next to a separate process
/// that loads the GPU, and reports whether the studio keeps up.
/// </summary>
public static class LoadTest
{
    /// <summary>
    /// A game: a full-screen shader with the heaviness a parameter, so there is a proper
    /// GPU load to run the studio next to rather than the light demo.
    /// </summary>
    const string StressHlsl =
        "cbuffer C : register(b0) { float T; float Heavy; float2 Pad; };\n" +
        "struct V { float4 P : SV_POSITION; float2 U : TEXCOORD0; };\n" +
        "V VS(uint id : SV_VertexID) { V v; v.U = float2(id & 1, id >> 1); v.P = float4(v.U * float2(2, -2) + float2(-1, 1), 0, 1); return v; }\n" +
        "float4 PS(V v) : SV_TARGET\n{\n" +
        "    float3 c = float3(v.U, 0.5);\n" +
        "    [loop] for (int i = 0; i < (int)Heavy; i++) c = frac(sin(c * 12.9898 + T + i * 0.001) * 43758.5453);\n" +
        "    return float4(c * 0.3 + 0.35 + 0.3 * sin(T + v.U.x * 6), 1);\n}";

    /// <summary>
    /// Just the stress window, so the studio can be measured next to it from another process.
    /// </summary>
    public static int Stress(int seconds, int heaviness)
    {
        // The window, swap chain and viewport all use 2560x1440. The window size given to
        // CreateWindowExW includes its frame, so the client area is somewhat smaller than the
        // buffers.
        nint stressHwnd = MakeWindow("MELVITRA GPU stress", 2560, 1440);

        using var gpu = GpuDevice.Create();
        using var factory = DXGI.CreateDXGIFactory2<IDXGIFactory2>(false);
        // Present(0) below does not wait for vertical blank, so this loop draws as fast as the GPU
        // lets it, which is the load the studio has to share.
        using var swap = factory.CreateSwapChainForHwnd(gpu.Device, stressHwnd, new SwapChainDescription1
        {
            Width = 2560, Height = 1440, Format = Format.B8G8R8A8_UNorm, BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput, SwapEffect = SwapEffect.FlipDiscard,
            SampleDescription = new SampleDescription(1, 0),
        });
        using var vsShader = gpu.Device.CreateVertexShader(Compiler.Compile(StressHlsl, "VS", "stress.hlsl", "vs_5_0").Span);
        using var psShader = gpu.Device.CreatePixelShader(Compiler.Compile(StressHlsl, "PS", "stress.hlsl", "ps_5_0").Span);
        // 16 bytes is one float4, matching the cbuffer's T, Heavy and Pad, which the Vector4
        // written each frame fills exactly.
        using var constants = gpu.Device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic, CpuAccessFlags.Write));

        var ctx = gpu.Context;
        var stress = Stopwatch.StartNew();
        long frame = 0;
        while (stress.Elapsed.TotalSeconds < seconds)
        {
            // Messages are drained without blocking each frame so the window stays responsive
            // while the loop never waits for input.
            Pump();
            // With a flip-model swap chain, buffer 0 is always the current back buffer, so the
            // view is fetched and rebuilt each frame and disposed at the end of the iteration.
            using var back = swap.GetBuffer<ID3D11Texture2D>(0);
            using var rtv = gpu.Device.CreateRenderTargetView(back);
            var map = ctx.Map(constants, 0, MapMode.WriteDiscard);
            // T is elapsed seconds and Heavy is the loop count. Heaviness 200, for example, means
            // 200 sin/frac rounds for each of the 3,686,400 pixels every frame.
            Marshal.StructureToPtr(new Vector4((float)stress.Elapsed.TotalSeconds, heaviness, 0, 0), map.DataPointer, false);
            ctx.Unmap(constants, 0);
            ctx.OMSetRenderTargets(rtv);
            ctx.RSSetViewport(0, 0, 2560, 1440);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            ctx.VSSetShader(vsShader);
            ctx.PSSetShader(psShader);
            ctx.PSSetConstantBuffer(0, constants);
            // No vertex buffer is bound: the vertex shader builds corners from SV_VertexID. For
            // ids 0 to 3, U is (0,0), (1,0), (0,1) and (1,1), mapped to clip (-1,1), (1,1),
            // (-1,-1) and (1,-1), a strip covering the screen.
            ctx.Draw(4, 0);
            swap.Present(0, PresentFlags.None);
            frame++;
            // These lines are what Run keeps as lastStress, so their "gpu-stress" prefix must
            // stay.
            if (frame % 500 == 0)
                Console.WriteLine($"gpu-stress: {frame / stress.Elapsed.TotalSeconds:F0} fps so far");
        }
        // The fps here divides by the requested seconds, not the measured time.
        Console.WriteLine($"gpu-stress: {frame} frames in {seconds} s ({frame / (double)seconds:F0} fps)");
        return 0;
    }

    /// <summary>
    /// Returns 0 on PASS. It returns 1 on FAIL or when the stress window or FFmpeg never shows up,
    /// and the stress child is killed in every case.
    /// </summary>
    public static int Run(string ffmpeg, int seconds, int heaviness, bool withScreen = false)
    {
        // A separate process, so the stress belongs to a pid of its own and has its own
        // GPU time in Task Manager. Inside this process it would be this process again.
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true };
        // Run from dotnet, the first argument is the dll and the next the feature's, so it
        // has to go in as well or the other copy starts off on its own.
        var first = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
        // Only a leading --studio is carried over, so the child takes the same feature path before
        // seeing --gpu-stress.
        if (first == "--studio") psi.ArgumentList.Add("--studio");
        // Extra 15 s let the child outlast the window wait, warm-up and FFmpeg connect before
        // measuring ends; it is killed in finally anyway.
        foreach (var a in new[] { "--gpu-stress", (seconds + 15).ToString(), heaviness.ToString() }) psi.ArgumentList.Add(a);
        using var stress = Process.Start(psi)!;
        try
        {
            string lastStress = "";
            // The handler runs on a pool thread and keeps only the latest stress progress line,
            // which is printed at the end.
            stress.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("gpu-stress") == true) lastStress = e.Data; };
            stress.BeginOutputReadLine();
            nint stressHwnd = IntPtr.Zero;
            // Up to 100 polls of 100 ms, about 10 s. Refresh is needed because Process caches
            // MainWindowHandle after the first read.
            for (int i = 0; i < 100 && stressHwnd == IntPtr.Zero; i++)
            {
                Thread.Sleep(100);
                stress.Refresh();
                stressHwnd = stress.MainWindowHandle;
            }
            if (stressHwnd == IntPtr.Zero) { Console.WriteLine("load-test: the stress window never came"); return 1; }
            Thread.Sleep(3000);   // let it reach full speed before measuring on top of it

            using var gpu = GpuDevice.Create(priority: true);
            Console.WriteLine($"load-test: GPU thread priority {gpu.GpuPriority}, scheduling class {GpuDevice.SchedulingClass}, stress heaviness {heaviness}");
            using var cap = WgcCapture.ForWindow(gpu, stressHwnd);
            // The whole monitor as well, which is what a screen source captures: every
            // window on it rather than the one that has focus.
            using var screen = withScreen ? WgcCapture.ForMonitor(gpu, CaptureTargets.MonitorOf(stressHwnd), true) : null;
            // The game fills the canvas as source "g"; the resolver below hands every id other
            // than "s" to the window capture.
            using var compose = new Compositor(gpu, 2560, 1440);
            var scene = new Scene
            {
                Items = { new SceneItem { SourceId = "g", Width = 2560, Height = 1440 } },
            };
            if (withScreen)
            {
                // The monitor inset ends at x 2432 and y 432, leaving a 128 px margin on the right
                // of the 2560 canvas.
                scene.Items.Add(new SceneItem { SourceId = "s", X = 1792, Y = 72, Width = 640, Height = 360 });
                Console.WriteLine("load-test: capturing the game window AND the whole monitor at the same time");
            }

            // 5 tracks, about the ladder the enhanced Twitch plan makes: one HEVC and four
            // AVC across five sizes and two fps.
            var cfgJson =
                "{\"meta\":{\"config_id\":\"selftest\"},\"ingest_endpoints\":[{\"protocol\":\"RTMPS\",\"url_template\":\"rtmps://example.invalid/app/{stream_key}\",\"authentication\":\"k\"}],\n" +
                " \"encoder_configurations\":[\n" +
                "  {\"type\":\"obs_nvenc_hevc_tex\",\"width\":2560,\"height\":1440,\"framerate\":{\"numerator\":60,\"denominator\":1},\"settings\":{\"bitrate\":9000,\"bf\":2,\"keyint_sec\":2,\"lookahead\":true,\"preset\":\"p5\",\"profile\":\"main\",\"adaptive_quantization\":true,\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\",\"opts\":\"lookaheadDepth=4\"}},\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":1920,\"height\":1080,\"framerate\":{\"numerator\":60,\"denominator\":1},\"settings\":{\"bitrate\":7500,\"bf\":2,\"keyint_sec\":2,\"lookahead\":true,\"preset\":\"p5\",\"profile\":\"high\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\",\"opts\":\"lookaheadDepth=4\"}},\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":1280,\"height\":720,\"framerate\":{\"numerator\":60,\"denominator\":1},\"settings\":{\"bitrate\":3500,\"bf\":2,\"keyint_sec\":2,\"lookahead\":true,\"preset\":\"p4\",\"profile\":\"high\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\",\"opts\":\"lookaheadDepth=4\"}},\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":852,\"height\":480,\"framerate\":{\"numerator\":30,\"denominator\":1},\"gpu_scale_type\":\"OBS_SCALE_BILINEAR\",\"settings\":{\"bitrate\":1000,\"bf\":2,\"keyint_sec\":2,\"preset\":\"p5\",\"profile\":\"high\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\"}},\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":640,\"height\":360,\"framerate\":{\"numerator\":30,\"denominator\":1},\"settings\":{\"bitrate\":500,\"bf\":2,\"keyint_sec\":2,\"preset\":\"p5\",\"profile\":\"main\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\"}}],\n" +
                " \"audio_configurations\":{\"live\":[{\"codec\":\"aac\",\"track_id\":0,\"channels\":2,\"settings\":{\"bitrate\":160}}]}}";
            var cfg = TwitchEnhanced.ParseResponse(cfgJson);
            var st = new StreamSettings { Encoder = StreamEncoder.Auto, Codec = StreamCodec.Hevc, Width = 2560, Height = 1440, Fps = 60 };
            string id = Guid.NewGuid().ToString("N")[..8];
            // Each track's pipe name carries its index and 8 hex characters of a new GUID, so
            // tracks and concurrent runs get distinct names.
            var tracks = GpuEncodePlan.For(st, new IngestTarget(IngestProtocol.Rtmp, "x", "", cfg), 2560, 1440, 60)
                .Select((t, i) => t with { Pipe = $"\\\\.\\pipe\\melvitra-load-{i}-{id}" }).ToList();
            using var output = new GpuOutput(gpu, 2560, 1440, tracks);
            // [9..] drops the 9-character \\.\pipe\ prefix, since NamedPipeServerStream takes the
            // bare name. Each pipe allows one outbound client with a 1 MiB out buffer.
            var pipes = tracks.Select(t => new NamedPipeServerStream(t.Pipe[9..], PipeDirection.Out, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20)).ToList();

            var fargs = new List<string> { "-hide_banner", "-loglevel", "error" };
            fargs.AddRange(GpuEncodePlan.InputArgs(tracks));
            // Input i's first video stream is mapped for each track. Copying to the null muxer
            // means FFmpeg only drains the pipes without re-encoding.
            for (int i = 0; i < tracks.Count; i++) fargs.AddRange(new[] { "-map", $"{i}:v:0" });
            fargs.AddRange(new[] { "-c:v", "copy", "-f", "null", "-" });
            var psi2 = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            foreach (var a in fargs) psi2.ArgumentList.Add(a);
            using var ff = Process.Start(psi2)!;
            // Standard error is drained in the background so a full pipe cannot stall FFmpeg.
            _ = ff.StandardError.ReadToEndAsync();
            // Only the first pipe's connection is awaited, with a 15 s limit.
            if (!pipes[0].WaitForConnectionAsync().Wait(15000)) { Console.WriteLine("load-test: FFmpeg never connected"); return 1; }

            // The output and the frame clock share this start timestamp so their frame numbers
            // line up.
            long clock0 = Stopwatch.GetTimestamp();
            output.Start(pipes.Select(p => (Stream)new LatePipe(p)).ToList(), clock0);
            using var clock = new FrameClock(60, clock0);
            // The capture, the studio's own draw, the copies and the flush, timed apart.
            var split = new List<double>[5];
            // Index 0 is capture, 1 draw, 2 output, 3 flush and 4 the whole frame; sized for 60
            // per second to avoid regrowth.
            for (int k = 0; k < split.Length; k++) split[k] = new List<double>(60 * seconds);
            // Frames captured before measuring starts are excluded by subtracting this baseline.
            long f0 = cap.Frames;
            long f = clock.Frame;
            // f comes from the clock, so frames the clock skips when late are never run and the
            // sample count can fall below 60*seconds.
            while (f < 60L * seconds)
            {
                long t0 = Stopwatch.GetTimestamp();
                cap.Tick(f);                       // the game, attached to the window while it was on screen
                screen?.Tick(f);                    // and the whole monitor, for as long as those frames last
                long t1 = Stopwatch.GetTimestamp();
                compose.Render(scene,
                    id => id == "s" ? screen! : cap);
                long t2 = Stopwatch.GetTimestamp();
                output.Push(compose.Canvas);       // the copies
                long t4 = Stopwatch.GetTimestamp();
                // Flush hands queued commands to the GPU now, so the flush slot times the
                // submission rather than leaving it to the next frame.
                gpu.Context.Flush();
                long t5 = Stopwatch.GetTimestamp();
                split[0].Add(Ms(t0, t1));
                split[1].Add(Ms(t1, t2));
                split[2].Add(Ms(t2, t4));
                split[3].Add(Ms(t4, t5));
                split[4].Add(Ms(t0, t5));
                clock.WaitNext();
                f = clock.Frame;
            }
            long capWhile = cap.Frames - f0;
            // The monitor's own count.
            if (screen != null) Console.WriteLine($"load-test: {screen.Frames} frames captured from the whole monitor");
            // Output is closed before its pipes, then FFmpeg gets up to 10 s to see end of input
            // and exit.
            output.Dispose();
            foreach (var p in pipes) p.Dispose();
            ff.WaitForExit(10000);

            foreach (var (name, l) in new[] { "capture", "draw", "output", "flush", "frame" }.Select((n, i) => (n, split[i])))
            {
                var o = l.OrderBy(x => x).ToList();
                // p99 takes the element at floor(count*0.99) of the sorted list. With 600 samples
                // that is index 594, and max is the last element.
                Console.WriteLine($"load-test: {name,-8} avg {o.Average():F2} ms  p99 {o[(int)(o.Count * .99)]:F1} ms  max {o[^1]:F1} ms");
            }
            // Math.Max avoids dividing by zero; 30 repeated of 3000 written gives 1.0 %.
            double repeated = 100.0 * output.Repeated / Math.Max(1, output.Written);
            Console.WriteLine("load-test: the \"game\" meanwhile: " + lastStress);
            Console.WriteLine($"load-test: {clock.Late} frames late, {output.Repeated} of {output.Written} slots repeated ({repeated:F1} %), " +
                              $"{capWhile} frames captured from the game window in {seconds} s");
            // Passing needs at most 2 % repeated slots and, for 10 s, at least 300 frames captured
            // from the game window (integer division of 600/2).
            bool ok = repeated <= 2.0 && capWhile >= 60 * seconds / 2;
            Console.WriteLine($"load-test: {(ok ? "PASS" : "FAIL")}: {(ok ? "smooth" : "the studio falls behind")} next to a game at full GPU (GPU scheduling {GpuDevice.SchedulingClass})");
            return ok ? 0 : 1;
        }
        finally
        {
            // Kill(true) ends the child's whole process tree; the exception from an already exited
            // process is swallowed.
            try { stress.Kill(true); } catch { }
        }
    }

    /// <summary>
    /// Converts a timestamp difference to milliseconds. With a Frequency of 10,000,000, a
    /// difference of 50,000 gives 5 ms.
    /// </summary>
    static double Ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;

    delegate nint WndProc(nint hwnd, uint msg, nint w, nint l);
    /// <summary>
    /// Held in a static field so the delegate, whose function pointer Windows keeps calling, is
    /// never collected.
    /// </summary>
    static readonly WndProc Proc = (h, m, w, l) => DefWindowProcW(h, m, w, l);

    /// <summary>
    /// Field order and Unicode strings must match the native WNDCLASSEXW, whose size goes into
    /// cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEXW
    {
        public uint cbSize; public uint style; public nint lpfnWndProc; public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName; public string? lpszClassName; public nint hIconSm;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    [DllImport("user32", CharSet = CharSet.Unicode)] static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
    [DllImport("user32", CharSet = CharSet.Unicode)] static extern nint CreateWindowExW(uint ex, string cls, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32")] static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);
    /// <summary>
    /// A remove value of 1 is PM_REMOVE, so each peeked message is taken off the queue.
    /// </summary>
    [DllImport("user32")] static extern bool PeekMessageW(out MSG m, nint h, uint min, uint max, uint remove);
    [DllImport("user32")] static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32")] static extern nint DispatchMessageW(ref MSG m);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);

    // A window for the game to be in, without Form, so that its size and its cadence are
    // the stress's.
    static nint MakeWindow(string title, int width, int height)
    {
        var wc = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc),
            hInstance = GetModuleHandleW(null),
            lpszClassName = "MelvitraStress",
        };
        RegisterClassExW(ref wc);
        nint h = CreateWindowExW(0, "MelvitraStress", title, /*WS_OVERLAPPEDWINDOW | WS_VISIBLE*/ 0x10CF0000,
            0, 0, width, height, 0, 0, wc.hInstance, 0);
        // Pumping once lets creation messages be handled before a swap chain is attached to the
        // window.
        Pump();
        return h;
    }

    static void Pump()
    {
        // PeekMessageW returns at once with false when the queue is empty, so Pump never blocks
        // the render loop.
        while (PeekMessageW(out var m, 0, 0, 0, 1))
        {
            TranslateMessage(ref m);
            DispatchMessageW(ref m);
        }
    }
}
