using System.Text.Json;

namespace SynoNia.Core.Discord;

/// <summary>A server you are in, for picking one out of "Your servers" in the window.</summary>
public sealed record DiscordGuild(string Id, string Name, string IconUrl);

/// <summary>
/// Parses the signed-in user's server list.
/// </summary>
public static class DiscordGuilds
{
    /// <summary>The GET that returns the server list. Public so the parser and the page
    /// fetch the same URL.</summary>
    public const string ListUrl = "https://discord.com/api/v10/users/@me/guilds";

    /// <summary>
    /// Discord's get-user-guilds answer is an array of { id, name, icon, ... }; everything
    /// else in it is ignored, and an answer that is not an array gives no guilds.
    /// </summary>
    public static List<DiscordGuild> Parse(string json)
    {
        var guilds = new List<DiscordGuild>();

        try
        {
            // Disposing the document frees its pooled buffers. GetString copies the strings out,
            // so they stay valid after disposal.
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return guilds;
            }

            foreach (var g in doc.RootElement.EnumerateArray())
            {
                var id = Str(g, "id");

                // Entries whose id is not a snowflake are skipped. The id is pasted into the icon
                // URL and into channel links, so only digits may reach them.
                if (!DiscordLinks.IsGuildId(id))
                {
                    continue;
                }

                var name = Str(g, "name");
                var icon = Str(g, "icon");
                // The icon hash goes straight into a CDN path. A missing hash, or one with any
                // other character, gives an empty IconUrl.
                var iconOk = icon.Length > 0 && icon.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

                // Names are cut to 60 characters. A longer name keeps its first 60, and a missing
                // name becomes "".
                guilds.Add(new DiscordGuild(id, name.Length > 60 ? name[..60] : name, iconOk ? $"https://cdn.discordapp.com/icons/{id}/{icon}.png?size=64" : ""));
            }
        }
        catch(JsonException)
        {
            // Not JSON: the caller gets the empty list.
        }

        return guilds;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
