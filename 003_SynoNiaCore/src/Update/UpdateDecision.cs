using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace SynoNia.Core.Update;

/// <summary>
/// What the update gate decided about a manifest. The whole rule is pure.
/// </summary>
public sealed record UpdateVerdict(UpdateAction Action, string Reason);

public static class UpdateDecision
{
    /// <summary>The short user-facing version string, like "2.5.19".</summary>
    public static string Short(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    /// <summary>Short with the beta marker, like "2.5.20-beta.2" or "2.5.19".</summary>
    public static string Short(Version v, int beta) => Short(v) + (beta > 0 ? "-beta." + beta : "");

    /// <summary>Major.Minor.Build.Revision with -1 floored to 0, so a plain three-part version compares as a four-part one.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Newer than current by core first, then by beta rank: a final release beats its own betas and any
    /// older core, equal beta means not newer, and within one core a higher beta is newer.
    /// </summary>
    public static bool IsNewer(Version v, int beta, Version current, int currentBeta)
    {
        var byCore = Normalize(v).CompareTo(Normalize(current));
        if (byCore != 0) return byCore > 0;
        if (beta == currentBeta) return false;
        // Reached only when the betas differ. A final release (beta 0) therefore beats any current
        // beta of the same core.
        if (beta == 0) return true;                // the core's final release outranks its betas
        // Same core and current is a final release, so a beta of that core is never newer. For
        // example, 2.5.19-beta.3 is not newer than 2.5.19.
        return currentBeta > 0 && beta > currentBeta;
    }

    public static UpdateVerdict Decide(
        Version current, UpdateManifest? manifest,
        bool streamIsLive, bool autoUpdateEnabled,
        bool inVoiceRoom = false, int currentBeta = 0)
    {
        if (manifest is null)
            return new(UpdateAction.Skip, "no update information");

        var ver = Short(manifest.Version, manifest.Beta);
        // "Not newer" is checked before the user's setting and the live state, so an up-to-date
        // app always reports Skip, never Defer.
        if (!IsNewer(manifest.Version, manifest.Beta, current, currentBeta))
            return new(UpdateAction.Skip, Short(current, currentBeta) + " is up to date");

        if (!autoUpdateEnabled)
            return new(UpdateAction.Skip, ver + " is available, automatic updates are off");

        // Defer keeps the update pending, unlike Skip. A live stream is checked before the voice
        // room, so its reason is the one shown when both apply.
        if (streamIsLive)
            return new(UpdateAction.Defer, ver + " is waiting for the stream to end");

        if (inVoiceRoom)
            return new(UpdateAction.Defer, ver + " is waiting for you to leave the voice room");

        return new(UpdateAction.Install, "installing " + ver);
    }
}

/// <summary>
/// Downloads the release asset and checks its size and SHA-256 before it is used.
/// </summary>

public sealed class UpdateDownloader
{
    private readonly HttpClient http;
    public UpdateDownloader(HttpClient http) => this.http = http;

    /// <summary>True only if the file exists and its hash matches; used to reuse a download across runs.</summary>
    public static bool VerifyFile(string path, long expectedSize, string expectedSha256)
    {
        try
        {
            var fi = new FileInfo(path);
            // An expectedSize of zero or less skips the size check, and only the hash decides.
            if (!fi.Exists || (expectedSize > 0 && fi.Length != expectedSize)) return false;
            using var fs = File.OpenRead(path);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            return hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public async Task DownloadAsync(string url, string targetPath, long expectedSize,
        string expectedSha256, IProgress<double>? progress, CancellationToken ct)
    {
        var part = targetPath + ".part";
        // GetDirectoryName is null for a root path, so targetPath must include a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        try
        {
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length the manifest size drives progress. If both are missing, no
            // progress is reported.
            var total = resp.Content.Headers.ContentLength ?? expectedSize;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(part))
            {
                var buf = new byte[64 * 1024];
                long done = 0; int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // Min clamps progress to 1 when the server sends more bytes than the total.
                    if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
                }
            }
            // Verify before the rename, so a partial or corrupt file never becomes the installer.
            var fi = new FileInfo(part);
            if (expectedSize > 0 && fi.Length != expectedSize)
                throw new InvalidDataException($"size {fi.Length} does not match expected {expectedSize}");
            await using (var fs = File.OpenRead(part))
            {
                var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct));
                if (!hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 does not match the manifest");
            }
            // The .part file replaces any existing target only after both checks pass.
            File.Move(part, targetPath, overwrite: true);
        }
        catch
        {
            // This runs on any failure, including cancellation and a mismatch, so no stale .part
            // is left. The original exception is still rethrown.
            try { File.Delete(part); } catch { }
            throw;
        }
    }
}
