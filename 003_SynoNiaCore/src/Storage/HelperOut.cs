using SynoNia.Core.Telemetry;

namespace SynoNia.Core.Storage;

/// <summary>
/// The helper's reports. It writes each report to one file while the one before it stays in a
/// second, so a reader takes whichever is fresher.
/// </summary>
public static class HelperOut
{
    /// <summary>The more recently written of the two files; the first when neither is newer (or neither is there).</summary>
    public static string Fresher(string a, string b) =>
        File.GetLastWriteTimeUtc(b) > File.GetLastWriteTimeUtc(a) ? b : a;

    /// <summary>
    /// Why the helper cannot see the app's wish or write its reports: the helper reads and writes
    /// through no link, so a link at or above either folder stops it. Null when there is none.
    /// </summary>
    public static string? LinkNote(string framesWant, string helperOutDir) =>
        (NoLinks.FirstLinkUpTo(Path.GetDirectoryName(framesWant)) ?? NoLinks.FirstLinkUpTo(helperOutDir)) is { } link
            ? link + " is a link, which the helper does not follow: no FPS numbers"
            : null;
}

/// <summary>The CPU sensors as the helper last reported them, from the fresher of its two files.</summary>
public sealed class SensorsFileSource(string sensorsPath, string sensorsBefore)
{
    /// <summary>Null when there is no report or it does not read.</summary>
    public CpuSensors? Read()
    {
        try
        {
            var path = HelperOut.Fresher(sensorsPath, sensorsBefore);
            if (!File.Exists(path)) return null;
            // The helper may replace the file while it is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return CpuSensorsJson.Parse(sr.ReadToEnd());
        }
        catch { return null; }
    }
}

/// <summary>The CPU temperature line shown in Settings.</summary>
public static class SensorText
{
    public static string CpuTemperature(CpuSensors? s) => s switch
    {
        null => "No CPU temperature yet",
        { Error: { Length: > 0 } error } => "No CPU temperature: " + error,
        _ when !s.IsFresh(DateTimeOffset.Now) => $"No CPU temperature since {s.At.LocalDateTime:HH:mm:ss}",
        { PackageTempC: { } t } => $"CPU {t:F0} °C" + (s.Source.Length > 0 ? $" ({s.Source})" : ""),
        _ => "No CPU temperature" + (s.Source.Length > 0 ? $" from {s.Source}" : ""),
    };
}
