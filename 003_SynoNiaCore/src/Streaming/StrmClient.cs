/*
 * Records that carry streaming data: login credentials, a started stream with its WHIP and RTMP
 * ingest targets, live channels for listing, and co-stream requests. They only hold values, and
 * their display text is computed from those values. The exception carries an optional numeric
 * status.
 */
namespace SynoNia.Core.Streaming;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Stream credentials (username and stream key).</summary>
public sealed record StrmLogin(string StreamKey, string Username, string Url, string Slug);

/// <summary>Result of starting a stream, with its ingest targets.</summary>
public sealed record StrmStart(string Url, string Slug, IngestTarget? Whip, IngestTarget? Rtmp)
{
    /// <summary>
    /// Uses WHIP when it is present, otherwise RTMP, and null if neither is set.
    /// </summary>
    public IngestTarget? Preferred => (Whip ?? Rtmp);
}

public sealed record LiveChannel(string Slug, string Title, string Game, string Owner, int Publishers, int Viewers, bool IsPrivate = false)
{
    /// <summary>
    /// A channel is full at four publishers or more.
    /// </summary>
    public bool IsFull => Publishers >= 4;
    /// <summary>
    /// Empty parts are dropped before joining. For example, no owner, slug "abc", no game, not
    /// private and 3 viewers gives "abc · 3 watching".
    /// </summary>
    public string Label => (IsPrivate ? "🔒 " : "") +
        String.Join(" · ", new[] { Owner.Length > 0 ? Owner : Slug, Game, IsPrivate ? "private" : "", $"{Viewers} watching" }.Where(x => x.Length > 0));
}

/// <summary>A request to co-stream.</summary>
public sealed record CoStreamAsk(string Id, string State, string Host);

/// <summary>Host view of a co-stream request and its state.</summary>
public sealed record CoStreamRequest(string Id, string Name, string Username, string State, bool IsPrivate)
{
    public bool IsPending => State == "pending";
    /// <summary>
    /// A state other than pending, allowed or active is neither pending nor active.
    /// </summary>
    public bool IsActive => State is "allowed" or "active";
    public string Text => (IsPending ? Name + " asks to co-stream with you" : State == "allowed" ? Name + " may co-stream: joining…" : Name + " co-streams with you") + (IsPrivate ? " (private)" : "");
}

public sealed class StrmApiException : Exception
{
    public StrmApiException(string message, int? status = null) : base(message) => Status = status;
    public int? Status { get; }
}
