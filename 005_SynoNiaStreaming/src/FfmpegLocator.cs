using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using SynoNia.Core.Update;

namespace SynoNia.Streaming;

/// <summary>
/// What one FFmpeg on this PC can do for a stream: the encoders that really open here, the
/// captures and the ways out it was built with.
/// </summary>
public sealed record FfmpegInfo(string Path, string Version, bool Nvenc, bool Amf, bool Hevc, bool Av1,
    bool X264, bool ScreenCapture, bool WindowCapture, bool Flv, bool Whip)
{
    /// <summary>It can capture the screen, encode it and send it somewhere.</summary>
    public bool CanStream => ScreenCapture && (Nvenc || Amf || X264) && (Flv || Whip);

    /// <summary>One line for the page: what it does, or why it cannot stream.</summary>
    public string Summary => CanStream
        ? $"FFmpeg {Version} · " + string.Join(" · ", new[]
          {
              Nvenc ? "NVENC" : "", Amf ? "AMF" : "", X264 ? "x264" : "",
              Hevc ? "HEVC" : "", Av1 ? "AV1" : "", Whip ? "WHIP" : "", Flv ? "RTMP" : "",
              WindowCapture ? "window capture" : "",
          }.Where(x => x.Length > 0))
        : $"This FFmpeg ({Version}) cannot stream: it has no "
          + (!ScreenCapture ? "screen capture (ddagrab)" : !(Nvenc || Amf || X264) ? "usable video encoder" : "RTMP or WHIP output")
          + ". Download the FFmpeg the Stream tab offers.";
}

/// <summary>Finds FFmpeg, asks it what it can do, and downloads our own copy.</summary>
public static class FfmpegLocator
{
    private const string Exe = "ffmpeg.exe";

    /// <summary>Our own download's folder inside the data folder.</summary>
    private static string OwnFolder(string dataDir) => System.IO.Path.Combine(dataDir, "ffmpeg");

    /// <summary>FFmpeg in order: the user's chosen path, the usual places, our own download, PATH. Null when there is none.</summary>
    public static string? Find(string dataDir, string userPath)
    {
        if (userPath.Length > 0 && File.Exists(userPath)) return userPath;
        string Env(string name) => Environment.GetEnvironmentVariable(name) ?? "";
        var usual = new[]
        {
            System.IO.Path.Combine(Env("ProgramFiles"), "ffmpeg", "bin", Exe),
            System.IO.Path.Combine(Env("SystemDrive") + "\\", "ffmpeg", "bin", Exe),
            System.IO.Path.Combine(Env("LOCALAPPDATA"), "Microsoft", "WinGet", "Links", Exe),
            System.IO.Path.Combine(Env("USERPROFILE"), "scoop", "shims", Exe),
            System.IO.Path.Combine(Env("ProgramData"), "chocolatey", "bin", Exe),
        };
        var found = usual.FirstOrDefault(File.Exists);
        if (found is not null) return found;
        var own = OwnFolder(dataDir);
        if (Directory.Exists(own) &&
            Directory.EnumerateFiles(own, Exe, SearchOption.AllDirectories).FirstOrDefault() is { } mine)
            return mine;
        return Env("PATH").Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => System.IO.Path.Combine(d.Trim('"'), Exe)).FirstOrDefault(File.Exists);
    }

    /// <summary>Asks the FFmpeg at <paramref name="exe"/> what it was built with, and which graphics card encoders open on this PC.</summary>
    public static async Task<FfmpegInfo> ProbeAsync(string exe)
    {
        var version = await RunAsync(exe, "-hide_banner -version");
        var encoders = await RunAsync(exe, "-hide_banner -encoders");
        var muxers = await RunAsync(exe, "-hide_banner -muxers");
        var filters = await RunAsync(exe, "-hide_banner -filters");
        // "ffmpeg version 7.1-full_build-..." gives "7.1-full_build-...".
        var first = version.Output.Split('\n').FirstOrDefault() ?? "";
        var v = first.StartsWith("ffmpeg version ") ? first["ffmpeg version ".Length..].Split(' ')[0] : "of unknown version";
        bool Listed(string list, string name) => list.Split('\n').Any(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) == name);

        // A listed hardware encoder only counts when it opens here: a build lists NVENC on an AMD PC too.
        Task<bool> Opens(string encoder) => Listed(encoders.Output, encoder)
            ? RunAsync(exe, $"-hide_banner -loglevel error -f lavfi -i color=c=black:s=1280x720:r=30 -frames:v 3 -c:v {encoder} -f null -").ContinueWith(t => t.Result.Ok)
            : Task.FromResult(false);
        var nvenc = await Opens("h264_nvenc");
        var amf = !nvenc && await Opens("h264_amf");
        var vendor = nvenc ? "nvenc" : amf ? "amf" : null;
        var hevc = vendor is not null && await Opens("hevc_" + vendor);
        var av1 = vendor is not null && await Opens("av1_" + vendor);
        return new FfmpegInfo(exe, v, nvenc, amf, hevc, av1,
            Listed(encoders.Output, "libx264"), Listed(filters.Output, "ddagrab"), Listed(filters.Output, "gfxcapture"),
            Listed(muxers.Output, "flv"), Listed(muxers.Output, "whip"));
    }

    /// <summary>Reads the download manifest (version, url, sha256, size), downloads and checks the file, and unpacks it into our own folder.</summary>
    public static async Task InstallAsync(HttpClient http, string manifestUrl, string dataDir, IProgress<double> progress)
    {
        var manifest = UpdateManifest.Parse(await http.GetStringAsync(manifestUrl))
            ?? throw new InvalidDataException("the FFmpeg download list could not be read");
        var own = OwnFolder(dataDir);
        var file = System.IO.Path.Combine(own, manifest.File);
        await new UpdateDownloader(http).DownloadAsync(manifest.Url, file, manifest.Size, manifest.Sha256, progress, default);
        if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(file, own, overwriteFiles: true);
            File.Delete(file);
        }
        else if (!manifest.File.Equals(Exe, StringComparison.OrdinalIgnoreCase))
            File.Move(file, System.IO.Path.Combine(own, Exe), overwrite: true);
    }

    /// <summary>Runs FFmpeg with the arguments and gathers what it prints; a run that cannot start or takes over 20 s does not count as done.</summary>
    private static async Task<(bool Ok, string Output)> RunAsync(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { p.Kill(); } catch { } return (false, ""); }
            return (p.ExitCode == 0, (await output).Replace("\r", "") + (await error).Replace("\r", ""));
        }
        catch { return (false, ""); }
    }
}
