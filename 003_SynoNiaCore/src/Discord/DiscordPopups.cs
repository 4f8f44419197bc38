using System.Text.RegularExpressions;
using SynoNia.Core.Notifications;

namespace SynoNia.Core.Discord;

/// <summary>
/// Judges a notification Discord's page raises, by its title: Discord's own advertising is
/// dropped, the rest becomes a notice of the right kind.
/// </summary>
public static class DiscordPopups
{
    /// <summary>
    /// A notification from Discord itself ("Discord", "Discord Nitro …") or about Nitro or Quests,
    /// rather than a person writing.
    /// </summary>
    public static bool IsPromo(string title)
    {
        var t = title.Trim();
        return t.Equals("Discord", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Discord ", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(t, @"\b(Nitro|Quests?)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A server message's title names its channel, "Name (#channel, Server)", and Discord only
    /// notifies those when you are mentioned; friend requests and invitations say so; the rest
    /// are direct messages.
    /// </summary>
    public static NoticeKind KindOf(string title) =>
        title.Contains("(#", StringComparison.Ordinal) ? NoticeKind.Mention
        : title.Contains("friend request", StringComparison.OrdinalIgnoreCase) ? NoticeKind.Request
        : title.Contains("invite", StringComparison.OrdinalIgnoreCase) ? NoticeKind.Invitation
        : NoticeKind.DirectMessage;
}
