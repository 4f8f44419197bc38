using System;
using System.Linq;

namespace SynoNia.Core.Streaming;

/// <summary>Any plain RTMP(S) ingest.</summary>
public static class CustomServer
{
    public static string? CleanUrl(string? pasted)
    {
        var v = (pasted ?? "").Trim();
        // Only rtmp/rtmps with a host pass; trailing slashes are removed so a later "/key" join
        // gives no double slash. Anything else returns null.
        return Uri.TryCreate(v, UriKind.Absolute, out var u) && u.Scheme is "rtmp" or "rtmps" && u.Host.Length > 0
            ? v.TrimEnd('/') : null;
    }

    /// <summary>Copy/paste carries whitespace; none of it is kept in a stream key.</summary>
    public static string CleanKey(string? pasted) => new string((pasted ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// A blank name falls back to the URL's host, then to a fixed label if the URL does not parse.
    /// </summary>
    public static string Name(string name, string url) =>
        name.Trim().Length > 0 ? name.Trim() :
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.Length > 0 ? u.Host : "Custom server";
}
