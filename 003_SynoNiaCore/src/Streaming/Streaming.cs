namespace SynoNia.Core.Streaming;

/// <summary>
/// Where a stream is sent.
/// </summary>
public enum Destination { Site, Talkie, Twitch, YouTube, Custom }

/// <summary>Destination-selected video codec request.</summary>
public enum StreamCodec
{
    H264,
    Hevc,
    Av1,
}

/// <summary>
/// The mixed output's sound source: the whole PC, the PC without one app, or only one process.
/// </summary>
public enum SoundSource
{
    WholePc,
    PcWithoutApp,
    OnlyProcess
}

/// <summary>
/// Which encoder the stream uses.
/// </summary>
public enum StreamEncoder
{
    /// <summary>NVIDIA hardware encoder.</summary>
    Nvenc,

    /// <summary>AMD hardware encoder.</summary>
    Amf,

    /// <summary>CPU software encode (libx264).</summary>
    X264,

    /// <summary>Left to the app: the studio plans its own graphics-card encode.</summary>
    Auto,
}

/// <summary>How the bitrate is controlled.</summary>
public enum RateControl
{
    /// <summary>Constant bitrate.</summary>
    Cbr,
    /// <summary>Variable bitrate.</summary>
    Vbr,
}

/// <summary>
/// The protocol used to hand the stream off; File writes to disk, None sends nowhere.
/// </summary>
public enum IngestProtocol { Whip, Rtmp, File, None }

/// <summary>The state of a stream's health reading.</summary>
public enum HealthLevel { Waiting, Good, Warning, Bad }

/// <summary>Where a device-code sign-in stands after a poll.</summary>
public enum DevicePollState
{
    /// <summary>
    /// Pending and SlowDown mean keep polling, and SlowDown asks for a longer interval; the rest
    /// end the sign-in.
    /// </summary>
    Pending,
    SlowDown,
    Expired,
    Denied,
    Done,
    Failed,
}

/// <summary>The Twitch application the app signs in through.</summary>
public static class TwitchApp
{
    public const string ClientId = "YOUR_TWITCH_CLIENT_ID";
    /// <summary>
    /// Only used when endpoint discovery fails.
    /// </summary>
    public const string FallbackIngest = "rtmps://ingest.global-contribute.live-video.net/app"; // used only if endpoint discovery fails

    /// <summary>The scopes the app asks Twitch for.</summary>
    public const string Scopes = "channel:read:stream_key channel:manage:broadcast moderator:read:followers channel:read:subscriptions bits:read user:read:chat";
}

/// <summary>
/// What one tap on a platform card asks the host to do.
/// </summary>
public enum AppLinkKind { CoStream, Talkie, TalkieJoin, GoLive }

/// <summary>
/// The socket a service's events arrive on, kept as a seam so the event handling can be
/// tested without a live connection.
/// </summary>
public interface IEventSocket : IDisposable
{
    Task ConnectAsync(Uri url, CancellationToken ct);
    Task<string> ReceiveAsync(CancellationToken ct);
}
