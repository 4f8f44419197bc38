using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SynoNia.Core.Update;

#region Manifest parsing

/// <summary>
/// The contents of an update manifest: a version string, the installer's location, its size
/// and its SHA-256.
///
/// The manifest is plain text, `key: value` per line. Blank lines and `#` comment lines are
/// skipped:
/// <code># update manifest&#10;version: 2.5.0&#10;file: X3DCcdPin-2.5.0-win-x64.exe&#10;url: https://.../X3DCcdPin-2.5.0-win-x64.exe&#10;sha256: ab12...&#10;size: 1843200&#10;released: 2026-07-12&#10;startup: on</code>
///
/// The version may carry a `-beta.N` tag naming the betatest revision (`2.5.0-beta.1` is
/// revision 1). Without a tag the build is stable and its beta number is 0. The size may also
/// be given as `bytes`, and a missing `file` falls back to the last segment of the URL.
///
/// *   `startup` - whether downloading a new version may open the installer on its own when
///     the app STARTS: `on` (the default) or `off`. `off` means a new build is never opened
///     at launch.
///
/// The updater treats the manifest as untrusted input: the version must parse, the URL must
/// be plain HTTPS, a digest must be present, and the file name must be a plain name (no
/// directory parts) because it ends up as a filename in the user's Downloads folder.
/// Unknown keys are ignored so the format can grow.
/// </summary>
public sealed record UpdateManifest(
    Version Version,
    string File,
    string Url,
    long Size,
    string Sha256,
    string Released,
    int Beta = 0,
    bool StartupInstall = true)
{
    /// <summary>
    /// Parses manifest text. Returns null when the text isn't a usable manifest (missing or
    /// malformed version, non-https URL, missing digest), rather than throwing - the updater must
    /// shrug off a page that isn't a manifest by accident.
    /// </summary>
    public static UpdateManifest? Parse(string text)
    {
        // Keys match case-insensitively, so "Version" and "version" are the same field; a repeated
        // key keeps its last value.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Trim below also strips the '\r' of CRLF text, so Windows line endings parse the same.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var colon = line.IndexOf(':');
            // Only the first colon splits, so a URL value keeps its own "https:" colon; a line
            // with no colon or an empty key is skipped.
            if (colon <= 0) continue;
            fields[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        if (!fields.TryGetValue("version", out var versionText)) return null;
        // Betatest revision from the version tag ("2.5.0-beta.1" is revision 1).
        var beta = Edition.ParseBeta(versionText);
        // The number is everything before the first dash: "2.5.0-beta.1" parses "2.5.0".
        var tag = versionText.IndexOf('-');
        if (!Version.TryParse(tag > 0 ? versionText[..tag] : versionText, out var version)) return null;
        // A tag that names no betatest revision is rejected rather than read as stable.
        if (tag > 0 && beta == 0) return null;

        // A manifest without url or sha256, or whose URL is not absolute https, yields null.
        if (!fields.TryGetValue("url", out var url) ||
            !fields.TryGetValue("sha256", out var sha256) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps) return null;

        // A failed parse leaves 0, so "bytes" is tried when "size" is absent, malformed or not
        // positive; both failing leaves Size at 0.
        long.TryParse(fields.GetValueOrDefault("size"), out var size);
        if (size <= 0) long.TryParse(fields.GetValueOrDefault("bytes"), out size);

        // "startup" is an on/off switch in words; anything that isn't clearly an "off"
        // keeps startup installs on.
        var startup = fields.GetValueOrDefault("startup")?.ToLowerInvariant();
        // Lowered first, so "OFF" or "No" also turn it off; a missing key gives null, which keeps
        // installs on.
        var startupInstall = startup is not ("off" or "no" or "false" or "0");

        var file = fields.GetValueOrDefault("file");
        if (string.IsNullOrWhiteSpace(file)) file = Path.GetFileName(uri.AbsolutePath);
        // Applied after the fallback, so a name taken from the URL must also be plain.
        if (!IsPlainName(file)) return null;

        // The digest is stored lower-case, so an upper-case hex digest in the manifest gives the
        // same value.
        return new UpdateManifest(version, file, url, size,
                                  sha256.ToLowerInvariant(),
                                  fields.GetValueOrDefault("released") ?? "",
                                  beta, startupInstall);
    }

    /// <summary>
    /// True for a file name that can't name a location: letters, digits, dot, dash,
    /// underscore, not starting with a dot, at most 100 characters.
    /// </summary>
    public static bool IsPlainName(string? file) =>
        file is { Length: > 0 and <= 100 }
            && file.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            && !file.StartsWith('.');

    /// <summary>Whether the file is an .exe installer.</summary>
    public bool IsInstaller => File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
}
#endregion
