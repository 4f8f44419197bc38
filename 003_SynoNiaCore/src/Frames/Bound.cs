namespace SynoNia.Core.Frames;

/// <summary>What limits a frame — the GPU, the CPU, or a frame limit.</summary>
public enum Bound
{
    /// <summary>
    /// Used when no reading can tell what is limiting the frame.
    /// </summary>
    Unknown,
    Gpu,
    Cpu,
    Limited,
}
