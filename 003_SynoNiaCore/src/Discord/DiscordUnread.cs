namespace SynoNia.Core.Discord;

/// <summary>
/// Reads Discord's page title: "(3) Discord | …" has three unread direct messages or mentions, and
/// a leading "•" means unread messages with no mention.
/// </summary>
public static class DiscordTitle
{
    public static (int Mentions, bool Unread) Read(string? title)
    {
        var t = (title ?? "").TrimStart();
        var mentions = 0;
        if (t.StartsWith('(') && t.IndexOf(')') is > 1 and var close
            && int.TryParse(t[1..close], out var n) && n > 0)
        {
            mentions = n;
            t = t[(close + 1)..].TrimStart();
        }
        return (mentions, mentions > 0 || t.StartsWith('•'));
    }
}

/// <summary>
/// Follows the unread count in the title and tells when it rose. The first count a new counter
/// sees is where it starts from, not a rise: that is what was unread already.
/// </summary>
public sealed class DiscordUnreadCounter
{
    /// <summary>A notification this close before a rise, or any after it, already told of it.</summary>
    private static readonly TimeSpan Told = TimeSpan.FromSeconds(5);

    private int? _last;

    /// <summary>Takes the count now and returns by how much it rose since the last one (0 when it did not).</summary>
    public int Update(int count)
    {
        var rise = _last is { } last ? Math.Max(0, count - last) : 0;
        _last = count;
        return rise;
    }

    /// <summary>Whether a rise at <paramref name="rise"/> is shown on its own: no notification told of it around that time.</summary>
    public static bool ShowForRise(DateTime rise, DateTime? lastNotification) =>
        lastNotification is not { } told || told < rise - Told;
}
