using System.Text.Json;

namespace SynoNia.Core.Frames;

public static class FramesJson
{
    // NaN/Infinity are not legal JSON numbers, so a non-finite value reports no reading instead.
    static double? Clean(double? v) => v is double d && double.IsFinite(d) ? Math.Round(d, 2) : null;

    /// <summary>Serialize an already-computed report to the written wire format.</summary>
    public static string Serialize(FrameReport r) => JsonSerializer.Serialize(new FramesDoc(
        r.At.ToString("o"),
        r.Pid,
        r.Process,
        Clean(r.Fps),
        Clean(r.FgFps),
        r.FrameGen,
        Clean(r.FrametimeMs),
        Clean(r.Low1Fps),
        r.Graph.Where(double.IsFinite).Select(g => Math.Round(g, 2)).ToArray(),
        r.Bound.ToString(),
        r.Note), Telemetry.CoreJson.Default.FramesDoc);

    /// <summary>Null when the file isn't a frames report. A report that fails to parse is a tick
    /// that carried nothing, not an error.</summary>
    public static FrameReport? Parse(string json)
    {
        try
        {
            var d = JsonSerializer.Deserialize(json, Telemetry.CoreJson.Default.FramesDoc);
            // A missing or unparseable timestamp rejects the whole report, since freshness can't
            // be judged without it.
            if (d is null || !TryTime(d.at, out var at)) return null;
            return new FrameReport(
                d.fps,
                d.fgFps,
                d.frameGen,
                d.frametimeMs,
                d.low1Fps,
                d.graph ?? Array.Empty<double>(),
                Enum.TryParse<Bound>(d.bound, out var b) ? b : Bound.Unknown,
                d.pid,
                d.process ?? "",
                at,
                d.note);
        }
        catch
        {
            // The document is foreign to the owner (another version, another writer). Not an error.
            return null;
        }
    }

    /// <summary>Serialize the owner's session want. An empty pid is the explicit "stop".</summary>
    public static string SerializeWant(FramesWant w)
        => JsonSerializer.Serialize(new FramesWantDoc(w.Pid, w.At.ToString("o")), Telemetry.CoreJson.Default.FramesWantDoc);

    /// <summary>Null when unreadable. pid &lt;= 0 is "stop", not a parse failure.</summary>
    public static FramesWant? ParseWant(string json)
    {
        try
        {
            var d = JsonSerializer.Deserialize(json, Telemetry.CoreJson.Default.FramesWantDoc);
            // Pid 0 or below comes back null, like unreadable input, so callers can't tell "stop"
            // apart from silence, which is the intended meaning.
            if (d is null || d.pid <= 0 || !TryTime(d.at, out var at)) return null;
            return new FramesWant(d.pid, at);
        }
        catch { return null; }
    }

    // A malformed timestamp is not allowed to throw: one bad file must not take the reader down.
    static bool TryTime(string? text, out DateTimeOffset at)
        => DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.RoundtripKind, out at);
}

/// <summary>
/// Property names are lower camel case because they form the wire format; renaming one breaks
/// readers of existing files.
/// </summary>
public sealed record FramesDoc(
    string at, int pid, string process,
    double? fps, double? fgFps, bool frameGen,
    double? frametimeMs, double? low1Fps,
    double[] graph, string bound, string? note);

public sealed record FramesWantDoc(int pid, string at);
