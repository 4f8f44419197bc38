using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SynoNia.Core.Streaming;

/// <summary>
/// Twitch Enhanced Broadcasting: what we ask Twitch for, and the set-up it answers with —
/// the video tracks to encode, the sound, and where to send them.
/// </summary>
public static class TwitchEnhanced
{
    public enum Codec { H264, Hevc, Av1 }

    /// <summary>How Twitch judged the request: warnings and a pending approval still stream.</summary>
    public enum Result { Success, Warning, PendingApproval }

    /// <summary>
    /// What we ask for: the top picture, and limits on the total bitrate and the number of
    /// tracks (null for none), and which graphics card encodes.
    /// </summary>
    public sealed record Wish(int Width, int Height, int Fps, int? MaxKbps, int? MaxTracks, int GpuIndex);

    /// <summary>One track Twitch wants encoded, with the encoder settings it gave for it.</summary>
    public sealed record VideoTrack(Codec Codec, int Width, int Height, int FpsNum, int FpsDen, int Kbps,
        string ScaleType, JsonObject Settings)
    {
        public double Fps => FpsNum / (double)Math.Max(1, FpsDen);
    }

    public sealed record AudioTrack(int Kbps, int Channels);

    /// <summary>One place Twitch takes the stream: its protocol, the address with a {stream_key} slot, and the key.</summary>
    private sealed record Endpoint(string Protocol, string UrlTemplate, string Key);

    /// <summary>The set-up Twitch answered with.</summary>
    public sealed class Config
    {
        public IReadOnlyList<VideoTrack> Video { get; init; } = [];
        public IReadOnlyList<AudioTrack> Audio { get; init; } = [];
        public Result Status { get; init; }
        /// <summary>Twitch's note on a warning or a pending approval, as plain text; empty when it gave none.</summary>
        public string StatusText { get; init; } = "";
        private IReadOnlyList<Endpoint> Endpoints { get; init; } = [];

        /// <summary>The address to publish to with the key in place: RTMPS when secure, else RTMP. Null when Twitch gave none.</summary>
        public string? PublishUrl(bool secure) =>
            Find(secure) is { } e ? e.UrlTemplate.Replace("{stream_key}", e.Key, StringComparison.Ordinal) : null;

        /// <summary>The key that goes with <see cref="PublishUrl"/>; empty when there is none.</summary>
        public string PublishKey(bool secure) => Find(secure)?.Key ?? "";

        /// <summary>The tracks in one line, e.g. "1440p60 HEVC 9000 kb/s + 1080p60 H.264 7500 kb/s".</summary>
        public string Summary() => string.Join(" + ", Video.Select(v => string.Create(CultureInfo.InvariantCulture,
            $"{v.Height}p{Math.Round(v.Fps)} {(v.Codec switch { Codec.Hevc => "HEVC", Codec.Av1 => "AV1", _ => "H.264" })} {v.Kbps} kb/s")));

        private Endpoint? Find(bool secure) => Endpoints.FirstOrDefault(e =>
            e.Protocol.Equals(secure ? "RTMPS" : "RTMP", StringComparison.OrdinalIgnoreCase));

        internal static Config From(JsonObject j)
        {
            var status = j["status"] as JsonObject;
            var result = Str(status?["result"], "success");
            var text = Regex.Replace(Str(status?["html_en_us"], ""), "<[^>]*>", "").Trim();
            if (result.Equals("error", StringComparison.OrdinalIgnoreCase))
                throw new TwitchEnhancedException(text.Length > 0 ? text : "Twitch refused the set-up.");

            var video = new List<VideoTrack>();
            foreach (var c in (j["encoder_configurations"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var type = Str(c["type"], "");
                var settings = c["settings"] as JsonObject ?? new JsonObject();
                video.Add(new VideoTrack(
                    type.Contains("hevc", StringComparison.OrdinalIgnoreCase) ? Codec.Hevc
                        : type.Contains("av1", StringComparison.OrdinalIgnoreCase) ? Codec.Av1 : Codec.H264,
                    Int(c["width"], 0), Int(c["height"], 0),
                    Int(c["framerate"]?["numerator"], 30), Int(c["framerate"]?["denominator"], 1),
                    Int(settings["bitrate"], 0), Str(c["gpu_scale_type"], ""),
                    (JsonObject)settings.DeepClone()));
            }
            // A set-up without video cannot be streamed, and everything downstream starts from the first track.
            if (video.Count == 0) throw new TwitchEnhancedException("Twitch gave no video tracks.");

            var audio = (j["audio_configurations"]?["live"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(a => new AudioTrack(Int(a["settings"]?["bitrate"], 160), Int(a["channels"], 2))).ToList();
            var endpoints = (j["ingest_endpoints"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(e => new Endpoint(Str(e["protocol"], ""), Str(e["url_template"], ""), Str(e["authentication"], "")))
                .Where(e => e.UrlTemplate.Length > 0).ToList();

            return new Config
            {
                Video = video,
                Audio = audio,
                // "pending_approval" reads as PendingApproval; an unknown result counts as success.
                Status = Enum.TryParse<Result>(result.Replace("_", ""), true, out var r) ? r : Result.Success,
                StatusText = text,
                Endpoints = endpoints,
            };
        }
    }

    /// <summary>
    /// Reads Twitch's answer: encoder_configurations become the video tracks,
    /// audio_configurations.live the sound, ingest_endpoints where to send it.
    /// </summary>
    /// <exception cref="TwitchEnhancedException">Twitch refused, gave no video, or the answer is not JSON.</exception>
    public static Config ParseResponse(string json)
    {
        JsonObject j;
        try { j = JsonNode.Parse(json) as JsonObject ?? throw new TwitchEnhancedException("Twitch's answer is empty."); }
        catch (JsonException) { throw new TwitchEnhancedException("Twitch's answer could not be read."); }
        return Config.From(j);
    }

    private static string Str(JsonNode? n, string fallback) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    private static int Int(JsonNode? n, int fallback) =>
        n is JsonValue v && (v.TryGetValue<int>(out var i) || v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) ? i : fallback;
}
