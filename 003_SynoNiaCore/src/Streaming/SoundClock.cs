namespace SynoNia.Core.Streaming;

/// <summary>Holds the voices to one speed: wall time becomes a frame count at the given sample rate.</summary>
public sealed class SoundClock(int rate)
{
    /// <summary>
    /// At 48000 Hz this is 2880 frames of slack and 4800 frames of lead.
    /// </summary>
    public long Slack { get; } = rate * 60L / 1000;   // 60 ms of grace
    public long Ahead { get; } = rate * 100L / 1000;  // 100 ms in front of the wall

    /// <summary>
    /// The multiply comes first to keep precision; at 48000 Hz, 1500 ms gives 72000 frames.
    /// </summary>
    public long Due(long elapsedMs) => elapsedMs * rate / 1000;

    /// <summary>The upper hold: a voice may not run more than Ahead in front of the wall.</summary>
    public bool Fits(long written, long frames, long due) => written + frames - due <= Ahead;

    /// <summary>The lower hold: zeros fill the gap, or a voice with a pause falls behind the wall for good.</summary>
    public long Silence(long written, long due) => written < due - Slack ? due - Slack / 2 - written : 0;
}
