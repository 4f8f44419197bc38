using System.Text.RegularExpressions;

namespace SynoNia.Core.Discord;

/// <summary>
/// The answer read from the connect redirect: a token and its expiry on success, or an error.
/// </summary>
public sealed record DiscordAuth(string AccessToken, DateTimeOffset ExpiresAt, string? Error);

/// <summary>
/// Decides what a window may stay inside.
/// A shell that opened every link it saw would hand the Discord token to whatever the page
/// pointed at.
/// </summary>
public static partial class DiscordLinks
{
    // What a Discord window may stay inside: the Discord domains. Anything else opens elsewhere.
    private static readonly string[] Domains =
    {
        "discord.com",
        "discordapp.com",
        "discord.gg",
        "discord.new",
    };

    /// <summary>
    /// The match is the exact host or a dot-prefixed suffix, so cdn.discord.com passes but
    /// notdiscord.com does not. Case is ignored.
    /// </summary>
    private static bool IsDiscordHost(string host, IEnumerable<string> domains) =>
        domains.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) ||
                         host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// HTTPS on the default port and a Discord host. No other scheme passes: javascript:,
    /// file:, data: and the app schemes are how a crafted link leaves the web or reaches
    /// the machine.
    /// </summary>
    public static bool StaysInside(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && IsDiscordHost(u.Host, Domains);

    /// <summary>
    /// What the window's guard may permit: HTTPS on discord.com or one of its subdomains.
    /// </summary>
    public static bool MayUseDevice(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps && IsDiscordHost(u.Host, new[] { "discord.com" });

    /// <summary>
    /// The authorize URL for the connect flow. Implicit grant: the token lands in the
    /// fragment of the redirect page. scope=guilds is all the server list needs. The state
    /// is echoed back and checked, so a stale page cannot connect the wrong session.
    /// </summary>
    public static string AuthorizeUrl(string clientId, string state) =>
        "https://discord.com/oauth2/authorize?response_type=token" +
        "&client_id=" + Uri.EscapeDataString(clientId) +
        "&scope=guilds" +
        "&state=" + Uri.EscapeDataString(state) +
        "&redirect_uri=" + Uri.EscapeDataString("https://pinner.example/x3d/discord-connected") +
        "&prompt=none";

    /// <summary>
    /// Reads the redirect page: { state, access_token, expires_in } on success, { state, error }
    /// when the user declined or Discord refused. Null for anything that is not that page.
    /// A missing or wrong state is a mismatch.
    /// </summary>
    public static DiscordAuth? FromRedirect(string url, string state)
    {
        // Any URL outside this prefix is not the redirect, so the caller gets null rather than an
        // error.
        if (!url.StartsWith("https://pinner.example/x3d/discord-connected", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var f = new Dictionary<string, string>(StringComparer.Ordinal);
        // Parameters start at the first '?' or '#'. After that both characters act as separators,
        // so the query and the fragment are merged into one set.
        var at = url.IndexOfAny(new[] { '?', '#' });

        if (at >= 0)
        {
            // Both the query and the fragment are read, so the answer is found wherever it lands.
            foreach (var pair in url[(at + 1)..].Split(new[] { '&', '#', '?' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');

                // A pair with no '=' or an empty key is dropped. If a key appears twice, the later
                // value replaces the earlier one.
                if (eq > 0)
                {
                    // '+' becomes a space before unescaping, as in form encoding. An encoded %2B
                    // still decodes to a literal '+'.
                    f[pair[..eq]] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                }
            }
        }

        var now = DateTimeOffset.UtcNow;

        // The state is checked before anything else, so even an error answer from another request
        // reports a mismatch instead of its own message.
        if (!f.TryGetValue("state", out var got) || got != state)
        {
            return new DiscordAuth("", now, "the answer did not match the request");
        }

        if (f.TryGetValue("error", out var oauthError))
        {
            return new DiscordAuth("", now, oauthError);
        }

        if (!f.TryGetValue("access_token", out var token) || token.Length == 0)
        {
            return new DiscordAuth("", now, "Discord sent no token");
        }

        // If expires_in is missing or not an integer, the token is given 3600 seconds. For
        // example, expires_in=604800 gives now plus seven days.
        var expires = f.TryGetValue("expires_in", out var e) && int.TryParse(e, out var s) ? s : 3600;
        return new DiscordAuth(token, now.AddSeconds(expires), null);
    }

    // Discord ids are snowflakes: digits only, 1..20 of them.
    [GeneratedRegex("^\\d{1,20}$", RegexOptions.CultureInvariant)]
    private static partial Regex Snowflake();

    /// <summary>
    /// Accepts 1 to 20 ASCII digits and nothing else; an empty string fails.
    /// </summary>
    public static bool IsGuildId(string id) => Snowflake().IsMatch(id);

    /// <summary>
    /// The channels page for a server, or the app's home when the id is not a snowflake.
    /// </summary>
    /// <remarks>A guild is a Discord server.</remarks>
    public static string ChannelsUrl(string guildId) =>
        IsGuildId(guildId) ? "https://discord.com/channels/" + guildId : "https://discord.com/app";
}
