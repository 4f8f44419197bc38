namespace LorsaLor.Web;

using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;
using System.Text.Json;

/// <summary>
/// The messages a browser source understands, written once. The alert box page and the chat
/// window both have this in their scripts; what a streamer puts in a chat window is theirs,
/// so what Sp3akR sends to it is fixed here.
/// </summary>
public static class OverlayMessages
{
    /// <summary>
    /// Copies the studio options so the field names match the rest of the studio, but on a single
    /// line, since each message is posted to a page as one string.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(StudioJson.Options) { WriteIndented = false };

    /// <summary>
    /// Every message has a kind field; the page scripts pick what to do by it, so these names must
    /// not change.
    /// </summary>
    public static string Alert(AlertItem item) =>
        JsonSerializer.Serialize(new { kind = "alert", item }, Json);

    public static string Chat(ChatEvent e) =>
        JsonSerializer.Serialize(new { kind = "chat", item = e }, Json);

    /// <summary>A message went — timed out or taken back. The window drops its line.</summary>
    public static string ChatDelete(string id) =>
        JsonSerializer.Serialize(new { kind = "chatDelete", id }, Json);

    /// <summary>Everything went.</summary>
    public static string ChatClear() =>
        JsonSerializer.Serialize(new { kind = "chatClear" }, Json);

    /// <summary>One person's messages went.</summary>
    public static string ChatClearUser(string name) =>
        JsonSerializer.Serialize(new { kind = "chatClearUser", item = name }, Json);

    /// <summary>How long and how large lines stay, set on the desk.</summary>
    public static string ChatSettings(ChatSettings s) =>
        JsonSerializer.Serialize(new
        {
            kind = "chatSettings",
            item = new { fontSize = s.FontSize, seconds = s.Seconds, maxLines = s.MaxLines },
        }, Json);
}
