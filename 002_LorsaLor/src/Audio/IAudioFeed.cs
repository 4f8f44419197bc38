using System;

namespace LorsaLor.Audio;

/// <summary>A source of audio for the desk: the video's own sound, the microphone, or a programme.</summary>
public interface IAudioFeed : IDisposable
{
    string Name { get; }

    /// <summary>Writes <paramref name="stereo"/> — interleaved, at AudioFormat.Rate/Channels — for a block
    /// beginning at <paramref name="position"/>. Anything the feed does not have is silence. Runs on the
    /// mixer thread, so it must not block for long and must not allocate.</summary>
    void Read(Span<float> stereo, long position);
}
