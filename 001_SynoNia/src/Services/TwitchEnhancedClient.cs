using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// Twitch Enhanced Broadcasting: asks Twitch for its set-up, and the <c>--teb-*</c> checks run
/// from the command line (read a saved answer, encode the ladder here, a bandwidth test on Twitch).
/// </summary>
public static class TwitchEnhancedClient
{
    private const string ConfigUrl = "https://ingest.twitch.tv/api/v3/GetClientConfiguration";

    /// <summary>Asks Twitch for the tracks to send for the wish; the stream key signs the request.</summary>
    /// <exception cref="TwitchEnhancedException">Twitch refused, or its answer cannot be read.</exception>
    public static async Task<TwitchEnhanced.Config> AskAsync(HttpClient http, string streamKey, TwitchEnhanced.Wish wish)
    {
        var body = new JsonObject
        {
            ["service"] = "IVS",
            ["authentication"] = streamKey,
            ["client"] = new JsonObject { ["name"] = "SynoNia", ["version"] = typeof(TwitchEnhancedClient).Assembly.GetName().Version?.ToString(3) ?? "0" },
            ["capabilities"] = new JsonObject
            {
                ["cpu"] = new JsonObject { ["logical_cores"] = Environment.ProcessorCount },
                ["system"] = new JsonObject { ["name"] = "Windows", ["version"] = Environment.OSVersion.Version.ToString(), ["bits"] = 64 },
            },
            ["preferences"] = new JsonObject
            {
                ["width"] = wish.Width,
                ["height"] = wish.Height,
                ["framerate"] = new JsonObject { ["numerator"] = wish.Fps, ["denominator"] = 1 },
                ["maximum_aggregate_bitrate"] = wish.MaxKbps,
                ["maximum_video_tracks"] = wish.MaxTracks,
                ["composition_gpu_index"] = wish.GpuIndex,
                ["vod_track_audio"] = false,
            },
        };
        using var res = await http.PostAsync(ConfigUrl, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        return TwitchEnhanced.ParseResponse(await res.Content.ReadAsStringAsync());
    }

    /// <summary><c>--teb-probe</c>: reads a saved answer of Twitch and prints the tracks and the FFmpeg command it makes. 0 when it can be streamed.</summary>
    public static int Probe(string file, Action<string> log)
    {
        try
        {
            var config = TwitchEnhanced.ParseResponse(File.ReadAllText(file));
            log($"teb-probe: {config.Status}: {config.Summary()}" + (config.StatusText.Length > 0 ? " · " + config.StatusText : ""));
            var url = config.PublishUrl(true) ?? config.PublishUrl(false);
            if (url is null) { log("teb-probe: Twitch gave no address to send to"); return 1; }
            var args = TwitchEnhancedFfmpeg.Build(config, TestPicture(config, 0), config.Video[0].Width, config.Video[0].Height,
                (int)Math.Round(config.Video[0].Fps), null, url);
            log("teb-probe: ffmpeg " + FfmpegCommand.HideSecret(string.Join(' ', args), config.PublishKey(url.StartsWith("rtmps", StringComparison.OrdinalIgnoreCase))));
            return 0;
        }
        catch (Exception e) when (e is TwitchEnhancedException or IOException)
        {
            log("teb-probe: " + e.Message);
            return 1;
        }
    }

    /// <summary><c>--teb-selftest &lt;ffmpeg&gt;</c>: encodes a usual Twitch ladder from a test picture for 10 s into a file, with the same graph a stream uses. FFmpeg's exit code.</summary>
    public static int SelfTest(string ffmpeg, Action<string> log)
    {
        var config = TwitchEnhanced.ParseResponse("""
            {"ingest_endpoints":[{"protocol":"RTMPS","url_template":"rtmps://example.invalid/app/{stream_key}","authentication":"k"}],
             "encoder_configurations":[
              {"type":"nvenc_hevc","width":2560,"height":1440,"framerate":{"numerator":60,"denominator":1},"settings":{"bitrate":9000,"keyint_sec":2,"preset":"p5","profile":"main","rate_control":"CBR"}},
              {"type":"nvenc_h264","width":1920,"height":1080,"framerate":{"numerator":60,"denominator":1},"settings":{"bitrate":6000,"keyint_sec":2,"preset":"p5","profile":"high","rate_control":"CBR"}},
              {"type":"nvenc_h264","width":1280,"height":720,"framerate":{"numerator":30,"denominator":1},"settings":{"bitrate":3000,"keyint_sec":2,"preset":"p5","profile":"high","rate_control":"CBR"}}],
             "audio_configurations":{"live":[{"channels":2,"settings":{"bitrate":160}}]}}
            """);
        var file = Path.Combine(Path.GetTempPath(), $"teb-selftest-{Guid.NewGuid():N}.flv");
        try
        {
            var code = Run(ffmpeg, TwitchEnhancedFfmpeg.Build(config, TestPicture(config, 10), 2560, 1440, 60, null, file, "error"), log, null);
            var size = File.Exists(file) ? new FileInfo(file).Length : 0;
            log(code == 0 && size > 0 ? $"teb-selftest: OK, {config.Summary()} ({size / 1024} KB in 10 s)" : $"teb-selftest: failed (exit {code})");
            return code == 0 && size > 0 ? 0 : Math.Max(1, code);
        }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>
    /// <c>--teb-bwtest &lt;minutes&gt; &lt;out&gt; &lt;stream key&gt;</c>: asks Twitch for the set-up and sends a test picture as a
    /// bandwidth test (not shown on the channel) for the minutes given, writing one line of numbers a second to the out file.
    /// </summary>
    public static int BandwidthTest(int minutes, string outFile, string? streamKey, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(streamKey)) { log("teb-bwtest: give the Twitch stream key after the out file"); return 2; }
        var ffmpeg = FfmpegLocator.Find(DataFolders.Resolve(), "");
        if (ffmpeg is null) { log("teb-bwtest: no FFmpeg found"); return 2; }
        TwitchEnhanced.Config config;
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
        {
            try { config = AskAsync(http, streamKey.Trim(), new TwitchEnhanced.Wish(2560, 1440, 60, null, null, 0)).GetAwaiter().GetResult(); }
            catch (Exception e) { log("teb-bwtest: Twitch said no: " + e.Message); return 1; }
        }
        var url = config.PublishUrl(true);
        if (url is null) { log("teb-bwtest: Twitch gave no address to send to"); return 1; }
        url += (url.Contains('?') ? "&" : "?") + "bandwidthtest=true";
        log($"teb-bwtest: {config.Summary()} for {minutes} min, numbers in {outFile}");
        var v = config.Video[0];
        using var writer = new StreamWriter(outFile) { AutoFlush = true };
        var code = Run(ffmpeg, TwitchEnhancedFfmpeg.Build(config, TestPicture(config, minutes * 60), v.Width, v.Height, (int)Math.Round(v.Fps), null, url),
            line => log(FfmpegCommand.HideSecret(line, config.PublishKey(true))),
            s => writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{DateTimeOffset.Now:HH:mm:ss} {s.BitrateKbps:F0} kb/s {s.Fps:F1} fps speed {s.Speed:F2}x dropped {s.DropFrames}")));
        log(code == 0 ? "teb-bwtest: done" : $"teb-bwtest: FFmpeg ended with {code}");
        return code;
    }

    /// <summary>A moving test picture at the top track's size and rate; seconds 0 runs without an end.</summary>
    private static IReadOnlyList<string> TestPicture(TwitchEnhanced.Config c, int seconds)
    {
        var v = c.Video[0];
        return ["-re", "-f", "lavfi", "-i", string.Create(CultureInfo.InvariantCulture,
            $"testsrc2=size={v.Width}x{v.Height}:rate={Math.Round(v.Fps)}{(seconds > 0 ? $":duration={seconds}" : "")}")];
    }

    /// <summary>Runs FFmpeg to the end: its errors go to the log, its progress to <paramref name="stats"/>.</summary>
    private static int Run(string ffmpeg, IReadOnlyList<string> args, Action<string> log, Action<StreamStats>? stats)
    {
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, e) => { if (e.Data?.Length > 0) log("ffmpeg: " + e.Data); };
        p.BeginErrorReadLine();
        var progress = new FfmpegProgress();
        while (p.StandardOutput.ReadLine() is { } line)
            if (progress.Feed(line) is { } s) stats?.Invoke(s);
        p.WaitForExit();
        return p.ExitCode;
    }
}
