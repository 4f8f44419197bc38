/*
 * Checks the code that turns stream settings into FFmpeg arguments, the transport-stream muxer,
 * and the reading of Twitch's enhanced-broadcast answer into a GPU encode plan. It also checks the
 * EventSub parser and client, and app links. Most tests call a static builder or parser and
 * inspect what it returns. The client test drives TwitchEventClient through a queued fake socket
 * and a fake HTTP handler that records every subscription request.
 */
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class StreamingTests
{
    private static readonly CaptureSource Screen = new() { Label = "Screen 1", DeviceName = @"\\.\DISPLAY1", Width = 1920, Height = 1080 };
    /// <summary>
    /// A 48 kHz stereo feed of 32-bit little-endian floats, read from a named pipe.
    /// </summary>
    private static readonly AudioInput Sound = new(@"\\.\pipe\sound", 48000, 2, "f32le");

    [Fact]
    public void RtmpSendsTheKeyOnTheAddressAndTheLogHidesIt()
    {
        var args = FfmpegCommand.Build(new StreamSettings(), Screen,
            new IngestTarget(IngestProtocol.Rtmp, "rtmps://live.example/app/", "live_secret_key"), Sound);
        // For RTMP the key is appended to the address and the result is the last argument; audio
        // goes out as AAC.
        Assert.Equal("rtmps://live.example/app/live_secret_key", args[^1]);
        // With no OutputIndex set, the capture uses output 0, and framerate=60 comes from the
        // default settings.
        Assert.Contains("ddagrab=output_idx=0:framerate=60:draw_mouse=1", args);
        Assert.Equal("aac", args[args.ToList().IndexOf("-c:a") + 1]);
        // Redact joins the arguments into one log line with the key replaced by ***.
        var logged = FfmpegCommand.Redact(args);
        Assert.DoesNotContain("live_secret_key", logged);
        Assert.EndsWith("rtmps://live.example/app/***", logged);
    }

    [Fact]
    public void WhipSendsTheTokenAsAuthorizationAndTheLogHidesIt()
    {
        var args = FfmpegCommand.Build(new StreamSettings(), Screen,
            new IngestTarget(IngestProtocol.Whip, "https://live.example/whip", "bearer-token"), Sound);
        // WHIP carries the token in its own -authorization option rather than in the address, and
        // sends audio as Opus.
        var at = args.ToList().IndexOf("-authorization");
        Assert.Equal("bearer-token", args[at + 1]);
        // Searching for -f from four places before -authorization skips any earlier -f on the
        // inputs; the one found must name the whip output format.
        Assert.Equal("whip", args[args.ToList().IndexOf("-f", at - 4) + 1]);
        Assert.Equal("libopus", args[args.ToList().IndexOf("-c:a") + 1]);
        Assert.DoesNotContain("bearer-token", FfmpegCommand.Redact(args));
    }

    [Fact]
    public void TheStudioGoesToAFileFromItsPipes()
    {
        // The studio canvas arrives as raw frames on one pipe and sound on another, at 30 fps.
        var studio = CaptureSource.FromStudio(1280, 720, @"\\.\pipe\v", @"\\.\pipe\a", 30);
        var args = FfmpegCommand.Build(new StreamSettings(), studio, new IngestTarget(IngestProtocol.File, "out.mkv", ""), studio.StudioAudio);
        Assert.Equal(["-y", "-f", "matroska", "out.mkv"], args.TakeLast(4));
        var s = string.Join(' ', args);
        // The video input is raw NV12 at the canvas size and rate; the audio input is 48 kHz
        // stereo float with a deep thread queue.
        Assert.Contains("-f rawvideo -pix_fmt nv12 -video_size 1280x720 -framerate 30", s);
        Assert.Contains(@"-f f32le -ar 48000 -ac 2 -thread_queue_size 4096 -i \\.\pipe\a", s);
    }

    [Fact]
    public void TheMuxerWritesTablesAndTheFrameIn188BytePacketsWithThePtsGiven()
    {
        var ts = new MemoryStream();
        // A 300-byte key frame whose PTS and DTS are the same.
        new TsMuxer(StreamCodec.H264).Write(ts, new byte[300], pts: 123456, dts: 123456, key: true);
        // Cutting the output into 188-byte chunks gives one list entry per transport packet.
        var p = ts.ToArray().Chunk(TsMuxer.PacketSize).ToList();
        // The result is four packets: PAT, PMT, and two for the frame, because 300 bytes plus a
        // PES header exceed the 184 payload bytes of one packet.
        Assert.Equal(4 * TsMuxer.PacketSize, ts.Length);
        // Every packet starts with the 0x47 sync byte.
        Assert.All(p, x => Assert.Equal(0x47, x[0]));
        // The 13-bit PID is the low five bits of byte 1 followed by byte 2, which gives 0 for the
        // PAT, 0x1000 for the PMT and 0x100 for both frame packets.
        Assert.Equal([0x0000, 0x1000, 0x100, 0x100], p.Select(x => (x[1] & 0x1F) << 8 | x[2]));
        Assert.Equal(new byte[] { 0x2A, 0xB1, 0x04, 0xB2 }, p[0][17..21]);   // the PAT's CRC-32/MPEG-2
        Assert.Equal(0x1B, p[1][17]);                          // the PMT names H.264
        // The frame's PES starts after 8 adaptation bytes; its PTS is the one given.
        var t = p[2].AsSpan(12 + 9);
        // The five PTS bytes hold 33 bits in groups of 3, 15 and 15, each group followed by a
        // marker bit. Each group is shifted back into place with its marker dropped.
        Assert.Equal(123456L, (long)(t[0] >> 1 & 7) << 30 | (long)t[1] << 22 | (long)(t[2] >> 1) << 15 | (long)t[3] << 7 | (long)(t[4] >> 1));
    }

    [Fact]
    public void WithoutAVoicePlanTheSoundKeepsTheAppOutOnlyWhenAsked()
    {
        // KeepAppSoundOut picks a single part of PC sound without the app; without it, the single
        // part is the whole PC.
        Assert.Equal([new SoundPart(SoundSource.PcWithoutApp)], new StreamSettings { KeepAppSoundOut = true }.Sound);
        Assert.Equal([new SoundPart(SoundSource.WholePc)], new StreamSettings { KeepAppSoundOut = false }.Sound);
    }

    /// <summary>
    /// A warning answer with two ingest endpoints, an HEVC 1440p60 track, an H.264 480p30 track and
    /// one stereo AAC track.
    /// </summary>
    private const string Enhanced = """
        {"status":{"result":"warning","html_en_us":"<p>Your <b>upload</b> is tight.</p>"},
         "ingest_endpoints":[{"protocol":"RTMP","url_template":"rtmp://ingest.example/app/{stream_key}","authentication":"k1"},
                             {"protocol":"RTMPS","url_template":"rtmps://ingest.example/app/{stream_key}","authentication":"k2"}],
         "encoder_configurations":[
          {"type":"obs_nvenc_hevc_tex","width":2560,"height":1440,"framerate":{"numerator":60,"denominator":1},"settings":{"bitrate":9000,"bf":2,"keyint_sec":2,"lookahead":true,"preset":"p5","profile":"main","rate_control":"CBR","opts":"lookaheadDepth=4"}},
          {"type":"obs_nvenc_h264_tex","width":852,"height":480,"framerate":{"numerator":30,"denominator":1},"gpu_scale_type":"OBS_SCALE_BILINEAR","settings":{"bitrate":1000,"preset":"p4","profile":"high","rate_control":"CBR"}}],
         "audio_configurations":{"live":[{"codec":"aac","track_id":0,"channels":2,"settings":{"bitrate":160}}]}}
        """;

    [Fact]
    public void AnEnhancedAnswerBecomesTheGpuLadderAndItsOutput()
    {
        // The warning does not stop parsing, and the HTML status text comes back as plain text.
        var c = TwitchEnhanced.ParseResponse(Enhanced);
        Assert.Equal(TwitchEnhanced.Result.Warning, c.Status);
        Assert.Equal("Your upload is tight.", c.StatusText);
        // Asking for the secure endpoint picks the RTMPS template and puts its key k2 in place of
        // {stream_key}.
        Assert.Equal("rtmps://ingest.example/app/k2", c.PublishUrl(true));
        Assert.Equal("k2", c.PublishKey(true));
        // Each track is summarised as height, frame rate, codec and bitrate; height 1440 and a
        // 60/1 frame rate become 1440p60.
        Assert.Equal("1440p60 HEVC 9000 kb/s + 480p30 H.264 1000 kb/s", c.Summary());
        Assert.Equal(new TwitchEnhanced.AudioTrack(160, 2), c.Audio[0]);

        var target = new IngestTarget(IngestProtocol.Rtmp, c.PublishUrl(true)!, c.PublishKey(true), c);
        // The canvas is 2560x1440 at 60 fps.
        var plan = GpuEncodePlan.For(new StreamSettings { Encoder = StreamEncoder.Auto }, target, 2560, 1440, 60);
        Assert.NotNull(plan);
        // The first track runs at full rate (60 / 60 = divisor 1), with lookahead depth 4 from its
        // opts and preset p5. The second runs at 30 of 60 fps, divisor 2, with no lookahead and
        // preset p4. Profiles main and high come out as 1 and 2.
        Assert.Equal((StreamCodec.Hevc, 1, 9000, 4, 5, 1), (plan[0].Codec, plan[0].FpsDivisor, plan[0].Kbps, plan[0].Lookahead, plan[0].Preset, plan[0].Profile));
        Assert.Equal((StreamCodec.H264, 2, 1000, 0, 4, 2), (plan[1].Codec, plan[1].FpsDivisor, plan[1].Kbps, plan[1].Lookahead, plan[1].Preset, plan[1].Profile));
        // Only Auto is planned; a chosen encoder keeps its own path.
        Assert.Null(GpuEncodePlan.For(new StreamSettings { Encoder = StreamEncoder.Nvenc }, target, 2560, 1440, 60));

        // The plan's tracks are set on the studio source through a with copy.
        var studio = CaptureSource.FromStudio(2560, 1440, "v", "a", 60) with { StudioTracks = plan };
        var args = FfmpegCommand.Build(new StreamSettings(), studio, target, studio.StudioAudio);
        // Enhanced RTMP lists both track codecs in plan order, hvc1 then avc1, and the output is
        // FLV to the RTMPS address with the key.
        Assert.Equal(["-rtmp_enhanced_codecs", "hvc1,avc1", "-f", "flv", "-flvflags", "no_duration_filesize", "rtmps://ingest.example/app/k2"], args.TakeLast(7));
        // The first video codec option is copy, so FFmpeg passes the studio's tracks through
        // rather than encoding them.
        Assert.Equal(["-c:v", "copy"], args.SkipWhile(a => a != "-c:v").Take(2));
    }

    /// <summary>
    /// An error answer throws with its own status text; a success without encoder configurations
    /// and a body that is not JSON each throw with a fixed message.
    /// </summary>
    [Theory]
    [InlineData("""{"status":{"result":"error","html_en_us":"Not allowed."},"encoder_configurations":[]}""", "Not allowed.")]
    [InlineData("""{"status":{"result":"success"},"encoder_configurations":[]}""", "Twitch gave no video tracks.")]
    [InlineData("<html>", "Twitch's answer could not be read.")]
    public void ARefusedOrEmptyEnhancedAnswerThrows(string json, string why) =>
        Assert.Equal(why, Assert.Throws<TwitchEnhancedException>(() => TwitchEnhanced.ParseResponse(json)).Message);

    [Fact]
    public void EventSubLinesBecomeTheirMessages()
    {
        // A welcome carries the session id and the keepalive timeout in seconds.
        Assert.Equal(new Welcome("sess-1", 10), EventSubParser.Parse("""
            {"metadata":{"message_type":"session_welcome"},"payload":{"session":{"id":"sess-1","keepalive_timeout_seconds":10}}}
            """));
        Assert.Equal(new Reconnect("wss://eventsub.example/ws?id=2"), EventSubParser.Parse("""
            {"metadata":{"message_type":"session_reconnect"},"payload":{"session":{"id":"sess-1","reconnect_url":"wss://eventsub.example/ws?id=2"}}}
            """));
        Assert.Equal(new Revocation("channel.follow", "authorization_revoked"), EventSubParser.Parse("""
            {"metadata":{"message_type":"revocation"},"payload":{"subscription":{"type":"channel.follow","status":"authorization_revoked"}}}
            """));
        // A raid notification gives the raider's display name and the viewer count.
        Assert.Equal(new Notification(new RaidEvent("Raider", 42)), EventSubParser.Parse("""
            {"metadata":{"message_type":"notification"},"payload":{"subscription":{"type":"channel.raid"},"event":{"from_broadcaster_user_name":"Raider","viewers":42}}}
            """));
        var chat = Assert.IsType<ChatEvent>(Assert.IsType<Notification>(EventSubParser.Parse("""
            {"metadata":{"message_type":"notification"},"payload":{"subscription":{"type":"channel.chat.message"},"event":{"message_id":"m1","chatter_user_name":"Viewer","color":"#00FF00",
             "badges":[{"set_id":"subscriber","id":"12"}],"message":{"text":"hi Kappa","fragments":[{"type":"text","text":"hi "},{"type":"emote","text":"Kappa","emote":{"id":"25"}}]}}}}
            """)).Event);
        Assert.Equal(("m1", "Viewer", "subscriber"), (chat.Id, chat.Name, chat.Badges.Single()));
        // Text fragments carry an empty emote id, and emote fragments carry their own.
        Assert.Equal([new ChatPart("hi ", ""), new ChatPart("Kappa", "25")], chat.Parts);
        // A notification type the parser does not map still comes back, with a null event;
        // keepalives and unreadable lines give null.
        Assert.Equal(new Notification(null), EventSubParser.Parse("""{"metadata":{"message_type":"notification"},"payload":{"subscription":{"type":"channel.update"},"event":{}}}"""));
        Assert.Null(EventSubParser.Parse("""{"metadata":{"message_type":"session_keepalive"},"payload":{}}"""));
        Assert.Null(EventSubParser.Parse("{nope"));
    }

    [Fact]
    public async Task TheEventClientSubscribesAfterTheWelcomeAndRaisesEachNotifiedEvent()
    {
        // The socket hands out the welcome and then one raid notification.
        var socket = new QueuedSocket(
            """{"metadata":{"message_type":"session_welcome"},"payload":{"session":{"id":"sess-1","keepalive_timeout_seconds":10}}}""",
            """{"metadata":{"message_type":"notification"},"payload":{"subscription":{"type":"channel.raid"},"event":{"from_broadcaster_user_name":"Raider","viewers":42}}}""");
        var twitch = new Subscriptions();
        // The token callback returns token-1 on a first request and token-2 when told the last
        // token was refused.
        var client = new TwitchEventClient(() => socket, new HttpClient(twitch), "client-1",
            (refused, _) => Task.FromResult<string?>(refused ? "token-2" : "token-1"), "123", alerts: true, chat: false);
        var raised = new TaskCompletionSource<TwitchEvent>();
        client.Event += e => raised.TrySetResult(e);
        using var stop = new CancellationTokenSource();
        // RunAsync keeps going until cancelled. The event is awaited with a ten-second limit, so a
        // missing event fails the test instead of hanging it.
        var run = client.RunAsync(stop.Token);

        Assert.Equal(new RaidEvent("Raider", 42), await raised.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        stop.Cancel();
        // Cancelling ends the run with OperationCanceledException or a type derived from it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // Twitch refuses the first token once: a new one is asked for as refused and the same subscription sent again.
        Assert.Equal(["channel.follow", .. EventSubSubscriptions.For("123", true, false).Select(s => s.Type)],
            twitch.Sent.Select(p => System.Text.Json.Nodes.JsonNode.Parse(p.Body)!["type"]!.GetValue<string>()));
        // There are seven requests in all: the refused one, then the six-entry list for alerts
        // without chat, each sent with token-2.
        Assert.Equal(["Bearer token-1", .. Enumerable.Repeat("Bearer token-2", 6)], twitch.Sent.Select(p => p.Auth));
        Assert.All(twitch.Sent, p => Assert.Equal("client-1", p.ClientId));
        // Every body names the websocket transport and the session id from the welcome.
        Assert.All(twitch.Sent, p => Assert.Contains("\"transport\":{\"method\":\"websocket\",\"session_id\":\"sess-1\"}", p.Body));
    }

    /// <summary>Gives its messages in turn, then stays quiet until cancelled.</summary>
    private sealed class QueuedSocket(params string[] messages) : IEventSocket
    {
        /// <summary>
        /// Each message is handed out once, in the order given.
        /// </summary>
        private readonly Queue<string> _messages = new(messages);
        public Task ConnectAsync(Uri url, CancellationToken ct) => Task.CompletedTask;
        public async Task<string> ReceiveAsync(CancellationToken ct)
        {
            if (_messages.TryDequeue(out var m)) return m;
            // With nothing left, the receive waits until the token is cancelled, and the delay
            // then throws; this is how the client's loop sees the stop.
            await Task.Delay(Timeout.Infinite, ct);
            return "";
        }
        public void Dispose() { }
    }

    /// <summary>Twitch's subscriptions endpoint: keeps each POST, answers the first 401 and the rest 202.</summary>
    private sealed class Subscriptions : HttpMessageHandler
    {
        public List<(string Auth, string ClientId, string Body)> Sent { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The null-forgiving reads and Single() mean a request without an Authorization
            // header, or without exactly one Client-Id value, throws here instead of being
            // recorded.
            Sent.Add((request.Headers.Authorization!.ToString(), request.Headers.GetValues("Client-Id").Single(),
                await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(Sent.Count == 1 ? System.Net.HttpStatusCode.Unauthorized : System.Net.HttpStatusCode.Accepted);
        }
    }

    [Theory]
    [InlineData("rentatro://costream/my-show", AppLinkKind.CoStream, "my-show", "rentatro://costream/my-show")]
    [InlineData("rentatro://talkie/", AppLinkKind.Talkie, "", "rentatro://talkie")]
    [InlineData("rentatro://talkie/join/abcde-fghjk", AppLinkKind.TalkieJoin, "ABCDE-FGHJK", "rentatro://talkie/join/ABCDE-FGHJK")]
    public void AnAppLinkParsesAndWritesBack(string link, AppLinkKind kind, string slug, string uri)
    {
        // Parsing and writing back must round trip: a trailing slash is dropped and a join code is
        // written in upper case.
        var l = AppLink.Parse(link);
        Assert.Equal(new AppLink(kind, slug), l);
        Assert.Equal(uri, l!.ToUri());
        Assert.Equal(l, AppLink.Parse(uri));
    }

    /// <summary>
    /// A slug in upper case, a scheme other than rentatro, and null each parse as nothing.
    /// </summary>
    [Theory]
    [InlineData("rentatro://costream/My-Show")]
    [InlineData("https://costream/my-show")]
    [InlineData(null)]
    public void ABadAppLinkIsNothing(string? link) => Assert.Null(AppLink.Parse(link));
}
