using System.Text;
using System.Text.Json;

namespace SynoNia.Core.Games;

/// <summary>
/// Steam cover art, fetchable for any game whose Steam app id is known.
///
/// This lets the library show a real Steam cover for any game Steam knows by appid, which
/// is every game that came from Steam.
///
/// Two routes, because both are valid and they fail in different places:
///   1. Steam's own on-disk art cache (appcache\librarycache).
///   2. Steam's public CDN — works regardless, but takes a moment, so the result is cached to disk.
/// </summary>
public sealed class SteamArt
{
    readonly string _cacheDir;
    readonly HttpClient _http;

    public SteamArt(string cacheDir, HttpClient? http = null)
    {
        _cacheDir = cacheDir;
        // A caller-supplied client keeps its own timeout; only the fallback client gets 15
        // seconds.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Where a fetched portrait for this app id lives on disk. One file per id, so re-fetching
    /// is pointless and the cache is a flat pile that's easy to inspect.</summary>
    public string CachePath(int appId) => Path.Combine(_cacheDir, $"{appId}_card.jpg");

    /// <summary>Candidate CDN URLs, in preference order. `header.jpg` is 460x215, `capsule_616x353` is
    /// wider and is Steam's own "main capsule" art, `library_600x900` is the portrait grid cover. All are
    /// served without auth, which is the whole point — no Web API key, no partner data.</summary>
    public static IEnumerable<string> CdnUrls(int appId)
    {
        // The second host is the same content under Steam's other asset domain; when one is flaky the
        // other usually isn't.
        foreach (var file in new[] { "header.jpg", "capsule_616x353.jpg", "library_600x900.jpg" })
        {
            // Each file is tried on both hosts before moving to the next, so header.jpg is
            // preferred on either host.
            yield return $"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/{file}";
            yield return $"https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/{appId}/{file}";
        }
    }

    /// <summary>
    /// Resolves an exe's window title to BOTH its Steam app id and its cover, against
    /// one Steam search — so the caller can persist the id and hand the cover
    /// to the library grid in the same breath.
    ///
    /// The title and not the exe path, because games often live under folder and exe names
    /// with no trace of what they're called, so the path says nothing. The window title is the name.
    /// </summary>
    public async Task<(string? Cover, int? AppId)> GetPortraitByNameAsync(string name, CancellationToken ct = default)
    {
        var appId = await FindAppIdAsync(name, ct);
        if (appId is null) return (null, null);
        // No Steam root is passed, so name lookups always go to the CDN unless the cover is
        // already cached.
        return (await GetPortraitAsync(appId.Value, steamRoot: null, ct), appId);
    }

    // Suffixes that carry no identity. "NetRunners" and "NetRunners for Windows"
    // are the same game, and without this stripping the second string is strictly worse.
    static readonly string[] NoiseWords = { " for windows", " windows edition", " game preview", " demo" };

    /// <summary>Canonical form of a name: lower-cased, punctuation out, whitespace collapsed, and the
    /// known noise suffixes removed. Everything that compares names goes through this first, so
    /// "BioShock\u2122" and "Bioshock" stop looking different.</summary>
    public static string Normalize(string? name)
    {
        // Separators become spaces rather than being deleted, or "Super-Commando" becomes "supercommando".
        var sb = new StringBuilder();
        // Null becomes empty, which every caller treats as no match.
        foreach (var c in (name ?? "").ToLowerInvariant())
        {
            // Other punctuation, such as apostrophes and trademark signs, is dropped rather than
            // turned into a space.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (char.IsWhiteSpace(c) || c is '-' or ':' or '_') sb.Append(' ');
        }
        // Splitting and rejoining collapses runs of spaces left by the separator mapping.
        var n = string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        foreach (var noise in NoiseWords)
            if (n.EndsWith(noise, StringComparison.Ordinal)) n = n[..^noise.Length];
        return n.Trim();
    }

    /// <summary>
    /// How well two names agree: 2 = identical after normalize, 1 = every word of the shorter name
    /// appears in the longer one (and at least two words are shared), 0 = unrelated.
    ///
    /// This exists because Steam's app search is NOT an exact-match service, and taking the first
    /// result can pin a game to the wrong store page.
    ///
    /// The one case it refuses on purpose: zero overlap. Never claim a card by accident.
    /// </summary>
    public static int MatchScore(string? wanted, string? found)
    {
        var w = Normalize(wanted);
        var f = Normalize(found);
        // An input that normalises to nothing never scores, even against another empty name.
        if (w.Length == 0 || f.Length == 0) return 0;          // no corroboration, no claim
        if (w == f) return 2;
        var wTokens = w.Split(' ');
        var fTokens = f.Split(' ');
        // Compared as WORDS, not characters, or "Max" would match "Maximus".
        var shorter = wTokens.Length <= fTokens.Length ? wTokens : fTokens;
        var longer = wTokens.Length <= fTokens.Length ? fTokens : wTokens;

        // Every word of the shorter name must be in the longer one, and sharing a single
        // opener word isn't enough: at least two shared words unless the longer has only one.
        var shared = shorter.Length > 0 && shorter.All(t => longer.Contains(t))
                     && shorter.Length >= Math.Min(2, longer.Length);
        return shared ? 1 : 0;
    }

    /// <summary>
    /// The Steam app id for a window title, or null.
    ///
    /// Searches Steam's app search for the normalized name and keeps the best-scoring result
    /// (see <see cref="MatchScore"/>). A wrong card is clutter a user looks at; a missing one just
    /// hasn't been enriched yet, and re-running closes that gap.
    /// </summary>
    public async Task<int?> FindAppIdAsync(string? name, CancellationToken ct = default)
    {
        var term = Normalize(name);
        // One-character terms are not searched, as they would match almost anything.
        if (term.Length < 2) return null;

        string json;
        try
        {
            // GetStringAsync throws on non-success status, which the HttpRequestException catch
            // turns into null.
            json = await _http.GetStringAsync(
                "https://steamcommunity.com/actions/SearchApps/" + Uri.EscapeDataString(term), ct);
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }

        return PickAppId(name, json);
    }

    /// <summary>Picks the precise hit out of a SearchApps body — separate from the fetch so it can be
    /// exercised against recorded responses instead of the live store.</summary>
    public static int? PickAppId(string? wanted, string? json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

            // Take the BEST-scoring candidate, not the first one — the right answer can be
            // there in the results, just behind an earlier string that was off by one word.
            int? best = null;
            // Starting at 0 means a result scoring 0 is never taken, so no overlap means no id.
            int bestScore = 0;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!item.TryGetProperty("appid", out var appIdEl)) continue;
                if (!item.TryGetProperty("name", out var nameEl)) continue;

                // The id is accepted whether Steam sends it as a number or as a string.
                if (!int.TryParse(appIdEl.ValueKind == JsonValueKind.String
                                    ? appIdEl.GetString() : appIdEl.ToString(), out var id))
                    continue;
                if (id <= 0) continue;

                var score = MatchScore(wanted, nameEl.GetString() ?? "");
                // Strict greater-than keeps the earliest result among equal scores.
                if (score > bestScore) { bestScore = score; best = id; }
                if (bestScore == 2) break;     // exact — nothing beats it, stop looking
            }
            return best;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns a local path to a cover for the app, or null.
    /// `steamRoot` is optional: when supplied, Steam's own librarycache is checked before the CDN.
    /// </summary>
    public async Task<string?> GetPortraitAsync(int appId, string? steamRoot, CancellationToken ct = default)
    {
        var target = CachePath(appId);
        // An existing cache file is returned as is, with no size or validity check.
        if (File.Exists(target)) return target;

        Directory.CreateDirectory(_cacheDir);

        // 1. Steam's own cache on disk — no network, and it's Steam's actual art for this app.
        var local = FindLocal(appId, steamRoot);
        if (local is not null)
        {
            // A failed copy falls through to the CDN instead of failing the lookup.
            try { File.Copy(local, target, overwrite: true); return target; }
            catch { /* fall through to CDN */ }
        }

        // 2. Steam's public CDN.
        foreach (var url in CdnUrls(appId))
        {
            try
            {
                using var resp = await _http.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode) continue;
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
                // Bodies under 1000 bytes are taken as error pages, not images.
                if (bytes.Length < 1_000) continue;   // an HTML error page, not art
                // Writes to a temporary file first and moves it into place, so a cancelled write
                // never leaves a partial file at the cached path.
                var tmp = target + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, target, overwrite: true);
                return target;
            }
            catch (HttpRequestException) { /* next candidate */ }
            catch (TaskCanceledException) { /* next candidate */ }
        }
        return null;
    }

    /// <summary>
    /// Steam's cached art for one app. librarycache comes in two shapes: a per-app subfolder holding
    /// a pile of sized variants (`header.jpg`, `library_600x900.jpg`, batched client icon sheets),
    /// or flat single files named `{appid}_header.jpg` and `{appid}_library_600x900.jpg` directly
    /// in librarycache.
    /// </summary>
    internal static string? FindLocal(int appId, string? steamRoot)
    {
        if (string.IsNullOrEmpty(steamRoot)) return null;
        var lib = Path.Combine(steamRoot, "appcache", "librarycache");

        // Flat singles first: they carry Steam's intended title art and skip a directory walk.
        foreach (var name in new[]
        {
            $"{appId}_header.jpg",
            $"{appId}_library_hero.jpg",
            $"{appId}_library_600x900.jpg",
        })
        {
            var p = Path.Combine(lib, name);
            if (File.Exists(p)) return p;          // exact Steam name — no guessing needed
        }

        // Otherwise the per-app folder. Recursive, because caches can nest a second level.
        // Enumerate once and filter in memory rather than probing a dozen guessed paths.
        var dir = Path.Combine(lib, appId.ToString());
        // A missing folder gives an empty list, so every later step finds nothing and the result
        // is null.
        var files = Directory.Exists(dir)
            ? Enumerate(dir)
            : new List<string>();

        // 1. the named art variants, in preference order
        foreach (var kw in new[] { "header", "library_hero", "capsule_616x353" })
            foreach (var f in files)
                if (Path.GetFileName(f).Contains(kw, StringComparison.OrdinalIgnoreCase))
                    return f;

        // 2. any library art (library_600x900, library_capsule…)
        foreach (var f in files)
        {
            var n = Path.GetFileName(f);
            if (n.Contains("600x900", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("library_capsule", StringComparison.OrdinalIgnoreCase))
                return f;
        }

        // 3. the largest image at least 200px wide (skip the small icon sheet fragments)
        string? best = null; long bestArea = 0;
        foreach (var f in files)
            if (ImageSize.TryRead(f, out var w, out var h) && w >= 200)
            {
                // Long avoids int overflow for very large dimensions.
                var area = (long)w * h;
                if (area > bestArea) { bestArea = area; best = f; }
            }
        return best;
    }

    static List<string> Enumerate(string dir)
    {
        try { return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList(); }
        catch { return new List<string>(); }
    }
}
