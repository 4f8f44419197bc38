using System;

namespace LorsaLor.Audio;

/// <summary>A feed whose sound arrives on another thread and waits in an <see cref="AudioRing"/>
/// until the mixer takes it, oldest first.</summary>
public abstract class RingFeed : IAudioFeed
{
    protected AudioRing Ring { get; } = new();

    public abstract string Name { get; }

    /// <summary>Hands out what has arrived, in order; the position is the mixer's, not the
    /// ring's, so it is not consulted.</summary>
    public void Read(Span<float> stereo, long position) => Ring.Read(stereo);

    public virtual void Dispose() { }
}
