using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SynoNia.Core.Studio;

/// <summary>One control a camera offers, such as brightness, contrast,
/// white balance, zoom or focus, with its range and where it is now.</summary>
public sealed record CameraControlInfo
(
    string Id,
    string Name,
    int Min,
    int Max,
    int Step,
    int Default,
    int Value,
    bool Auto,
    bool CanAuto
);


/// <summary>One camera the working computer has, and the modes it can be
/// asked to run at.</summary>
public sealed record CameraInfo
(
    string Id,
    string Name,
    List<CameraMode> Modes
);


/// <summary>The cameras the working computer has.</summary>
public sealed record CamerasMessage(List<CameraInfo> Cameras) : StudioMessage;

/// <summary>
/// How a message becomes a line, and a line a message again.
/// </summary>
public static class StudioWire
{
    /// <summary>
    /// The shared studio options, with indenting forced off, so an encoded message never spans more
    /// than one line and each line stays one message.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(StudioJson.Options)
    {
        WriteIndented = false,
    };

    /// <summary>Serialises a message onto a single line, no trailing newline
    /// of its own.</summary>
    public static string Encode(StudioMessage m) =>
        JsonSerializer.Serialize<StudioMessage>(m, Options);

    /// <summary>
    /// Reads one line back into its message. A line that does not decode is
    /// simply nothing.
    /// </summary>
    public static StudioMessage? Decode(string line)
    {
        // A blank line, such as a gap between messages, is skipped as nothing rather than reaching
        // the parser.
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            // Read as the base message type, so the polymorphic settings in the shared options
            // decide which message it becomes.
            return JsonSerializer.Deserialize<StudioMessage>(line, Options);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // A well-formed line whose message kind cannot be built also counts as nothing, not as
            // a failure.
            return null;
        }
    }
}
