using System;

namespace LorsaLor.Audio;

/// <summary>Another owner's feed on a mixer channel: it reads through to it, and disposing the
/// channel's feed leaves the owner's alone (a video source keeps its sound across a reload of the
/// desk).</summary>
public sealed class BorrowedFeed : IAudioFeed
{
    private readonly IAudioFeed? _inner;

    public BorrowedFeed(IAudioFeed? inner) => _inner = inner;

    public string Name => _inner?.Name ?? "";

    public void Read(Span<float> stereo, long position)
    {
        if (_inner == null) stereo.Clear();
        else _inner.Read(stereo, position);
    }

    /// <summary>The feed belongs to its source, which disposes it.</summary>
    public void Dispose() { }
}
