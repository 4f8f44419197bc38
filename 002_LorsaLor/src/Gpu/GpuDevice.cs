using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LorsaLor.Gpu;

/// The studio's GPU: a D3D11 device and its immediate context, created with
/// video support so video processors and the NVENC encoder can share it.
public sealed class GpuDevice : IDisposable
{
    public required ID3D11Device1 Device { get; init; }
    public required ID3D11DeviceContext Context { get; init; }
    public required string AdapterName { get; init; }

    /// The GPU thread priority actually in effect (7), or 0 when the driver
    /// refused or raising was turned off.
    public int GpuPriority { get; init; }

    /// How hard the GPU scheduler treats this process, once raised:
    /// "realtime", "high", or "normal" when refused. MELVITRA_GPU_CLASS=high stops
    /// at high, MELVITRA_GPU_CLASS=normal leaves it alone.
    public static string SchedulingClass { get; private set; } = "normal";

    /// <param name="allowWarp">With no hardware GPU, fall back to WARP, Windows' software device, so
    /// tests and --version still run.</param>
    public static GpuDevice Create(bool priority = true, bool allowWarp = false)
    {
        var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        // VIDEO_SUPPORT: the device is also a D3D11 video device, so video
        // processors borrow it instead of opening a second one.
        var flags = DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport;
        var result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(null, DriverType.Hardware, flags, levels, out var dev, out _, out var ctx);
        // WARP with video support where it offers it, and without it otherwise.
        if (result.Failure && allowWarp)
            result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(null, DriverType.Warp, flags, levels, out dev, out _, out ctx);
        if (result.Failure && allowWarp)
            result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(null, DriverType.Warp, DeviceCreationFlags.BgraSupport, levels, out dev, out _, out ctx);
        result.CheckError();
        var device = dev.QueryInterface<ID3D11Device1>();
        // The Device1 interface holds its own reference, so the base one can be released here.
        dev.Dispose();
        // The studio and the encoder's writer share this device and this
        // immediate context from two threads.
        using (var mt = ctx.QueryInterface<ID3D11Multithread>())
            mt.SetMultithreadProtected(true);

        using var dxgi = device.QueryInterface<IDXGIDevice>();

        // GPU thread priority for this device's work, so the GPU picks the
        // studio's work sooner when other processes have work queued.
        int gpuPriority = 0;
        // Only a successful call records 7; a refusal leaves GpuPriority at 0 and the device still
        // works.
        if (priority && dxgi.SetGPUThreadPriority(7).Success) gpuPriority = 7;

        if (priority)
        {
            // Scheduling class: realtime where allowed, high otherwise.
            var proc = Process.GetCurrentProcess();
            var overrideClass = Environment.GetEnvironmentVariable("MELVITRA_GPU_CLASS") ?? "";
            // Tries realtime (5) unless told "high" or "normal", then high (4); any nonzero return
            // falls through, ending at "normal". It is static, so the last device created decides
            // the value.
            SchedulingClass = overrideClass == "normal" ? "normal"
                : overrideClass != "high" && D3DKMTSetProcessSchedulingPriorityClass(proc.Handle, 5) == 0 ? "realtime"
                : D3DKMTSetProcessSchedulingPriorityClass(proc.Handle, 4) == 0 ? "high" : "normal";
        }

        using var adapter = dxgi.GetAdapter();
        return new GpuDevice
        {
            Device = device,
            Context = ctx,
            AdapterName = adapter.Description.Description,
            GpuPriority = gpuPriority,
        };
    }

    // gdi32's D3DKMT scheduling priority class: 4 = HIGH, 5 = REALTIME.
    // A process that can't get realtime falls back to HIGH.
    [DllImport("gdi32.dll")] private static extern int D3DKMTSetProcessSchedulingPriorityClass(nint process, int priority);

    /// <summary>
    /// Context is released before the device it belongs to.
    /// </summary>
    public void Dispose() { Context.Dispose(); Device.Dispose(); }
}
