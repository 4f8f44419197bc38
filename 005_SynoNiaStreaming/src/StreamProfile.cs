using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

public sealed class StreamProfile
{
    public string Server { get; set; } = StrmApi.DefaultServer;
    public string Username { get; set; } = "";
    /// <summary>
    /// Stored only as the base64 output of StreamStore.Protect, so it opens only for the same
    /// Windows user.
    /// </summary>
    public string KeyEnc { get; set; } = "";      // DPAPI(user_key)
    [JsonIgnore] public bool SignedIn => KeyEnc.Length > 0;
    public string ChannelUrl { get; set; } = "";
    public string Title { get; set; } = "";
    public Destination Destination { get; set; }    // what the last go-live was for

    public int VideoKbps { get; set; }
    public string QualityId { get; set; } = StreamQuality.Default.Id;
    /// <summary>
    /// Nullable because JSON may hold null; Load replaces null with an empty map before filling it.
    /// </summary>
    public System.Collections.Generic.Dictionary<Destination, StreamOutput>? Outputs { get; set; } = new();

    public StreamOutput OutputFor(Destination d)
        => StreamOutputs.Get(Outputs, d, QualityId, VideoKbps);

    /// <summary>Fills whatever output is missing from the quality and bitrate.
    /// Returns true when anything was written, for one migration save.</summary>
    public bool EnsureOutputs()
        => StreamOutputs.Fill(Outputs, QualityId, VideoKbps);
    public string ScreenDevice { get; set; } = "";
    public string X264Preset { get; set; } = "veryfast";
    public bool Audio { get; set; } = true;
    public bool Cursor { get; set; } = true;
    public bool KeepVoiceOut { get; set; } = true;
    public string FfmpegPath { get; set; } = "";

    // Twitch
    public string TwitchEnc { get; set; } = "";        // DPAPI(twitch key)
    public string TwitchUserId { get; set; } = "";
    public string TwitchLogin { get; set; } = "";
    public string TwitchName { get; set; } = "";
    /// <summary>Which studio capture was chosen (serialized enum name).</summary>
    public string TalkieCapture { get; set; } = "";

    /// <summary>Use the GPU encoder when streaming. On by default.</summary>
    public bool GpuEncode { get; set; } = true;
    public TalkieGoLive? VoiceGoLive { get; set; }
    /// <summary>
    /// A saved VoiceGoLive wins; otherwise it is derived from the Twitch output, and Clean is
    /// applied either way.
    /// </summary>
    public TalkieGoLive GoLiveSettings() => (VoiceGoLive ?? TalkieGoLive.From(OutputFor(Destination.Twitch))).Clean();

    // Twitch: Enhanced Broadcasting
    public bool   TwitchEnhanced          { get; set; }
    public int    TwitchEnhancedWidth     { get; set; } = 2560;
    public int    TwitchEnhancedHeight    { get; set; } = 1440;
    public int    TwitchEnhancedFps       { get; set; } = 60;
    public int    TwitchEnhancedMaxKbps   { get; set; }
    public int    TwitchEnhancedMaxTracks { get; set; }
    public bool   TwitchTestStream        { get; set; }
    public StreamEncoder Encoder { get; set; }
    public bool EncoderChosen { get; set; }   // false for older profiles that never chose
    public bool CaptureGame { get; set; }
    /// <summary>
    /// Masked against the system's cores when used; if nothing is left, affinity is not changed.
    /// </summary>
    public ulong CpuMask { get; set; }           // 0 keeps whatever Windows gave it

    // YouTube
    public string YouTubeKeyEnc { get; set; } = "";   // DPAPI(stream key)
    public string YouTubeUrl { get; set; } = "";      // the broadcast watch page, once live

    // Custom RTMP: any RTMP/RTMPS ingest; the name labels the stream.
    public string CustomUrl { get; set; } = "";        // rtmp(s)://host/app - no key in it
    public string CustomName { get; set; } = "";
    public string CustomKeyEnc { get; set; } = "";     // DPAPI(stream key)

    public bool Private { get; set; }
}

public sealed class StreamStore
{
    private readonly IDocs _docs;
    private readonly bool _readOnly;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// The same entropy must be used to protect and unprotect, so changing it makes every saved key
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SynoNia stream key");

    /// <summary>
    /// A store is read-only if asked to be or if the documents are, and then Load never writes
    /// back.
    /// </summary>
    public StreamStore(IDocs docs, bool readOnly = false) { _docs = docs; _readOnly = readOnly || docs.ReadOnly; }
    public StreamStore(string path, bool readOnly = false) : this(new FolderDocs(Path.GetDirectoryName(path)!, readOnly), readOnly) { }

    public StreamProfile Load()
    {
        try
        {
            var text = _docs.Read("stream");
            if (text != null)
            {
                var p = JsonSerializer.Deserialize<StreamProfile>(text, Json);
                if (p != null)
                {
                    // Old server and channel addresses are migrated; one quiet save,
                    // only when a value actually changed.
                    var s = StrmApi.Migrated(p.Server);
                    var l = StrmApi.MigratedLink(p.ChannelUrl);
                    bool moved = s != p.Server || l != p.ChannelUrl;
                    p.Server = s; p.ChannelUrl = l;
                    p.Outputs ??= new();
                    // The non-short-circuit | makes EnsureOutputs run even when an address already
                    // moved. A failed save is ignored, so the load still returns the migrated
                    // profile.
                    if ((moved | p.EnsureOutputs()) && !_readOnly) try { Save(p); } catch { }
                    return p;
                }
            }
        }
        catch { }
        var fresh = new StreamProfile();   // first run: every destination's quality defaulted
        fresh.EnsureOutputs();
        return fresh;
    }

    public void Save(StreamProfile p) => _docs.Write("stream", JsonSerializer.Serialize(p, Json));

    /// <summary>Secret to base64 after DPAPI. Empty in, empty out.</summary>
    public static string Protect(string secret)
        => secret.Length == 0 ? "" : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>Reverses <see cref="Protect"/>. Empty, or an undecodable value, gives empty.</summary>
    public static string Unprotect(string stored)
    {
        // Empty means no key, so no DPAPI call is made.
        if (stored.Length == 0) return "";
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
}
