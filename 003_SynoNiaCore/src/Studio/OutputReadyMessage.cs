namespace SynoNia.Core.Studio;

/// <summary>
/// The output has started: `VideoPipe` / `AudioPipe` are the names a reader opens.
/// `Encoded` is true only when the encoder started; otherwise `EncodeError` may
/// carry the reason.
/// </summary>
public sealed record OutputReadyMessage(string VideoPipe, string AudioPipe,
    bool Encoded = false, string? EncodeError = null) : StudioMessage;
