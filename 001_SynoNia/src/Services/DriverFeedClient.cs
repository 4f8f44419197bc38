using System.Net.Http;
using System.Text.Json;
using SynoNia.Core.Drivers;
using SynoNia.Core.Storage;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// The newest driver release for this PC's video card maker, from the app's driver feed. The
/// answer is kept in the "driver-feed" document and asked again at most every 12 hours; without
/// the network the kept answer serves.
/// </summary>
public sealed class DriverFeedClient(IDocs docs, Action<string> log)
{
    const string FeedUrl = "https://updates.example/x3d/dl/drivers.json";
    const string DocName = "driver-feed";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    sealed record Kept(DateTimeOffset FetchedAt, string Json);

    public async Task<DriverFeed?> LoadAsync()
    {
        Kept? kept = null;
        try { if (docs.Read(DocName) is { } text) kept = JsonSerializer.Deserialize<Kept>(text); } catch { }
        var json = kept?.Json;
        if (kept is null || DateTimeOffset.Now - kept.FetchedAt > TimeSpan.FromHours(12))
        {
            try
            {
                json = await Http.GetStringAsync(FeedUrl);
                if (!docs.ReadOnly) docs.Write(DocName, JsonSerializer.Serialize(new Kept(DateTimeOffset.Now, json)));
            }
            catch (Exception e) { log("checkup: driver feed not fetched: " + e.Message); }
        }
        if (json is null) return null;
        GpuVendor vendor;
        try { vendor = InstalledDriversReader.Read().GpuVendor; } catch { return null; }
        return Pick(json, vendor);
    }

    /// <summary>The feed's entry for one maker: {"drivers":[{"vendor","version","url"}]}.</summary>
    static DriverFeed? Pick(string json, GpuVendor vendor)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("drivers", out var list) || list.ValueKind != JsonValueKind.Array) return null;
            foreach (var e in list.EnumerateArray())
            {
                string Str(string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
                if (!Enum.TryParse<GpuVendor>(Str("vendor"), true, out var v) || v != vendor) continue;
                var version = Str("version");
                if (version.Length > 0) return new DriverFeed(v, version, Str("url"));
            }
        }
        catch (JsonException) { }
        return null;
    }
}
