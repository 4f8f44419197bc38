using System.Globalization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// Builds the ffmpeg argv for one capture → one ingest output.
/// </summary>
public static class FfmpegCommand
{
    /// <summary>
    /// Keep the lavfi capture queue small so the encoded frames stay close to
    /// what is currently on screen.
    /// </summary>
    private const string PictureQueue = "16";

    /// <summary>A small audio queue keeps a capture hitch from building up a
    /// backlog of several seconds.</summary>
    private const string SoundQueue = "128";

    public static IReadOnlyList<string> Build(StreamSettings s, CaptureSource source,
        IngestTarget target, AudioInput? audio, AudioInput? audio2 = null)
    {
        // The flag is set for H.264 or x264 and passed to StreamSizes.Fit, so it can constrain the
        // output size; every other codec/encoder pair passes false.
        bool h264 = s.Codec == StreamCodec.H264 || s.Encoder == StreamEncoder.X264;
        var (cw, ch) = StreamSizes.Fit(source.Width, source.Height, s.Width, s.Height, h264);
        // Any difference from the source size turns on the scale stage below, unless a later
        // branch clears it again.
        bool resize = cw != source.Width || ch != source.Height;

        int kbps = StreamRates.Clean(s.VideoKbps);
        bool vbr = s.RateControl == RateControl.Vbr;
        // The buffer is twice the target rate, so 6000 kbps gives "-b:v 6000k -bufsize 12000k".
        string rate = K(kbps), buf = K(kbps * 2);
        // CBR caps the peak at the target rate; only VBR asks StreamRates for a higher ceiling.
        string peak = vbr ? K(StreamRates.Peak(kbps)) : rate;

        // Studio sources bring their own frame rate; every other source uses
        // the configured fps.
        int fps = source.IsStudio && source.Fps > 0 ? source.Fps : StreamRates.CleanFps(s.Fps);
        string fpsS = fps.ToString(CultureInfo.InvariantCulture);
        // The GOP is counted in frames, so 60 fps gives "-g 120".
        string gop = (fps * 2).ToString(CultureInfo.InvariantCulture);      // keyframe every 2s

        // A configured audio device is ignored when audio is turned off in settings, and vice
        // versa.
        bool withAudio = audio is not null && s.Audio;
        var a = new List<string>
        {
            "-hide_banner", "-nostats", "-loglevel", s.LogLevel is "verbose" or "debug" or "info" ? s.LogLevel : "warning",
            "-progress", "pipe:1", "-stats_period", "1"
        };

        // Encoded studio tracks return from this branch, so none of the filter, scale or encoder
        // arguments below apply to them.
        if (source.IsEncoded)
        {
            // Studio handed us encoded H.264 (one or more per-seat tracks from
            // the shared GPU encoder). Nothing to encode: copy the bitstream
            // straight through to ingest, muxing per-seat tracks too.
            a.AddRange(GpuEncodePlan.InputArgs(source.StudioTracks));
            if (withAudio) AddAudioInput(a, audio!);
            int t = source.StudioTracks.Count;
            // Input i carries track i, so the audio input added after the tracks sits at index t.
            for (int i = 0; i < t; i++) a.AddRange(new[] { "-map", $"{i}:v:0" });
            if (withAudio) a.AddRange(new[] { "-map", $"{t}:a:0" });
            a.AddRange(new[] { "-c:v", "copy" });
            // The Enhanced builder supplies its own audio and output tail, so the regular audio
            // codec and output steps are skipped.
            if (target.Enhanced is { } ecopy)
            {
                a.AddRange(TwitchEnhancedFfmpeg.AudioAndOutput(ecopy, withAudio, target.Url));
                return a;
            }
            AddAudioCodec(a, s, target, withAudio);
            AddOutput(a, s, target);
            return a;
        }

        if (source.IsStudio)
        {
            // Studio raw NV12 straight from Studio's capture ring. The captured
            // source size is whatever Studio rendered so keep an explicit
            // video_size on the rawvideo input and skip the scale stage.
            (cw, ch) = (source.Width, source.Height);
            // The rawvideo input already states the rendered size, so scaling is never applied on
            // this path.
            resize = false;
            a.AddRange(new[]
            {
                "-f", "rawvideo", "-pix_fmt", "nv12", "-video_size", $"{cw}x{ch}", "-framerate", fpsS,
                // Keep the named pipe reader close to real time. A large
                // queue can retain captured video for seconds behind Studio.
                "-thread_queue_size", "512", "-i", source.StudioVideoPipe!
            });
        }
        else
        {
            string capture = source.IsWindow
                ? $"gfxcapture=hwnd={source.WindowHandle.ToString(CultureInfo.InvariantCulture)}:max_framerate={fpsS}:capture_cursor={(s.CaptureCursor != false ? 1 : 0)}:display_border=0:width={cw}:height={ch}:resize_mode=scale_aspect"
                : $"ddagrab=output_idx={source.OutputIndex}:framerate={fpsS}:draw_mouse={(s.CaptureCursor != false ? 1 : 0)}";
            // gfxcapture resizes inside its own session, so the source already
            // matches the requested size and skips the post scale below.
            if (source.IsWindow)
                resize = false;
            a.AddRange(new[] { "-f", "lavfi", "-thread_queue_size", PictureQueue, "-i", capture });
        }

        // Studio audio gets a deeper queue than the capture-device default.
        string audioQueue = source.IsStudio ? "4096" : SoundQueue;
        if (withAudio) AddAudioInput(a, audio!, audioQueue);
        // Mixing needs the second input at index 2; it is skipped for Studio and Enhanced targets,
        // which map audio themselves.
        bool mixAudio = withAudio && audio2 is not null && !source.IsStudio
            && target.Enhanced is null;
        if (mixAudio)
            AddAudioInput(a, audio2!, audioQueue);
        if (target.Enhanced is { } e)
        {
            // Twitch Enhanced: the encoder and output tail come from its own builder.
            int srcW, srcH;
            // Only desktop duplication passes the full source size; window and Studio sources have
            // already been sized to cw x ch.
            if (!source.IsStudio && !source.IsWindow)
            {
                (srcW, srcH) = (source.Width, source.Height);
            }
            else
            {
                (srcW, srcH) = (cw, ch);
            }
            a.AddRange(TwitchEnhancedFfmpeg.Tail(e, srcW, srcH, fps,
                source.IsStudio ? "" : "hwdownload,format=bgra,format=nv12,",
                withAudio, target.Url));
            return a;
        }
        // Bilinear scaling is applied only when the capture size differs from the encode size.
        string scale = resize ? $",scale={cw}:{ch}:flags=bilinear" : "";
        if (!source.IsStudio)
        {
            if (s.Encoder == StreamEncoder.X264)
            {
                // libx264 needs system-memory yuv420p frames.
                a.AddRange(new[] { "-vf", "hwdownload,format=bgra" + scale + ",format=yuv420p" });
            }
            else if (resize)
            {
                // Hardware encoders take the captured frames directly; only a
                // resize needs the download, scale and NV12 conversion.
                a.AddRange(new[] { "-vf", "hwdownload,format=bgra" + scale + ",format=nv12" });
            }
        }

        // The video input is always index 0; audio, when present, follows at index 1 (and 2 when
        // mixing).
        a.AddRange(new[] { "-map", "0:v:0" });
        if (mixAudio)
        {
            a.AddRange(new[] {
                "-filter_complex",
                "[1:a][2:a]amix=inputs=2:duration=longest:dropout_transition=0:normalize=0,aresample=async=1000[a]",
                "-map", "[a]"
            });
        }
        else if (withAudio)
        {
            a.AddRange(new[] { "-map", "1:a:0" });
        }
        // Constant frame rate keeps the GOP length in frames equal to two seconds.
        a.AddRange(new[] { "-fps_mode", "cfr", "-r", fpsS });

        switch (s.Encoder)
        {
            case StreamEncoder.Nvenc:
                a.AddRange(new[]
                {
                    "-c:v", CodecPrefix(s.Codec) + "_nvenc", "-preset", "p5", "-tune", "hq",
                    "-rc", vbr ? "vbr" : "cbr", "-b:v", rate, "-maxrate", peak, "-bufsize", buf, "-g", gop,
                    "-bf", "0", "-rc-lookahead", "0", "-forced-idr", "1"
                });
                if (s.Codec == StreamCodec.H264) a.AddRange(new[] { "-profile:v", "high" });
                break;
            case StreamEncoder.Amf:
                a.AddRange(new[]
                {
                    "-c:v", CodecPrefix(s.Codec) + "_amf", "-usage", "lowlatency", "-quality", "balanced",
                    "-rc", vbr ? "vbr_peak" : "cbr", "-b:v", rate, "-maxrate", peak, "-bufsize", buf, "-g", gop,
                    "-bf", "0"
                });
                // Force a keyframe every 2 seconds.
                a.AddRange(new[] { "-force_key_frames", "expr:gte(t,n_forced*2)" });
                // The H.264 branch repeats SPS/PPS through a bitstream filter; the other codecs
                // use header insertion.
                if (s.Codec == StreamCodec.H264)
                    // dump_extra repeats SPS/PPS at every keyframe.
                    a.AddRange(new[] { "-profile:v", "high", "-forced_idr", "1",
                        "-bsf:v", "dump_extra=freq=keyframe" });
                else
                    a.AddRange(new[] { "-header_insertion_mode", "2" });   // SPS/PPS every IDR (WHIP needs them in-band)
                break;
            default:
                // A mask of 0 leaves the thread count to x264; otherwise threads match the number
                // of set cores, with a minimum of 1.
                int threads = Math.Max(1, s.CpuMask == 0 ? 0 : CoreMask.Count(s.CpuMask));
                a.AddRange(new[]
                {
                    "-c:v", "libx264", "-preset", SafePreset(s.X264Preset), "-tune", "zerolatency",
                    "-profile:v", "high", "-pix_fmt", "yuv420p",
                    "-b:v", rate, "-maxrate", peak, "-bufsize", buf, "-g", gop, "-bf", "0",
                    // CBR packs bits evenly per second.
                    "-x264-params", (vbr ? "force-cfr=1" : "nal-hrd=cbr:force-cfr=1")
                });
                if (s.CpuMask != 0) a.AddRange(new[] { "-threads", threads.ToString(CultureInfo.InvariantCulture) });
                break;
        }

        // When audio is mixed, the amix chain has already resampled, so a second -af is not added.
        AddAudioCodec(a, s, target, withAudio, mixAudio);
        AddOutput(a, s, target);
        return a;
    }

    /// <summary>Audio from the pipe (no -re). The pipe carries f32le unless the
    /// input reports s16le or s32le.</summary>
    private static void AddAudioInput(List<string> a, AudioInput audio, string queue = "4096")
        => a.AddRange(new[]
        {
            "-f", audio.Format is "s16le" or "s32le" ? audio.Format : "f32le",
            "-ar", audio.SampleRate.ToString(CultureInfo.InvariantCulture),
            "-ac", audio.Channels.ToString(CultureInfo.InvariantCulture),
            "-thread_queue_size", queue, "-i", audio.PipePath
        });

    private static void AddAudioCodec(List<string> a, StreamSettings s, IngestTarget target, bool withAudio,
        bool resampled = false)
    {
        if (withAudio)
        {
            // Out-of-range settings are clamped, so 500 becomes "320k" and 32 becomes "64k".
            string akb = Math.Clamp(s.AudioKbps, 64, 320).ToString(CultureInfo.InvariantCulture) + "k";
            if (!resampled)
                a.AddRange(new[] { "-af", "aresample=async=1000" });
            // RTMP carries AAC; other targets (WHIP and file) get Opus.
            a.AddRange(new[] { "-c:a", target.Protocol == IngestProtocol.Rtmp ? "aac" : "libopus",
                "-b:a", akb, "-ar", "48000", "-ac", "2" });
        }
        else a.Add("-an");
    }

    private static void AddOutput(List<string> a, StreamSettings s, IngestTarget target)
    {
        switch (target.Protocol)
        {
            case IngestProtocol.Whip:
                a.AddRange(new[] { "-f", "whip" });
                // A zero or negative buffer size leaves the muxer default in place.
                if (s.WhipBufferBytes > 0)
                    a.AddRange(new[] { "-ts_buffer_size", s.WhipBufferBytes.ToString(CultureInfo.InvariantCulture) });
                if (target.Secret.Length > 0)
                    a.AddRange(new[] { "-authorization", target.Secret });
                a.Add(target.Url);
                break;
            case IngestProtocol.Rtmp:
                // FLV over RTMP; the stream key is appended as the last path segment.
                string rtmpUrl = target.Secret.Length > 0
                    ? target.Url.TrimEnd('/') + "/" + target.Secret
                    : target.Url;
                a.AddRange(new[] { "-f", "flv", "-flvflags", "no_duration_filesize", rtmpUrl });
                break;
            default:
                // -y overwrites any existing file at the target path without prompting.
                a.AddRange(new[] { "-y", "-f", "matroska", target.Url });
                break;
        }
    }

    private static string K(int kbps) => kbps.ToString(CultureInfo.InvariantCulture) + "k";
    private static string CodecPrefix(StreamCodec c) => c switch { StreamCodec.Hevc => "hevc", StreamCodec.Av1 => "av1", _ => "h264" };

    /// <summary>
    /// The x264 presets offered to the UI; any other value falls back to veryfast.
    /// </summary>
    public static IReadOnlyList<string> X264Presets => Presets;

    /// <summary>Allowed x264 presets, fastest first.</summary>
    private static readonly string[] Presets = ["ultrafast", "superfast", "veryfast", "faster", "fast", "medium"];
    /// <summary>
    /// Unknown or empty preset names fall back to veryfast instead of reaching ffmpeg.
    /// </summary>
    private static string SafePreset(string p) => Presets.Contains(p) ? p : "veryfast";

    /// <summary>
    /// ffmpeg can echo the stream key with a failing URL. Callers still show
    /// the real ffmpeg tail for diagnostics, but this keeps the visible log
    /// useful without exposing the secret. The arguments themselves are
    /// intentionally not changed: ffmpeg must publish the real key.
    /// </summary>
    public static string HideSecret(string line, string secret)
        => secret.Length >= 4 && line.Contains(secret, StringComparison.Ordinal)
            ? line.Replace(secret, "***", StringComparison.Ordinal)
            : line;

    /// <summary>Redacts the ingest URL / token before anything is logged.</summary>
    public static string Redact(IReadOnlyList<string> args)
    {
        // The list is copied, so the arguments that get executed keep the real key.
        var copy = args.ToList();
        for (int i = 0; i < copy.Count; i++)
        {
            if (copy[i] == "-authorization" && i + 1 < copy.Count) copy[i + 1] = "***";
            if (copy[i].StartsWith("rtmp", StringComparison.OrdinalIgnoreCase))
            {
                int slash = copy[i].LastIndexOf('/');
                if (slash > "rtmp://".Length) copy[i] = copy[i][..(slash + 1)] + "***";
            }
        }
        // Arguments containing spaces are quoted for display only.
        return string.Join(' ', copy.Select(x => x.Contains(' ') ? "\"" + x + "\"" : x));
    }
}
