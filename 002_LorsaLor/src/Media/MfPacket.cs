using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace LorsaLor.Media;

/// <summary>
/// One read from an <see cref="MfReader"/>: a picture, a piece of sound, the end, or nothing. It holds
/// the sample it came from, and the lock on a picture in memory, until it is disposed, so the picture
/// is copied before the packet is let go.
/// </summary>
public sealed class MfPacket : IDisposable
{
    public MfPacketKind Kind { get; init; }

    /// <summary>A picture on the GPU: one subresource of a texture the decoder owns. Null for a picture in memory.</summary>
    public ID3D11Texture2D? Texture { get; init; }
    public uint Subresource { get; init; }

    /// <summary>A picture in memory, 32-bit RGB rows Pitch bytes apart (0 when it is on the GPU; a Pitch of 0 means packed rows).</summary>
    public nint Data { get; init; }
    public int Pitch { get; init; }

    /// <summary>When it is due, in 100 ns units on the source's own timeline.</summary>
    public long Time100ns { get; init; }

    /// <summary>The sound, interleaved float samples at the reader's AudioRate and AudioChannels.</summary>
    public float[]? Audio { get; init; }

    internal IMFSample? Sample { get; init; }
    internal IMFMediaBuffer? Buffer { get; init; }
    /// <summary>The picture's memory, locked either through its 2D buffer or as a plain buffer.</summary>
    internal IMF2DBuffer? Locked2D { get; init; }
    internal bool Locked { get; init; }

    public void Dispose()
    {
        if (Locked2D is not null) { Locked2D.Unlock2D(); Locked2D.Dispose(); }
        else if (Locked) Buffer!.Unlock();
        Texture?.Dispose();
        Buffer?.Dispose();
        Sample?.Dispose();
    }
}
