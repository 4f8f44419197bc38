using System.Globalization;

namespace SynoNia.Core.Games;

/// <summary>
/// What Steam records about a library entry: total playtime in minutes and,
/// if known, when it was last played. An entry only exists for a game Steam
/// actually has a record for; a missing entry means "playtime unknown", not "0 h".
/// </summary>
public sealed record SteamPlay(int Minutes, DateTimeOffset? LastPlayed);

/// <summary>
/// Playtime Steam itself keeps in each user's localconfig.vdf, keyed by
/// <b>appid</b>.
///
/// <para>Layout, per real game, e.g.
/// <code>"762800"  { "LastPlayed" "1716422555"  "Playtime" "9210"  "Playtime2wks" "0" }</code>
/// with <c>Playtime</c> in minutes and <c>LastPlayed</c> as Unix seconds. We read:</para>
/// <list type="bullet">
///   <item>only the first "apps" section: numeric keys directly inside it are
///   app ids; parsing stops when that section closes.</item>
///   <item>only the two scalar fields directly inside an app's block; any other
///   key, and any nested block, is skipped.</item>
/// </list>
///
/// <para>When several Steam users have a record for the same appid, we keep the
/// one with the most time.</para>
/// </summary>
public static class SteamPlaytime
{
    /// <summary>Merges every Steam user's records; for each appid the record with
    /// the most minutes wins.</summary>
    public static IReadOnlyDictionary<int, SteamPlay> Read(string? steamRoot)
    {
        var merged = new Dictionary<int, SteamPlay>();
        if (string.IsNullOrWhiteSpace(steamRoot)) return merged;
        var userdata = Path.Combine(steamRoot, "userdata");
        if (!Directory.Exists(userdata)) return merged;

        // The directory list is taken up front so a folder failing mid-enumeration drops the whole
        // list instead of throwing out of Read.
        foreach (var user in SafeDirectories(userdata))
        {
            var file = Path.Combine(user, "config", "localconfig.vdf");
            if (!File.Exists(file)) continue;
            string text;
            try { text = File.ReadAllText(file); }
            catch { continue; }
            foreach (var (appId, play) in Parse(text))
            {
                // Ties keep the first record seen, so with equal minutes the earlier user folder's
                // LastPlayed stays.
                if (!merged.TryGetValue(appId, out var have) || play.Minutes > have.Minutes)
                    merged[appId] = play;
            }
        }
        return merged;
    }

    static IEnumerable<string> SafeDirectories(string dir)
    {
        try { return Directory.EnumerateDirectories(dir).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Reads the apps section; comments and odd spacing are tolerated. Keys
    /// <b>present in the vdf only</b> — absence means Steam has no record at all,
    /// which is not the same thing as zero minutes played.
    /// </summary>
    public static IReadOnlyDictionary<int, SteamPlay> Parse(string? vdf)
    {
        var result = new Dictionary<int, SteamPlay>();
        if (string.IsNullOrEmpty(vdf)) return result;
        int i = 0;
        // appsDepth stays -1 until the "apps" key is seen; it then holds the depth at which that
        // key sits, so app ids are exactly one level deeper.
        int appsDepth = -1, depth = 0;
        while (i < vdf.Length)
        {
            var token = NextToken(vdf, ref i, out var open, out var close);
            if (open) { depth++; continue; }
            // Closing back to the depth of "apps" means its block ended; everything after it,
            // including any later "apps", is ignored.
            if (close) { depth--; if (appsDepth >= 0 && depth <= appsDepth) break; continue; }
            // A null token without a brace means the end of the text was reached.
            if (token == null) break;
            if (appsDepth < 0)
            {
                if (token.Equals("apps", StringComparison.OrdinalIgnoreCase)) appsDepth = depth;
                continue;
            }
            // Keys that are not positive integers, such as named entries beside the app ids, fall
            // through and their blocks are walked brace by brace without being read.
            if (depth == appsDepth + 1 && int.TryParse(token, out var appId) && appId > 0)
            {
                // ReadOneGame advances i and depth past the app's whole block, so the outer loop
                // resumes after it.
                var play = ReadOneGame(vdf, ref i, ref depth);
                if (play != null) result[appId] = play;
            }
        }
        return result;
    }

    static SteamPlay? ReadOneGame(string vdf, ref int i, ref int depth)
    {
        int minutes = 0;
        long lastPlayed = 0;
        bool sawAnyScalar = false;
        // The block's opening brace has not been consumed yet, so fields sit at fieldsDepth + 1
        // and the block ends when depth drops back to fieldsDepth.
        var fieldsDepth = depth;
        string? pendingKey = null;
        while (i < vdf.Length)
        {
            char c = vdf[i];
            if (c == '{') { depth++; i++; pendingKey = null; continue; }
            // Braces are matched here rather than by the caller, so nested blocks inside an app
            // never leak their keys into the outer loop.
            if (c == '}') { depth--; i++; if (depth <= fieldsDepth) break; continue; }
            if (c != '"') { i++; continue; }
            int a = ++i;
            while (i < vdf.Length && vdf[i] != '"') i += vdf[i] == '\\' ? 2 : 1;
            var token = vdf[a..Math.Min(i, vdf.Length)];
            if (i < vdf.Length) i++;
            // Strings alternate key, value; a key followed by a nested block is dropped when the
            // block opens, and only pairs read at field depth are used.
            if (pendingKey == null) { pendingKey = token; continue; }
            if (depth == fieldsDepth + 1)
            {
                if (pendingKey.Equals("Playtime", StringComparison.OrdinalIgnoreCase) && int.TryParse(token, out var m))
                { minutes = m; sawAnyScalar = true; }
                else if (pendingKey.Equals("LastPlayed", StringComparison.OrdinalIgnoreCase) && long.TryParse(token, out var lp))
                { lastPlayed = lp; sawAnyScalar = true; }
            }
            // Any value at a deeper level is discarded along with its key.
            pendingKey = null;
        }
        // An app block without Playtime or LastPlayed gives no entry rather than a zero-minute
        // one.
        if (!sawAnyScalar) return null;
        // A LastPlayed of 0 or below is treated as never played, not as the 1970 epoch.
        DateTimeOffset? last = lastPlayed > 0 ? DateTimeOffset.FromUnixTimeSeconds(lastPlayed) : null;
        return new SteamPlay(minutes, last);
    }

    /// <summary>1,384 minutes → "23 h", 90 minutes → "1.5 h", under an hour → "34 min", zero → "not played yet".</summary>
    public static string Hours(int minutes) => minutes switch
    {
        <= 0 => "not played yet",
        < 60 => $"{minutes} min",
        < 600 => (minutes / 60d).ToString("0.#", CultureInfo.InvariantCulture) + " h",
        _ => $"{minutes / 60} h",
    };

    /// <summary>
    /// The next quoted string (returned without its quotes), or a "{" / "}"
    /// reported through <paramref name="open"/> / <paramref name="close"/>.
    /// Everything else is skipped; escaped quotes and // comments are tolerated.
    /// </summary>
    static string? NextToken(string s, ref int i, out bool open, out bool close)
    {
        open = close = false;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '{') { i++; open = true; return null; }
            if (c == '}') { i++; close = true; return null; }
            if (c == '"')
            {
                int a = ++i;
                while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
                var body = s[a..Math.Min(i, s.Length)];
                if (i < s.Length) i++;
                return body;
            }
            // A comment is skipped to the end of its line, so quotes or braces inside it are never
            // seen as tokens.
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            i++;
        }
        return null;
    }
}
