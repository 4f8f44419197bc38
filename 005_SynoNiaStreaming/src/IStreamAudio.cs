using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

/// <summary>One sound capture feeding the encoder: its input for FFmpeg, the device
/// it captures, its log, and a start.</summary>
public interface IStreamAudio : IDisposable
{
    /// <summary>
    /// Read by the engine before Start when it builds the FFmpeg command.
    /// </summary>
    AudioInput Input { get; }
    string DeviceName { get; }
    event Action<string>? Log;
    void Start();
}
