using System;
using System.Text.RegularExpressions;

namespace SynoNia.Core.Streaming;

/// <summary>
/// What a link into the app means: a joint stream by its slug, the talk
/// rooms, or joining a talk room by its code.
///
/// What one line of text says is whatever Parse says of it.
/// </summary>
public sealed partial record AppLink(AppLinkKind Kind, string Slug)
{
    public const string Scheme = "rentatro";

    /// <summary>
    /// The slug is 2 to 31 characters and cannot start with a hyphen; case is ignored here and
    /// checked after the match.
    /// </summary>
    [GeneratedRegex(@"^rentatro://costream/([a-z0-9][a-z0-9-]{1,30})/?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CoStreamForm();

    [GeneratedRegex(@"^rentatro://talkie/?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TalkieForm();

    // A talkie join code is two groups of five, from an alphabet without
    // I, O, 0 and 1.
    [GeneratedRegex(@"^rentatro://talkie/join/([A-HJ-NP-Z2-9]{5}-[A-HJ-NP-Z2-9]{5})/?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TalkieJoinForm();

    /// <summary>
    /// A joint stream's slug is taken in lower case only; a join code is
    /// taken in either case and kept in upper case. Anything else is null.
    /// </summary>
    public static AppLink? Parse(string? link)
    {
        // Empty or over-long text is refused before any pattern is tried.
        if (link is null || link.Length is 0 or > 80) return null;
        // Checked before the join form, which needs more path after the talkie part, so the two
        // never both match.
        if (TalkieForm().IsMatch(link)) return new AppLink(AppLinkKind.Talkie, "");
        var join = TalkieJoinForm().Match(link);
        if (join.Success)
            return new AppLink(AppLinkKind.TalkieJoin, join.Groups[1].Value.ToUpperInvariant());
        var m = CoStreamForm().Match(link);
        if (!m.Success) return null;
        var slug = m.Groups[1].Value;
        // An upper-case slug matches the pattern but is refused rather than folded to lower case.
        return slug == slug.ToLowerInvariant()
            ? new AppLink(AppLinkKind.CoStream, slug)
            : null;
    }

    /// <summary>
    /// Parse accepts this output again; a trailing slash is optional on every form.
    /// </summary>
    public string ToUri() => Kind switch
    {
        AppLinkKind.Talkie => "rentatro://talkie",
        AppLinkKind.TalkieJoin => "rentatro://talkie/join/" + Slug,
        _ => "rentatro://costream/" + Slug,
    };
}
