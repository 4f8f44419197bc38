/*
 * Reads temperature, load, power, clocks, memory, fan and video-encoder figures from the first
 * NVIDIA GPU through NVML. Every public reading takes the same lock and calls Open first, which
 * loads NVML and finds device 0 only once. After a failed attempt nothing is retried and the
 * readings stay null. Each figure is read on its own, so a failing call leaves only that value
 * null.
 */
using System.Runtime.InteropServices;
using System.Text;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>The first NVIDIA graphics card's readings through NVML (nvml.dll, installed with the
/// driver). Null readings when there is no NVIDIA card or driver.</summary>
public sealed class NvmlGpuSource : IGpuSource
{
    private const int Success = 0;
    private const int TemperatureGpu = 0, ClockGraphics = 0, ClockMem = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct Utilization { public uint Gpu, Memory; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Memory { public ulong Total, Free, Used; }

    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")] private static extern int Init();
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")] private static extern int DeviceByIndex(uint index, out nint device);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName")] private static extern int DeviceName(nint device, byte[] name, uint length);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")] private static extern int Temperature(nint device, int sensor, out uint value);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")] private static extern int Rates(nint device, out Utilization value);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")] private static extern int Power(nint device, out uint milliwatts);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetClockInfo")] private static extern int Clock(nint device, int type, out uint mhz);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")] private static extern int MemoryInfo(nint device, out Memory value);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetBAR1MemoryInfo")] private static extern int Bar1Info(nint device, out Memory value);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFanSpeed")] private static extern int Fan(nint device, out uint percent);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetEncoderUtilization")] private static extern int Encoder(nint device, out uint percent, out uint periodUs);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetEncoderStats")] private static extern int EncoderStats(nint device, out uint sessions, out uint fps, out uint latencyUs);

    /// <summary>
    /// Serializes Open and every NVML call, so _device, _tried and _name are set up once even when
    /// readings come from several threads.
    /// </summary>
    private readonly object _gate = new();
    private nint _device;
    /// <summary>
    /// Set by the first Open; while _device is still 0 it makes later calls return false at once
    /// instead of loading NVML again.
    /// </summary>
    private bool _tried;
    private string _name = "";

    /// <summary>Null when there is no NVIDIA card.</summary>
    public GpuStats Read()
    {
        lock (_gate)
        {
            // With no device, Read returns null rather than a GpuStats full of nulls.
            if (!Open()) return null!;
            // Turns a status and its out value into an int that is null unless the call returned
            // Success.
            int? Maybe(int rc, uint v) => rc == Success ? (int)v : null;
            var temp = Maybe(Temperature(_device, TemperatureGpu, out var t), t);
            int? load = Rates(_device, out var u) == Success ? (int)u.Gpu : null;
            // Milliwatts to watts: 185000 becomes 185.0.
            double? watts = Power(_device, out var mw) == Success ? mw / 1000.0 : null;
            var core = Maybe(Clock(_device, ClockGraphics, out var c), c);
            var mem = Maybe(Clock(_device, ClockMem, out var m), m);
            // Used and total come from one call, so both are present or both are null.
            var haveMemory = MemoryInfo(_device, out var memory) == Success;
            var fan = Maybe(Fan(_device, out var f), f);
            return new GpuStats(_name, temp, load, watts, core, mem,
                haveMemory ? (long)memory.Used : null, haveMemory ? (long)memory.Total : null, fan);
        }
    }

    /// <summary>The BAR1 aperture in bytes (nvmlBAR1Memory_t is laid out as Memory); null when unknown.</summary>
    public long? ReadBar1()
    {
        lock (_gate)
            return Open() && Bar1Info(_device, out var bar1) == Success ? (long)bar1.Total : null;
    }

    /// <summary>The video encoder's load in percent and how many encode sessions run; nulls when
    /// unknown.</summary>
    public (int? Percent, int? Sessions) ReadEncoder()
    {
        lock (_gate)
        {
            if (!Open()) return (null, null);
            // Only the load percent and the session count are kept; the sampling period, frame
            // rate and latency outputs are discarded.
            int? percent = Encoder(_device, out var p, out _) == Success ? (int)p : null;
            int? sessions = EncoderStats(_device, out var n, out _, out _) == Success ? (int)n : null;
            return (percent, sessions);
        }
    }

    private bool Open()
    {
        if (_device != 0) return true;
        if (_tried) return false;
        _tried = true;
        try
        {
            // A failed init, or no device 0, resets _device so the != 0 test above never treats a
            // half-open state as ready.
            if (Init() != Success || DeviceByIndex(0, out _device) != Success) { _device = 0; return false; }
            var name = new byte[96];
            if (DeviceName(_device, name, (uint)name.Length) == Success)
            {
                // The name arrives as a zero-terminated byte string; with no zero, the whole
                // 96-byte buffer is decoded.
                var end = Array.IndexOf(name, (byte)0);
                _name = Encoding.UTF8.GetString(name, 0, end < 0 ? name.Length : end);
            }
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing nvml.dll, or one lacking an entry point, counts as no card rather than as
            // an error.
            _device = 0;
            return false;
        }
    }
}
