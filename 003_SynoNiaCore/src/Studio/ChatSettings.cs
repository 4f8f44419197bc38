using System.Text.Json;
using SynoNia.Core.Streaming;

namespace SynoNia.Core.Studio;

/// <summary>
/// How a chat window shows its lines: how large, for how long, and how many at once. Stored in
/// the chat source's settings under "chat" (<see cref="StudioSource.Settings"/>), as
/// <see cref="AlertSettings"/> are under "alerts".
/// </summary>
public sealed class ChatSettings
{
    /// <summary>The size of a line's words, in CSS pixels.</summary>
    public int FontSize { get; set; } = 22;

    /// <summary>How long a line stays up; 0 keeps it until newer lines push it out.</summary>
    public double Seconds { get; set; } = 30;

    /// <summary>The most lines shown at once; 0 shows none.</summary>
    public int MaxLines { get; set; } = 12;

    /// <summary>
    /// The saved settings, each value brought into its range. Unreadable JSON leaves the
    /// defaults.
    /// </summary>
    public static ChatSettings From(StudioSource s)
    {
        var settings = new ChatSettings();
        var json = s.Get("chat", "");
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                if (JsonSerializer.Deserialize<ChatSettings>(json, StudioJson.Options) is { } saved)
                    settings = saved;
            }
            catch (JsonException) { /* the defaults stand */ }
        }
        settings.FontSize = Math.Clamp(settings.FontSize, 10, 96);
        settings.Seconds = Math.Clamp(double.IsNaN(settings.Seconds) ? 30 : settings.Seconds, 0, 3600);
        settings.MaxLines = Math.Clamp(settings.MaxLines, 0, 50);
        return settings;
    }

    /// <summary>Whether a chat message goes to the window: one with words or an emote, while the
    /// window shows any lines at all.</summary>
    public static bool Shows(ChatEvent e, ChatSettings s) =>
        s.MaxLines > 0 && e.Parts.Any(p => !string.IsNullOrWhiteSpace(p.Text) || !string.IsNullOrEmpty(p.EmoteId));
}
