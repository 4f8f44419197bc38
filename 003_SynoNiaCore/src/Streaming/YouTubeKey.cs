using System;
using System.Linq;

namespace SynoNia.Core.Streaming;

/// <summary>YouTube stays an ingest without Enhanced Broadcast.</summary>
public static class YouTubeKey
{
    public const string DefaultUrl = "rtmps://a.rtmps.youtube.com/live2";

    /// <summary>A whole ingest URL becomes its stream key: YouTube's Stream Key box wants the key alone.</summary>
    public static string Clean(string? pasted)
    {
        var v = (pasted ?? "").Trim();
        var slash = v.LastIndexOf('/');
        if (v.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase) && slash > 8) v = v[(slash + 1)..];
        // Whitespace is removed everywhere, including inside the key.
        return new string(v.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    /// <summary>Any explicit YouTube RTMP(S) endpoint may be used, while a missing or
    /// another-service URL falls back to the default.</summary>
    public static string Url(string? given)
    {
        var v = (given ?? "").Trim();
        // The host is matched by suffix, so any name ending in "youtube.com" is accepted; the
        // trimmed input is returned as given.
        return Uri.TryCreate(v, UriKind.Absolute, out var u) && u.Scheme is "rtmp" or "rtmps" &&
               u.Host.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase)
            ? v : DefaultUrl;
    }
}
